/*
 * Records games in the background and serves a browser-based interface plus a JSON API from a
 * local HTTP listener. Main reads the command-line switches, where test mode redirects the data
 * folders, port range and mutex name. It also handles the uninstall, shortcut and install modes,
 * then uses a named mutex with a port file and a pid file in LocalDir to keep a single instance; a
 * second launch finds the running server and only opens a window. Run binds the first free port of
 * a ten-port range, starts Serve, which hands each request to Handle on the thread pool, then
 * starts the recorder and blocks until a quit is requested. Handle checks the Host, Sec-Fetch-Site
 * and custom headers, then routes by path to settings, games, videos, clips, moments and static
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Enregistre les parties LoL/TFT en arrière-plan.
/// Un serveur local (http://localhost:47360/) sert l'interface et l'API à une fenêtre Chromium
/// en mode --app. L'icône de la zone de notification arrête tout proprement.
/// </summary>
internal static class Program
{
    public const string Version = "1.6.0";
    public const string Caption = "Riftplay";
    public const string DataUrl = "https://updates.example"; // site du programme (version.json)
    /// <summary>
    /// Ping compares the whole body with this string exactly, so some other service answering on
    /// one of the ports is not taken for a running instance.
    /// </summary>
    private const string Signature = "Riftplay"; // texte renvoyé par /api/ping
    /// <summary>
    /// Size of the port range, starting at basePort; with 47360 the range is 47360 to 47369.
    /// FindRunningServer scans the same range.
    /// </summary>
    private const int PortCount = 10;
    // Mode test : les chemins, le port, le mutex et le point de terminaison d'Analyse
    // live viennent de la ligne de commande.
    public static bool TestMode;
    public static bool SkipProcessCheck; // mode test : le démarrage ne dépend pas du client
    public static bool ForceHighlights; // mode test : les moments forts se cherchent aussi après chaque partie
    public static string ObsUrlOverride; // mode test : la mire locale à ouvrir (OBS n'est pas lancé)
    public static string ObsConfigOverride; // mode test : dossier contenant les *.ini OBS (hors AppData réel)
    /// <summary>
    /// Set by StartListener to the port actually bound; Handle accepts only Host headers that carry
    /// this exact port.
    /// </summary>
    public static int Port;
    /// <summary>
    /// Assigned in Run only after the server thread has already started.
    /// </summary>
    public static Recorder Rec;
    private static HttpListener listener;

    public static readonly string ExePath = Assembly.GetExecutingAssembly().Location;
    public static readonly string ExeDir = Path.GetDirectoryName(ExePath);
    /// <summary>
    /// In test mode this becomes the full path given by --dossier-donnees=.
    /// </summary>
    public static string DataDir = ExeDir;     // settings.json + enregistrements + log
    /// <summary>
    /// Holds port.txt, pid.txt and the per-browser profiles. In test mode it moves to
    /// DataDir\_local, so a test run leaves the normal files alone.
    /// </summary>
    public static string LocalDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riftplay");
    /// <summary>
    /// Only test mode may replace this, and the replacement is given a trailing slash if it lacks
    /// one.
    /// </summary>
    public static string LiveUrl = "https://127.0.0.1:2999/liveclientdata/";
    /// <summary>
    /// Used only in test mode: Run waits on it instead of the tray loop, and RequestQuit sets it.
    /// </summary>
    public static readonly ManualResetEvent QuitEvent = new ManualResetEvent(false);

    /// <summary>
    /// Test mode moves this to 47460, so the test range 47460 to 47469 does not overlap the normal
    /// range.
    /// </summary>
    private static int basePort = 47360;
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session; test mode appends a suffix
    /// derived from the data folder.
    /// </summary>
    private static string mutexName = @"Local\FenraTo.Riftplay";

    /// <summary>
    /// Static files are served only for extensions listed here; any other extension gets 404, even
    /// if the file exists.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new Dictionary<string, string> {
        {".html", "text/html; charset=utf-8"}, {".css", "text/css; charset=utf-8"},
        {".js", "text/javascript; charset=utf-8"}, {".png", "image/png"},
        {".svg", "image/svg+xml"}, {".ico", "image/x-icon"}, {".ttf", "font/ttf"}
    };

    /// <summary>
    /// When this folder exists, AppFile reads only from it and never from the embedded resources.
    /// </summary>
    private static string WebDir { get { return Path.Combine(ExeDir, "app"); } }
    private static string PortFile { get { return Path.Combine(LocalDir, "port.txt"); } }
    private static string PidFile { get { return Path.Combine(LocalDir, "pid.txt"); } }

    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Returns the process exit code: 0 for a normal exit or a hand-off to a running instance, 1 on
    /// failure, and the Setup result in the uninstall and install modes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // DPI réel : sur un écran 4K (mis à l'échelle de Windows), GDI+ travaille en pixels
        // logiques. Sans ça la barre s'affichait à 63 px « sur » 100 px = 38 px fantômes.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        // If the runtime rejects the TLS 1.3 flag with NotSupportedException, only TLS 1.2 is
        // enabled.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } // TLS 1.2/1.3 ; requis par l'API Riot
        catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        ServicePointManager.DefaultConnectionLimit = 16; // plusieurs lots de vignettes en parallèle

        // Both switches stop the window from opening, but only --fond also suppresses the error
        // dialogs shown further down.
        bool noWindow = args.Contains("--sans-fenetre") || args.Contains("--fond");

        { // Mode test
            // Arg returns null when the switch is absent, and an empty switch value is treated as
            // absent too.
            string testDir = Arg(args, "--dossier-donnees=");
            if (!string.IsNullOrEmpty(testDir))
            {
                TestMode = true;
                DataDir = Path.GetFullPath(testDir);
                LocalDir = Path.Combine(DataDir, "_local");
                basePort = 47460;
                // Casting the hash to uint keeps a minus sign out of the suffix. Lowercasing first
                // makes spellings of the folder that differ only in case hash the same string.
                mutexName += "." + ((uint)DataDir.ToLowerInvariant().GetHashCode()).ToString(CultureInfo.InvariantCulture);
            }
        }
        string liveUrl = Arg(args, "--live-url=");
        // These overrides apply only when --dossier-donnees= has already switched on test mode;
        // otherwise they are ignored.
        if (TestMode && !string.IsNullOrEmpty(liveUrl))
            LiveUrl = liveUrl.EndsWith("/") ? liveUrl : liveUrl + "/";
        if (TestMode && args.Contains("--sans-processus")) SkipProcessCheck = true;
        if (TestMode && args.Contains("--moments-forts")) ForceHighlights = true;
        if (TestMode) ObsUrlOverride = Arg(args, "--obs-url=");
        if (TestMode) ObsConfigOverride = Arg(args, "--obs-config=");

        // The uninstall and shortcut modes return before the mutex is created or the data folders
        // are touched.
        if (args.Contains("--desinstaller")) return Setup.Uninstall();
        if (args.Contains("--raccourci"))
        {
            Desktop.CreateShortcut(Desktop.DesktopShortcut, ExePath, null);
            Desktop.CreateShortcut(Desktop.MenuShortcut, ExePath, null);
            return 0;
        }
        // Premier démarrage depuis le .zip : installation dans %LOCALAPPDATA% puis relance
        if (!TestMode && !Setup.IsInstalledHere()) return Setup.Install(args);

        string postUpdate = Arg(args, "--apres-maj=");
        // A value that is not a number passes 0 to AfterUpdate.
        if (postUpdate != null) { int p; Setup.AfterUpdate(int.TryParse(postUpdate, out p) ? p : 0); }

        bool created;
        // With initiallyOwned true, created == true means this process already owns the mutex.
        // Otherwise ownership has to be won through WaitOne below.
        using (Mutex mutex = new Mutex(true, mutexName, out created))
        {
            if (!created)
            {
                int port = FindRunningServer(12000); // une autre instance démarre sans doute : attends-la
                bool owned = false;
                if (port == 0)
                {
                    // AbandonedMutexException means the previous owner ended without releasing the
                    // mutex; the wait still grants ownership, so it counts as owned.
                    try { owned = mutex.WaitOne(10000); } catch (AbandonedMutexException) { owned = true; }
                    // If the mutex is still held after 10 s, the code looks again for a live
                    // server, for up to 8 s.
                    if (!owned) port = FindRunningServer(8000);
                }
                // A server answered, so this process only opens a window onto it (unless
                // windowless) and exits with 0, skipping the cleanup in finally.
                if (port > 0) { if (!noWindow) OpenWindow(port); return 0; }
                // Reaching this point means the mutex holder neither serves nor releases. The
                // process named in pid.txt is killed, but only if its process name matches this
                // one, so an unrelated process that reused the id is spared. After that there is
                // one last 5 s wait.
                if (!owned)
                {
                    int pid; try { pid = int.Parse(File.ReadAllText(PidFile).Trim(), CultureInfo.InvariantCulture); } catch { pid = 0; }
                    Process me = Process.GetCurrentProcess();
                    if (pid > 0 && pid != me.Id)
                    {
                        try { Process other = Process.GetProcessById(pid); if (other.ProcessName == me.ProcessName) { other.Kill(); other.WaitForExit(5000); } }
                        catch { }
                    }
                    try { owned = mutex.WaitOne(5000); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) { if (!args.Contains("--fond")) Fail("Riftplay n'arrive pas à s'ouvrir. Redémarre le PC puis réessaie."); return 1; }
                }
            }
            // Only a process that owns the mutex gets here, so the finally block below removes the
            // files this instance wrote and releases the mutex.
            try
            {
                return Run(noWindow);
            }
            catch (Exception ex)
            {
                Log.Write("Erreur fatale : " + ex);
                if (!args.Contains("--fond")) Fail("Erreur inattendue :\n" + ex.Message);
                return 1;
            }
            finally
            {
                // Without port.txt, the next launch's FindRunningServer falls back to scanning the
                // whole range.
                try { File.Delete(PortFile); } catch { }
                try { File.Delete(PidFile); } catch { }
                // Wrapped in try because ReleaseMutex throws when the calling thread does not hold
                // the mutex.
                try { mutex.ReleaseMutex(); } catch { }
            }
        }
    }

    /// <summary>
    /// Returns what follows the prefix in the first matching argument, with surrounding quotes
    /// trimmed, or null if none matches. For example, --obs-url="x" gives x.
    /// </summary>
    private static string Arg(string[] args, string prefix)
    {
        return args.Where(a => a.StartsWith(prefix)).Select(a => a.Substring(prefix.Length).Trim('"')).FirstOrDefault();
    }

    /// <summary>
    /// The pid file is written first so a stuck later launch can find this process. Settings are
    /// loaded before the listener starts, so requests see loaded settings.
    /// </summary>
    private static int Run(bool noWindow)
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LocalDir);
        File.WriteAllText(PidFile, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        Log.Write("Démarrage de Riftplay " + Version + (TestMode ? " (test)" : "") + " dans " + DataDir);
        Settings.Load();
        listener = StartListener();
        if (listener == null)
        {
            Log.Write("Aucun port libre.");
            if (!noWindow) Fail("Impossible de démarrer le serveur local (ports " + basePort + " à "
                                + (basePort + PortCount - 1) + " occupés).");
            return 1;
        }
        // A background thread, so it never keeps the process alive after Main returns.
        new Thread(Serve) { IsBackground = true, Name = "serveur" }.Start();
        Rec = new Recorder();
        Rec.Start();
        if (!TestMode)
        {
            Setup.ApplyAutostart();
            Updates.Start();
        }
        Clips.CleanTemp();
        // Runs once, 20 s after startup, off the main thread; as a background thread it is dropped
        // if the process exits first.
        new Thread(() => { Thread.Sleep(20000); Games.Cleanup(); }) { IsBackground = true }.Start();
        if (!noWindow) OpenWindow(Port);
        // Execution continues past this line only once the wait or the tray loop returns, that is,
        // after RequestQuit.
        if (TestMode) QuitEvent.WaitOne(); else Tray.Run(); // zone de notification = arrêt propre
        Log.Write("Arrêt demandé.");
        // The recorder is shut down while the listener still runs. Stopping the listener
        // afterwards makes GetContext in Serve throw, which ends its loop.
        Rec.Shutdown();
        try { listener.Stop(); listener.Close(); } catch { }
        return 0;
    }

    /// <summary>
    /// Tries the ports in ascending order and records the first one that starts in Port and in
    /// port.txt. A port already in use throws, and that listener is closed before the next try.
    /// Returns null when all ten ports fail.
    /// </summary>
    private static HttpListener StartListener()
    {
        for (int p = basePort; p < basePort + PortCount; p++)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://localhost:" + p + "/"); // localhost seul : pas d'accès depuis le réseau
            try { l.Start(); Port = p; File.WriteAllText(PortFile, p.ToString(CultureInfo.InvariantCulture)); return l; }
            catch (HttpListenerException) { l.Close(); }
            catch (System.Net.Sockets.SocketException) { l.Close(); } // Mono : port pris
        }
        return null;
    }

    private static void Serve()
    {
        // Accepts requests on this single thread and handles each one on the thread pool, so a
        // long video transfer does not hold up other calls. Any exception from GetContext,
        // including the one raised when the listener stops, ends the loop.
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch { break; }
            ThreadPool.QueueUserWorkItem(state =>
            {
                HttpListenerContext c = (HttpListenerContext)state;
                try { Handle(c); }
                catch (Exception ex)
                {
                    Log.Write("Erreur sur " + c.Request.Url.AbsolutePath + " : " + ex.Message);
                    // Sending the 500 can itself fail if the response was already written or
                    // closed; that second failure is ignored.
                    try { SendJson(c.Response, 500, JsonHelper.New("error", "Erreur : " + ex.Message)); } catch { }
                }
            }, ctx);
        }
    }

    private static void Handle(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        HttpListenerResponse res = ctx.Response;
        // Réseau local : le serveur n'écoute que localhost, et on bloque en plus le DNS rebinding
        // (une page d'un autre site qui viendrait toquer ici) et les requêtes d'autres origines.
        string origHost = (req.Headers["Host"] ?? "").ToLowerInvariant();
        string site = req.Headers["Sec-Fetch-Site"];
        if ((origHost != "localhost:" + Port && origHost != "127.0.0.1:" + Port)
            || (site != null && site != "same-origin" && site != "none"))
        { Send(res, 403, "text/plain; charset=utf-8", "Accès refusé"); return; }
        string path = req.Url.AbsolutePath;
        string method = req.HttpMethod;
        // Every POST must carry X-Riftplay: 1. A plain HTML form cannot add such a header, and a
        // cross-origin script would need a CORS preflight. OPTIONS requests fall through to the
        // final 404 here.
        if (method == "POST" && req.Headers["X-Riftplay"] != "1")
        { Send(res, 403, "text/plain; charset=utf-8", "Accès refusé"); return; }

        // FindRunningServer pings localhost with the real port, so its requests pass the Host
        // check above.
        if (path == "/api/ping") { Send(res, 200, "text/plain; charset=utf-8", Signature); return; }
        if (path == "/api/etat") { SendJson(res, 200, State()); return; }
        if (path == "/api/parties") { SendJson(res, 200, Games.Summaries()); return; }
        if (path == "/api/reglages" && method == "GET") { SendJson(res, 200, Settings.Public()); return; }
        if (path == "/api/reglages" && method == "POST")
        {
            // A non-null string from Settings.Update is an error message and yields 400; on
            // success the reply is the updated public settings.
            string error = Settings.Update(ReadJson(req));
            if (error != null) { SendJson(res, 400, JsonHelper.New("error", error)); return; }
            SendJson(res, 200, Settings.Public());
            return;
        }
        if (path == "/api/ddragon") { SendJson(res, 200, JsonHelper.New("version", DDragon.Version())); return; }
        if (path == "/api/ddragon/champions")
        {
            List<object> champions = DDragon.Champions();
            if (champions == null) SendJson(res, 503, JsonHelper.New("error", "Liste des champions indisponible (pas d'internet ?)."));
            else SendJson(res, 200, champions);
            return;
        }
        // Names are limited to 2 to 30 ASCII letters and digits, so no slash, dot or other path
        // character reaches DDragon.Skins.
        Match ddre = Regex.Match(path, "^/api/ddragon/skins/([A-Za-z0-9]{2,30})$");
        if (ddre.Success)
        {
            List<object> skins = DDragon.Skins(ddre.Groups[1].Value);
            if (skins == null) SendJson(res, 404, JsonHelper.New("error", "Skins introuvables."));
            else SendJson(res, 200, skins);
            return;
        }
        if (path == "/api/theme/image" && method == "POST")
        {
            string error = Theme.SaveImage(req);
            if (error != null) SendJson(res, 400, JsonHelper.New("error", error));
            else SendJson(res, 200, Settings.Public());
            return;
        }
        // Sits outside /api/, so it has to be matched before the static-file fallback at the end.
        if (path == "/theme/perso" && method == "GET")
        {
            string bg = Theme.ImagePath();
            if (bg == null) Send(res, 404, "text/plain; charset=utf-8", "Pas d'image");
            else SendBytes(res, 200, Theme.TypeOf(bg), File.ReadAllBytes(bg));
            return;
        }
        // A game id is 19 characters of digits, underscores and hyphens, and it must also pass
        // Games.ValidId. A POST to /supprimer deletes, any other POST patches, and every other
        // method loads the game.
        Match mg = Regex.Match(path, "^/api/partie/([0-9_-]{19})(/supprimer)?$");
        if (mg.Success && Games.ValidId(mg.Groups[1].Value)) {
            string id = mg.Groups[1].Value;
            if (mg.Groups[2].Success && method == "POST")
            {
                Dictionary<string, object> body = ReadJson(req);
                // mode "tout" and the clips flag select how much Delete removes; a returned error
                // message maps to 409.
                string error = Games.Delete(id, JsonHelper.Str(body, "mode") == "tout", JsonHelper.Bool(body, "clips", false));
                if (error != null) SendJson(res, 409, JsonHelper.New("error", error));
                else SendJson(res, 200, JsonHelper.New("ok", true));
            }
            else if (method == "POST")
            {
                Dictionary<string, object> updated = Games.Patch(id, ReadJson(req));
                if (updated == null) SendJson(res, 404, JsonHelper.New("error", "Game introuvable"));
                else SendJson(res, 200, updated);
            }
            else
            {
                Dictionary<string, object> detail = Games.Load(id);
                if (detail == null) SendJson(res, 404, JsonHelper.New("error", "Game introuvable"));
                else SendJson(res, 200, detail);
            }
            return;
        }

        mg = Regex.Match(path, "^/video/([0-9_-]{19})$");
        if (mg.Success && Games.ValidId(mg.Groups[1].Value) && method == "GET")
        {
            string file = Games.VideoPath(mg.Groups[1].Value);
            if (file == null) Send(res, 404, "text/plain; charset=utf-8", "Vidéo introuvable");
            else SendFile(req, res, file);
            return;
        }
        // The clip number is 1 to 4 digits, so int.Parse below cannot overflow.
        mg = Regex.Match(path, "^/clip/([0-9_-]{19})/([0-9]{1,4})$");
        if (mg.Success && Games.ValidId(mg.Groups[1].Value) && method == "GET")
        {
            string file = Games.ClipPath(mg.Groups[1].Value, int.Parse(mg.Groups[2].Value, CultureInfo.InvariantCulture));
            if (file == null) Send(res, 404, "text/plain; charset=utf-8", "Clip introuvable");
            else SendFile(req, res, file);
            return;
        }

        // Any POST path not listed in this switch falls through to the checks that follow.
        if (method == "POST")
        {
            switch (path)
            {
                case "/api/obs/configurer": SendJson(res, 200, ObsSetup.Configure()); return;
                case "/api/obs/tester": SendJson(res, 200, Rec.TestObs()); return;
                case "/api/obs/motdepasse":
                    Settings.SetObsPassword(JsonHelper.Str(ReadJson(req), "password"));
                    SendJson(res, 200, Rec.TestObs());
                    return;
                case "/api/dossier/choisir":
                    SendJson(res, 200, JsonHelper.New("path", Desktop.PickFolder(Settings.VideosDir)));
                    return;
                case "/api/ouvrir":
                    // The status code carries the result of Reveal; the body is always ok: true.
                    SendJson(res, Desktop.Reveal(ReadJson(req)) ? 200 : 404, JsonHelper.New("ok", true));
                    return;
                case "/api/ffmpeg/telecharger":
                    Clips.StartDownload();
                    SendJson(res, 200, Clips.Status());
                    return;
                case "/api/clip": { string error; string job = Clips.Start(ReadJson(req), out error); if (job == null) SendJson(res, 400, JsonHelper.New("error", error)); else SendJson(res, 200, JsonHelper.New("job", job)); return; }
                case "/api/clip/copier":
                { Dictionary<string, object> b = ReadJson(req); string f = Games.ClipPath(JsonHelper.Str(b, "id"), (int)JsonHelper.Num(b, "n", -1)); bool ok = f != null && Desktop.CopyFile(f); SendJson(res, ok ? 200 : 404, JsonHelper.New("ok", ok)); return; }
                case "/api/clip/supprimer":
                { Dictionary<string, object> b = ReadJson(req); string e = Games.DeleteClip(JsonHelper.Str(b, "id"), (int)JsonHelper.Num(b, "n", -1)); SendJson(res, e == null ? 200 : 400, JsonHelper.New("ok", e == null, "error", e)); return; }
                case "/api/maj": SendJson(res, 200, Updates.Apply()); return;
                case "/api/maj/verifier": Updates.Check(true); SendJson(res, 200, Updates.Status()); return;
                case "/api/desinstaller": SendJson(res, 200, JsonHelper.New("ok", Setup.StartUninstall())); return;
                case "/api/quitter":
                    SendJson(res, 200, JsonHelper.New("ok", true));
                    // The reply is sent first. Quitting 300 ms later on another thread leaves time
                    // for the response to go out before shutdown begins.
                    new Thread(() => { Thread.Sleep(300); RequestQuit(); }) { IsBackground = true }.Start();
                    return;
            }
        }

        // Every method under /api/edit/ is passed to Edit.Handle, which writes the response
        // itself.
        if (path.StartsWith("/api/edit/")) { Edit.Handle(req, res, path, method); return; }

        // Moments d'intérêt
        if (path == "/api/moments/etat")
        {
            // A missing or invalid id gives an empty busy list instead of an error.
            string id = req.QueryString["id"];
            SendJson(res, 200, JsonHelper.New("busy", Games.ValidId(id) ? Highlights.BusyItems(id) : new object[0],
                                     "state", Highlights.State));
            return;
        }
        if (method == "POST" && (path == "/api/moments/detecter" || path == "/api/moments/clip"))
        {
            Dictionary<string, object> body = ReadJson(req);
            string id = JsonHelper.Str(body, "id");
            // The id must be well formed and also load as an existing game before either action
            // runs.
            if (!Games.ValidId(id) || Games.Load(id) == null)
            { SendJson(res, 404, JsonHelper.New("error", "Game introuvable")); return; }
            if (path == "/api/moments/detecter")
            {
                Dictionary<string, object> r = Highlights.Detect(id);
                SendJson(res, r == null ? 500 : 200,
                         r == null ? JsonHelper.New("error", "Analyse impossible.") : r);
            }
            else
            {
                if (!File.Exists(Clips.Exe))
                { SendJson(res, 400, JsonHelper.New("error", "ffmpeg n'est pas encore téléchargé : crée d'abord un clip à la main pour l'installer.")); return; }
                // The reply goes out right after the clip job is queued; i defaults to -1 when it
                // is missing.
                Highlights.ClipAsync(id, (int)JsonHelper.Num(body, "i", -1));
                SendJson(res, 200, JsonHelper.New("ok", true));
            }
            return;
        }

        // Clips + ffmpeg
        if (path == "/api/clip/etat") { SendJson(res, 200, Clips.JobStatus(req.QueryString["job"])); return; }
        if (path == "/api/ffmpeg") { SendJson(res, 200, Clips.Status()); return; }

        // Only GET requests outside /api/ reach the static files; everything else ends in 404.
        if (method == "GET" && !path.StartsWith("/api/")) { SendStatic(res, path); return; }
        Send(res, 404, "text/plain; charset=utf-8", "Introuvable");
    }

    /// <summary>Le client demande l'arrêt (page, clic droit, menu de la zone de notification).</summary>
    public static void RequestQuit()
    {
        // In test mode this only wakes Run's wait; Run then does the shutdown.
        if (TestMode) { QuitEvent.Set(); }
        else Tray.Quit(); // l'icône de la zone de notification s'efface, puis Run() arrête tout
    }

    // ---- API / état ----

    private static Dictionary<string, object> State()
    {
        // The recorder snapshot is extended with app-level fields, and these keys replace any keys
        // of the same name in the snapshot.
        Dictionary<string, object> s = Rec.Snapshot();
        s["version"] = Version;
        s["update"] = Updates.Status();
        s["test"] = TestMode;
        s["videosDir"] = Settings.VideosDir;
        s["freeGb"] = Desktop.FreeGb(Settings.VideosDir);
        s["moments"] = Highlights.State;
        return s;
    }

    internal static Dictionary<string, object> ReadJson(HttpListenerRequest req)
    {
        // A body declared larger than 5 MiB is not read and is treated as an empty object. A body
        // with no declared length reports -1 and is read. A null from JsonHelper.Obj also becomes
        // an empty dictionary.
        if (req.ContentLength64 > 5 * 1024 * 1024) return new Dictionary<string, object>();
        using (StreamReader reader = new StreamReader(req.InputStream, new UTF8Encoding(false)))
            return JsonHelper.Obj(reader.ReadToEnd()) ?? new Dictionary<string, object>();
    }

    // ---- Fichiers statiques (app/) ----

    private static void SendStatic(HttpListenerResponse res, string path)
    {
        // "/" maps to index.html. Otherwise only the final name after unescaping is looked up, so
        // /x/app.js and /app.js both serve app.js.
        string file = path == "/" ? "index.html" : Path.GetFileName(Uri.UnescapeDataString(path));
        string type;
        if (!Types.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out type))
        { Send(res, 404, "text/plain; charset=utf-8", "Introuvable"); return; }
        byte[] bytes = AppFile(file);
        if (bytes == null) { Send(res, 404, "text/plain; charset=utf-8", "Introuvable"); return; }
        SendBytes(res, 200, type, bytes);
    }

    /// <summary>
    /// Returns the file's bytes, or null if it is missing from the source in use. A file missing
    /// from an existing app folder gives null and does not fall back to the resources.
    /// </summary>
    public static byte[] AppFile(string name)
    {
        // Lit app/ à côté de l'exe s'il existe, sinon les ressources intégrées.
        if (Directory.Exists(WebDir))
        {
            string p = Path.Combine(WebDir, Path.GetFileName(name));
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }
        // Embedded resources are looked up under the logical name "app/" plus the file name.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app/" + Path.GetFileName(name)))
        {
            if (s == null) return null;
            MemoryStream m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    /// <summary>
    /// The type is chosen from the extension, with video/mp4 for any extension not listed. The file
    /// is shared for ReadWrite and Delete, so a file another process still has open for writing or
    /// deleting can be streamed. An IOException on opening gives 409.
    /// </summary>
    private static void SendFile(HttpListenerRequest req, HttpListenerResponse res, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string type = ext == ".webm" ? "video/webm" : ext == ".mkv" ? "video/x-matroska"
                    : ext == ".mov" ? "video/quicktime" : "video/mp4";
        FileStream f;
        try { f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536); }
        catch (IOException) { Send(res, 409, "text/plain; charset=utf-8", "Fichier occupé"); return; }
        using (f)
        {
            long len = f.Length, start = 0, end = len - 1;
            bool partial = false;
            string range = req.Headers["Range"];
            if (!string.IsNullOrEmpty(range))
            {
                // For a 1000-byte file, bytes=100- gives 100 to 999, bytes=-500 gives 500 to 999,
                // and bytes=0-5000 clamps the end to 999. A bare "bytes=-" is ignored and the
                // whole file is sent with 200. A number too large for long throws, and Serve turns
                // that into a 500.
                Match m = Regex.Match(range.Trim(), @"^bytes=(\d*)-(\d*)$");
                if (m.Success && (m.Groups[1].Value != "" || m.Groups[2].Value != ""))
                {
                    if (m.Groups[1].Value == "") start = Math.Max(0, len - long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    else
                    {
                        start = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        if (m.Groups[2].Value != "") end = Math.Min(long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), len - 1);
                    }
                    // Closing here sends the 416 with an empty body.
                    if (start >= len || start > end) { res.StatusCode = 416; res.AddHeader("Content-Range", "bytes */" + len); res.Close(); return; }
                    partial = true;
                    // Only partial replies are capped. For example, bytes=0- on a 100 MiB file
                    // returns 0 to 16777215, and Content-Range shows the full length, so the
                    // client can request the rest.
                    if (end - start + 1 > 16 * 1024 * 1024) end = start + 16 * 1024 * 1024 - 1; // tranches de 16 Mio max
                }
            }
            res.StatusCode = partial ? 206 : 200;
            res.ContentType = type;
            res.AddHeader("Accept-Ranges", "bytes");
            if (partial) res.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + len);
            res.ContentLength64 = end - start + 1;
            f.Seek(start, SeekOrigin.Begin);
            // Copies in 256 KiB blocks; a read of zero bytes ends the loop early.
            byte[] buffer = new byte[256 * 1024];
            long remaining = end - start + 1;
            try
            {
                while (remaining > 0)
                {
                    int n = f.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (n <= 0) break;
                    res.OutputStream.Write(buffer, 0, n);
                    remaining -= n;
                }
                res.OutputStream.Close();
            }
            catch (HttpListenerException) { } // le navigateur a coupé (ex. changement de vidéo pendant le défilement)
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }

    public static void SendJson(HttpListenerResponse res, int status, object value)
    {
        // Every API reply, errors included, goes through this JSON path with the given status.
        Send(res, status, "application/json; charset=utf-8", JsonHelper.Write(value));
    }

    private static void Send(HttpListenerResponse res, int status, string type, string text)
    {
        // A null text gives an empty body.
        SendBytes(res, status, type, text == null ? new byte[0] : Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Adds no-store and nosniff to every response sent through here, then closes the output
    /// stream, which ends that response.
    /// </summary>
    private static void SendBytes(HttpListenerResponse res, int status, string type, byte[] bytes)
    {
        res.StatusCode = status;
        if (type != null) res.ContentType = type;
        res.AddHeader("Cache-Control", "no-store");
        res.AddHeader("X-Content-Type-Options", "nosniff");
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.OutputStream.Close();
    }

    // ---- Fenêtre (Edge/Chrome en mode application = plus léger qu'IE 11) ----

    /// <summary>Chaque navigateur peut garder un seul profil ouvert : profil à nous par navigateur.</summary>
    public static string ProfileDir(string exe)
    {
        // The folder name is the exe name without its extension plus a fixed suffix, so each
        // browser gets its own profile. The folder is created if it is absent.
        string dir = Path.Combine(LocalDir, Path.GetFileNameWithoutExtension(exe) + "-riftplay");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A found browser is started in app mode with its own profile and a 1420x900 window. Without
    /// one, Process.Start(url) opens the URL with the system's default handler. Launch errors are
    /// only logged.
    /// </summary>
    public static void OpenWindow(int p)
    {
        string url = "http://localhost:" + p + "/";
        string exe = FindBrowser();
        try
        {
            if (exe != null)
            {
                string args = "--app=" + url + " --user-data-dir=\"" + ProfileDir(exe) + "\" --no-first-run"
                              + " --no-default-browser-check --disable-search-engine-choice-screen"
                              + " --window-size=1420,900";
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
                if (!TestMode) new Thread(Desktop.FixShortcutAumid) { IsBackground = true }.Start();
            }
            else Process.Start(url);
        }
        catch (Exception e) { Log.Write("Fenêtre impossible : " + e.Message); }
    }

    /// <summary>
    /// Returns the first candidate path that exists, in the listed order, or null if none does.
    /// </summary>
    public static string FindBrowser()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates = {
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// If port.txt holds a positive number, only that port is pinged; otherwise all ten ports are.
    /// Each pass is followed by a 300 ms pause, at least one pass always runs, and each ping can
    /// take up to 3 s, so the total can exceed timeoutMs. Returns 0 when nothing answers.
    /// </summary>
    public static int FindRunningServer(int timeoutMs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        do
        {
            int port;
            try { port = int.Parse(File.ReadAllText(PortFile).Trim(), CultureInfo.InvariantCulture); }
            catch { port = 0; }
            foreach (int p in port > 0 ? new[] { port } : Enumerable.Range(basePort, PortCount).ToArray())
                if (Ping(p)) return p;
            Thread.Sleep(300);
        }
        while (sw.ElapsedMilliseconds < timeoutMs);
        return 0;
    }

    /// <summary>
    /// Proxy = null makes the request go straight to localhost. Any error, a timeout after 3 s, or
    /// a body other than Signature all give false.
    /// </summary>
    private static bool Ping(int p)
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://localhost:" + p + "/api/ping");
            r.Proxy = null;
            r.Timeout = 3000;
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd() == Signature;
        }
        catch { return false; }
    }

    /// <summary>
    /// Shows a blocking error dialog; Main calls it only when dialogs are not suppressed.
    /// </summary>
    public static void Fail(string message)
    {
        MessageBox.Show(message, "Riftplay", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
