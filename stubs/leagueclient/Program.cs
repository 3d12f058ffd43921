// Stand-in for the League client's local API (LCU): serves its match-history route over HTTPS on
// 127.0.0.1 (a free port, a self-signed certificate made at start), with Basic auth "riot:<password>".
// Like the client, it writes a `lockfile` (name:pid:port:password:protocol) beside a native process named
// LeagueClientUx (a copy of /usr/bin/sleep that it starts), so the program finds the folder by the process.
// Usage: leagueclient <matches.json> <folder> [--wrong-password]
//   matches.json: an array of games in the client's shape (gameCreation in ms, gameDuration in s,
//   participants[].stats.win, participantIdentities[].player); it is read again at each request.
//   --wrong-password: the lockfile names another password than the one checked (every call gets 401).
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

string matches = Path.GetFullPath(args[0]), dir = Path.GetFullPath(args[1]);
string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

using var rsa = RSA.Create(2048);
var creq = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder(); san.AddIpAddress(System.Net.IPAddress.Loopback);
creq.CertificateExtensions.Add(san.Build());
var cert = creq.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 0, l => l.UseHttps(cert)));
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("riot:" + password));
    if (ctx.Request.Headers.Authorization.ToString() != expected) { ctx.Response.StatusCode = 401; return; }
    await next();
});

app.MapGet("/lol-match-history/v1/products/lol/current-summoner/matches", (int? begIndex, int? endIndex) =>
{
    // newest first, indexes inclusive, as the client pages its history
    var all = JsonNode.Parse(File.ReadAllText(matches)).AsArray().Select(g => g.DeepClone())
        .OrderByDescending(g => (long)g["gameCreation"]).ToList();
    int beg = Math.Max(0, begIndex ?? 0), end = Math.Min(all.Count - 1, endIndex ?? 19);
    var page = new JsonArray();
    for (int i = beg; i <= end; i++)
    {
        all[i]["gameCreationDate"] = DateTimeOffset.FromUnixTimeMilliseconds((long)all[i]["gameCreation"]).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        page.Add(all[i]);
    }
    return Results.Json(new JsonObject
    {
        ["accountId"] = 1, ["platformId"] = "EUW1",
        ["games"] = new JsonObject
        {
            ["gameBeginDate"] = page.Count > 0 ? page[^1]["gameCreationDate"].DeepClone() : "",
            ["gameEndDate"] = page.Count > 0 ? page[0]["gameCreationDate"].DeepClone() : "",
            ["gameCount"] = page.Count, ["gameIndexBegin"] = beg, ["gameIndexEnd"] = end, ["games"] = page
        }
    });
});

await app.StartAsync();
int port = new Uri(app.Urls.First()).Port;

// the client's process: a native binary named LeagueClientUx in the folder of the lockfile
Directory.CreateDirectory(dir);
string exe = Path.Combine(dir, "LeagueClientUx");
File.Delete(exe); // a copy still running from an earlier start cannot be overwritten
File.Copy("/usr/bin/sleep", exe);
var ux = Process.Start(exe, "infinity");
string lockfile = Path.Combine(dir, "lockfile");
File.WriteAllText(lockfile, "LeagueClient:" + ux.Id + ":" + port + ":" + (args.Contains("--wrong-password") ? "x" + password : password) + ":https");
Console.WriteLine("LCU sur https://127.0.0.1:" + port + ", lockfile " + lockfile);

app.Lifetime.ApplicationStopping.Register(() => { try { ux.Kill(); ux.WaitForExit(); File.Delete(lockfile); } catch { } });
await app.WaitForShutdownAsync();
