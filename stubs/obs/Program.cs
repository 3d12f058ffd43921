// Stand-in for OBS Studio with its OBS-WebSocket v5 server (JSON over text frames) on 127.0.0.1.
// It reads OBS's own configuration from the folder that stands for %APPDATA%\obs-studio (the
// program's --obs-config): global.ini [OBSWebSocket] (port, authentication, password, read again
// on each connection), basic/profiles/*/basic.ini (record folder, format, quality, audio tracks,
// fps) and basic/scenes/*.json. It answers the requests Riftplay sends and emits RecordStateChanged;
// StartRecord really records with Debian's ffmpeg (a lavfi test picture, one sine per audio track
// the current profile asks for) into the record folder, and StopRecord returns the file's path.
// Start: dotnet stubs/obs/bin/Debug/net10.0/obs.dll --config=DIR [--port=4455]
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Serves OBS-WebSocket v5 over WebSockets. Each connection gets a Hello, with a salted challenge
/// when global.ini requires a password, and must answer with a matching Identify before its
/// requests are handled. Requests then run one at a time under a single shared lock, which guards
/// the current profile, scene collection, record folders and the one ffmpeg recording process.
/// StartRecord and StopRecord send RecordStateChanged events to every session subscribed to output
/// events. Each session has a semaphore so that replies and events are not written to its socket at
/// the same time.
/// </summary>
static class ObsStandIn
{
    static string dir;
    static readonly object state = new object();
    static string profile = "Untitled", collection = "Untitled", startProfile, startCollection;   // OBS always keeps the ones it started with
    static readonly Dictionary<string, string> recordDirs = new();   // SetRecordDirectory, by profile
    static Process ffmpeg;
    static string recPath;
    static DateTime recStart;
    static readonly List<Session> sessions = new();

    class Session { public WebSocket Ws; public bool Outputs; public readonly SemaphoreSlim Lock = new(1, 1); }

