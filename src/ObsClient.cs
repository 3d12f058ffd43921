using System.Collections.Generic;

// Déclarations seules : le contenu vient avec son propre ticket.
class ObsClient
{
    public readonly object StateLock = new object();
    public string RecordState, RecordPath, LastError, ObsVersion;
    public bool Connected { get { return false; } }
    public bool Connect(string url, string password, int timeoutMs) { LastError = "non disponible"; return false; }
    public void Close() { }
    public Dictionary<string, object> Request(string type, Dictionary<string, object> data, int timeoutMs, out string error, out int code) { error = "non disponible"; code = 0; return null; }
    public Dictionary<string, object> Request(string type, Dictionary<string, object> data, int timeoutMs) { string e; int c; return Request(type, data, timeoutMs, out e, out c); }
    public bool WaitRecordState(string state, int timeoutMs) { return false; }
}
