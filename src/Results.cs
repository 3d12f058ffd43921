using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using J = JsonHelper;

// Résultats des games d'après l'historique du client LoL (son API locale, la LCU) :
// "result" comme l'événement GameEnd, "resultChecked" quand le client l'a confirmé.
static class Results
{
    // au démarrage du client : les games récentes pas encore vérifiées
    public static void Backfill() { Start(null); }

    // game finie sans résultat : le client l'aura dans son historique un peu plus tard
    public static void ResolveLater(string gameId) { Start(gameId); }

    static void Start(string gameId)
    {
        new Thread(() => Run(gameId)) { IsBackground = true, Name = "résultats" }.Start();
    }

    // on réessaie 10 min : le client met du temps à répondre au démarrage et après une game
    static void Run(string gameId)
    {
        string error = null, last = null;
        for (int i = 0; i < 20; i++)
        {
            if (i > 0) Thread.Sleep(30000);
            var history = History(out error);
            if (history != null)
            {
                var ids = gameId != null ? new List<string> { gameId } : Games.Summaries()
                    .Where(s => !J.Bool(s, "resultChecked", false) && !J.Bool(s, "live", false)).Select(s => J.Str(s, "id")).ToList();
                int missing = ids.Count(id => !Apply(id, history));
                if (gameId == null || missing == 0) return;
                error = "game absente de l'historique du client";
            }
            if (error != last) Log.Write("Résultat " + (gameId == null ? "des games" : "de la game " + gameId) + " : " + error + ".");
            last = error;
        }
    }

    // les 20 dernières games du joueur, ou null avec la raison
    static List<Dictionary<string, object>> History(out string error)
    {
        error = null;
        try
        {
            string dir = null;
            foreach (Process p in Process.GetProcessesByName("LeagueClientUx"))
                using (p) try { dir = dir ?? Path.GetDirectoryName(p.MainModule.FileName); } catch { }
            if (dir == null) { error = "client LoL introuvable"; return null; }
            string[] lf; // nom:pid:port:mot de passe:protocole, fichier ouvert par le client
            using (var fs = new FileStream(Path.Combine(dir, "lockfile"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs)) lf = sr.ReadToEnd().Split(':');
            var req = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + lf[2] + "/lol-match-history/v1/products/lol/current-summoner/matches?begIndex=0&endIndex=19");
            req.Timeout = 5000; req.Proxy = null;
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("riot:" + lf[3]));
            req.ServerCertificateValidationCallback = (s, c, ch, e) => e == System.Net.Security.SslPolicyErrors.None || req.RequestUri.Host == "127.0.0.1";
            using (var res = req.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return J.List(J.GetDictionary(J.Obj(sr.ReadToEnd()), "games"), "games").OfType<Dictionary<string, object>>().ToList();
        }
        catch (WebException e) when (e.Response is HttpWebResponse r)
        {
            error = "le client a répondu " + (int)r.StatusCode + (r.StatusCode == HttpStatusCode.Unauthorized ? " (mot de passe du lockfile refusé)" : "");
            r.Close();
        }
        catch (Exception e) { error = "client LoL injoignable (" + e.Message + ")"; }
        return null;
    }

    // la game de l'historique en cours quand la nôtre a commencé (créée un peu avant le chargement)
    static bool Apply(string id, List<Dictionary<string, object>> history)
    {
        var g = Games.Load(id);
        DateTimeOffset start;
        if (g == null || !DateTimeOffset.TryParse(J.Str(g, "startedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return false;
        var match = history.FirstOrDefault(h =>
        {
            double d = (start - DateTimeOffset.FromUnixTimeMilliseconds((long)J.Num(h, "gameCreation"))).TotalSeconds;
            return d >= -120 && d <= J.Num(h, "gameDuration") + 60;
        });
        string result = match == null ? null : Result(match, J.GetDictionary(g, "player"));
        if (result == null) return false;

        // nouveau résultat : la vidéo change de nom (hors du verrou, le renommage peut attendre)
        var video = J.GetDictionary(g, "video");
        string path = J.Str(video, "path"), renamed = null;
        if (result != J.Str(g, "result") && J.Str(video, "status") == "ok" && File.Exists(path))
        {
            g["result"] = result;
            renamed = Recorder.NiceName(g, path);
        }
        lock (Games.Lock)
        {
            g = Games.Load(id);
            if (g == null) return true;
            g["result"] = result;
            g["resultChecked"] = true;
            video = J.GetDictionary(g, "video");
            if (renamed != null && video != null) video["path"] = renamed;
            Games.Save(g);
        }
        Log.Write("Résultat de la game " + id + " d'après le client : " + result + ".");
        return true;
    }

    // "Win" ou "Lose" du joueur : son identité (Riot ID, nom de jeu ou d'invocateur), sinon le seul participant listé
    static string Result(Dictionary<string, object> match, Dictionary<string, object> player)
    {
        var names = new HashSet<string>(new[] { "riotId", "gameName", "summonerName" }.Select(k => J.Str(player, k))
            .Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
        var parts = J.List(match, "participants").OfType<Dictionary<string, object>>().ToList();
        double pid = parts.Count == 1 ? J.Num(parts[0], "participantId") : -1;
        foreach (var i in J.List(match, "participantIdentities").OfType<Dictionary<string, object>>())
        {
            var p = J.GetDictionary(i, "player");
            if (names.Contains(J.Str(p, "gameName") + "#" + J.Str(p, "tagLine")) || names.Contains(J.Str(p, "gameName") ?? "") || names.Contains(J.Str(p, "summonerName") ?? ""))
                pid = J.Num(i, "participantId");
        }
        var stats = J.GetDictionary(parts.FirstOrDefault(p => J.Num(p, "participantId") == pid), "stats");
        object win = J.Get(stats, "win");
        return win is bool ? ((bool)win ? "Win" : "Lose") : null;
    }
}
