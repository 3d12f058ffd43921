using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using J = JsonHelper;

// Une partie jouée par la doublure de l'API du jeu (stubs/live), suivie par le programme en mode test.
public class GameTests
{
    static readonly string Scenario = Path.Combine(ProgramHost.Root, "stubs", "live", "partie.json");

    // la doublure, 1500 s de jeu à la vitesse donnée ; le scénario modifié par edit va dans les données de host
    static Process Live(ProgramHost host, int port, int speed, Action<Dictionary<string, object>> edit = null)
    {
        string file = Scenario;
        if (edit != null)
        {
            var s = J.Obj(File.ReadAllText(Scenario));
            edit(s);
            file = Path.Combine(host.DataDir, "partie.json");
            File.WriteAllText(file, J.Write(s));
        }
        return Process.Start(new ProcessStartInfo("dotnet", "\"" + ProgramHost.Root + "/stubs/live/bin/Debug/net10.0/live.dll\" \"" + file
            + "\" --port=" + port + " --speed=" + speed) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    static ProgramHost Host(int port) { return new ProgramHost("--sans-processus", "--live-url=http://127.0.0.1:" + port + "/liveclientdata/"); }

    static T Wait<T>(Func<T> f, int seconds) where T : class
    {
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(300))
        {
            T v = f();
            if (v != null) return v;
        }
        throw new TimeoutException();
    }

    static Dictionary<string, object> Game(ProgramHost host, string status)
    {
        var list = J.Read(host.Get("/api/parties")) as object[];
        return list.OfType<Dictionary<string, object>>().FirstOrDefault(g => J.Str(g, "status") == status);
    }

    [Fact]
    public void GameIsFollowedFromStartToEnd()
    {
        using (var host = Host(29990))
        using (var live = Live(host, 29990, 200))
        {
            var running = Wait(() => Game(host, "en cours"), 20);
            Assert.True(J.Bool(running, "live", false));
            Assert.Equal("jeu", J.Str(J.Obj(host.Get("/api/etat")), "lol"));
            string t; // pas de suppression sous les pieds de l'enregistreur
            Assert.Equal((HttpStatusCode)409, host.Call("POST", "/api/partie/" + J.Str(running, "id") + "/supprimer", "{\"mode\":\"tout\"}", out t));
            string id = J.Str(Wait(() => Game(host, "terminée"), 40), "id");
            var g = J.Obj(host.Get("/api/partie/" + id));
            Assert.Equal("Win", J.Str(g, "result"));
            Assert.Equal("fin de la game", J.Str(g, "endReason"));
            Assert.Equal("Aatrox", J.Str(g, "champion"));
            Assert.Equal("ORDER", J.Str(g, "team"));
            Assert.Equal("6/1/2", string.Join("/", new[] { "k", "d", "a" }.Select(k => J.Num(J.GetDictionary(g, "kda"), k))));
            Assert.Equal(3, J.Num(g, "multikill"));
            Assert.Equal(22, J.List(g, "events").Count);
            var players = J.List(g, "players").OfType<Dictionary<string, object>>().ToList();
            Assert.Equal(10, players.Count);
            Assert.Equal("Khazix", J.Str(players[6], "championKey"));
            Assert.Equal(2, J.Num(J.GetDictionary(players[6], "scores"), "deaths"));
            Assert.Equal("absente", J.Str(J.GetDictionary(g, "video"), "status")); // pas d'OBS ici
        }
    }

    [Fact]
    public void IgnoredModeAndSpectatorAreNotRecorded()
    {
        using (var ignoring = Host(29991))
        using (var watching = Host(29992))
        {
            string t;
            Assert.Equal(HttpStatusCode.OK, ignoring.Call("POST", "/api/reglages", "{\"ignoredModes\":[\"ARAM\"]}", out t));
            using (var aram = Live(ignoring, 29991, 60, s => s["gameMode"] = "ARAM"))
            using (var spectator = Live(watching, 29992, 60, s => s.Remove("activePlayer")))
            {
                Wait(() => J.Str(J.Obj(ignoring.Get("/api/etat")), "lol") == "ignoré" ? "" : null, 15);
                Wait(() => J.Str(J.Obj(watching.Get("/api/etat")), "lol") == "spectateur" ? "" : null, 20);
                Assert.Equal("[]", ignoring.Get("/api/parties"));
                Assert.Equal("[]", watching.Get("/api/parties"));
                aram.Kill(); spectator.Kill();
            }
        }
    }

    [Fact]
    public void HistoryRoutesAndHighlightsOnAVideo()
    {
        using (var host = Host(29993))
        {
            string t;
            host.Call("POST", "/api/reglages", "{\"stopDelay\":1}", out t);
            string id;
            using (var live = Live(host, 29993, 300)) id = J.Str(Wait(() => Game(host, "terminée"), 30), "id");
            // une vraie vidéo (25 min, minuscule) et des clips
            string videos = Path.Combine(host.DataDir, "videos"), video = Path.Combine(videos, "v0.mp4");
            Directory.CreateDirectory(videos);
            var g = J.Obj(File.ReadAllText(Path.Combine(host.DataDir, "parties", id + ".json")));
            string[] ids = { id, "2020-01-01_11-00-00", "2020-01-01_10-00-00" };
            for (int i = 2; i >= 0; i--)
            {
                string clip = Path.Combine(videos, "c" + i + ".mp4");
                File.WriteAllText(clip, "clip");
                File.WriteAllText(Path.Combine(videos, "v" + i + ".mp4"), "vidéo");
                g["id"] = ids[i];
                g["video"] = J.New("status", "ok", "path", Path.Combine(videos, "v" + i + ".mp4"));
                g["clips"] = new object[] { J.New("path", clip) };
                File.WriteAllText(Path.Combine(host.DataDir, "parties", ids[i] + ".json"), J.Write(g));
            }
            Process.Start("/usr/bin/ffmpeg", "-loglevel error -y -f lavfi -i color=s=64x36:r=1:d=1500 \"" + video + "\"").WaitForExit();
            Assert.Equal(ids, (J.Read(host.Get("/api/parties")) as object[]).Select(o => J.Str((Dictionary<string, object>)o, "id")));

            g = J.Obj(host.Get("/api/partie/" + id));
            Assert.Equal(6, J.Num(J.GetDictionary(g, "kda"), "k"));
            host.Call("POST", "/api/partie/" + id, "{\"star\":true,\"note\":\"bien\",\"notes\":{\"vision\":\"peu\",\"x\":\"y\"},\"custom\":[{\"id\":\"a\",\"t\":61.257,\"text\":\"ici\"},{\"id\":\"\",\"t\":1}]}", out t);
            host.Call("POST", "/api/partie/" + id, "{\"notes\":{\"x\":\"\"}}", out t);
            g = J.Obj(host.Get("/api/partie/" + id));
            Assert.True(J.Bool(g, "star", false));
            Assert.Equal("bien", J.Str(g, "note"));
            Assert.Equal("peu", J.Str(J.GetDictionary(g, "notes"), "vision"));
            Assert.Single(J.GetDictionary(g, "notes"));
            Assert.Equal("a@61.26:ici", string.Join(",", J.List(g, "custom").Cast<Dictionary<string, object>>().Select(c => J.Str(c, "id") + "@" + J.Str(c, "t") + ":" + J.Str(c, "text"))));

            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + host.Port + "/video/" + id);
            req.AddRange(100, 199);
            using (var res = (HttpWebResponse)req.GetResponse())
            {
                Assert.Equal(HttpStatusCode.PartialContent, res.StatusCode);
                Assert.Equal("bytes 100-199/" + new FileInfo(video).Length, res.Headers["Content-Range"]);
                Assert.Equal(100, res.ContentLength);
            }

            // moments forts : les événements du scénario, placés sur la vidéo
            string ffmpeg = Path.Combine(host.DataDir, "_local", "ffmpeg", "ffmpeg.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(ffmpeg));
            File.Copy(Path.Combine(ProgramHost.Root, "stubs/ffmpeg/bin/Debug/net48/ffmpeg.exe"), ffmpeg);
            Assert.Equal(HttpStatusCode.OK, host.Call("POST", "/api/moments/detecter", "{\"id\":\"" + id + "\"}", out t));
            var items = J.List(J.Obj(t), "items").Cast<Dictionary<string, object>>().ToList();
            Assert.Equal("Kill sur Darius|Double kill (Syndra, Kha'Zix)|Vol du dragon|Triple kill (Kai'Sa, Darius, Nautilus)",
                string.Join("|", items.Select(m => J.Str(m, "title"))));
            Assert.Equal(239.4, J.Num(items[0], "start"));

            // suppression : la vidéo seule, puis tout (sans, puis avec les clips)
            Assert.Equal(HttpStatusCode.OK, host.Call("POST", "/api/partie/" + id + "/supprimer", "{\"mode\":\"video\"}", out t));
            Assert.False(File.Exists(video));
            Assert.Equal("supprimée", J.Str(J.GetDictionary(J.Obj(host.Get("/api/partie/" + id)), "video"), "status"));
            Assert.Equal(HttpStatusCode.NotFound, host.Call("GET", "/video/" + id, null, out t));
            host.Call("POST", "/api/partie/" + ids[1] + "/supprimer", "{\"mode\":\"tout\"}", out t);
            host.Call("POST", "/api/partie/" + ids[2] + "/supprimer", "{\"mode\":\"tout\",\"clips\":true}", out t);
            Assert.Equal(HttpStatusCode.NotFound, host.Call("GET", "/api/partie/" + ids[1], null, out t));
            Assert.Equal("c0.mp4 c1.mp4", string.Join(" ", Directory.GetFiles(videos).Select(Path.GetFileName).OrderBy(f => f)));
            Assert.Single(J.Read(host.Get("/api/parties")) as object[]);
        }
    }

    // nettoyage 20 s après le démarrage (cleanupDays : 30) : vidéo de 40 jours supprimée, sauf partie étoilée ; la récente reste
    [Fact]
    public void OldVideosAreCleanedUpUnlessStarred()
    {
        using (var host = new ProgramHost("--sans-processus"))
        {
            Directory.CreateDirectory(Path.Combine(host.DataDir, "parties"));
            var times = new[] { DateTimeOffset.Now.AddDays(-40), DateTimeOffset.Now.AddDays(-40).AddMinutes(1), DateTimeOffset.Now.AddDays(-20) };
            var games = times.Select(at => at.ToString("yyyy-MM-dd_HH-mm-ss")).ToArray();
            for (int i = 0; i < 3; i++)
            {
                string video = Path.Combine(host.DataDir, games[i] + ".mp4");
                File.WriteAllText(video, "vidéo");
                File.WriteAllText(Path.Combine(host.DataDir, "parties", games[i] + ".json"), J.Write(J.New("id", games[i],
                    "startedAt", times[i].ToString("o"), "star", i == 1, "video", J.New("status", "ok", "path", video))));
            }
            Func<int, string> status = i => J.Str(J.GetDictionary(J.Obj(host.Get("/api/partie/" + games[i])), "video"), "status");
            for (int s = 0; s < 60 && status(0) == "ok"; s++) Thread.Sleep(500);
            Assert.Equal("nettoyée", status(0));
            Assert.False(File.Exists(Path.Combine(host.DataDir, games[0] + ".mp4")));
            for (int i = 1; i < 3; i++)
            {
                Assert.Equal("ok", status(i));
                Assert.True(File.Exists(Path.Combine(host.DataDir, games[i] + ".mp4")));
            }
        }
    }
}
