/*
 * Turns a recorded game into scored highlight scenes and then into clips. After queues a game id
 * and starts at most one background worker. Work takes ids in turn: Detect reads the game record,
 * scores the scenes and saves them under "highlights". MakeClip then cuts the chosen items by
 * their index in that saved list, so Detect must run first. Lock guards the queue, the worker
 * reference, the status text and Busy. Games.Lock guards each reload-and-save of the game record,
 * so concurrent writers reapply their change to the latest copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

// Moments forts d'une partie. Après l'enregistrement, un travail en arrière-plan bas priorité lit les événements du
// jeu (kills, multis, objectifs, vols) + les pics de voix au micro, les regroupe en scènes, les note et garde les
// meilleures (8 max), puis coupe les clips des mieux notées. Tant qu'une partie tourne, le travail se met en pause.
static class Highlights {
    /// <summary>
    /// Guards Pending, worker, state and Busy; every read or write of these four goes through it.
    /// </summary>
    static readonly object Lock = new object();
    /// <summary>
    /// Game ids waiting for analysis; an id already waiting is not queued again.
    /// </summary>
    static readonly Queue<string> Pending = new Queue<string>();
    static Thread worker;
    static string state;          // texte d'état (« clip 3/9 », « en pause »…)
    public static string State { get { lock (Lock) { return state; } } }   // ecrits sous verrou

    // On (re)programme l'analyse de cette partie.
    public static void After(string id)
    {
        if (Program.TestMode && !Program.ForceHighlights) return;  // pas d'enregistreur d'écran en test ; --moments-forts l'autorise
        if (!Settings.Bool("highlightsAuto") || !Settings.Bool("featClips")) return;
        lock (Lock)
        {
            // The id is queued before the liveness check, so a worker that is already running will
            // still dequeue it on a later pass.
            if (!Pending.Contains(id)) Pending.Enqueue(id);
            if (worker != null && worker.IsAlive) return;
            worker = new Thread(Work) { IsBackground = true, Name = "moments-forts", Priority = ThreadPriority.BelowNormal };
            worker.Start();
        }
    }

    static void SetState(string s) { lock (Lock) state = s; }
    // pendant une partie : on ne s'en mêle pas
    static void WaitNotInGame()
    {
        while (Program.Rec != null && Program.Rec.InGame)
        {
            SetState("en pause (game en cours)");
            Thread.Sleep(5000);
        }
    }

    static void Work()
    {
        while (true)
        {
            string id;
            lock (Lock)
            {
                // Clearing worker under the same lock as the empty check means After either sees a
                // live worker that will still dequeue, or starts a new one; no id is left
                // stranded.
                if (Pending.Count == 0) { worker = null; state = null; return; }
                id = Pending.Dequeue();
            }
            try
            {
                Thread.Sleep(3000);                 // le job du fichier (désentrelacé + remux + indexation) finit en premier
                WaitNotInGame();
                SetState("analyse");
                var h = Detect(id);
                // Null means the game record could not be loaded, and the id is dropped.
                if (h == null) continue;
                // réglé entre-temps ?
                if (!Settings.Bool("highlightsAuto") || !Settings.Bool("featClips")) continue;
                var items = JsonHelper.List(h, "items").OfType<Dictionary<string, object>>().ToList();
                int want = (int)Settings.Num("highlightsCount");
                // Keeps each item's position i, because MakeClip and the Busy keys refer to items
                // by that index. Takes the best "want" by score, then restores list order; scores
                // [20, 90, 50] with want 2 give indices 1 then 2. A count of zero or less picks
                // nothing.
                var pick = items.Select((m, i) => new { m, i })
                    .OrderByDescending(x => JsonHelper.Num(x.m, "score", 0))
                    .Take(want).OrderBy(x => x.i).ToList();
                var made = new List<string>();
                int done = 0;
                foreach (var p in pick)
                {
                    // Incremented before any skip, so the progress text reflects the position in
                    // pick even when a moment is busy elsewhere.
                    done++;
                    WaitNotInGame();
                    SetState("clip " + done + "/" + pick.Count);
                    string key = id + "#" + p.i, err;
                    // Same "id#index" key format as ClipAsync and BusyItems; if the screen is
                    // already cutting this moment, the worker leaves it alone.
                    lock (Lock) { if (!Busy.Add(key)) continue; }   // déjà en cours à la demande de l'écran
                    int ci;
                    try { ci = MakeClip(id, p.i, out err); }
                    finally { lock (Lock) Busy.Remove(key); }
                    if (ci < 0) { Log.Write("Moment fort non coupé : " + err); continue; }
                    // A moment whose clip already existed is counted too, because MakeClip returns
                    // the existing index.
                    made.Add(JsonHelper.Str(p.m, "title"));
                    // Montage automatique : pour chaque moment fort coupé, on lance aussi le montage (si l'outil
                    // et la voix sont installés). Secondaire : si le montage échoue, le clip plein, lui, est déjà là.
                    if (Settings.Bool("highlightsMontage") && Settings.Bool("featEdit"))
                        if (System.IO.File.Exists(Edit.ClaudePath ?? "") && Speech.Installed)
                        {
                            // Waits again because the montage may start long after the clip,
                            // possibly once a new game has begun.
                            WaitNotInGame();
                            SetState("montage " + done + "/" + pick.Count);
                            try { Edit.AutoMontage(id, ci); }
                            catch (Exception e) { Log.Write("Montage auto du moment fort impossible : " + e.Message); }
                        }
                }
                if (made.Count > 0)
                {
                    WaitNotInGame();
                    Tray.Notify(made.Count == 1 ? "1 moment fort prêt" : made.Count + " moments forts prêts",
                        string.Join(" · ", made));
                    Log.Write("Moments forts de la game " + id + " : " + made.Count + " clips (" + string.Join(", ", made) + ").");
                }
            }
            catch (Exception ex) { Log.Write("Moments forts (" + id + ") : " + ex.Message); }
        }
    }

    /// <summary>
    /// Time is in game seconds (event time, or video time plus offset); Score is summed per scene;
    /// Kind drives the title and the saved "kinds".
    /// </summary>
    class Moment { public double Time, Score; public string Kind, Text; }
    /// <summary>
    /// Keys "id#index" of moments currently being cut, shared by the worker and ClipAsync, read
    /// under Lock.
    /// </summary>
    static readonly HashSet<string> Busy = new HashSet<string>();

    // Coupe le clip d'un moment fort en arrière-plan (un seul travail à la fois par moment).
    public static void ClipAsync(string id, int i)
    {
        string key = id + "#" + i;
        // HashSet.Add returns false for a key already present, so a second request for the same
        // moment starts no thread.
        lock (Lock) { if (!Busy.Add(key)) return; }
        new Thread(() =>
        {
            try { if (MakeClip(id, i, out string err) < 0) Log.Write("Moment fort non coupé : " + err); }
            finally { lock (Lock) Busy.Remove(key); }
        }) { IsBackground = true, Name = "moment-clip" }.Start();
    }

    // Indices des moments forts dont le clip est en cours de génération (l'écran les montre en étape).
    public static object[] BusyItems(string id)
    {
        // Matching "id#" rather than just id keeps game "12" from picking up keys of game "123";
        // the text after the separator is the item index.
        lock (Lock) return Busy.Where(k => k.StartsWith(id + "#")).Select(k => (object)int.Parse(k.Substring(id.Length + 1),
            System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    // Clip d'un moment fort, au format du réglage (9/16 ou 16/9). Rend l'index du clip, ou -1.
    public static int MakeClip(string id, int i, out string error)
    {
        error = null;
        var g = Games.Load(id);
        var items = JsonHelper.List(JsonHelper.GetDictionary(g, "highlights"), "items").OfType<Dictionary<string, object>>().ToList();
        // Also covers a game with no saved highlights, where the list is empty.
        if (i < 0 || i >= items.Count) { error = "Moment introuvable."; return -1; }
        var m = items[i];
        int existing = (int)JsonHelper.Num(m, "clip", -1);
        // An earlier clip is reused only if its file is still found; otherwise the moment is cut
        // again.
        if (existing >= 0 && Games.ClipPath(id, existing) != null) return existing;   // déjà coupé

        // Any setting other than "169" gives the vertical format, and the quality preset follows
        // the same choice.
        bool story916 = Settings.Str("highlightsFormat") != "169";
        var spec = JsonHelper.New("id", id, "start", JsonHelper.Num(m, "start", 0), "end", JsonHelper.Num(m, "end", 0),
            "format", story916 ? "916" : "169", "style", "mix",
            "quality", story916 ? "hq" : "discord", "track", 1, "label", JsonHelper.Str(m, "title"));
        var jid = Clips.Start(spec, out error);
        if (jid == null) return -1;
        Dictionary<string, object> st;
        // Polls every 700 ms while the job reports "encodage"; any other state ends the wait and
        // is then checked for "ok".
        do { Thread.Sleep(700); st = Clips.JobStatus(jid); }
        while (JsonHelper.Str(st, "state") == "encodage");
        if (JsonHelper.Str(st, "state") != "ok") { error = JsonHelper.Str(st, "error"); return -1; }
        int ci = (int)JsonHelper.Num(st, "index", -1);
        // The record is reloaded under Games.Lock because Detect or another clip may have saved it
        // while encoding ran. If the list has shrunk since then, nothing is written, but the clip
        // index is still returned.
        lock (Games.Lock)
        {
            var fresh = Games.Load(id);
            var its = JsonHelper.List(JsonHelper.GetDictionary(fresh, "highlights"), "items").OfType<Dictionary<string, object>>().ToList();
            if (i < its.Count) { its[i]["clip"] = ci; var hl = JsonHelper.GetDictionary(fresh, "highlights"); hl["items"] = its.Cast<object>().ToArray(); Games.Save(fresh); }
        }
        return ci;
    }

    // Construit les moments depuis les événements du jeu + la lecture audio ; garde les meilleurs.
    // Rend null si la partie est introuvable.
    public static Dictionary<string, object> Detect(string id)
    {
        var g = Games.Load(id);
        if (g == null) return null;
        string video = Games.VideoPath(id);
        var vid = JsonHelper.GetDictionary(g, "video");
        // Game time of the video's first frame: "offset" if present, else "gameTimeAtStart". It is
        // subtracted later to turn game time into video time.
        double offset = JsonHelper.Get(vid, "offset") != null ? JsonHelper.Num(vid, "offset", 0) : JsonHelper.Num(vid, "gameTimeAtStart", 0);
        double dur = 0;
        if (video != null) { Edit.Probe(video, out _, out _, out dur); }
        // Example: a 1800 s game with offset 60 gives a 1770 s estimate.
        if (dur <= 0) dur = JsonHelper.Num(g, "duration", 0) - offset + 30; // sans durée lisible : celle de la partie, plus une marge

        // Les noms du joueur dans ce match : seuls ses propres faits comptent, ceux des autres joueurs sont du bruit.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var me = JsonHelper.GetDictionary(g, "player");
        // Each known name is added whole, and also without its "#" tag, so "Name#TAG" matches both
        // forms.
        foreach (var key in new[] { "riotId", "gameName", "summonerName" })
        {
            string v = JsonHelper.Str(me, key);
            if (string.IsNullOrEmpty(v)) continue;
            names.Add(v);
            int at = v.IndexOf('#');
            if (at > 0) names.Add(v.Substring(0, at));
        }
        var players = JsonHelper.List(g, "players").OfType<Dictionary<string, object>>().ToList();
        // Exact, case-sensitive match of an event name against a player's gameName, summonerName,
        // riotId or champion.
        Func<string, Dictionary<string, object>> who = n =>
            n == null ? null : players.FirstOrDefault(p =>
                n == JsonHelper.Str(p, "gameName") || n == JsonHelper.Str(p, "summonerName") || n == JsonHelper.Str(p, "riotId") || n == JsonHelper.Str(p, "champion"));
        // A name counts as the player either directly (case-insensitive) or through the matched
        // player's gameName.
        Func<string, bool> isMe = n => n != null && (names.Contains(n) ||
            (who(n) != null && names.Contains(JsonHelper.Str(who(n), "gameName") ?? "")));
        Func<string, string> champOf = n => { var p = who(n);
            if (p != null) return JsonHelper.Str(p, "champion");
            // Names not found among the players are shown as they are, except those starting with
            // "Turret".
            return n != null && n.StartsWith("Turret") ? "une tour" : (n ?? "?"); };
        string team = JsonHelper.Str(g, "team") ?? "ORDER";

        var moments = new List<Moment>();
        Action<double, double, string, string> add = (t, s, kind, text) =>
            moments.Add(new Moment { Time = t, Score = s, Kind = kind, Text = text });

        foreach (var ev in JsonHelper.List(g, "events").OfType<Dictionary<string, object>>())
        {
            // Events without a time are skipped.
            double t = JsonHelper.Num(ev, "EventTime", -1);
            if (t < 0) continue;
            var assists = JsonHelper.List(ev, "Assisters").Select(a => Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            string killer = JsonHelper.Str(ev, "KillerName");
            bool meInIt = isMe(killer) || assists.Any(isMe);
            switch (JsonHelper.Str(ev, "EventName"))
            {
                case "ChampionKill":
                    // A solo kill scores 40 and an assisted kill 30. The player's death scores 6
                    // and an assist 12; other players' kills score nothing.
                    if (isMe(killer)) add(t, assists.Count == 0 ? 40 : 30, "kill", champOf(JsonHelper.Str(ev, "VictimName")));
                    else if (isMe(JsonHelper.Str(ev, "VictimName"))) add(t, 6, "mort", champOf(killer));
                    else if (assists.Any(isMe)) add(t, 12, "assist", champOf(JsonHelper.Str(ev, "VictimName")));
                    break;
                case "Multikill":
                    if (!isMe(killer)) break;
                    // Without a streak value the event is treated as a double kill.
                    int streak = (int)JsonHelper.Num(ev, "KillStreak", 2);
                    add(t, streak >= 5 ? 140 : streak == 4 ? 100 : streak == 3 ? 75 : 40, "multi",
                        streak >= 5 ? "PENTAKILL" : streak == 4 ? "Quadra kill" : streak == 3 ? "Triple kill" : "Double kill");
                    break;
                case "FirstBlood":
                    if (isMe(JsonHelper.Str(ev, "Recipient"))) add(t, 15, "fb", "Premier sang");
                    break;
                case "Ace":
                    if (JsonHelper.Str(ev, "AcingTeam") == team) add(t, 12, "ace", "Ace");
                    break;
                case "BaronKill": case "DragonKill": case "HeraldKill": case "HordeKill": case "AtakhanKill":
                    var killerChamp = who(killer);
                    // The killer's team decides whether this is our objective; if the killer isn't
                    // a known player, the player's own part in the kill decides instead.
                    bool myTeamObj = killerChamp != null ? JsonHelper.Str(killerChamp, "team") == team : meInIt;
                    string objName = JsonHelper.Str(ev, "EventName") == "BaronKill" ? "Baron"
                        : JsonHelper.Str(ev, "EventName") == "DragonKill" ? (JsonHelper.Str(ev, "DragonType") == "Elder" ? "dragon ancestral" : "dragon")
                        : JsonHelper.Str(ev, "EventName") == "HeraldKill" ? "Héraut" : JsonHelper.Str(ev, "EventName") == "AtakhanKill" ? "Atakhan" : "larves";
                    if (myTeamObj)
                    {
                        // A steal scores 75 if the player took part, otherwise 35. An unstolen
                        // objective scores 22 only for Baron, Elder dragon or Atakhan with the
                        // player involved; other objectives score nothing.
                        if (JsonHelper.Str(ev, "Stolen") == "True") add(t, meInIt ? 75 : 35, "vol", objName);
                        else if (meInIt && (JsonHelper.Str(ev, "EventName") == "BaronKill" || JsonHelper.Str(ev, "DragonType") == "Elder"
                            || JsonHelper.Str(ev, "EventName") == "AtakhanKill")) add(t, 22, "objectif", objName);
                    }
                    break;
            }
        }
        // pics de voix au micro (pistes audio 3 et 4, il en faut au moins 4) : comptés comme des moments, à la bonne place.
        bool hasVoice = video != null && Clips.AudioStreams(video) >= 4;
        if (hasVoice)
            foreach (var pk in VoicePeaks(video))
                add(pk[0] + offset, Math.Min(45, 18 + pk[1] * 6), "voix", null);

        // on regroupe les moments proches en scènes, et on coupe autour du plus fort
        moments = moments.OrderBy(m => m.Time).ToList();
        var scenes = new List<List<Moment>>();
        foreach (var m in moments)
        {
            // Each moment is compared with the last moment of the current scene, so a chain of
            // moments each ≤12 s apart forms one scene, however long it runs.
            if (scenes.Count > 0 && m.Time - scenes[scenes.Count - 1].Last().Time <= 12) scenes[scenes.Count - 1].Add(m);
            else scenes.Add(new List<Moment> { m });
        }
        var items = new List<Dictionary<string, object>>();
        foreach (var grp in scenes)
        {
            double score = grp.Sum(m => m.Score);
            // Threshold 30: a lone death (6), assist (12) or two assists (24) never qualify, while
            // a solo kill (40) does.
            if (score < 30) continue;                       // rien d'assez marquant
            double a = grp.First().Time, b = grp.Last().Time;
            // Example: one kill at 600 gives 589–604, exactly 15 s, so the minimum-length rule
            // does not change it.
            double from = a - 11, to = b + 4;               // un peu de montée avant, un peu d'après
            if (to - from < 15) from = to - 15;
            // Example: a scene from 100 to 200 with its top at 180 gives 89–204, then from =
            // max(89, 150) = 150 and to = min(204, 195) = 195.
            if (to - from > 45)                             // une scène qui s'étire : on s'en tient à l'action autour du plus fort
            {
                var top = grp.OrderByDescending(m => m.Score).First();
                from = Math.Max(from, top.Time - 30);
                to = Math.Min(to, from + 45);
            }
            // Converts to video seconds and clamps to [0, dur]; scenes left shorter than 5 s, such
            // as ones before the recording started, are dropped.
            from = Math.Max(0, from - offset); to = Math.Min(dur, to - offset);
            if (to - from < 5) continue;
            // gameTime is the time of the highest-scoring moment. Stars: three from 100 points,
            // two from 55, otherwise one.
            items.Add(JsonHelper.New("start", Math.Round(from, 1), "end", Math.Round(to, 1),
                "gameTime", Math.Round(grp.OrderByDescending(m => m.Score).First().Time, 1), "score", Math.Round(score),
                "stars", score >= 100 ? 3 : score >= 55 ? 2 : 1,
                "title", Title(grp), "kinds", grp.Select(m => m.Kind).Distinct().Cast<object>().ToArray()));
        }
        // The saved order is by start time, and MakeClip indices refer to this order.
        items = items.OrderByDescending(x => JsonHelper.Num(x, "score", 0)).Take(8).OrderBy(x => JsonHelper.Num(x, "start", 0)).ToList();

        lock (Games.Lock)
        {
            var fresh = Games.Load(id);
            if (fresh == null) return null;
            var existing = JsonHelper.List(JsonHelper.GetDictionary(fresh, "highlights"), "items").OfType<Dictionary<string, object>>().ToList();
            // les clips déjà coupés sur une scène inchangée (« clip ») sont conservés, pas écrasés
            foreach (var it in items)
            {
                // An old item starting within 1 s of a new one is treated as the same scene and
                // keeps its clip index. Clips of old items that find no match lose their
                // reference.
                var old = existing.FirstOrDefault(o => Math.Abs(JsonHelper.Num(o, "start", -99) - JsonHelper.Num(it, "start", 0)) < 1 && JsonHelper.Get(o, "clip") != null);
                if (old != null) it["clip"] = JsonHelper.Num(old, "clip", -1);
            }
            // The whole highlights block is replaced while Games.Lock is held.
            var hl = JsonHelper.New("at", Games.Now(), "voice", hasVoice, "items", items.Cast<object>().ToArray());
            fresh["highlights"] = hl;
            Games.Save(fresh);
            return hl;
        }
    }

    // Un titre propre pour un groupe de moments.
    static string Title(List<Moment> grp)
    {
        // Title priority: multikill, then steal, then kills, then objective, then assists, then a
        // voice peak alone.
        var multi = grp.Where(m => m.Kind == "multi").OrderByDescending(m => m.Score).FirstOrDefault();
        var obj = grp.FirstOrDefault(m => m.Kind == "vol");
        var kills = grp.Where(m => m.Kind == "kill").ToList();
        bool hasVoice = grp.Any(m => m.Kind == "voix");
        string core;
        // The victims are listed only for 2 or 3 kills; for example "Triple kill (A, B)", with " +
        // réaction" added on return if the scene has a voice peak.
        if (multi != null) core = multi.Text + (kills.Count > 1 && kills.Count <= 3 ? " (" + string.Join(", ", kills.Select(k => k.Text).Distinct()) + ")" : "") + (obj != null ? " + vol du " + obj.Text : "");
        else if (obj != null) core = "Vol du " + obj.Text;
        else if (kills.Count == 1) core = "Kill sur " + kills[0].Text;
        else if (kills.Count > 1) core = kills.Count + " kills (" + string.Join(", ", kills.Select(k => k.Text).Distinct().Take(3)) + ")";
        else if (grp.Any(m => m.Kind == "objectif")) { var o = grp.First(m => m.Kind == "objectif"); core = o.Text.Substring(0, 1).ToUpper() + o.Text.Substring(1); }
        else if (grp.Any(m => m.Kind == "assist")) core = "Combat : " + grp.Count(m => m.Kind == "assist") + " assist" + (grp.Count(m => m.Kind == "assist") > 1 ? "s" : "");
        else { if (hasVoice) return "Gros moment au micro"; core = "Action"; }
        return hasVoice ? core + " + réaction" : core;
    }

    // Pics de voix : on lit les pistes micro à 4000 Hz (s16 mono) par tranches d'une demi-seconde, on repère les
    // fortes montées au-dessus du bruit de fond, puis on fusionne les tranches voisines.
    // Rend (temps secondes, intensité en multiples du bruit de fond).
    static List<double[]> VoicePeaks(string path)
    {
        var peaks = new List<double[]>();
        try
        {
            // The arguments mix the third and fourth audio streams without normalisation, then
            // write raw mono signed 16-bit little-endian samples at 4000 Hz to stdout.
            var psi = new System.Diagnostics.ProcessStartInfo(Clips.Exe,
                "-hide_banner -nostdin -loglevel error -i \"" + path +
                "\" -filter_complex \"[0:a:2][0:a:3]amix=inputs=2:normalize=0[v]\" -map \"[v]\" -ac 1 -ar 4000 -f s16le pipe:1");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            var rms = new List<double>();
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Setting the priority can fail, for instance if the process has already exited;
                // that failure is ignored.
                try { p.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { }
                p.ErrorDataReceived += (s, e) => { };
                // stderr is drained asynchronously and discarded, so a full error pipe cannot
                // stall the process while stdout is being read.
                p.BeginErrorReadLine();
                // 4000 bytes = 2000 samples = 0.5 s at 4000 Hz.
                var buf = new byte[4000];
                var outS = p.StandardOutput.BaseStream;
                // A final partial chunk is dropped.
                while (ReadFull(outS, buf, buf.Length) == buf.Length)
                {
                    double sum = 0;
                    for (int i = 0; i < 2000; i++) { int v = BitConverter.ToInt16(buf, i * 2); sum += v * v; }
                    rms.Add(Math.Sqrt(sum / 2000));
                }
                // Waits up to 30 s for the exit after stdout has ended.
                p.WaitForExit(30000);
            }
            // Chunks at or below 300 RMS count as silence and are left out of the statistics;
            // fewer than 20 sounding chunks (10 s) yield no peaks.
            var sorted = rms.Where(r => r > 300).OrderBy(r => r).ToList();
            if (sorted.Count < 20) return peaks;
            // noise is the median of the sounding chunks and loud their 90th percentile.
            double noise = sorted[sorted.Count / 2], loud = sorted[(int)(sorted.Count * 0.9)];
            // Example: noise 1000 and loud 3000 give max(3750, 2500, 2500) = 3750.
            double thresh = Math.Max(Math.Max(loud * 1.25, noise * 2.5), 2500);
            for (int i = 0; i < rms.Count; i++)
            {
                if (rms[i] < thresh) continue;
                int j = i, start = i; double maxr = 0;
                // A run continues while chunks stay at 80 % of the threshold and must last at
                // least 2 chunks (1 s). Chunks 10–13 give a time of (10 + 14) / 2 × 0.5 = 6.0 s,
                // with intensity = loudest chunk / noise.
                while (j < rms.Count && rms[j] >= thresh * 0.8) { maxr = Math.Max(maxr, rms[j]); j++; }
                if (j - start >= 2) peaks.Add(new[] { (start + j) / 2.0 * 0.5, maxr / noise });
                // Chunk j is below the continuation level, so the loop's i++ skipping it misses no
                // start.
                i = j;
            }
            // Only the 10 strongest peaks are kept.
            peaks = peaks.OrderByDescending(r => r[1]).Take(10).ToList();
        }
        catch (Exception ex) { Log.Write("Pics de voix illisibles : " + ex.Message); }
        return peaks;
    }
    /// <summary>
    /// Loops until n bytes are read or the stream ends, so a short count means end of stream.
    /// </summary>
    static int ReadFull(System.IO.Stream s, byte[] buf, int n) { int total = 0; while (total < n) { int got = s.Read(buf, total, n - total); if (got <= 0) break; total += got; } return total; }
}
