/*
 * Watches for the game process and its local live API on a background thread, turning each match
 * into a saved game record and driving an OBS recording alongside it. Start reads the rec.json
 * marker left by an earlier run, so an unfinished recording can be resumed or stopped, then starts
 * Loop, which calls Tick under gameLock every one or two seconds. Tick moves lolState through
 * client, loading, in-game and post-game states. StartGame, UpdateGame and Finish create, refresh
 * and close the record, while StartRecording, Sync and StopRecording start the capture, measure
 * the offset between game time and video time, and rename the final file. gameLock guards the game
 * fields and obsLock guards the OBS connection; Snapshot and the live field give the interface its
 * view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;

class Recorder
{
    /// <summary>
    /// Marker whose presence means this program started a recording that has not been stopped yet:
    /// StartRecording writes it, StopRecording deletes it, and Start reads it to recover after a
    /// crash.
    /// </summary>
    private static string RecFile { get { return Path.Combine(Program.LocalDir, "rec.json"); } }

    private Thread thread;
    /// <summary>
    /// Volatile because Shutdown sets it from another thread, while Loop and the retry loop in
    /// Prepare read it.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Held by Loop around each Tick and by Shutdown, so the two threads never run Finish or
    /// StopRecording on the same game at the same time.
    /// </summary>
    private readonly object gameLock = new object();
    private readonly ObsClient obs = new ObsClient();
    private readonly object obsLock = new object();

    /// <summary>
    /// Values set here are "absent", "client", "chargement", "jeu", "fin", "ignoré" and
    /// "spectateur". It is volatile because InGame and Snapshot read it from other threads.
    /// </summary>
    private volatile string lolState = "absent";
    private string obsState = "inconnu";          // connecté, fermé, pas installé, non configuré, erreur, enregistre
    private string obsError;
    /// <summary>
    /// Time of the last real connection attempt; KeepObsStatus uses it to retry at most every 15 s.
    /// </summary>
    private DateTime obsCheckedAt = DateTime.MinValue;

    private Dictionary<string, object> game;
    private string gameId;
    private double gameTime;
    private DateTime gameTimeAt;
    private DateTime lastPlayers = DateTime.MinValue;
    private DateTime lastSync = DateTime.MinValue;
    private DateTime lastSave = DateTime.MinValue;
    /// <summary>
    /// Starts at -1 so the first event read of a game always counts as a change, even with zero
    /// events, which forces the result and multikill scan and a save.
    /// </summary>
    private int lastEventCount = -1;
    /// <summary>
    /// Consecutive gamestats failures, reset on any success. At 1 s per tick, 15 failures give
    /// about 15 s of grace before Finish. Finish only does its last read while this is 0.
    /// </summary>
    private int apiFails;
    /// <summary>
    /// Consecutive ticks with no player identity; after 4 the game is treated as spectated.
    /// </summary>
    private int activeFails;
    /// <summary>
    /// UTC time the GameEnd event was first seen. Finish uses it to choose "terminée" over
    /// "interrompue", and the stopDelay setting counts from it.
    /// </summary>
    private DateTime? endSeenAt;
    /// <summary>
    /// Once set, Tick ignores the running game until its process disappears. Only the branch for a
    /// missing process (or three API failures in test mode) clears it.
    /// </summary>
    private bool skipUntilGone;
    private string skipReason;
    /// <summary>
    /// True once Prepare has run for the current game session; it is cleared after RestoreObs so
    /// the next session prepares again.
    /// </summary>
    private bool prepared;
    private bool obsLaunchedForClient;              // on a deja essaye de demarrer OBS cette session de client
    /// <summary>
    /// Set once and not reset here, so Results.Backfill runs at most once per run of the program.
    /// </summary>
    private bool resultsChecked;
    /// <summary>
    /// Measured [game time, video time] pairs. StartGame reloads them from the record on resume, so
    /// the median keeps measurements taken before a crash.
    /// </summary>
    private readonly List<object> syncs = new List<object>();

    private bool recByUs;                 // le rec est le notre (sans ca on le signale et on s'efface)
    /// <summary>
    /// UTC start of our recording. Guard uses it for the 3 h limit and FindRecentVideo uses it for
    /// its search window.
    /// </summary>
    private DateTime recStartedAt;
    private string recGameId;

    // la derniere lecture de l'API du jeu, pour l'interface (approximatif, le fichier fait foi)
    private volatile Dictionary<string, object> live;

    /// <summary>
    /// Read without gameLock, so callers may see a value that is just changing.
    /// </summary>
    public string CurrentId { get { return gameId; } }
    /// <summary>
    /// Also true during the loading screen, before a record exists.
    /// </summary>
    public bool InGame { get { return game != null || lolState == "chargement"; } }

    /// <summary>
    /// Any object parsed from the marker is taken as our own recording. An unreadable startedAt
    /// falls back to now, which moves the 3 h guard and the video search window forward. Any
    /// exception while reading is swallowed, so a corrupt marker does not stop the thread from
    /// starting.
    /// </summary>
    public void Start()
    {
        try
        {
            string content = File.Exists(RecFile) ? File.ReadAllText(RecFile) : null;
            Dictionary<string, object> r = content == null ? null : JsonHelper.Obj(content);
            if (r != null)
            {
                recByUs = true;
                recGameId = JsonHelper.Str(r, "gameId");
                DateTime t;
                // RoundtripKind keeps the UTC kind of the "o" format written by StartRecording.
                recStartedAt = DateTime.TryParse(JsonHelper.Str(r, "startedAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out t) ? t : DateTime.UtcNow;
                Log.Write("Rec d'une session précédente trouvé (game " + recGameId + ").");
            }
        }
        catch { }
        // Background thread, so it does not keep the process alive; Shutdown stops it through the
        // stopping flag.
        thread = new Thread(Loop);
        thread.IsBackground = true;
        thread.Name = "enregistreur";
        thread.Start();
    }

    /// <summary>
    /// Sets stopping first so that Loop and the retry loop in Prepare wind down, then waits on
    /// gameLock for any running Tick. An active game is finished, which also stops the recording; a
    /// leftover recording with no game is stopped, so its file is still renamed and attached to the
    /// record named in the marker.
    /// </summary>
    public void Shutdown()
    {
        stopping = true;
        lock (gameLock)
        {
            if (game != null) Finish("fermeture de Riftplay");
            else if (recByUs) StopRecording(null);       // on n'abandonne pas le fichier
        }
        lock (obsLock) obs.Close();
    }

    // --------------------------------------------------------------- boucle

    private void Loop()
    {
        // Each pass runs Tick and rebuilds live under gameLock; an exception is logged and the
        // loop carries on.
        while (!stopping)
        {
            try
            {
                lock (gameLock)
                {
                    Tick();
                    // on calcule la version "joli" pour l'interface ici, dans le thread
                    var g = game;
                    if (g == null) live = null;
                    else
                    {
                        Dictionary<string, object> v = JsonHelper.GetDictionary(g, "video");
                        Dictionary<string, object> k = JsonHelper.GetDictionary(g, "kda");
                        live = JsonHelper.New(
                            "id", gameId, "champion", JsonHelper.Str(g, "champion"), "championKey", JsonHelper.Str(g, "championKey"),
                            "gameTime", Math.Round(gameTime, 0),
                            "kda", k == null ? null : new Dictionary<string, object>(k),
                            "rec", recByUs,
                            "videoStatus", JsonHelper.Str(v, "status"), "videoError", JsonHelper.Str(v, "error"));
                    }
                }
            }
            catch (Exception e) { Log.Write("Enregistreur : " + e.ToString()); }
            // Polls every 1 s while a game is loading or running, and every 2 s otherwise.
            Thread.Sleep(game != null || lolState == "chargement" ? 1000 : 2000);
        }
    }

    /// <summary>
    /// Only the count of matching processes matters, so each Process handle is disposed at once.
    /// </summary>
    private static bool Running(string name)
    {
        Process[] ps = Process.GetProcessesByName(name);
        foreach (Process p in ps) p.Dispose();
        return ps.Length > 0;
    }

    /// <summary>
    /// One polling step. It handles OBS launch and the results backfill while only the client runs,
    /// then the missing-process case, then loading, then the start of a game, and finally the
    /// per-tick update and Guard.
    /// </summary>
    private void Tick()
    {
        // SkipProcessCheck acts as if the game process exists; TestMode acts as if no client is
        // running.
        bool lol = Program.SkipProcessCheck || Running("League of Legends");
        bool client = !Program.TestMode && (Running("LeagueClientUx") || Running("LeagueClient"));

        // OBS au lancement du client, pas a la game. On ne bloque pas dessus : s'il n'est
        // pas pret quand la game commence, Prepare() reessaiera.
        if (client && !lol && !Program.TestMode && Settings.Bool("obsLaunch") && !obsLaunchedForClient)
        {
            // Set before the checks so the launch is tried once per client session, even when OBS
            // is not found. It is cleared once both the client and the game are gone.
            obsLaunchedForClient = true;
            // OBS is launched only if it is installed and not already running; with obsAuto on,
            // its websocket configuration must also be ready.
            if (ObsSetup.FindExe() != null && !ObsSetup.IsRunning())
                // pas de config websocket ecrite : OBS ouvrirait son assistant, gele devant
                // le splash du jeu. On attend "Configurer OBS" (parametres, etat rouge).
                if (!Settings.Bool("obsAuto") || ObsSetup.WebsocketReady()) ObsSetup.Launch();
        }
        if (!client && !lol) obsLaunchedForClient = false;

        // resultats : des la premiere seconde du client
        if (client && !lol && !resultsChecked)
        {
            resultsChecked = true;
            Results.Backfill();
        }

        // With no game process, any open game is finished, OBS settings are restored, and skip
        // flags are cleared. Guard then stops a leftover recording, since lolState is no longer
        // "chargement", and KeepObsStatus keeps the OBS status current for the interface.
        if (!lol)
        {
            if (game != null) Finish("game fermée");
            if (prepared) { RestoreObs(); prepared = false; }
            skipUntilGone = false; skipReason = null;
            lolState = client ? "client" : "absent";
            Guard();
            KeepObsStatus(client);
            return;
        }

        int status;
        // gamestats is null while the loading screen shows, or when the API does not answer.
        var stats = Live("gamestats", out status) as Dictionary<string, object>;
        if (stats == null)
        {
            if (game != null)
            {
                // on a peut-etre perdu l'API une seconde : on tient 15 s avant de conclure
                apiFails++;
                // About 15 s without data ends the game with the reason "plus de données du jeu".
                if (apiFails >= 15) Finish("plus de données du jeu");
            }
            else
            {
                if (Program.SkipProcessCheck)
                {
                    // en test il n'y a pas de vrai jeu : on consomme le drapeau
                    if (++apiFails >= 3) { skipUntilGone = false; skipReason = null; if (prepared) { RestoreObs(); prepared = false; } }
                    lolState = "absent";
                }
                else lolState = skipUntilGone ? "fin" : "chargement";
                if (!Program.SkipProcessCheck && !prepared && !skipUntilGone) Prepare();
            }
            Guard();
            return;
        }
        // The timestamp goes with gameTime so StartRecording can extrapolate the current game time
        // later.
        apiFails = 0;
        gameTime = JsonHelper.Num(stats, "gameTime", 0);
        gameTimeAt = DateTime.UtcNow;

        if (game == null)
        {
            // game deja ecartee (mode ignore, spectateur, fin) : rien jusqu'a la fermeture du jeu
            if (skipUntilGone)
            {
                // Keeps reporting why the game was skipped, with "fin" as the default.
                lolState = skipReason ?? "fin";
                Guard(); return;
            }
            string mode = JsonHelper.Str(stats, "gameMode") ?? "";
            // An ignored mode is skipped for the rest of this game process; no record and no
            // recording are made.
            if (Settings.IgnoredModes.Contains(mode))
            {
                skipUntilGone = true; skipReason = "ignoré"; lolState = "ignoré";
                Log.Write("Mode " + mode + " ignoré.");
                return;
            }
            var act = Live("activeplayer", out status) as Dictionary<string, object>;
            // A player with neither riotId nor summonerName means spectator or replay. Four misses
            // in a row (about 4 s) confirm it; until then each tick just retries.
            if (act == null || (JsonHelper.Str(act, "riotId") == null && JsonHelper.Str(act, "summonerName") == null))
            {
                if (++activeFails >= 4) { skipUntilGone = true; skipReason = "spectateur"; lolState = "spectateur"; Log.Write("Spectateur ou replay : pas d'enregistrement."); }
                return;
            }
            activeFails = 0;
            // StartGame builds the record, then UpdateGame runs in the same tick.
            StartGame(stats, act);
        }
        UpdateGame();
        Guard();
    }

    // ------------------------------------------------------------- l'API

    private static object Live(string endpoint, out int status)
    {
        // status stays 0 when no HTTP response arrives. Non-success codes come through
        // WebException, and their status is kept while the result is null.
        status = 0;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(Program.LiveUrl + endpoint);
            // Short timeouts keep one tick within a few seconds even when the game hangs. A null
            // Proxy sends the local request directly.
            req.Timeout = 1500; req.ReadWriteTimeout = 2000; req.Proxy = null;
            req.KeepAlive = true;
            req.ServerCertificateValidationCallback = AcceptLocalRiot;
            using (var response = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)response.StatusCode;
                return JsonHelper.Read(sr.ReadToEnd());
            }
        }
        catch (WebException we)
        {
            var r = we.Response as HttpWebResponse;
            if (r != null) { status = (int)r.StatusCode; r.Close(); }
            return null;
        }
        catch { return null; }
    }

    // l'API du jeu sur le port 2999 : un certificat auto-signe, mais local
    private static bool AcceptLocalRiot(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
    {
        if (errors == System.Net.Security.SslPolicyErrors.None) return true;
        var req = sender as HttpWebRequest;
        return req != null && req.RequestUri.Host == "127.0.0.1" && req.RequestUri.Port == 2999;
    }

    // ------------------------------------------------------------ la game

    private void StartGame(Dictionary<string, object> stats, Dictionary<string, object> active)
    {
        // A new id is made first and replaced only when a crashed recording can be resumed.
        DateTime now = DateTime.Now; // l'identifiant est dans l'heure locale (comme le nom du fichier)
        gameId = Games.NewId(now);
        // If the marker's record is still "en cours", the game continues under that id, so the
        // video keeps matching it.
        if (recByUs && recGameId != null)
        {
            // le rec a survecu a un plantage : on reprend la fiche restee en cours
            var prev = Games.Load(recGameId);
            if (prev != null && JsonHelper.Str(prev, "status") == "en cours") gameId = recGameId;
        }

        string player = JsonHelper.Str(active, "riotId") ?? JsonHelper.Str(active, "summonerName");
        // A record already on disk for the id is reused, with its events, syncs and user edits.
        game = Games.Load(gameId);
        bool resumed = game != null;
        // New record with empty lists, user fields unset and video "en attente".
        if (!resumed) game = JsonHelper.New(
            "id", gameId, "app", "Riftplay " + Program.Version,
            "startedAt", Games.Now(),
            "mode", JsonHelper.Str(stats, "gameMode"), "mapNumber", JsonHelper.Num(stats, "mapNumber", 0), "mapName", JsonHelper.Str(stats, "mapName"),
            "player", JsonHelper.New("riotId", player, "gameName", JsonHelper.Str(active, "riotIdGameName"), "summonerName", JsonHelper.Str(active, "summonerName")),
            "status", "en cours", "events", new object[0], "players", new object[0],
            "video", JsonHelper.New("status", "en attente"),
            "notes", new Dictionary<string, object>(), "custom", new object[0], "clips", new object[0],
            "star", false, "note", "");
        syncs.Clear();
        foreach (object s in JsonHelper.List(JsonHelper.GetDictionary(game, "video"), "syncs")) syncs.Add(s);
        // Per-game counters are reset; MinValue forces the first players and sync reads at once.
        endSeenAt = null; lastEventCount = -1; lastPlayers = lastSync = DateTime.MinValue;
        lolState = "jeu";

        Log.Write((resumed ? "Reprise de la game " : "Nouvelle game ") + gameId + " (" + JsonHelper.Str(stats, "gameMode") + ", " + player + ", t=" + gameTime.ToString("0.0", CultureInfo.InvariantCulture) + " s).");
        UpdatePlayers();
        UpdateEvents();
        // Saved before recording starts, so the record exists on disk even if OBS stalls. It is
        // saved again afterwards to store the video status StartRecording sets.
        SaveGame();

        // When the marker belongs to this game, the recording that survived the crash continues
        // and none is started.
        if (recByUs && gameId == recGameId) Log.Write("Le rec continue.");
        else StartRecording();
        SaveGame();
        lastSave = DateTime.UtcNow;
    }

    // sauvegarde sans ecraser ce qui a pu venir d'ailleurs : etoile, notes et moments eclair
    // sont editables a tout moment, y compris pendant la partie de LoL
    private void SaveGame()
    {
        // Under Games.Lock, user-editable keys from the disk copy overwrite the in-memory ones
        // before saving. For example, a star set in the interface during the match is true on disk
        // but false in memory; it is copied in and kept instead of being erased.
        lock (Games.Lock)
        {
            var cur = Games.Load(gameId);
            if (cur != null)
                foreach (var k in new[] { "star", "note", "notes", "custom", "clips" })
                    if (cur.ContainsKey(k)) game[k] = cur[k];
            Games.Save(game);
        }
    }

    private void UpdateGame()
    {
        // Events are read every tick; players every 5 s and once more after the end is seen
        // (lastPlayers older than endSeenAt); sync every 5 s; save every 10 s.
        DateTime now = DateTime.UtcNow;

        // evenements : a chaque tour
        UpdateEvents();

        // joueurs : toutes les 5 s, et encore une fois apres la fin vue
        if ((now - lastPlayers).TotalSeconds >= 5 || (endSeenAt != null && lastPlayers < endSeenAt.Value))
            UpdatePlayers();

        // correspondance avec le rec d'OBS toutes les 5 s
        if (recByUs && (now - lastSync).TotalSeconds >= 5) Sync();

        // duree provisoire
        game["duration"] = Math.Round(gameTime, 1);

        // toute les 10 s, pour ne pas user le disque
        if ((now - lastSave).TotalSeconds >= 10) { SaveGame(); lastSave = now; }

        // With stopDelay at 10 and the end seen at time T, Finish runs on the first tick at or
        // after T+10. skipUntilGone then keeps the same game process from opening a new record.
        if (endSeenAt != null && (now - endSeenAt.Value).TotalSeconds >= Settings.Num("stopDelay"))
        {
            Finish("fin de la game");
            // plus de sondage jusqu'a la fermeture du jeu
            skipUntilGone = true; skipReason = "fin"; lolState = "fin";
        }
    }

    private void UpdateEvents()
    {
        int status;
        // The event list is replaced whole on each read; a failed read keeps the previous list.
        var data = Live("eventdata", out status) as Dictionary<string, object>;
        object[] events = JsonHelper.GetArray(data, "Events");
        if (events == null) return;
        game["events"] = events;
        // Only a change in count triggers the result scan, the multikill update and an immediate
        // save.
        if (events.Length != lastEventCount)
        {
            lastEventCount = events.Length;
            foreach (var e in events.OfType<Dictionary<string, object>>())
                if (JsonHelper.Str(e, "EventName") == "GameEnd")
                {
                    // on garde le resultat meme si le rec n'a pas demarre
                    game["result"] = JsonHelper.Str(e, "Result");
                    // Result is rewritten on each scan, but the end time is taken only once, so
                    // the stop delay is not pushed back.
                    if (endSeenAt == null)
                    {
                        endSeenAt = DateTime.UtcNow;
                        Log.Write("Fin de game détectée (" + JsonHelper.Str(e, "Result") + ") à t=" + JsonHelper.Num(e, "EventTime", 0).ToString("0", CultureInfo.InvariantCulture) + " s.");
                    }
                }
            // plus grosse serie d'eliminations du joueur
            game["multikill"] = MaxMultikill(events);
            SaveGame(); lastSave = DateTime.UtcNow;
        }
    }

    // pseudos sous lesquels le joueur apparait dans les evenements : Riot ID complet
    // et sans le tag, nom de jeu, nom d'invocateur
    private HashSet<string> MyNames()
    {
        // Case-insensitive. Each name also adds its part before '#', so "Abc#123" adds both
        // "Abc#123" and "Abc"; a name starting with '#' adds nothing extra.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var player = JsonHelper.GetDictionary(game, "player");
        foreach (string key in new[] { "riotId", "gameName", "summonerName" })
        {
            string v = JsonHelper.Str(player, key);
            if (string.IsNullOrEmpty(v)) continue;
            names.Add(v);
            int hash = v.IndexOf('#');
            if (hash > 0) names.Add(v.Substring(0, hash));
        }
        return names;
    }

    /// <summary>
    /// Highest KillStreak among Multikill events whose killer is one of the player's names; 0 when
    /// there are none.
    /// </summary>
    private int MaxMultikill(object[] events)
    {
        var names = MyNames();
        int max = 0;
        foreach (var e in events.OfType<Dictionary<string, object>>())
            if (JsonHelper.Str(e, "EventName") == "Multikill" && names.Contains(JsonHelper.Str(e, "KillerName") ?? ""))
                max = Math.Max(max, (int)JsonHelper.Num(e, "KillStreak", 0));
        return max;
    }

    private void UpdatePlayers()
    {
        // Set before the request, so a failed read also waits 5 s before the next try.
        lastPlayers = DateTime.UtcNow;
        int status;
        var list = Live("playerlist", out status) as object[];
        if (list == null) return;
        var me = MyNames();
        var players = new List<object>();
        foreach (var p in list.OfType<Dictionary<string, object>>())
        {
            string raw = JsonHelper.Str(p, "rawChampionName") ?? "";
            // The champion key comes from rawChampionName after its prefix. Otherwise it is
            // championName without spaces or apostrophes, so "A'b C" becomes "AbC".
            string key = raw.StartsWith("game_character_displayname_") ? raw.Substring("game_character_displayname_".Length)
                : (JsonHelper.Str(p, "championName") ?? "").Replace(" ", "").Replace("'", "");
            var scores = JsonHelper.GetDictionary(p, "scores") ?? new Dictionary<string, object>();
            var items = JsonHelper.List(p, "items").OfType<Dictionary<string, object>>()
                .Select(i => (object)JsonHelper.Num(i, "itemID", 0)).ToArray();
            var entry = JsonHelper.New(
                "riotId", JsonHelper.Str(p, "riotId"), "gameName", JsonHelper.Str(p, "riotIdGameName"), "summonerName", JsonHelper.Str(p, "summonerName"),
                "champion", JsonHelper.Str(p, "championName"), "championKey", key,
                "team", JsonHelper.Str(p, "team"), "position", JsonHelper.Str(p, "position"),
                "isBot", JsonHelper.Bool(p, "isBot", false),
                "skin", JsonHelper.Num(p, "skinID", 0), "level", JsonHelper.Num(p, "level", 0),
                "items", items,
                "scores", JsonHelper.New("kills", JsonHelper.Num(scores, "kills", 0), "deaths", JsonHelper.Num(scores, "deaths", 0), "assists", JsonHelper.Num(scores, "assists", 0),
                 "cs", JsonHelper.Num(scores, "creepScore", 0), "ward", JsonHelper.Num(scores, "wardScore", 0)));
            players.Add(entry);
            // Any of the three names identifies the player. That entry's champion, skin, team and
            // kda are copied to the top of the record.
            if (me.Contains(JsonHelper.Str(p, "riotId") ?? "") || me.Contains(JsonHelper.Str(p, "riotIdGameName") ?? "") ||
                me.Contains(JsonHelper.Str(p, "summonerName") ?? ""))
            {
                game["champion"] = JsonHelper.Str(p, "championName");
                game["championKey"] = key;
                game["skin"] = JsonHelper.Num(p, "skinID", 0);
                game["team"] = JsonHelper.Str(p, "team");
                game["kda"] = JsonHelper.New("k", JsonHelper.Num(scores, "kills", 0), "d", JsonHelper.Num(scores, "deaths", 0), "a", JsonHelper.Num(scores, "assists", 0), "cs", JsonHelper.Num(scores, "creepScore", 0));
            }
        }
        // The whole list is replaced on each successful read.
        game["players"] = players;
    }

    /// <summary>
    /// Does nothing without a game. A last read of events and players happens only while the API
    /// still answers. The record is saved before StopRecording, so a slow stop cannot lose the
    /// final state, and again after it to store the video. A missing result is handed to
    /// Results.ResolveLater, and a valid video to Highlights.After. Then the state is cleared and
    /// OBS is restored.
    /// </summary>
    private void Finish(string reason)
    {
        if (game == null) return;
        Log.Write("Fin de l'enregistrement de la game " + gameId + " : " + reason + ".");
        // derniere lecture pour capter le resultat de fin de partie
        if (apiFails == 0) { UpdateEvents(); UpdatePlayers(); }

        game["duration"] = Math.Round(gameTime, 1);
        game["status"] = endSeenAt != null ? "terminée" : "interrompue";
        game["endReason"] = reason;
        SaveGame();

        if (recByUs) StopRecording(game);
        SaveGame();

        if (JsonHelper.Str(game, "result") == null) Results.ResolveLater(gameId);
        if (JsonHelper.Str(JsonHelper.GetDictionary(game, "video"), "status") == "ok") Highlights.After(gameId);

        game = null; gameId = null; endSeenAt = null; live = null;
        RestoreObs();
        prepared = false;
        // Cleanup runs on its own background thread so the polling loop is not held up.
        new Thread(Games.Cleanup) { IsBackground = true }.Start();
    }

    // -------------------------------------------------------------- OBS

    private bool EnsureObs(int timeoutMs)
    {
        // The fast path returns when already connected. Otherwise it records in obsState and
        // obsError why there is no connection, for Snapshot and for the video errors. TestMode
        // skips the process check, and an OBS URL override skips the websocket configuration
        // check.
        lock (obsLock)
        {
            if (obs.Connected) return true;
            if (!Program.TestMode && !ObsSetup.IsRunning())
            {
                obsState = ObsSetup.FindExe() == null ? "pas installé" : "fermé";
                obsError = null;
                return false;
            }
            // OBS lance mais sans OBS-WebSocket configure (premier lancement apres l'install) :
            // OBS attendrait en silence devant le splash du jeu. On s'arrete la, clairement.
            if (Settings.Bool("obsAuto") && !ObsSetup.WebsocketReady() && string.IsNullOrEmpty(Program.ObsUrlOverride))
            {
                obsState = "non configuré";
                obsError = "Clique sur « Configurer OBS » dans les réglages.";
                return false;
            }
            string url = ObsSetup.Url(), pw = ObsSetup.Password();
            bool ok = obs.Connect(url, pw, timeoutMs);
            // Only real connection attempts update this time, which throttles KeepObsStatus.
            obsCheckedAt = DateTime.UtcNow;
            obsState = ok ? "connecté" : "erreur";
            obsError = ok ? null : obs.LastError;
            if (!ok) Log.Write("Connexion à OBS impossible : " + obs.LastError);
            return ok;
        }
    }

    /// <summary>
    /// Runs only while the client is open and no recording of ours is active. It refreshes the
    /// connected state, and when disconnected retries at most every 15 s with a 3 s timeout.
    /// </summary>
    private void KeepObsStatus(bool clientProc)
    {
        if (!clientProc || recByUs) return;
        lock (obsLock) { if (obs.Connected) { obsState = "connecté"; return; } }
        if ((DateTime.UtcNow - obsCheckedAt).TotalSeconds < 15) return;
        EnsureObs(3000);
    }

    // bouton "Tester" des equipements
    public Dictionary<string, object> TestObs()
    {
        // The connection is closed and the throttle reset, so the test always makes a fresh
        // connection and reports its state and error.
        lock (obsLock) { obs.Close(); obsCheckedAt = DateTime.MinValue; }
        bool ok = EnsureObs(5000);
        return JsonHelper.New("ok", ok, "state", obsState, "error", obsError,
            "obsVersion", ok ? obs.ObsVersion : null);
    }

    private void Prepare()
    {
        // Set first, so Prepare runs once per session even when obsAuto is off or OBS never
        // answers.
        prepared = true;
        if (!Settings.Bool("obsAuto")) return;
        // le prelancement se fait a l'ouverture du client : OBS peut ne pas etre pret
        // quand la game commence. On reessaie ici jusqu'a ce qu'il reponde.
        for (int spins = 0; !EnsureObs(4000) && spins++ < 10 && ObsSetup.IsRunning() && !stopping; )
            Thread.Sleep(1500);
        if (!obs.Connected) return;

        // pas de profil ni de scene sous les pieds d'un rec ou d'un live en cours
        string err;
        int code;
        var rs = obs.Request("GetRecordStatus", null, 5000, out err, out code);
        var ss = obs.Request("GetStreamStatus", null, 5000);
        // A failed status query counts as busy, as does an active recording or stream; the profile
        // and scene are then left alone.
        if (rs == null || JsonHelper.Bool(rs, "outputActive", false) || JsonHelper.Bool(ss, "outputActive", false))
        { Log.Write("OBS est déjà occupé (rec ou live) : profil inchangé."); return; }

        string problem;
        // A non-null message means setup failed and is shown as obsError; otherwise the out text
        // is logged.
        string msg = ObsSetup.EnsureProfileAndScene(obs, false, out problem);
        if (msg != null) { obsError = msg; Log.Write("Préparation d'OBS : " + msg); }
        else Log.Write("OBS prêt pour la game : " + problem);
    }

    private void RestoreObs()
    {
        // Skipped when obsAuto is off or while our recording runs, so a recording never loses its
        // profile.
        if (!Settings.Bool("obsAuto") || recByUs) return;   // jamais sous les pieds d'un rec / choix utilisateur
        lock (obsLock)
        {
            if (!obs.Connected) return;
            ObsSetup.Restore(obs);
        }
    }

    /// <summary>
    /// Each refusal fills video status and error and returns without touching OBS further.
    /// </summary>
    private void StartRecording()
    {
        var video = JsonHelper.GetDictionary(game, "video");

        // OBS n'a pas de reserve d'espace : pas d'enregistrement si le disque est presque plein
        double free = Desktop.FreeGb(Settings.VideosDir);
        // A negative value means free space is unknown and the check is skipped. For example, with
        // minFreeGb at 10 and 4.3 GB free, the message shows "4.3".
        if (free >= 0 && free < Settings.Num("minFreeGb"))
        {
            video["status"] = "absente"; video["error"] = "Disque presque plein (" + free.ToString("0.#", CultureInfo.InvariantCulture) + " Go libres) : pas d'enregistrement.";
            Log.Write((string)video["error"]); return;
        }

        if (!prepared) Prepare();
        if (!EnsureObs(4000))
        {
            video["status"] = "absente"; video["error"] = obsState == "pas installé" ? "OBS n'est pas installé." : obsState == "fermé" ? "OBS était fermé." : "OBS : " + obsError;
            return;
        }
        string err; int code;
        var rs = obs.Request("GetRecordStatus", null, 5000, out err, out code);
        if (rs == null) { video["status"] = "absente"; video["error"] = "OBS : " + err; return; }
        // An OBS recording already running belongs to something else; it is neither stopped nor
        // taken over.
        if (JsonHelper.Bool(rs, "outputActive", false))
        {
            // il enregistrait deja "pour quelque chose" : on ne touche pas a ce fichier
            video["status"] = "absente";
            video["error"] = "OBS enregistrait déjà quand la game a commencé : Riftplay n'a pas touché à cet enregistrement.";
            return;
        }

        string oldDir = null;
        // With obsAuto off, the record directory is pointed at VideosDir only for the start of the
        // recording, then set back to the user's directory. With obsAuto on, the directory is not
        // changed here.
        bool own = !Settings.Bool("obsAuto");
        if (own)
        {
            // les videos vont dans le dossier de Riftplay le temps du rec
            try { Directory.CreateDirectory(Settings.VideosDir); } catch { }
            var dir = obs.Request("GetRecordDirectory", null, 5000);
            oldDir = JsonHelper.Str(dir, "recordDirectory");
            obs.Request("SetRecordDirectory", JsonHelper.New("recordDirectory", Settings.VideosDir), 5000);
        }

        // la confirmation arrive par l'evenement RecordStateChanged
        lock (obs.StateLock) obs.RecordState = null;
        var r = obs.Request("StartRecord", null, 8000, out err, out code);
        if (r == null)
        {
            video["status"] = "absente"; video["error"] = "OBS n'a pas pu démarrer l'enregistrement : " + err;
            if (own && oldDir != null) obs.Request("SetRecordDirectory", JsonHelper.New("recordDirectory", oldDir), 5000);
            Log.Write((string)video["error"]); return;
        }
        // Ownership and the marker are written as soon as OBS accepts the request, so a crash
        // after this point lets Start recover the recording.
        recByUs = true;
        recStartedAt = DateTime.UtcNow;
        recGameId = gameId;
        File.WriteAllText(RecFile, JsonHelper.Write(JsonHelper.New("gameId", gameId, "startedAt", recStartedAt.ToString("o", CultureInfo.InvariantCulture))), new UTF8Encoding(false));

        // Waits up to 10 s; without confirmation the recording is still treated as started and
        // only the log notes it.
        bool confirmed = obs.WaitRecordState("OBS_WEBSOCKET_OUTPUT_STARTED", 10000);
        if (own && oldDir != null) obs.Request("SetRecordDirectory", JsonHelper.New("recordDirectory", oldDir), 5000);

        video["status"] = "enregistrement";
        video["recStartedAt"] = Games.Now();                 // syncs relatifs a cet instant
        video["audioMode"] = own ? null : Settings.Str("audioMode");
        // Game time is extrapolated from the last gamestats read. For example, 12.0 s read 0.6 s
        // ago gives 12.6.
        video["gameTimeAtStart"] = Math.Round(gameTime + (DateTime.UtcNow - gameTimeAt).TotalSeconds, 2);
        obsState = "enregistre";
        Log.Write("Rec lancé" + (confirmed ? "" : " (confirmation d'OBS non reçue)") + " à t=" + gameTime.ToString("0.0", CultureInfo.InvariantCulture) + " s.");
        // A first offset measurement is taken right after the start.
        Sync();
    }

    // correspondance du temps de jeu avec le rec d'OBS, mediane sur les mesures
    private void Sync()
    {
        // Set first, so failed measurements are also spaced 5 s apart.
        lastSync = DateTime.UtcNow;
        if (!EnsureObs(3000)) return;
        // on compte la moitie du temps de la requete OBS entre les deux lectures
        int status;
        var stats = Live("gamestats", out status) as Dictionary<string, object>;
        if (stats == null) return;
        DateTime t1 = DateTime.UtcNow;
        double g = JsonHelper.Num(stats, "gameTime", gameTime);
        var rs = obs.Request("GetRecordStatus", null, 3000);
        DateTime t2 = DateTime.UtcNow;
        if (rs == null || !JsonHelper.Bool(rs, "outputActive", false)) return;
        double obsTime = JsonHelper.Num(rs, "outputDuration", 0) / 1000.0;
        if (obsTime <= 0) return;
        // The game time is moved forward by half the OBS round trip. With g 300.00, a 0.2 s
        // request and a video at 290.50, the pair is [300.1, 290.5], an offset of 9.6.
        syncs.Add(new object[] { Math.Round(g + (t2 - t1).TotalSeconds / 2.0, 2), Math.Round(obsTime, 2) });
        // decalage : mediane des mesures
        var video = JsonHelper.GetDictionary(game, "video");
        video["syncs"] = syncs.ToArray();
        var offs = syncs.OfType<object[]>().Select(s => Convert.ToDouble(s[0], CultureInfo.InvariantCulture) - Convert.ToDouble(s[1], CultureInfo.InvariantCulture)).OrderBy(x => x).ToList();
        // Median of the sorted offsets at index Count/2, the upper middle for an even count: [9.5,
        // 9.6, 9.7, 12] gives 9.7, so one bad measurement does not move it.
        video["offset"] = Math.Round(offs[offs.Count / 2], 2);
    }

    /// <summary>
    /// g is the record that receives the video; null loads the record named in the marker.
    /// RecordPath is cleared before stopping, so an earlier stop's path cannot be picked up. The
    /// stop is sent only while OBS reports an active output.
    /// </summary>
    private void StopRecording(Dictionary<string, object> g)
    {
        string path = null;
        bool connected = EnsureObs(4000);
        if (connected)
        {
            lock (obs.StateLock) obs.RecordPath = null;
            var rs = obs.Request("GetRecordStatus", null, 5000);
            if (rs != null && JsonHelper.Bool(rs, "outputActive", false))
            {
                string err; int code;
                var r = obs.Request("StopRecord", null, 15000, out err, out code);
                // The response path is used first; if it is empty, the path from the stop event is
                // used after the wait.
                path = JsonHelper.Str(r, "outputPath");            // le chemin est dans la reponse des la requete, plus simple que l'evenement
                if (r == null) Log.Write("Arrêt du rec refusé : " + err);
                obs.WaitRecordState("OBS_WEBSOCKET_OUTPUT_STOPPED", 20000);
                lock (obs.StateLock)
                {
                    if (string.IsNullOrEmpty(path)) path = obs.RecordPath;
                }
            }
            else Log.Write("OBS n'enregistrait plus.");
        }
        // Ownership and the marker are always cleared, even when OBS is unreachable, so Guard does
        // not try to stop the same recording again.
        recByUs = false;
        try { File.Delete(RecFile); } catch { }
        obsState = connected ? "connecté" : obsState;

        if (g == null && recGameId != null) g = Games.Load(recGameId);
        recGameId = null;
        if (g == null) return;
        var video = JsonHelper.GetDictionary(g, "video") ?? new Dictionary<string, object>();
        g["video"] = video;

        // When OBS gave no existing file, the newest recent video in VideosDir is used instead.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // OBS a peut-etre ete ferme de force : on fouille les videos recentes
            path = FindRecentVideo();
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // The message depends on whether OBS could still be reached.
            video["status"] = "absente"; video["error"] = (connected ? "OBS n'a pas renvoyé de fichier." : "OBS s'est fermé pendant la game : vidéo introuvable.");
            Log.Write(JsonHelper.Str(video, "error")); return;
        }

        path = NiceName(g, path);
        video["path"] = path;
        video["status"] = "ok";
        try { video["size"] = new FileInfo(path).Length; } catch { }
        Log.Write("Vidéo enregistrée : " + path);
        // A record still "en cours", such as one recovered from a crash, becomes "interrompue".
        if (JsonHelper.Str(g, "status") == "en cours") g["status"] = "interrompue";
        // The current game is saved by its caller; any other record is saved here.
        if (!ReferenceEquals(g, game)) Games.Save(g);
    }

    private string FindRecentVideo()
    {
        try
        {
            string dir = Settings.VideosDir;
            if (!Directory.Exists(dir)) return null;
            // videos creees depuis le debut du rec, avec 30 s de marge
            DateTime since = recStartedAt.ToLocalTime().AddSeconds(-30);
            return new DirectoryInfo(dir).GetFiles().Where(f => Games.IsVideo(f.Name) && f.CreationTime >= since)
                .OrderByDescending(f => f.CreationTime).Select(f => f.FullName).FirstOrDefault();
        }
        catch { return null; }
    }

    // "2026-07-11 23h30 - Aatrox - Victoire.mkv", a repeter si le fichier est encore verrouille.
    internal static string NiceName(Dictionary<string, object> g, string path)
    {
        try
        {
            // If startedAt does not parse, t keeps its default value and the name gets that date.
            DateTimeOffset t; DateTimeOffset.TryParse(JsonHelper.Str(g, "startedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
            string result = JsonHelper.Str(g, "result") == "Win" ? "Victoire" : JsonHelper.Str(g, "result") == "Lose" ? "Défaite" : "Game";
            string name = t.ToString("yyyy-MM-dd HH'h'mm", CultureInfo.InvariantCulture) + " - " + (JsonHelper.Str(g, "champion") ?? "LoL") + " - " + result;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string dir = Path.GetDirectoryName(path), ext = Path.GetExtension(path);
            string candidate = Path.Combine(dir, name + ext);
            for (int i = 2; File.Exists(candidate) && i < 50; i++) candidate = Path.Combine(dir, name + " (" + i + ")" + ext);
            for (int i = 0; i < 10; i++)
            {
                try { File.Move(path, candidate); return candidate; }
                catch (IOException) { Thread.Sleep(1000); }
            }
        }
        catch (Exception e) { Log.Write("Renommage de la vidéo impossible : " + e.Message); }
        return path;
    }

    /// <summary>
    /// Applies only to our own recording. Without a game, it is stopped and OBS restored, except
    /// during loading in the first 30 s after this process started, when a recovered recording may
    /// still belong to the game being loaded. With a game, it stops after 180 minutes or under 2 GB
    /// free.
    /// </summary>
    private void Guard()
    {
        if (!recByUs) return;
        // un rec sans game est arrete, sauf juste apres le demarrage de Riftplay
        // pendant le chargement de la game
        double recMin = (DateTime.UtcNow - recStartedAt).TotalMinutes;
        if (game == null)
        {
            if (Process.GetCurrentProcess().StartTime > DateTime.Now.AddSeconds(-30) && lolState == "chargement") return;
            Log.Write("Garde-fou : rec sans game, arrêt."); StopRecording(null); RestoreObs(); return;
        }
        if (recMin > 180) { Log.Write("Garde-fou : rec de plus de 3 h, arrêt."); StopRecording(game); return; }
        double free = Desktop.FreeGb(Settings.VideosDir);
        // The error is set after the stop, so it stays on the record as the reason even when the
        // video is saved.
        if (free >= 0 && free < 2) { Log.Write("Garde-fou : disque plein, arrêt du rec."); StopRecording(game); JsonHelper.GetDictionary(game, "video")["error"] = "Rec arrêté : disque plein."; }
    }

    /// <summary>
    /// While our recording runs, "obs" reports "enregistre" whatever obsState holds. OBS counts as
    /// configured when obsAuto is off, the websocket is ready, or a URL override is given; TestMode
    /// reports OBS as installed and running.
    /// </summary>
    public Dictionary<string, object> Snapshot()
    {
        bool auto = Settings.Bool("obsAuto");
        return JsonHelper.New(
            "lol", lolState,
            "obs", recByUs ? "enregistre" : obsState,
            "obsError", obsError,
            "obsInstalled", Program.TestMode || ObsSetup.FindExe() != null,
            "obsRunning", Program.TestMode || ObsSetup.IsRunning(),
            "obsConfigured", !auto || ObsSetup.WebsocketReady() || !string.IsNullOrEmpty(Program.ObsUrlOverride),
            "game", live);
    }
}
