/*
 * Finds and starts OBS on this machine and edits its configuration files directly. Configure
 * writes the WebSocket server settings into global.ini and creates a Riftplay profile and scene
 * collection under the OBS config folder. Password and WebsocketReady read that same global.ini
 * back, so the client connects with what Configure wrote. Around a game, EnsureProfileAndScene
 * switches a connected OBS to the Riftplay profile and scenes and keeps the user's ones in static
 * fields; Restore switches back and clears those fields. ReadIni and WriteIni are a small
 * line-based INI reader and editor used throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

// OBS sur la machine : où il est, sa configuration (*.ini d'OBS) et le profil / la scène de Riftplay.
static class ObsSetup
{
    private const string Name = "Riftplay";                       // profil et collection de scènes
    /// <summary>
    /// Window match in the title:class:executable form that OBS game capture uses.
    /// </summary>
    private const string LolWindow = "League of Legends (TM) Client:RiotWindowClass:League of Legends.exe";
    /// <summary>
    /// Set by EnsureProfileAndScene only when OBS wasn't already on Riftplay, and cleared by
    /// Restore. Being static, they hold one game's state at a time.
    /// </summary>
    private static string userProfile, userScenes;                // ceux de l'utilisateur, rendus après la game

    // %APPDATA%\obs-studio, ou le dossier du mode test
    private static string Dir
    {
        get
        {
            return string.IsNullOrEmpty(Program.ObsConfigOverride)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio") : Program.ObsConfigOverride;
        }
    }
    /// <summary>
    /// Every INI read and write goes through Dir, so the override redirects them all.
    /// </summary>
    private static string GlobalIni { get { return Path.Combine(Dir, "global.ini"); } }

    public static string FindExe()
    {
        var dirs = new List<string>();
        // The OBS key's default value gives the install folder. A missing key or an access error
        // just leaves the Program Files guess.
        try { using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBS Studio")) if (k != null) dirs.Add(k.GetValue("") as string); }
        catch { }
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio"));
        // The registry folder is tried first; null or empty entries, such as an absent default
        // value, are skipped.
        foreach (string d in dirs.Where(d => !string.IsNullOrEmpty(d)))
        {
            string exe = Path.Combine(d, "bin", "64bit", "obs64.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    public static bool IsRunning()
    {
        Process[] ps = Process.GetProcessesByName("obs64");
        // Processes are disposed at once, since only the count is used.
        foreach (Process p in ps) p.Dispose();
        return ps.Length > 0;
    }

    public static void Launch()
    {
        string exe = FindExe();
        // When no OBS is found there is nothing to start and nothing is logged.
        if (exe == null) return;
        try
        {
            // OBS veut son propre dossier comme dossier courant
            Process.Start(new ProcessStartInfo(exe, "--minimize-to-tray") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            Log.Write("OBS lancé.");
        }
        catch (Exception e) { Log.Write("Lancement d'OBS impossible : " + e.Message); }
    }

    /// <summary>
    /// True only when global.ini holds ServerEnabled=true in [OBSWebSocket], as Configure writes
    /// it; a missing file or key gives false.
    /// </summary>
    public static bool WebsocketReady() { return ReadIni(GlobalIni, "OBSWebSocket", "ServerEnabled") == "true"; }

    public static string Url()
    {
        return !string.IsNullOrEmpty(Program.ObsUrlOverride) ? Program.ObsUrlOverride : "ws://127.0.0.1:" + (int)Settings.Num("obsPort");
    }

    public static string Password()
    {
        if (!Settings.Bool("obsAuto")) return Settings.ManualObsPassword();
        // In auto mode the password is the one in global.ini, but null when AuthRequired isn't
        // true, so Connect sends none.
        return ReadIni(GlobalIni, "OBSWebSocket", "AuthRequired") == "true" ? ReadIni(GlobalIni, "OBSWebSocket", "ServerPassword") : null;
    }

    // bouton « Configurer OBS » : serveur WebSocket, profil d'enregistrement et scène de Riftplay
    public static Dictionary<string, object> Configure()
    {
        try
        {
            int port = (int)Settings.Num("obsPort"), fps = (int)Settings.Num("fps");
            bool mic = Settings.Bool("mic"), pc = Settings.Str("audioMode") == "pc";
            string pw = ReadIni(GlobalIni, "OBSWebSocket", "ServerPassword");
            // An existing server password is reused. Otherwise 12 random bytes give 16 Base64
            // characters with no padding, and + and / are swapped for x and y, leaving only
            // letters and digits.
            if (string.IsNullOrEmpty(pw))
            {
                byte[] b = new byte[12];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                pw = Convert.ToBase64String(b).Replace('+', 'x').Replace('/', 'y');
            }
            // FirstLoad=false : sinon OBS-WebSocket remplace le mot de passe ; FirstRun : pas d'assistant au démarrage
            WriteIni(GlobalIni, "General", "FirstRun", "true");
            // AuthRequired is forced on with that password, which Password reads back in auto
            // mode.
            WriteIni(GlobalIni, "OBSWebSocket", "FirstLoad", "false", "ServerEnabled", "true", "ServerPort", port.ToString(),
                "AuthRequired", "true", "ServerPassword", pw);

            // profil : pistes 1 = tout, 2 = jeu (ou PC), 3 et 4 = micro (lues par les moments forts)
            string videos = Settings.VideosDir;
            // The recording folder is created so it exists before OBS writes there.
            Directory.CreateDirectory(videos);
            // The profile lives at Dir\basic\profiles\Riftplay\basic.ini; WriteIni creates its
            // folder.
            string profile = Path.Combine(Dir, "basic", "profiles", Name, "basic.ini");
            WriteIni(profile, "General", "Name", Name);
            WriteIni(profile, "Output", "Mode", "Simple");
            // RecTracks is a track bit mask: 15 enables tracks 1 to 4 and 3 enables tracks 1 and
            // 2, matching the track plan above.
            WriteIni(profile, "SimpleOutput", "FilePath", videos, "RecFormat2", "mkv", "RecQuality", Settings.Str("quality"),
                "RecTracks", mic ? "15" : "3");
            // The frame rate comes from the fps setting.
            WriteIni(profile, "Video", "FPSType", "1", "FPSInt", fps.ToString());
            WriteIni(profile, "Audio", "SampleRate", "48000", "ChannelSetup", "Stereo");

            // scène : capture du jeu, son du jeu (ou du PC), micro
            var game = JsonHelper.New("id", "game_capture", "versioned_id", "game_capture", "name", "League of Legends", "mixers", pc ? 0 : 3,
                "settings", JsonHelper.New("capture_mode", "window", "window", LolWindow, "capture_audio", !pc));
            // The scene's single item refers to the capture source by its name, League of Legends.
            // In pc mode that capture records no audio and goes to no track (mixers 0), leaving
            // the sound to desktop capture.
            var scene = JsonHelper.New("id", "scene", "versioned_id", "scene", "name", Name, "mixers", 0,
                "settings", JsonHelper.New("id_counter", 1, "items", new object[] { JsonHelper.New("name", "League of Legends", "id", 1, "visible", true) }));
            // Riftplay is both the current and the program scene; sources holds the scene and the
            // capture.
            var coll = JsonHelper.New("name", Name, "current_scene", Name, "current_program_scene", Name,
                "scene_order", new object[] { JsonHelper.New("name", Name) }, "sources", new object[] { scene, game });
            // In pc mode the default output device goes to tracks 1 and 2 (mixers 3).
            if (pc) coll["DesktopAudioDevice1"] = JsonHelper.New("id", "wasapi_output_capture", "name", "Son du PC", "mixers", 3, "settings", JsonHelper.New("device_id", "default"));
            // The default microphone goes to tracks 1, 3 and 4 (mixers 13).
            if (mic) coll["AuxAudioDevice1"] = JsonHelper.New("id", "wasapi_input_capture", "name", "Micro", "mixers", 13, "settings", JsonHelper.New("device_id", "default"));
            string scenes = Path.Combine(Dir, "basic", "scenes", Name + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(scenes));
            // The JSON is written in UTF-8 without BOM, unlike the INI files, which WriteIni
            // writes with one.
            File.WriteAllText(scenes, JsonHelper.Write(coll), new UTF8Encoding(false));

            Log.Write("OBS configuré (" + Dir + ", port " + port + ").");
            // ok is true in both cases; the message depends only on whether an obs64 process
            // exists.
            return JsonHelper.New("ok", true, "message", IsRunning() ? "OBS est ouvert : ferme-le puis rouvre-le pour qu'il prenne ces réglages." : "OBS est prêt pour Riftplay.");
        }
        catch (Exception e)
        {
            Log.Write("Configuration d'OBS impossible : " + e.Message);
            return JsonHelper.New("ok", false, "error", "Configuration d'OBS impossible : " + e.Message);
        }
    }

    // avant la game : le profil et les scènes de Riftplay ; rend null ou l'erreur, et dans problem ce qui a été fait
    public static string EnsureProfileAndScene(ObsClient obs, bool force, out string problem)
    {
        problem = null;
        string err; int code;
        var pl = obs.Request("GetProfileList", null, 5000, out err, out code);
        // Both lists are fetched before any check; err and errS keep each call's error apart.
        var sl = obs.Request("GetSceneCollectionList", null, 5000, out string errS, out code);
        if (pl == null || sl == null) return "OBS ne donne pas ses profils : " + (pl == null ? err : errS);
        // Without the profile nothing is switched, and the error asks the user to run Configure.
        if (!JsonHelper.List(pl, "profiles").Contains(Name)) return "le profil Riftplay manque dans OBS : clique sur « Configurer OBS » puis redémarre OBS.";
        string curP = JsonHelper.Str(pl, "currentProfileName"), curS = JsonHelper.Str(sl, "currentSceneCollectionName");
        // force re-applies Riftplay even when it is already current. The user's profile is saved
        // only when it differs from Riftplay, so a forced call never overwrites a saved name with
        // Riftplay itself.
        if (force || curP != Name)
        {
            if (curP != Name) userProfile = curP;
            if (obs.Request("SetCurrentProfile", JsonHelper.New("profileName", Name), 10000, out err, out code) == null) return "profil Riftplay refusé par OBS : " + err;
        }
        // A missing scene collection is not fatal: the profile is already switched, and problem
        // notes that the user's scenes stay.
        if (!JsonHelper.List(sl, "sceneCollections").Contains(Name)) problem = "scènes Riftplay absentes, celles de l'utilisateur restent";
        else if (force || curS != Name)
        {
            if (curS != Name) userScenes = curS;
            if (obs.Request("SetCurrentSceneCollection", JsonHelper.New("sceneCollectionName", Name), 10000, out err, out code) == null)
                problem = "scènes Riftplay refusées par OBS (" + err + ")";
        }
        // Example: a user on profile P and scenes S gives "profil et scènes Riftplay (avant : P /
        // S)". A null return means success, and problem is only informative.
        if (problem == null) problem = "profil et scènes Riftplay" + (userProfile != null ? " (avant : " + userProfile + " / " + userScenes + ")" : "");
        return null;
    }

    // après la game : le profil et les scènes de l'utilisateur
    public static void Restore(ObsClient obs)
    {
        string err; int code;
        // Scenes are restored before the profile, the reverse of the order in
        // EnsureProfileAndScene.
        if (userScenes != null && obs.Request("SetCurrentSceneCollection", JsonHelper.New("sceneCollectionName", userScenes), 10000, out err, out code) == null)
            Log.Write("Retour aux scènes OBS « " + userScenes + " » impossible : " + err);
        if (userProfile != null && obs.Request("SetCurrentProfile", JsonHelper.New("profileName", userProfile), 10000, out err, out code) == null)
            Log.Write("Retour au profil OBS « " + userProfile + " » impossible : " + err);
        else if (userProfile != null) Log.Write("OBS rendu à son profil « " + userProfile + " ».");
        // Both fields are cleared even when a switch failed, so the next game records fresh
        // values.
        userProfile = userScenes = null;
    }

    /// <summary>
    /// Returns the text after key= in the first matching line of the section. Including the = keeps
    /// a longer key with the same prefix from matching. A missing file, section or key gives null.
    /// </summary>
    private static string ReadIni(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        string cur = null;
        foreach (string l in File.ReadAllLines(path))
        {
            string t = l.Trim();
            // Any line starting with [ opens a new section, so keys are only searched between the
            // wanted header and the next one.
            if (t.StartsWith("[")) cur = t;
            else if (cur == "[" + section + "]" && t.StartsWith(key + "=")) return t.Substring(key.Length + 1);
        }
        return null;
    }

    // remplace ou ajoute des clés dans une section, sans toucher au reste du fichier
    private static void WriteIni(string path, string section, params string[] kv)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        // A missing section is appended at the end, after a blank line when the file isn't empty.
        if (start < 0) { if (lines.Count > 0) lines.Add(""); lines.Add("[" + section + "]"); start = lines.Count - 1; }
        // end is the next header line, or the end of the file.
        int end = lines.FindIndex(start + 1, l => l.StartsWith("["));
        if (end < 0) end = lines.Count;
        while (end > start + 1 && lines[end - 1].Trim() == "") end--;
        // Trailing blank lines are left outside the range, so new keys follow the section's last
        // key. Pairs are read two at a time, and an odd last name is ignored. Example: [A] with
        // k=1 and kv (k, 2, m, 3) gives k=2, then inserts m=3.
        for (int i = 0; i + 1 < kv.Length; i += 2)
        {
            // The search stays within the section, so the same key in another section is
            // untouched. end++ keeps the range covering lines just inserted.
            int at = lines.FindIndex(start + 1, end - start - 1, l => l.StartsWith(kv[i] + "="));
            if (at >= 0) lines[at] = kv[i] + "=" + kv[i + 1];
            else lines.Insert(end++, kv[i] + "=" + kv[i + 1]);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written back whole as UTF-8 with BOM.
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }
}
