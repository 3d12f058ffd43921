using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// Éditeur : montage d'un clip et résumé de match par l'API du programme, doublures en place.
public class EditTests
{
    static string Stub(string name, string exe) { return Path.Combine(ProgramHost.Root, "stubs", name, "bin", "Debug", "net48", exe); }

    static void Copy(string from, string to) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true); }

    // Mire + bips de 1,5 s toutes les 5 s (les « paroles » que whisper-cli doit trouver).
    static void MakeVideo(string path, int seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -y -f lavfi -i testsrc=size=320x240:rate=25:duration=" + seconds
            + " -f lavfi -i \"aevalsrc='0.5*sin(2*PI*440*t)*between(mod(t\\,5)\\,1\\,2.5)':s=48000:d=" + seconds
            + "\" -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -shortest \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
    }

    static Dictionary<string, object> Post(ProgramHost host, string path, string body, string etat)
    {
        string text;
        Assert.Equal(HttpStatusCode.OK, host.Call("POST", path, body, out text));
        string job = JsonHelper.Str(JsonHelper.Obj(text), "job");
        Dictionary<string, object> st = null;
        for (int i = 0; i < 180; i++)
        {
            st = JsonHelper.Obj(host.Get(etat + "?job=" + job));
            if (JsonHelper.Str(st, "state") != "encodage") break;
            Thread.Sleep(500);
        }
        Assert.True(JsonHelper.Str(st, "state") == "ok", JsonHelper.Str(st, "error"));
        return st;
    }

    [Fact]
    public void MontageAndSummaryJobs()
    {
        string home = Path.Combine(Path.GetTempPath(), "edit-home-" + Guid.NewGuid().ToString("N")), oldHome = Environment.GetEnvironmentVariable("HOME");
        Copy(Stub("claude", "claude.exe"), Path.Combine(home, ".local", "bin", "claude.exe"));
        Environment.SetEnvironmentVariable("HOME", home);   // l'outil Claude est cherché dans le profil
        try
        {
            using (var host = new ProgramHost("--sans-processus"))
            {
                string local = Path.Combine(host.DataDir, "_local"), id = "2026-12-01_20-00-00";
                Copy(Stub("ffmpeg", "ffmpeg.exe"), Path.Combine(local, "ffmpeg", "ffmpeg.exe"));
                Copy(Stub("whisper", "whisper-cli.exe"), Path.Combine(local, "whisper", "whisper-cli.exe"));
                File.WriteAllText(Path.Combine(local, "whisper", Speech.ModelName), "modèle");
                string video = Path.Combine(host.DataDir, "videos", "game.mp4");
                MakeVideo(video, 16);
                Directory.CreateDirectory(Path.Combine(host.DataDir, "parties"));
                File.WriteAllText(Path.Combine(host.DataDir, "parties", id + ".json"), JsonHelper.Write(JsonHelper.New(
                    "id", id, "startedAt", DateTimeOffset.Now.ToString("o"), "mode", "CLASSIC", "champion", "Ahri", "note", "revoir le dragon",
                    "players", new object[] { JsonHelper.New("champion", "Ahri", "riotId", "Moi#EUW"), JsonHelper.New("champion", "Zed", "riotId", "Lui#EUW") },
                    "events", new object[] { JsonHelper.New("EventName", "ChampionKill", "EventTime", 300, "KillerName", "Moi", "VictimName", "Lui") },
                    "video", JsonHelper.New("status", "ok", "path", video), "clips", new object[0])));

                Assert.True(JsonHelper.Bool(JsonHelper.Obj(host.Get("/api/edit/moteur")), "installed", false));
                Post(host, "/api/clip", "{\"id\":\"" + id + "\",\"start\":2,\"end\":14,\"label\":\"Kill\"}", "/api/clip/etat");

                // Un clip absent, une game absente : refusés avec un message.
                string text;
                Assert.Equal(HttpStatusCode.BadRequest, host.Call("POST", "/api/edit/montage", "{\"id\":\"" + id + "\",\"clip\":1}", out text));
                Assert.Contains("Clip introuvable", text);
                Assert.Equal(HttpStatusCode.BadRequest, host.Call("POST", "/api/edit/resume", "{\"id\":\"2026-12-01_20-00-01\"}", out text));
                Assert.Contains("Game introuvable", text);

                // Bips du clip à 0-0,5 / 4-5,5 / 9-10,5 s : trois phrases, trois passages, un montage de 6 s sous-titré.
                var m = Post(host, "/api/edit/montage", "{\"id\":\"" + id + "\",\"clip\":0}", "/api/edit/etat");
                Assert.Equal(3, JsonHelper.List(JsonHelper.GetDictionary(m, "subs"), "items").Count);
                Assert.Equal(3, JsonHelper.List(m, "segments").Count);
                Assert.Equal(1, (int)JsonHelper.Num(m, "index", -1));
                var game = JsonHelper.Obj(host.Get("/api/partie/" + id));
                var clips = JsonHelper.List(game, "clips");
                Assert.Equal(1, (int)JsonHelper.Num((Dictionary<string, object>)clips[0], "montage", -1));
                Assert.True(JsonHelper.Bool((Dictionary<string, object>)clips[1], "subtitles", false));
                Program.LocalDir = local;
                int w, h; double d;
                Edit.Probe(JsonHelper.Str(m, "path"), out w, out h, out d);
                Assert.InRange(d, 5.8, 6.2);

                var s = Post(host, "/api/edit/resume", "{\"id\":\"" + id + "\"}", "/api/edit/etat");
                Assert.Contains("Zed", JsonHelper.Str(s, "note"));
                Assert.Contains("revoir le dragon", JsonHelper.Str(s, "note"));
            }
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); try { Directory.Delete(home, true); } catch { } }
    }

    [Fact]
    public void ProbeReadsSizeAndDuration()
    {
        string dir = Path.Combine(Path.GetTempPath(), "edit-probe-" + Guid.NewGuid().ToString("N"));
        Program.LocalDir = dir;
        Copy(Stub("ffmpeg", "ffmpeg.exe"), Path.Combine(dir, "ffmpeg", "ffmpeg.exe"));
        MakeVideo(Path.Combine(dir, "v.mp4"), 3);
        int w, h; double d;
        Edit.Probe(Path.Combine(dir, "v.mp4"), out w, out h, out d);
        Assert.Equal(320, w); Assert.Equal(240, h); Assert.InRange(d, 2.9, 3.1);
        // fichier illisible : zéros, pas d'exception
        Edit.Probe(Path.Combine(dir, "absent.mp4"), out w, out h, out d);
        Assert.Equal(0, w + h); Assert.Equal(0, d);
        Directory.Delete(dir, true);
    }
}
