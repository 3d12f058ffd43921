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
}
