using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ObsTests
{
    static string Post(ProgramHost h, string path, string body) { string t; h.Call("POST", path, body, out t); return t; }

    [Fact]
    public void ConfigureTestAndPasswordThroughTheApi()
    {
        string cfg = Path.Combine(Path.GetTempPath(), "obs-cfg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cfg);
        using (new Stub("obs", 4463, "\"--config=" + cfg + "\" --port=4463"))
        using (var host = new ProgramHost("--obs-url=ws://127.0.0.1:4463", "\"--obs-config=" + cfg + "\""))
        try
        {
            var r = JsonHelper.Obj(Post(host, "/api/obs/configurer", "{}"));
            Assert.True(JsonHelper.Bool(r, "ok", false));
            string global = File.ReadAllText(Path.Combine(cfg, "global.ini"));
            Assert.Contains("ServerEnabled=true", global);
            Assert.Contains("AuthRequired=true", global);
            Assert.Contains("FirstLoad=false", global);
            string pw = global.Substring(global.IndexOf("ServerPassword=") + 15).Trim();
            string ini = File.ReadAllText(Path.Combine(cfg, "basic/profiles/Riftplay/basic.ini"));
            Assert.Contains("FilePath=" + Path.Combine(host.DataDir, "videos"), ini);
            Assert.Contains("RecTracks=15", ini);      // micro : pistes 3 et 4
            Assert.Contains("FPSInt=120", ini);
            Assert.Contains("RecQuality=Small", ini);
            string scenes = File.ReadAllText(Path.Combine(cfg, "basic/scenes/Riftplay.json"));
            Assert.Contains("game_capture", scenes);
            Assert.Contains("AuxAudioDevice1", scenes);

            // l'authentification avec le mot de passe pris dans la config d'OBS
            r = JsonHelper.Obj(Post(host, "/api/obs/tester", "{}"));
            Assert.True(JsonHelper.Bool(r, "ok", false), JsonHelper.Str(r, "error"));
            Assert.Contains("doublure", JsonHelper.Str(r, "obsVersion"));

            // sans micro, son du PC, HQ à 60 i/s : le mot de passe reste le même
            Post(host, "/api/reglages", "{\"mic\":false,\"audioMode\":\"pc\",\"quality\":\"HQ\",\"fps\":60}");
            Post(host, "/api/obs/configurer", "{}");
            ini = File.ReadAllText(Path.Combine(cfg, "basic/profiles/Riftplay/basic.ini"));
            Assert.Contains("RecTracks=3", ini);
            Assert.Contains("FPSInt=60", ini);
            Assert.Contains("RecQuality=HQ", ini);
            scenes = File.ReadAllText(Path.Combine(cfg, "basic/scenes/Riftplay.json"));
            Assert.Contains("DesktopAudioDevice1", scenes);
            Assert.DoesNotContain("AuxAudioDevice1", scenes);
            Assert.Contains("ServerPassword=" + pw, File.ReadAllText(Path.Combine(cfg, "global.ini")));

            // mot de passe manuel : faux, refusé par OBS (4009) ; vide ; juste
            Post(host, "/api/reglages", "{\"obsAuto\":false}");
            r = JsonHelper.Obj(Post(host, "/api/obs/motdepasse", "{\"password\":\"faux\"}"));
            Assert.False(JsonHelper.Bool(r, "ok", true));
            Assert.Contains("4009", JsonHelper.Str(r, "error"));
            r = JsonHelper.Obj(Post(host, "/api/obs/motdepasse", "{\"password\":\"\"}"));
            Assert.Equal("OBS demande un mot de passe.", JsonHelper.Str(r, "error"));
            r = JsonHelper.Obj(Post(host, "/api/obs/motdepasse", "{\"password\":\"" + pw + "\"}"));
            Assert.True(JsonHelper.Bool(r, "ok", false));
        }
        finally { try { Directory.Delete(cfg, true); } catch { } }
    }

    [Fact]
    public void RecordStateProfileAndRefusedRequests()
    {
        string cfg = Path.Combine(Path.GetTempPath(), "obs-cfg-" + Guid.NewGuid().ToString("N"));
        string videos = Path.Combine(cfg, "rec");
        Directory.CreateDirectory(Path.Combine(cfg, "basic/profiles/Riftplay"));
        File.WriteAllText(Path.Combine(cfg, "global.ini"), "[OBSWebSocket]\nAuthRequired=true\nServerPassword=secret\n");
        File.WriteAllText(Path.Combine(cfg, "basic/profiles/Riftplay/basic.ini"),
            "[General]\nName=Riftplay\n[SimpleOutput]\nFilePath=" + videos + "\nRecTracks=15\n");
        using (new Stub("obs", 4464, "\"--config=" + cfg + "\" --port=4464"))
        try
        {
            var c = new ObsClient();
            Assert.True(c.Connect("ws://127.0.0.1:4464", "secret", 5000), c.LastError);
            string err; int code;
            Assert.Null(c.Request("StopRecord", null, 5000, out err, out code));
            Assert.Equal(501, code);
            Assert.Null(c.Request("Inconnue", null, 5000, out err, out code));
            Assert.Equal(204, code);

            // profil de Riftplay avant la game, celui de l'utilisateur après
            string problem;
            Assert.Null(ObsSetup.EnsureProfileAndScene(c, false, out problem));
            Assert.Equal("Riftplay", JsonHelper.Str(c.Request("GetProfileList", null, 5000), "currentProfileName"));
            Assert.Contains("absentes", problem);
            ObsSetup.Restore(c);
            Assert.Equal("Untitled", JsonHelper.Str(c.Request("GetProfileList", null, 5000), "currentProfileName"));

            c.Request("SetCurrentProfile", JsonHelper.New("profileName", "Riftplay"), 5000);
            Assert.NotNull(c.Request("StartRecord", null, 8000));
            Assert.True(c.WaitRecordState("OBS_WEBSOCKET_OUTPUT_STARTED", 10000));
            Thread.Sleep(2500);
            Assert.True(JsonHelper.Bool(c.Request("GetRecordStatus", null, 5000), "outputActive", false));
            string path = JsonHelper.Str(c.Request("StopRecord", null, 15000), "outputPath");
            Assert.True(c.WaitRecordState("OBS_WEBSOCKET_OUTPUT_STOPPED", 10000));
            Assert.Equal(path, c.RecordPath);
            Assert.Equal(videos, Path.GetDirectoryName(path));
            var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type -of csv \"" + path + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string streams = probe.StandardOutput.ReadToEnd();
            Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(streams, "audio").Count);   // pistes 3 et 4 : le micro
            c.Close();
            Assert.False(c.Connected);
            Assert.False(c.Connect("ws://127.0.0.1:4464", "faux", 5000));
            Assert.Contains("4009", c.LastError);
        }
        finally { try { Directory.Delete(cfg, true); } catch { } }
    }
}
