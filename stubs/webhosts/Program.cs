// Stand-in for the public web hosts Riftplay fetches from over HTTPS (Kestrel on 127.0.0.1:443; setup.sh
// points the names at 127.0.0.1 and makes Mono trust its certificate authority):
// - ddragon.leagueoflegends.com: Data Dragon's versions.json, champion.json and champion/<id>.json, built
//   from data/versions.json and data/champions.json;
// - www.gyan.dev: the FFmpeg "essentials" archive, zipped at start with ../ffmpeg's ffmpeg.exe at
//   ffmpeg-<v>-essentials_build/bin/ffmpeg.exe, and its .sha256 (a wrong one with --mauvaise-empreinte);
// - the update site (host of Settings.DefaultUpdateUrl): version.json announcing Program.Version with its
//   minor number raised, and the Riftplay.exe build it names, with its SHA-256;
// - api.github.com, github.com: whisper.cpp's release list and its whisper-bin-x64.zip (a whisper-cli.exe);
// - huggingface.co: the whisper model, bytes of its own whose SHA-256 differs from the one fixed in Speech.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
string root = Path.GetDirectoryName(stubs);
string here = Path.Combine(stubs, "webhosts");
string pki = args.FirstOrDefault(a => a.StartsWith("--pki="))?.Substring(6) ?? "/etc/riftplay-webhosts";
bool wrongSha = args.Contains("--mauvaise-empreinte");

static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
static byte[] Zip(params (string name, byte[] data)[] entries)
{
    var ms = new MemoryStream();
    using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        foreach (var (name, data) in entries)
            using (var s = z.CreateEntry(name).Open()) s.Write(data);
    return ms.ToArray();
}

// Data Dragon
var versions = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "data/versions.json"))).AsArray();
var champions = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "data/champions.json"))).AsObject();
JsonObject Wrap(string ver, JsonObject data) => new JsonObject { ["type"] = "champion", ["format"] = "standAloneComplex", ["version"] = ver, ["data"] = data };
JsonObject Champion(string id, bool skins)
{
    var c = champions[id].DeepClone().AsObject();
    if (!skins) c.Remove("skins");
    var o = new JsonObject { ["id"] = id };
    foreach (var kv in c) o[kv.Key] = kv.Value?.DeepClone();
    return o;
}

// FFmpeg
byte[] ffmpegExe = File.ReadAllBytes(Path.Combine(stubs, "ffmpeg/bin/Debug/net48/ffmpeg.exe"));
byte[] ffmpegZip = Zip(("ffmpeg-7.1.1-essentials_build/bin/ffmpeg.exe", ffmpegExe),
    ("ffmpeg-7.1.1-essentials_build/LICENSE", "GNU GENERAL PUBLIC LICENSE, Version 3 (doublure)\n"u8.ToArray()));
string ffmpegSha = wrongSha ? Sha([.. ffmpegZip, 0]) : Sha(ffmpegZip);

// Site des mises à jour
string current = Regex.Match(File.ReadAllText(Path.Combine(root, "src/Program.cs")), "Version = \"([0-9.]+)\"").Groups[1].Value;
int[] v = current.Split('.').Select(int.Parse).ToArray();
string newer = v[0] + "." + (v[1] + 1) + ".0";
byte[] exe = File.ReadAllBytes(Path.Combine(root, "bin/Debug/net48/Riftplay.exe"));
string updateHost = Regex.Match(File.ReadAllText(Path.Combine(root, "src/Settings.cs")), "DefaultUpdateUrl = \"https://([^/\"]+)").Groups[1].Value;

// whisper.cpp et son modèle
string whisperExePath = Path.Combine(stubs, "whisper/bin/Debug/net48/whisper-cli.exe");
byte[] whisperZip = Zip(("Release/whisper-cli.exe", File.ReadAllBytes(File.Exists(whisperExePath) ? whisperExePath : Path.Combine(stubs, "ffmpeg/bin/Debug/net48/ffmpeg.exe"))));
const string Tag = "v1.7.6";
byte[] model = new byte[1 << 20];
new Random(1).NextBytes(model);