    static void Main(string[] args)
    {
        string Arg(string name) => args.FirstOrDefault(a => a.StartsWith(name))?.Substring(name.Length);
        dir = Path.GetFullPath(Arg("--config=") ?? throw new ArgumentException("--config=DIR is required"));
        profile = Ini(Path.Combine(dir, "global.ini"), "Basic", "Profile") ?? profile;
        collection = Ini(Path.Combine(dir, "global.ini"), "Basic", "SceneCollection") ?? collection;
        startProfile = profile; startCollection = collection;
        string port = Arg("--port=") ?? Ini(Path.Combine(dir, "global.ini"), "OBSWebSocket", "ServerPort") ?? "4455";
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:" + port);
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            string sub = ctx.WebSockets.WebSocketRequestedProtocols.Contains("obswebsocket.json") ? "obswebsocket.json" : null;
            await Serve(new Session { Ws = await ctx.WebSockets.AcceptWebSocketAsync(sub) });
        });
        Console.WriteLine("OBS stand-in on ws://127.0.0.1:" + port + ", config " + dir);
        app.Run();
    }

    static async Task Serve(Session s)
    {
        string global = Path.Combine(dir, "global.ini");
        string password = Ini(global, "OBSWebSocket", "AuthRequired") == "true" ? Ini(global, "OBSWebSocket", "ServerPassword") : null;
        string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
        if (password != null) hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
        await Send(s, 0, hello);
        var id = await Receive(s.Ws);
        if (id == null) return;
        if ((int?)id["op"] != 1) { await s.Ws.CloseAsync((WebSocketCloseStatus)4007, "Not identified.", default); return; }
        if (password != null && (string)id["d"]?["authentication"] != Sha(Sha(password + salt) + challenge))
        { await s.Ws.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", default); return; }
        if (((int?)id["d"]?["rpcVersion"] ?? 0) != 1) { await s.Ws.CloseAsync((WebSocketCloseStatus)4010, "Unsupported RPC version.", default); return; }
        s.Outputs = (((int?)id["d"]?["eventSubscriptions"] ?? 0x7FF) & 64) != 0;
        await Send(s, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
        lock (sessions) sessions.Add(s);
        try
        {
            JsonNode m;
            while ((m = await Receive(s.Ws)) != null)
            {
                // Only single requests (op 6) get an answer here. OBS also handles Reidentify (op
                // 3) and request batches (op 8), but this stub skips them without replying.
                if ((int?)m["op"] != 6) continue;
                string type = (string)m["d"]?["requestType"];
                int code = 100; string comment = null; JsonObject data;
                try { data = Handle(type, m["d"]?["requestData"] as JsonObject ?? new JsonObject()); }
                catch (RequestError e) { data = null; code = e.Code; comment = e.Message; }
                var res = new JsonObject
                {
                    ["requestType"] = type, ["requestId"] = (string)m["d"]?["requestId"],
                    ["requestStatus"] = new JsonObject { ["result"] = code == 100, ["code"] = code, ["comment"] = comment },
                };
                if (data != null) res["responseData"] = data;
                await Send(s, 7, res);
            }
        }
        finally { lock (sessions) sessions.Remove(s); }
    }

    class RequestError(int code, string message) : Exception(message) { public int Code = code; }

    static string Field(JsonObject d, string name) =>
        (string)d[name] ?? throw new RequestError(300, "Your request is missing the `" + name + "` field.");

    static JsonObject Handle(string type, JsonObject d)
    {
        lock (state)
            switch (type)
            {
                // GetVersion always reports fixed version strings and lists only the eleven
                // requests this stub handles. OBS reports its real version and a much longer list
                // of requests.
                case "GetVersion":
                    return new JsonObject
                    {
                        ["obsVersion"] = "31.0.0-doublure", ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1, ["platform"] = "linux",
                        ["platformDescription"] = Environment.OSVersion.ToString(),
                        ["availableRequests"] = new JsonArray("GetVersion", "GetRecordStatus", "GetStreamStatus", "GetRecordDirectory", "SetRecordDirectory",
                            "StartRecord", "StopRecord", "GetProfileList", "SetCurrentProfile", "GetSceneCollectionList", "SetCurrentSceneCollection"),
                    };
                case "GetRecordStatus":
                    double ms = ffmpeg == null ? 0 : (DateTime.UtcNow - recStart).TotalMilliseconds;
                    // outputPaused is always false here because the stub has no pause or resume
                    // requests. In OBS this field follows the real pause state.
                    return new JsonObject
                    {
                        ["outputActive"] = ffmpeg != null, ["outputPaused"] = false, ["outputDuration"] = (long)ms,
                        ["outputTimecode"] = TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\.fff"),
                        ["outputBytes"] = ffmpeg != null && File.Exists(recPath) ? new FileInfo(recPath).Length : 0,
                    };
                case "GetStreamStatus":   // no streaming here
                    return new JsonObject
                    {
                        ["outputActive"] = false, ["outputReconnecting"] = false, ["outputTimecode"] = "00:00:00.000", ["outputDuration"] = 0,
                        ["outputCongestion"] = 0, ["outputBytes"] = 0, ["outputSkippedFrames"] = 0, ["outputTotalFrames"] = 0,
                    };
                case "GetRecordDirectory": return new JsonObject { ["recordDirectory"] = Rec("FilePath") };
                case "SetRecordDirectory": recordDirs[profile] = Field(d, "recordDirectory"); return null;
                case "StartRecord": StartRecord(); return null;
                case "StopRecord": return new JsonObject { ["outputPath"] = StopRecord() };
                case "GetProfileList":
                    return new JsonObject { ["currentProfileName"] = profile, ["profiles"] = new JsonArray(Names("profiles").Select(n => (JsonNode)n).ToArray()) };
                case "GetSceneCollectionList":
                    return new JsonObject
                    {
                        ["currentSceneCollectionName"] = collection,
                        ["sceneCollections"] = new JsonArray(Names("scenes").Select(n => (JsonNode)n).ToArray()),
                    };
                case "SetCurrentProfile":
                case "SetCurrentSceneCollection":
                    bool isProfile = type == "SetCurrentProfile";
                    string name = Field(d, isProfile ? "profileName" : "sceneCollectionName");
                    if (!Names(isProfile ? "profiles" : "scenes").Contains(name))
                        throw new RequestError(600, isProfile ? "No profiles were found by that name." : "No scene collections were found by that name.");
                    if (ffmpeg != null) throw new RequestError(703, "Cannot change while an output is active.");
                    if (isProfile) profile = name; else collection = name;
                    return null;
                default: throw new RequestError(204, "Your request type is not valid.");
            }
    }

    // profiles: folders of basic/profiles (name in basic.ini); scene collections: basic/scenes/*.json (their "name")
    static List<string> Names(string kind)
    {
        var names = new List<string>();
        string root = Path.Combine(dir, "basic", kind);
        if (kind == "profiles" && Directory.Exists(root))
            names.AddRange(Directory.GetDirectories(root).Select(p => Ini(Path.Combine(p, "basic.ini"), "General", "Name") ?? Path.GetFileName(p)));
        if (kind == "scenes" && Directory.Exists(root))
            names.AddRange(Directory.GetFiles(root, "*.json").Select(f =>
            { try { return (string)JsonNode.Parse(File.ReadAllText(f))?["name"] ?? Path.GetFileNameWithoutExtension(f); } catch { return Path.GetFileNameWithoutExtension(f); } }));
        foreach (string n in kind == "profiles" ? new[] { profile, startProfile } : new[] { collection, startCollection })
            if (!names.Contains(n)) names.Insert(0, n);
        return names;
    }

    // a recording setting of the current profile (Simple or Advanced output mode)
    static string Rec(string key)
    {
        string ini = Directory.Exists(Path.Combine(dir, "basic", "profiles"))
            ? Directory.GetDirectories(Path.Combine(dir, "basic", "profiles")).Select(p => Path.Combine(p, "basic.ini"))
                .FirstOrDefault(f => (Ini(f, "General", "Name") ?? Path.GetFileName(Path.GetDirectoryName(f))) == profile) : null;
        if (key == "FilePath" && recordDirs.TryGetValue(profile, out var set)) return set;
        if (ini == null) return key == "FilePath" ? Path.Combine(dir, "videos") : null;
        if (key == "FPS")
            return Ini(ini, "Video", "FPSType") == "1" ? Ini(ini, "Video", "FPSInt") : Ini(ini, "Video", "FPSCommon")?.Split(' ')[0];
        bool adv = Ini(ini, "Output", "Mode") == "Advanced";
        return Ini(ini, adv ? "AdvOut" : "SimpleOutput", adv && key == "FilePath" ? "RecFilePath" : key)
            ?? (key == "FilePath" ? Path.Combine(dir, "videos") : null);
    }

    static void StartRecord()
    {
        if (ffmpeg != null) throw new RequestError(500, "The record output is already active.");
        string folder = Rec("FilePath"), fmt = Rec("RecFormat2") ?? Rec("RecFormat") ?? "mkv";
        int tracks = Math.Max(1, System.Numerics.BitOperations.PopCount((uint)(int.TryParse(Rec("RecTracks"), out var t) ? t : 1)));
        double fps = double.TryParse(Rec("FPS"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0 ? f : 30;
        string ext = fmt is "mp4" or "mov" or "flv" ? fmt : fmt.Contains("mp4") ? "mp4" : "mkv";
        Directory.CreateDirectory(folder);
        recPath = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + "." + ext);
        var a = new StringBuilder("-hide_banner -loglevel error -nostats -re -f lavfi -i testsrc2=size=960x540:rate=" + fps.ToString(CultureInfo.InvariantCulture));
        for (int i = 1; i <= tracks; i++) a.Append(" -re -f lavfi -i sine=frequency=" + 220 * i + ":sample_rate=48000");
        a.Append(" -map 0:v");
        for (int i = 1; i <= tracks; i++) a.Append(" -map " + i + ":a");
        a.Append(" -c:v libx264 -preset ultrafast -crf " + (Rec("RecQuality") == "HQ" ? 18 : 26) + " -pix_fmt yuv420p -c:a aac -b:a 128k -y \"" + recPath + "\"");
        Broadcast("OBS_WEBSOCKET_OUTPUT_STARTING", true, null);
        ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", a.ToString()) { RedirectStandardInput = true, UseShellExecute = false });
        recStart = DateTime.UtcNow;
        Console.WriteLine("Recording " + tracks + " audio track(s) at " + fps + " fps into " + recPath);
        Broadcast("OBS_WEBSOCKET_OUTPUT_STARTED", true, recPath);
    }

    static string StopRecord()
    {
        if (ffmpeg == null) throw new RequestError(501, "The record output is not active.");
        Broadcast("OBS_WEBSOCKET_OUTPUT_STOPPING", true, null);
        try { ffmpeg.StandardInput.Write("q"); ffmpeg.StandardInput.Flush(); } catch { }
        if (!ffmpeg.WaitForExit(15000)) ffmpeg.Kill();
        ffmpeg.Dispose(); ffmpeg = null;
        Console.WriteLine("Stopped: " + recPath);
        Broadcast("OBS_WEBSOCKET_OUTPUT_STOPPED", false, recPath);
        return recPath;
    }

    static void Broadcast(string outputState, bool active, string path)
    {
        var ev = new JsonObject
        {
            ["eventType"] = "RecordStateChanged", ["eventIntent"] = 64,
            ["eventData"] = new JsonObject { ["outputActive"] = active, ["outputState"] = outputState, ["outputPath"] = path },
        };
        Session[] all; lock (sessions) all = sessions.Where(x => x.Outputs).ToArray();
        foreach (var s in all) try { Send(s, 5, ev.DeepClone()).Wait(2000); } catch { }
    }

    static async Task Send(Session s, int op, JsonNode d)
    {
        byte[] b = Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString());
        await s.Lock.WaitAsync();
        try { await s.Ws.SendAsync(b, WebSocketMessageType.Text, true, default); } finally { s.Lock.Release(); }
    }

    static async Task<JsonNode> Receive(WebSocket ws)
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return JsonNode.Parse(ms.ToArray());
            }
        }
        catch (Exception e) when (e is WebSocketException or JsonException) { return null; }
    }

    static string Sha(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    static string Ini(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        string cur = null;
        foreach (string l in File.ReadAllLines(path))
        {
            string t = l.Trim();
            if (t.StartsWith('[')) cur = t;
            else if (cur == "[" + section + "]" && t.StartsWith(key + "=")) return t.Substring(key.Length + 1);
        }
        return null;
    }
}
