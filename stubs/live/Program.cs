// Stand-in for the game's Live Client Data API (League of Legends, https://127.0.0.1:2999/liveclientdata/),
// in plain HTTP: gamestats, activeplayer, playerlist, eventdata. It plays a scenario file (see partie.json:
// gameMode, mapName, mapNumber, activePlayer, ten players, timed events): game time runs with the clock times
// --speed and stops at GameEnd, events show up once their EventTime has passed, and each player's scores come
// from those events (kills, deaths, assists) and from the time (csPerMin, wardPerMin, level +1 per 100 s).
// --close-after seconds after GameEnd it stops answering and exits, as a closed game does. A scenario without
// "activePlayer" is a spectator: /activeplayer answers 404.
// Usage: dotnet live.dll SCENARIO.json [--port=2999] [--speed=1] [--close-after=10]
using System.Globalization;
using System.Text.Json.Nodes;

string file = args.FirstOrDefault(a => !a.StartsWith("--")) ?? throw new ArgumentException("scenario file expected");
string Opt(string name, string def) => args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).FirstOrDefault() ?? def;
double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
int port = int.Parse(Opt("port", "2999"));
double speed = Num(Opt("speed", "1")), closeAfter = Num(Opt("close-after", "10"));

var scenario = JsonNode.Parse(File.ReadAllText(file)).AsObject();
var players = scenario["players"].AsArray().Select(p => p.AsObject()).ToList();
// events in time order, numbered as the game numbers them
var events = scenario["events"].AsArray().Select(e => e.DeepClone().AsObject()).OrderBy(e => (double)e["EventTime"]).ToList();
for (int i = 0; i < events.Count; i++) events[i]["EventID"] = i;
var end = events.FirstOrDefault(e => (string)e["EventName"] == "GameEnd");
var started = DateTime.UtcNow;
// the clock stops at GameEnd
double Now() => Math.Min((DateTime.UtcNow - started).TotalSeconds * speed, end == null ? double.MaxValue : (double)end["EventTime"]);
List<JsonObject> Past() { double t = Now(); return events.Where(e => (double)e["EventTime"] <= t).ToList(); }

// the names under which a player shows up in events
HashSet<string> Names(JsonObject p)
{
    var set = new HashSet<string>();
    foreach (var k in new[] { "riotId", "riotIdGameName", "summonerName" })
        if (p[k] is JsonNode v) { set.Add((string)v); set.Add(((string)v).Split('#')[0]); }
    return set;
}

JsonObject Player(JsonObject p)
{
    double t = Now(); var names = Names(p); var past = Past();
    int Count(string field) => past.Count(e => (string)e["EventName"] == "ChampionKill" && e[field] is JsonValue v && names.Contains((string)v));
    int assists = past.Count(e => (string)e["EventName"] == "ChampionKill" && (e["Assisters"]?.AsArray() ?? new JsonArray()).Any(a => names.Contains((string)a)));
    double minutes = t / 60;
    var o = new JsonObject();
    foreach (var k in new[] { "championName", "rawChampionName", "riotId", "riotIdGameName", "summonerName", "team", "position", "skinID" })
        o[k] = p[k]?.DeepClone();
    o["riotIdTagLine"] = ((string)p["riotId"] ?? "").Contains('#') ? ((string)p["riotId"]).Split('#')[1] : "";
    o["isBot"] = p["isBot"]?.DeepClone() ?? false;
    o["level"] = Math.Min(18, (int)(p["level"] ?? 1) + (int)(t / 100));
    int slot = 0;
    o["items"] = new JsonArray((p["items"]?.AsArray() ?? new JsonArray()).Select(i => (JsonNode)new JsonObject { ["itemID"] = (int)i, ["slot"] = slot++, ["count"] = 1 }).ToArray());
    o["scores"] = new JsonObject
    {
        ["kills"] = Count("KillerName"), ["deaths"] = Count("VictimName"), ["assists"] = assists,
        ["creepScore"] = (int)((double)(p["csPerMin"] ?? 0) * minutes),
        ["wardScore"] = Math.Round((double)(p["wardPerMin"] ?? 0) * minutes, 1)
    };
    return o;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + port);
app.MapGet("/liveclientdata/gamestats", () => Results.Json(new JsonObject
{
    ["gameMode"] = scenario["gameMode"]?.DeepClone(), ["gameTime"] = Math.Round(Now(), 3),
    ["mapName"] = scenario["mapName"]?.DeepClone(), ["mapNumber"] = scenario["mapNumber"]?.DeepClone(),
    ["mapTerrain"] = scenario["mapTerrain"]?.DeepClone() ?? "Default"
}));
app.MapGet("/liveclientdata/activeplayer", () =>
{
    if (scenario["activePlayer"] is not JsonObject a)
        return Results.Json(new JsonObject { ["errorCode"] = "RESOURCE_NOT_FOUND", ["httpStatus"] = 404, ["message"] = "active player not found (spectator)" }, statusCode: 404);
    var me = players.FirstOrDefault(p => Names(p).Contains((string)a["riotIdGameName"] ?? (string)a["summonerName"]));
    var o = (JsonObject)a.DeepClone();
    if (me != null) o["level"] = Player(me)["level"].DeepClone();
    return Results.Json(o);
});
app.MapGet("/liveclientdata/playerlist", () => Results.Json(new JsonArray(players.Select(p => (JsonNode)Player(p)).ToArray())));
app.MapGet("/liveclientdata/eventdata", () => Results.Json(new JsonObject { ["Events"] = new JsonArray(Past().Select(e => e.DeepClone()).ToArray()) }));

// the game closes some seconds after its end: nothing answers any more
if (end != null)
    _ = Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromSeconds((double)end["EventTime"] / speed + closeAfter));
        Console.WriteLine("game closed");
        await app.StopAsync();
    });
Console.WriteLine("Live Client Data stand-in on http://127.0.0.1:" + port + "/liveclientdata/ (speed " + speed + ")");
app.Run();
