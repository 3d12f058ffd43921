using System.Collections.Generic;

// Déclarations seules : le contenu vient avec son propre ticket.
static class ObsSetup
{
    public static string FindExe() { return null; }
    public static bool IsRunning() { return false; }
    public static void Launch() { }
    public static bool WebsocketReady() { return false; }
    public static string Url() { return Program.ObsUrlOverride; }
    public static string Password() { return null; }
    public static Dictionary<string, object> Configure() { return JsonHelper.New("ok", false); }
    public static string EnsureProfileAndScene(ObsClient obs, bool force, out string problem) { problem = null; return null; }
    public static void Restore(ObsClient obs) { }
}
