/*
 * Talks to OBS over its WebSocket v5 protocol. Connect opens the socket, reads the Hello, answers
 * with Identify (adding the hashed password when OBS asks for one), waits for Identified, and only
 * then starts a background reader thread. After the handshake, Loop is the only code that reads
 * the socket. It files each request response in answers under its requestId, and it copies
 * RecordStateChanged events into RecordState and RecordPath under StateLock. Request sends a
 * message and blocks on the answers monitor until its id arrives, the link drops or time runs out.
 * WaitRecordState blocks on StateLock the same way, and Close wakes every waiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Client OBS-WebSocket v5 : Hello, Identify (mot de passe haché), requêtes et événements de l'enregistrement.
class ObsClient
{
    /// <summary>
    /// Guards RecordState and RecordPath: Loop writes them and pulses this lock under it, and
    /// WaitRecordState waits on it.
    /// </summary>
    public readonly object StateLock = new object();
    /// <summary>
    /// LastError holds the latest French message, set by Connect or by Loop when its socket ends.
    /// ObsVersion is filled from GetVersion right after identification.
    /// </summary>
    public string RecordState, RecordPath, LastError, ObsVersion;
    private ClientWebSocket ws;
    /// <summary>
    /// Set only once OBS answers Identify with op 2. It is cleared by Close, or by Loop when its
    /// current socket ends. It is volatile because the reader thread clears it while other threads
    /// read Connected.
    /// </summary>
    private volatile bool identified;
    /// <summary>
    /// Serialises SendAsync, since ClientWebSocket allows only one send in flight and Request can
    /// run on several threads.
    /// </summary>
    private readonly object sendLock = new object();
    // réponses attendues, par requestId
    private readonly Dictionary<string, Dictionary<string, object>> answers = new Dictionary<string, Dictionary<string, object>>();

    /// <summary>
    /// Reads ws once into a local, so a concurrent Close that sets ws to null can't break the State
    /// check halfway.
    /// </summary>
    public bool Connected { get { var w = ws; return identified && w != null && w.State == WebSocketState.Open; } }

    public bool Connect(string url, string password, int timeoutMs)
    {
        // Drops any previous socket first, which also wakes threads still waiting on answers from
        // it.
        Close();
        var w = new ClientWebSocket();
        try
        {
            // The timed Wait bounds the connect. On timeout the half-open socket is aborted and
            // never stored in ws.
            if (!w.ConnectAsync(new Uri(url), CancellationToken.None).Wait(timeoutMs))
            { w.Abort(); LastError = "OBS ne répond pas sur " + url + "."; return false; }
            // Stored before the handshake because Send writes through ws to send Identify, and
            // Close must be able to dispose it if the handshake fails.
            ws = w;
            var hello = Receive(w, timeoutMs);
            // Op 0 is Hello; anything else aborts, and Closed turns an OBS close code into the
            // message.
            if (JsonHelper.Num(hello, "op", -1) != 0) { LastError = Closed(w, "OBS n'a pas envoyé son salut."); Close(); return false; }
            var d = new Dictionary<string, object> { { "rpcVersion", 1 }, { "eventSubscriptions", 64 } };   // 64 : sorties (enregistrement)
            // Hello carries d.authentication only when the server requires a password.
            var auth = JsonHelper.GetDictionary(JsonHelper.GetDictionary(hello, "d"), "authentication");
            if (auth != null)
            {
                if (string.IsNullOrEmpty(password)) { LastError = "OBS demande un mot de passe."; Close(); return false; }
                // OBS-WebSocket v5 auth: secret = base64(SHA-256(password + salt)), and the value
                // sent is base64(SHA-256(secret + challenge)).
                string secret = Sha(password + JsonHelper.Str(auth, "salt"));
                d["authentication"] = Sha(secret + JsonHelper.Str(auth, "challenge"));
            }
            Send(JsonHelper.New("op", 1, "d", d));
            var ident = Receive(w, timeoutMs);
            // Op 2 is Identified. When OBS rejects the connection it closes the socket instead,
            // and Closed reports the close code.
            if (JsonHelper.Num(ident, "op", -1) != 2) { LastError = Closed(w, "OBS n'a pas accepté la connexion."); Close(); return false; }
            identified = true;
            // The reader starts only after the handshake, because until then Connect itself reads
            // the socket, and ClientWebSocket allows one receive at a time. It captures w rather
            // than ws, so it stays on this socket.
            new Thread(() => Loop(w)) { IsBackground = true, Name = "obs-websocket" }.Start();
            string err; int code;
            // Request requires Connected, so this runs after identified is set and once the reader
            // is up to deliver the op 7 response. The error outputs are ignored and only the
            // version is kept.
            var v = Request("GetVersion", null, timeoutMs, out err, out code);
            ObsVersion = JsonHelper.Str(v, "obsVersion");
            return true;
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the AggregateException that Task.Wait throws around the
            // socket error.
            LastError = "Connexion à OBS impossible (" + url + ") : " + e.GetBaseException().Message;
            Close();
            return false;
        }
    }

    // le texte de fermeture d'OBS (ex. 4009 : mot de passe refusé)
    private static string Closed(ClientWebSocket w, string fallback)
    {
        if (w.CloseStatus == null) return fallback;
        int c = (int)w.CloseStatus.Value;
        // Example: close code 4009 with description d gives "Mot de passe refusé par OBS (4009 :
        // d).", while any other code gives the generic text.
        return (c == 4009 ? "Mot de passe refusé par OBS" : "OBS a fermé la connexion") + " (" + c + " : " + w.CloseStatusDescription + ").";
    }

    private static string Sha(string s)
    {
        using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
    }

    public void Close()
    {
        var w = ws;
        // Cleared before closing so Connected turns false at once. Loop then sees that ws no
        // longer equals its socket and leaves LastError alone.
        ws = null; identified = false;
        if (w != null)
        {
            // The graceful close gets one second; any failure is ignored because the socket is
            // disposed right after.
            try { w.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
            try { w.Dispose(); } catch { }
        }
        // Waiting Requests re-check Connected, see false and return their disconnection error
        // instead of sleeping until the timeout.
        lock (answers) Monitor.PulseAll(answers);
    }

    private void Send(Dictionary<string, object> msg)
    {
        var b = Encoding.UTF8.GetBytes(JsonHelper.Write(msg));
        // Each send is bounded to five seconds. A stuck send becomes an IOException, which Request
        // turns into an error message.
        lock (sendLock)
            if (!ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000))
                throw new IOException("envoi bloqué");
    }

    // un message entier, ou null si la connexion se ferme
    private static Dictionary<string, object> Receive(ClientWebSocket w, int timeoutMs)
    {
        // A message can span several frames, so chunks of up to 16 KiB are appended to ms until
        // EndOfMessage.
        var buf = new byte[16384];
        using (var ms = new MemoryStream())
        {
            while (true)
            {
                var t = w.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                // A timeoutMs of 0 means wait forever, which is what Loop uses; Connect passes its
                // own timeout.
                if (timeoutMs > 0 && !t.Wait(timeoutMs)) throw new TimeoutException("OBS ne répond plus");
                var r = t.Result;
                // A close frame returns null, which ends Loop.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return JsonHelper.Obj(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }

    private void Loop(ClientWebSocket w)
    {
        try
        {
            Dictionary<string, object> m;
            while ((m = Receive(w, 0)) != null)
            {
                var d = JsonHelper.GetDictionary(m, "d");
                // Op 7 is a RequestResponse, stored by requestId for the waiting Request. Op 5 is
                // an Event, and only RecordStateChanged is used. Every other op is ignored.
                int op = (int)JsonHelper.Num(m, "op", -1);
                if (op == 7)
                    lock (answers) { answers[JsonHelper.Str(d, "requestId") ?? ""] = d; Monitor.PulseAll(answers); }
                else if (op == 5 && JsonHelper.Str(d, "eventType") == "RecordStateChanged")
                {
                    var e = JsonHelper.GetDictionary(d, "eventData");
                    lock (StateLock)
                    {
                        RecordState = JsonHelper.Str(e, "outputState");
                        // An empty outputPath leaves the previous RecordPath in place, so a path
                        // reported earlier isn't wiped by an event that carries none.
                        if (!string.IsNullOrEmpty(JsonHelper.Str(e, "outputPath"))) RecordPath = JsonHelper.Str(e, "outputPath");
                        Monitor.PulseAll(StateLock);
                    }
                }
            }
        }
        catch { }
        // Any receive failure or close frame ends up here. The client is marked down only if this
        // socket is still the current one, so a reader left over from an older connection can't
        // overwrite a newer connection's state.
        if (ws == w) { identified = false; LastError = Closed(w, "OBS s'est déconnecté."); }
        // Wakes pending Requests so they notice Connected is false.
        lock (answers) Monitor.PulseAll(answers);
    }

    // les données de la réponse (vides si OBS n'en renvoie pas), ou null avec l'erreur et le code d'OBS
    public Dictionary<string, object> Request(string type, Dictionary<string, object> data, int timeoutMs, out string error, out int code)
    {
        error = null; code = 0;
        if (!Connected) { error = "OBS n'est pas connecté."; return null; }
        // A fresh id per call keeps concurrent requests apart in answers.
        string id = Guid.NewGuid().ToString("N");
        var d = JsonHelper.New("requestType", type, "requestId", id);
        if (data != null) d["requestData"] = data;
        try { Send(JsonHelper.New("op", 6, "d", d)); }
        catch (Exception e) { error = "OBS : envoi impossible (" + e.GetBaseException().Message + ")."; return null; }
        Dictionary<string, object> res;
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (answers)
        {
            // The condition is tested on each wake: the answer has arrived, the link has dropped,
            // or time has run out. Left never returns less than 1, so Wait always gets a positive
            // timeout.
            while (!answers.TryGetValue(id, out res) && Connected && DateTime.UtcNow < end)
                Monitor.Wait(answers, Left(end));
            // The entry is removed whether or not the answer came.
            answers.Remove(id);
        }
        // res is null when no answer came; Connected tells a timeout apart from a dropped link.
        if (res == null) { error = Connected ? "OBS n'a pas répondu à " + type + "." : "OBS s'est déconnecté."; return null; }
        var st = JsonHelper.GetDictionary(res, "requestStatus");
        code = (int)JsonHelper.Num(st, "code", 0);
        // A success without responseData yields an empty dictionary, so null alone signals failure
        // to callers.
        if (JsonHelper.Bool(st, "result", false)) return JsonHelper.GetDictionary(res, "responseData") ?? new Dictionary<string, object>();
        // Example: a failure with code c and no comment gives "requête GetVersion refusée (code
        // c)".
        error = JsonHelper.Str(st, "comment") ?? ("requête " + type + " refusée (code " + code + ")");
        return null;
    }

    /// <summary>
    /// Convenience overload for callers that don't need the error text or code.
    /// </summary>
    public Dictionary<string, object> Request(string type, Dictionary<string, object> data, int timeoutMs) { string e; int c; return Request(type, data, timeoutMs, out e, out c); }

    /// <summary>
    /// Example: with 0.4 ms left the cast truncates to 0, which is raised to 1 so Monitor.Wait
    /// never gets 0.
    /// </summary>
    private static int Left(DateTime end) { return Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds); }

    public bool WaitRecordState(string state, int timeoutMs)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (StateLock)
        {
            while (RecordState != state && DateTime.UtcNow < end) Monitor.Wait(StateLock, Left(end));
            // Re-checked after the loop, so it returns false on timeout and true at once when the
            // state already matches.
            return RecordState == state;
        }
    }
}
