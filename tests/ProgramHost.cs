using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

// Les tests partagent l'état statique du programme (Program.DataDir…) : un à la fois.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Lance Riftplay.exe en mode test (processus à part, sous Mono) et parle à son API.
sealed class ProgramHost : IDisposable
{
    // racine du dépôt (tests/bin/Debug/net48/ → ../../../.. ; CodeBase : le lanceur copie l'assemblage ailleurs)
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProgramHost).Assembly.CodeBase).LocalPath), "../../../.."));
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "riftplay-test-" + Guid.NewGuid().ToString("N"));
    public int Port;
    readonly Process process;

    public ProgramHost(params string[] args)
    {
        Directory.CreateDirectory(DataDir);
        string exe = typeof(Program).Assembly.Location;
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --sans-fenetre \"--dossier-donnees=" + DataDir + "\" " + string.Join(" ", args))
            { UseShellExecute = false };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        process = Process.Start(psi);
        string portFile = Path.Combine(DataDir, "_local", "port.txt");
        for (int i = 0; i < 150 && Port == 0; i++)
        {
            Thread.Sleep(200);
            try { Port = int.Parse(File.ReadAllText(portFile).Trim()); } catch { }
        }
        if (Port == 0) throw new Exception("Riftplay n'a pas démarré.");
    }

    public HttpStatusCode Call(string method, string path, string body, out string text)
    {
        byte[] data; string type;
        var code = Send(method, path, Encoding.UTF8.GetBytes(body ?? "{}"), out data, out type);
        text = Encoding.UTF8.GetString(data);
        return code;
    }

    public HttpStatusCode Send(string method, string path, byte[] body, out byte[] data, out string type)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + Port + path);
        req.Method = method; req.Proxy = null; req.Timeout = 60000;
        if (method == "POST")
        {
            req.Headers["X-Riftplay"] = "1";
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res) using (var ms = new MemoryStream())
        { res.GetResponseStream().CopyTo(ms); data = ms.ToArray(); type = res.ContentType; return res.StatusCode; }
    }

    public string Get(string path) { string t; Call("GET", path, null, out t); return t; }

    public void Dispose()
    {
        try { string t; Call("POST", "/api/quitter", null, out t); } catch { }
        if (!process.WaitForExit(10000)) try { process.Kill(); } catch { }
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

// Une doublure de stubs/ (programme dotnet) à l'écoute sur un port de 127.0.0.1, arrêtée à la fin.
sealed class Stub : IDisposable
{
    readonly Process process;

    public Stub(string name, int port, string args = "")
    {
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + ProgramHost.Root + "/stubs/" + name + "/bin/Debug/net10.0/" + name + ".dll\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true });
        for (int i = 0; i < 100 && !process.HasExited; i++)
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return; } catch { Thread.Sleep(200); }
        }
        throw new Exception("La doublure " + name + " ne démarre pas sur le port " + port + " (port occupé ? webhosts : setup.sh lancé ?).");
    }

    public void Dispose()
    {
        try { process.Kill(); } catch { }
        process.WaitForExit(10000);
    }
}