var builder = WebApplication.CreateBuilder(args);
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(pki, "server.crt"), Path.Combine(pki, "server.key"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine(ctx.Request.Method + " https://" + ctx.Request.Host + ctx.Request.Path + ctx.Request.QueryString + " -> " + ctx.Response.StatusCode);
});

IResult Json(JsonNode n) => Results.Text(n.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json; charset=utf-8");
IResult Bytes(byte[] b, string type) => Results.Bytes(b, type);

app.MapGet("/api/versions.json", () => Json(versions)).RequireHost("ddragon.leagueoflegends.com");
app.MapGet("/cdn/{ver}/data/{lang}/champion.json", (string ver, string lang) =>
    !versions.Any(x => (string)x == ver) || lang != "fr_FR" ? Results.StatusCode(403)
    : Json(Wrap(ver, new JsonObject(champions.Select(c => KeyValuePair.Create(c.Key, (JsonNode)Champion(c.Key, false)))))))
    .RequireHost("ddragon.leagueoflegends.com");
app.MapGet("/cdn/{ver}/data/{lang}/champion/{file}", (string ver, string lang, string file) =>
{   // comme le vrai CDN, un fichier absent répond 403
    string id = file.EndsWith(".json") ? file[..^5] : null;
    if (!versions.Any(x => (string)x == ver) || lang != "fr_FR" || id == null || !champions.ContainsKey(id)) return Results.StatusCode(403);
    return Json(Wrap(ver, new JsonObject { [id] = Champion(id, true) }));
}).RequireHost("ddragon.leagueoflegends.com");

app.MapGet("/ffmpeg/builds/ffmpeg-release-essentials.zip", () => Bytes(ffmpegZip, "application/zip")).RequireHost("www.gyan.dev");
app.MapGet("/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256", () => Results.Text(ffmpegSha + "\n", "text/plain")).RequireHost("www.gyan.dev");

app.MapGet("/version.json", () => Json(new JsonObject
{
    ["version"] = newer, ["url"] = "Riftplay-" + newer + ".exe", ["sha256"] = Sha(exe),
    ["notes"] = "Version " + newer + " servie par la doublure (copie de la construction courante)."
})).RequireHost(updateHost);
app.MapGet("/Riftplay-{ver}.exe", (string ver) => ver == newer ? Bytes(exe, "application/octet-stream") : Results.NotFound()).RequireHost(updateHost);

app.MapGet("/repos/ggml-org/whisper.cpp/releases", () => Json(new JsonArray(new JsonObject
{
    ["tag_name"] = Tag, ["name"] = "whisper.cpp " + Tag, ["draft"] = false, ["prerelease"] = false,
    ["assets"] = new JsonArray(new JsonObject
    {
        ["name"] = "whisper-bin-x64.zip", ["content_type"] = "application/zip", ["size"] = whisperZip.Length,
        ["digest"] = "sha256:" + Sha(whisperZip),
        ["browser_download_url"] = "https://github.com/ggml-org/whisper.cpp/releases/download/" + Tag + "/whisper-bin-x64.zip"
    })
}))).RequireHost("api.github.com");
app.MapGet("/ggml-org/whisper.cpp/releases/download/" + Tag + "/whisper-bin-x64.zip", () => Bytes(whisperZip, "application/zip")).RequireHost("github.com");
app.MapGet("/ggerganov/whisper.cpp/resolve/main/{name}", (string name) =>
    name == "ggml-large-v3-turbo-q5_0.bin" ? Bytes(model, "application/octet-stream") : Results.NotFound()).RequireHost("huggingface.co");

Console.WriteLine("Doublure des hôtes web sur https://127.0.0.1:443 ; FFmpeg " + ffmpegSha + (wrongSha ? " (fausse empreinte)" : "")
    + ", mise à jour " + current + " -> " + newer + " sur " + updateHost + ".");
app.Run();
