using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class ClipsTests
{
    // refus de Clips.Start, puis un vrai clip par l'API avec la doublure de ffmpeg.exe
    [Fact]
    public void ClipRequestsAreCheckedThenCut()
    {
        using (var host = new ProgramHost("--sans-processus"))
        {
            string id = "2026-01-02_20-30-00", video = Path.Combine(host.DataDir, "partie.mp4");
            Process.Start("/usr/bin/ffmpeg", "-v error -f lavfi -i testsrc=size=640x360:rate=30 -f lavfi -i sine -t 3 \"" + video + "\"").WaitForExit();
            Directory.CreateDirectory(Path.Combine(host.DataDir, "parties"));
            File.WriteAllText(Path.Combine(host.DataDir, "parties", id + ".json"), JsonHelper.Write(JsonHelper.New("id", id,
                "startedAt", "2026-01-02T20:30:00+01:00", "champion", "Ahri", "video", JsonHelper.New("path", video), "clips", new object[0])));
            Assert.Equal("ffmpeg n'est pas encore téléchargé.", Clip(host, id, 0, 2));
            string dir = Path.Combine(host.DataDir, "_local", "ffmpeg");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(ProgramHost.Root, "stubs/ffmpeg/bin/Debug/net48/ffmpeg.exe"), Path.Combine(dir, "ffmpeg.exe"));
            Assert.Equal("Vidéo introuvable.", Clip(host, "2026-01-02_20-30-01", 0, 2));
            Assert.Equal("Vidéo introuvable.", Clip(host, "../x", 0, 2));
            Assert.Equal("Début et fin du clip invalides.", Clip(host, id, -1, 2));
            Assert.Equal("Début et fin du clip invalides.", Clip(host, id, 2, 2));
            Assert.Equal("Le clip doit durer au moins 1 seconde.", Clip(host, id, 1, 1.5));
            Assert.Equal("Un clip dure 10 minutes au maximum.", Clip(host, id, 0, 600.5));

            string job = JsonHelper.Str(JsonHelper.Obj(Clip(host, id, 0.5, 2, "916")), "job");
            var st = JsonHelper.Obj(host.Get("/api/clip/etat?job=" + job));
            for (int i = 0; i < 100 && JsonHelper.Str(st, "state") == "encodage"; i++)
            { Thread.Sleep(300); st = JsonHelper.Obj(host.Get("/api/clip/etat?job=" + job)); }
            Assert.Equal("ok", JsonHelper.Str(st, "state"));
            Assert.Equal("2026-01-02 20h30 Ahri - Clip (TikTok).mp4", JsonHelper.Str(st, "name"));
            Assert.True(new FileInfo(JsonHelper.Str(st, "path")).Length > 0);
            Assert.Single(JsonHelper.List(JsonHelper.Obj(host.Get("/api/partie/" + id)), "clips"));
        }
    }

    // FFmpeg téléchargé depuis la doublure des hôtes web : empreinte SHA-256 juste, installé ; fausse, rien d'installé
    [Fact]
    public void FfmpegDownloadIsCheckedBeforeInstall()
    {
        foreach (bool wrong in new[] { false, true })
            using (new Stub("webhosts", 443, wrong ? "--mauvaise-empreinte" : ""))
            using (var host = new ProgramHost("--sans-processus"))
            {
                string text;
                host.Call("POST", "/api/ffmpeg/telecharger", "{}", out text);
                var st = JsonHelper.Obj(host.Get("/api/ffmpeg"));
                for (int i = 0; i < 100 && (JsonHelper.Str(st, "state") == "téléchargement" || JsonHelper.Str(st, "state") == "extraction"); i++)
                { Thread.Sleep(300); st = JsonHelper.Obj(host.Get("/api/ffmpeg")); }
                Assert.Equal(wrong ? "erreur" : "ok", JsonHelper.Str(st, "state"));
                Assert.Equal(!wrong, JsonHelper.Bool(st, "installed", wrong));
                Assert.Equal(!wrong, File.Exists(Path.Combine(host.DataDir, "_local", "ffmpeg", "ffmpeg.exe")));
                if (wrong) Assert.Equal("Téléchargement de ffmpeg impossible : le fichier téléchargé ne correspond pas à l'empreinte officielle.", JsonHelper.Str(st, "error"));
            }
    }

    static string Clip(ProgramHost host, string id, double start, double end, string format = "169")
    {
        string text;
        var code = host.Call("POST", "/api/clip", JsonHelper.Write(JsonHelper.New("id", id, "start", start, "end", end, "format", format)), out text);
        return code == System.Net.HttpStatusCode.OK ? text : JsonHelper.Str(JsonHelper.Obj(text), "error");
    }

    static string Args(string format, string style, bool discord, int track, string enc, double dur = 30)
    {
        return (string)typeof(Clips).GetMethod("Arguments", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { "in.mp4", "out.mp4", 12.5, dur, format, style, discord, track, enc, 1.0 });
    }

    [Fact]
    public void ArgumentsFollowFormatAndQuality()
    {
        string a = Args("169", "mix", true, 1, "libx264");
        Assert.StartsWith("-hide_banner -nostdin -y -nostats -progress pipe:1 -ss 12.5 -i \"in.mp4\" -t 30 ", a);
        // 10 Mo sur 30 s, 7 % de marge, moins 128 kbit/s d'audio
        Assert.Contains("fps=60,scale=-2:720:flags=lanczos,setsar=1[v]\" -map \"[v]\" -map 0:a:0? -c:v libx264 -preset veryfast -b:v 2352k -maxrate 2352k -bufsize 4704k", a);
        Assert.EndsWith("-c:a aac -b:a 128k -ac 2 -movflags +faststart \"out.mp4\"", a);
        a = Args("169", "mix", false, 2, "libx264");
        Assert.Contains("scale=-2:'min(1080,ih)'", a);
        Assert.Contains("-map 0:a:1? -c:v libx264 -preset veryfast -crf 19 ", a);
        Assert.Contains("-b:a 192k", a);
        Assert.DoesNotContain("-map 0:a", Args("169", "mix", false, 0, "libx264"));
        Assert.Contains("-b:v 250k", Args("169", "mix", true, 1, "libx264", 600));
        Assert.Contains("-c:v h264_nvenc -preset p5 -rc vbr -cq 20 -b:v 0", Args("169", "mix", false, 1, "h264_nvenc"));
        Assert.Contains("-c:v h264_qsv -b:v 2352k", Args("169", "mix", true, 1, "h264_qsv"));
        Assert.Contains("crop=trunc(ih*9/16/2)*2:ih,scale=720:1280:flags=lanczos", Args("916", "zoom", true, 1, "libx264"));
        Assert.Contains("crop=trunc(ih*3/4/2)*2:ih,scale=1080:-2", Args("916", "mix", false, 1, "libx264"));
        Assert.Contains("scale=1080:1920:force_original_aspect_ratio=increase,crop=1080:1920,boxblur=24:2", Args("916", "flou", false, 1, "libx264"));
    }
}
