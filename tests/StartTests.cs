using System;
using System.IO;
using System.Net;
using Xunit;

public class StartTests
{
    [Fact]
    public void TestModeServesPingStateAndInterface()
    {
        using (var host = new ProgramHost())
        {
            Assert.Equal("Riftplay", host.Get("/api/ping"));
            var state = JsonHelper.Obj(host.Get("/api/etat"));
            Assert.True(JsonHelper.Bool(state, "test", false));
            Assert.Equal("1.6.0", JsonHelper.Str(state, "version"));
            Assert.Contains("<title>Riftplay", host.Get("/"));
            string text;
            // un POST sans l'en-tête de l'interface est refusé
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + host.Port + "/api/quitter");
            req.Method = "POST"; req.ContentLength = 0; req.Proxy = null;
            var e = Assert.Throws<WebException>(() => req.GetResponse());
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
            Assert.Equal(HttpStatusCode.OK, host.Call("POST", "/api/quitter", null, out text));
        }
    }

    // parametres.json illisible au démarrage : laissé tel quel, les valeurs par défaut restent en mémoire
    [Fact]
    public void UnreadableSettingsFileIsNotOverwritten()
    {
        string dir = Path.Combine(Path.GetTempPath(), "riftplay-reglages-" + Guid.NewGuid().ToString("N")), file = Path.Combine(dir, "parametres.json");
        Program.DataDir = dir;
        Program.LocalDir = Path.Combine(dir, "_local");
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, "{\"cleanupDays\": 12; \"theme\": \"image\"}");
        Settings.Load();
        Assert.Equal("{\"cleanupDays\": 12; \"theme\": \"image\"}", File.ReadAllText(file));
        Assert.Equal(30, Settings.Num("cleanupDays"));
        Directory.Delete(dir, true);
    }
}
