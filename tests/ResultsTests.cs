using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Résultats des games d'après l'historique du client LoL (doublure stubs/leagueclient).
public class ResultsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "riftplay-results-" + Guid.NewGuid().ToString("N"));
    readonly List<int> pids = new List<int>();
    readonly DateTimeOffset now = DateTimeOffset.Now;

    public ResultsTests()
    {
        Program.DataDir = dir;
        Program.LocalDir = Path.Combine(dir, "_local");
        Directory.CreateDirectory(Path.Combine(dir, "videos"));
        // l'historique : une défaite il y a 3 h, une victoire il y a 2 h (30 min chacune)
        File.WriteAllText(Path.Combine(dir, "matches.json"), "[" + Match(-180, false) + "," + Match(-120, true) + "]");
    }

    string Match(int minutes, bool win)
    {
        return "{\"gameCreation\":" + now.AddMinutes(minutes).ToUnixTimeMilliseconds() + ",\"gameDuration\":1800,\"participantIdentities\":[" +
            "{\"participantId\":2,\"player\":{\"gameName\":\"Moi\",\"tagLine\":\"EUW\"}},{\"participantId\":7,\"player\":{\"gameName\":\"Autre\"}}]," +
            "\"participants\":[{\"participantId\":7,\"stats\":{\"win\":" + (!win + "").ToLower() + "}},{\"participantId\":2,\"stats\":{\"win\":" + (win + "").ToLower() + "}}]}";
    }

    // une game du programme commencée à now + minutes, avec sa vidéo
    string Game(double minutes, string result)
    {
        var t = now.AddMinutes(minutes);
        string id = Games.NewId(t.LocalDateTime), video = Path.Combine(dir, "videos", id + ".mp4");
        File.WriteAllText(video, "x");
        Games.Save(JsonHelper.New("id", id, "startedAt", t.ToString("yyyy-MM-dd'T'HH:mm:sszzz"), "champion", "Lux", "result", result,
            "player", JsonHelper.New("riotId", "Moi#EUW"), "video", JsonHelper.New("status", "ok", "path", video)));
        return id;
    }

    void Client(bool wrongPassword)
    {
        string client = Path.Combine(dir, "client" + pids.Count), lockfile = Path.Combine(client, "lockfile");
        string dll = ProgramHost.Root + "/stubs/leagueclient/bin/Debug/net10.0/leagueclient.dll";
        pids.Add(Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + Path.Combine(dir, "matches.json") + "\" \"" + client + "\"" +
            (wrongPassword ? " --wrong-password" : "")) { UseShellExecute = false }).Id);
        Assert.True(Wait(() => File.Exists(lockfile)));
    }

    static bool Wait(Func<bool> done)
    {
        for (int i = 0; i < 100; i++) { if (done()) return true; Thread.Sleep(200); }
        return false;
    }

    static bool Checked(string id) { return JsonHelper.Bool(Games.Load(id), "resultChecked", false); }

    [Fact]
    public void ClientHistoryGivesResultsByStartTime()
    {
        string lost = Game(-178.5, null), won = Game(-119, "Lose"), unlisted = Game(-30, null);
        string log = Path.Combine(Program.LocalDir, "riftplay.log");

        // mot de passe refusé : rien n'est écrit, la raison va au journal
        Client(true);
        Results.Backfill();
        Assert.True(Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("401")));
        Assert.False(Checked(lost));
        Stop();

        Client(false);
        Results.ResolveLater(won);
        Assert.True(Wait(() => Checked(won)));
        Assert.Equal("Win", JsonHelper.Str(Games.Load(won), "result"));   // corrigé par le client
        Results.Backfill();
        Assert.True(Wait(() => Checked(lost)));
        var g = Games.Load(lost);
        Assert.Equal("Lose", JsonHelper.Str(g, "result"));
        string path = JsonHelper.Str(JsonHelper.GetDictionary(g, "video"), "path");
        Assert.EndsWith(" - Lux - Défaite.mp4", path);
        Assert.True(File.Exists(path));
        // absente de l'historique : ni résultat ni vérification
        g = Games.Load(unlisted);
        Assert.Null(JsonHelper.Str(g, "result"));
        Assert.False(Checked(unlisted));
    }

    public void Dispose() { Stop(); try { Directory.Delete(dir, true); } catch { } }

    void Stop()
    {
        // SIGTERM : la doublure arrête elle-même son LeagueClientUx et retire le lockfile
        foreach (int pid in pids) using (var p = Process.GetProcessById(pid)) { Process.Start("kill", pid.ToString()).WaitForExit(); p.WaitForExit(10000); }
        pids.Clear();
    }
}
