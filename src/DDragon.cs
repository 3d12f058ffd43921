/*
 * Fetches Riot's Data Dragon game data over HTTP and keeps it in memory for the life of the
 * process. Version picks the current patch from the versions list and reuses it for 12 hours. Data
 * builds each URL from that version and caches every parsed French-locale file under
 * "version/file", so a new patch leads to fresh downloads. Champions and Skins reshape those
 * cached dictionaries into small lists of dictionaries for callers. Failures are logged and
 * returned as null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

// Données de jeu Riot (Data Dragon) : liste des champions et de leurs skins,
// mises en cache en mémoire.
internal static class DDragon
{
    private static readonly object Lock = new object();
    private static readonly Dictionary<string, object> DataCache = new Dictionary<string, object>();
    private static readonly object DataLock = new object();

    /// <summary>
    /// Together with cachedAt, this is written only after a successful fetch, so a failed refresh
    /// keeps serving the previous value.
    /// </summary>
    private static string cached;       // version du patch courant (ex. 14.10.1)
    private static DateTime cachedAt = DateTime.MinValue;

    // Version courante du patch, relevée sur Data Dragon et mise en cache (12 h).
    public static string Version()
    {
        lock (Lock)
        {
            if (cached != null && DateTime.UtcNow - cachedAt < TimeSpan.FromHours(12)) return cached;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://ddragon.leagueoflegends.com/api/versions.json");
                req.Timeout = 8000;
                req.UserAgent = "Riftplay/" + Program.Version;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    object[] arr = JsonHelper.Read(sr.ReadToEnd()) as object[];
                    // The first entry of the versions array is taken as the current patch.
                    // cachedAt advances only here, so after a failed request the stale value is
                    // returned and the next call tries again.
                    if (arr != null && arr.Length > 0) { cached = (string)arr[0]; cachedAt = DateTime.UtcNow; }
                }
            }
            catch (Exception ex) { Log.Write("Data Dragon : " + ex.Message); }
            return cached;
        }
    }

    /// <summary>
    /// Returns null when no version is known or the download or parse fails. Failures are not
    /// cached, so they are retried on the next call. DataLock is held across the request, so
    /// concurrent callers wait for one download rather than fetching the same file twice.
    /// </summary>
    private static Dictionary<string, object> Data(string file)
    {
        string ver = Version();
        if (ver == null) return null;
        string key = ver + "/" + file;
        lock (DataLock)
        {
            object c;
            if (DataCache.TryGetValue(key, out c)) return c as Dictionary<string, object>;
            try
            {   // locale fr : libellés des skins tels qu'ils apparaissent dans le jeu
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://ddragon.leagueoflegends.com/cdn/" + ver + "/data/fr_FR/" + file);
                req.Timeout = 10000;
                req.UserAgent = "Riftplay/" + Program.Version;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> d = JsonHelper.Obj(sr.ReadToEnd());
                    if (d != null) DataCache[key] = d;
                    return d;
                }
            }
            catch (Exception ex) { Log.Write("Data Dragon (" + file + ") : " + ex.Message); return null; }
        }
    }

    // [{id,name}] trié par nom (insensible à la casse)
    public static List<object> Champions()
    {
        Dictionary<string, object> data = JsonHelper.GetDictionary(Data("champion.json"), "data");
        if (data == null) return null;
        // Names are compared under French culture, ignoring case. When the list file could not be
        // obtained, null is returned just above.
        StringComparer cmp = StringComparer.Create(new CultureInfo("fr-FR"), true);
        return data.Values.OfType<Dictionary<string, object>>()
            .Select(c => JsonHelper.New("id", JsonHelper.Str(c, "id"), "name", JsonHelper.Str(c, "name")))
            .OrderBy(c => JsonHelper.Str(c, "name"), cmp).Cast<object>().ToList();
    }

    // skins d'un champion : [{num,name,parent}]
    public static List<object> Skins(string id)
    {
        // The per-champion file nests its entry as data, then id, so an unknown id yields null at
        // either level.
        Dictionary<string, object> champ = JsonHelper.GetDictionary(JsonHelper.GetDictionary(Data("champion/" + id + ".json"), "data"), id);
        if (champ == null) return null;
        string champName = JsonHelper.Str(champ, "name") ?? id;
        return JsonHelper.List(champ, "skins").OfType<Dictionary<string, object>>().Select(s =>
        {
            string name = JsonHelper.Str(s, "name");
            object parent = JsonHelper.Get(s, "parentSkin");   // null ou nombre

            // A skin named "default", or one with no name, takes the champion's display name, or
            // the id when that is missing. num falls back to 0, and parent passes through
            // unchanged.
            return JsonHelper.New("num", JsonHelper.Num(s, "num", 0), "name", name == "default" || String.IsNullOrEmpty(name) ? champName : name, "parent", parent);
        }).Cast<object>().ToList();
    }
}
