using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

public class SetupTests
{
    static string Post(int port, string path, string body)
    {
        using (var c = new WebClient())
        {
            c.Headers["X-Riftplay"] = "1";
            try { return c.UploadString("http://localhost:" + port + path, body); }
            catch (WebException e) when (e.Response != null) { return ((HttpWebResponse)e.Response).StatusCode.ToString(); }
        }
    }

    [Fact]
    public void NormalStartInstallsRelaunchesAndAutostartFollowsSetting()
    {
        // HOME à part : LocalApplicationData = $HOME/.local/share, registre Mono dans $HOME/.mono
        string home = Path.Combine(Path.GetTempPath(), "riftplay-home-" + Guid.NewGuid().ToString("N"));
        string zip = Path.Combine(home, "zip", "Riftplay.exe"), dir = Path.Combine(home, ".local/share/Riftplay");
        string run = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        File.Copy(typeof(Program).Assembly.Location, zip);
        var psi = new ProcessStartInfo("mono", "\"" + zip + "\" --fond") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi)) { Assert.True(p.WaitForExit(30000)); Assert.Equal(0, p.ExitCode); }
        Assert.True(File.Exists(Path.Combine(dir, "Riftplay.exe")));
        string portFile = Path.Combine(dir, "port.txt");
        int port = 0;
        for (int i = 0; i < 150 && port == 0; i++) { Thread.Sleep(200); try { port = int.Parse(File.ReadAllText(portFile)); } catch { } }
        try
        {
            var state = JsonHelper.Obj(new WebClient().DownloadString("http://localhost:" + port + "/api/etat"));
            Assert.True(JsonHelper.Bool(JsonHelper.GetDictionary(state, "update"), "canUninstall", false));
            Assert.True(JsonHelper.Num(state, "freeGb", -1) >= 0);
            Assert.Contains(Path.Combine(dir, "Riftplay.exe") + "&quot; --fond", File.ReadAllText(run));
            Post(port, "/api/reglages", "{\"autostart\":false}");
            Assert.DoesNotContain("Riftplay", File.ReadAllText(run));
            Post(port, "/api/reglages", "{\"autostart\":true}");
            Assert.Contains("--fond", File.ReadAllText(run));
        }
        finally
        {
            Post(port, "/api/quitter", "{}");
            for (int i = 0; i < 50 && File.Exists(portFile); i++) Thread.Sleep(200);
        }
        Assert.False(File.Exists(portFile));
        Directory.Delete(home, true);
    }

    [Fact]
    public void RevealShowsOnlyTheVideoOrClipOfAGame()
    {
        // explorer.exe : la doublure de stubs/, trouvée sur le PATH ; elle note ce qu'elle montre.
        // (dossier d'origine des tests, pas la copie fantôme d'xunit que donne Assembly.Location)
        string journal = Path.GetTempFileName(), root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(root, "stubs/explorer/bin/Debug/net48")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EXPLORER_JOURNAL", journal);
        using (var host = new ProgramHost())
        {
            string video = Path.Combine(host.DataDir, "a.mp4"), text = Path.Combine(host.DataDir, "a.txt");
            File.WriteAllText(video, "v"); File.WriteAllText(text, "t");
            Directory.CreateDirectory(Path.Combine(host.DataDir, "parties"));
            File.WriteAllText(Path.Combine(host.DataDir, "parties", "2025-01-02_03-04-05.json"), JsonHelper.Write(JsonHelper.New(
                "id", "2025-01-02_03-04-05", "video", JsonHelper.New("path", Path.Combine(host.DataDir, "absente.mp4")),
                "clips", new object[] { JsonHelper.New("path", video), JsonHelper.New("path", text) })));
            foreach (string refused in new[] { "{}", "{\"path\":\"" + video + "\"}", "{\"id\":\"../parties/2025-01-02_03-04-05\"}",
                "{\"id\":\"2025-01-02_03-04-06\",\"n\":0}", "{\"id\":\"2025-01-02_03-04-05\"}",
                "{\"id\":\"2025-01-02_03-04-05\",\"n\":1}", "{\"id\":\"2025-01-02_03-04-05\",\"n\":2}" })
                Assert.Equal("NotFound", Post(host.Port, "/api/ouvrir", refused));
            Assert.Equal("{\"ok\":true}", Post(host.Port, "/api/ouvrir", "{\"id\":\"2025-01-02_03-04-05\",\"n\":0}"));
            for (int i = 0; i < 50 && new FileInfo(journal).Length == 0; i++) Thread.Sleep(200);
            Assert.Equal(host.DataDir + "\t" + video, File.ReadAllText(journal).Trim());
        }
        File.Delete(journal);
    }
}
