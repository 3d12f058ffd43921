/*
 * Keeps one JSON document per match under the data folder's parties directory, named by a
 * timestamp id that NewId produces and ValidId checks before any file path is built. Load, Save,
 * Patch, Delete and the clip helpers take the shared Lock, so each read-modify-write finishes
 * before another starts. Summaries feeds the history list from a cache keyed by each file's write
 * time and flags the game Program.Rec is currently recording. Video and clip paths come only from
 * the stored JSON and are checked for a video extension and existence before being served or
 * deleted. Cleanup deletes old video files of unstarred games and marks them rather than removing
 * the entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using J = JsonHelper;

// Historique des games : une par match, stockée en JSON dans data/parties/.
static class Games
{
    /// <summary>
    /// C# lock is reentrant for the same thread, which is why Patch, AddClip, Delete and Cleanup
    /// can call Load and Save while already holding it.
    /// </summary>
    public static readonly object Lock = new object();

    public static string Dir { get { return Path.Combine(Program.DataDir, "parties"); } }

    // Résumés mis en cache (fichier + date de modif) pour l'historique : on ne ré-analyse
    // que les fichiers qui ont changé. Accédé sous Lock.
    static Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>> summaryCache =
        new Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>>();

    /// <summary>
    /// Accepts only four digits, dash, two, dash, two, underscore and three dash-separated pairs,
    /// so an id used as a file name can never contain path separators or dots.
    /// </summary>
    static readonly Regex IdRx = new Regex(@"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}$");

    /// <summary>
    /// Lowercase only; IsVideo lowercases the extension, so ".MP4" also matches.
    /// </summary>
    static readonly string[] VideoExt = new[] { ".mp4", ".mkv", ".mov", ".webm", ".flv" };

    public static bool ValidId(string id) { return id != null && IdRx.IsMatch(id); }

    static string FileOf(string id) { return Path.Combine(Dir, id + ".json"); }

    // Identifiant d'une heure donnée : c'est aussi le nom du fichier.
    public static string NewId(DateTime when)
    {
        // Uses a 24-hour clock, fixed-width fields and invariant digits, so the result matches
        // IdRx and sorting ids as strings matches chronological order.
        return when.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
    }

    public static string Now()
    {
        // Local time with its offset appended by zzz, such as "+02:00", so the stored timestamps
        // can be parsed back unambiguously.
        return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    public static Dictionary<string, object> Load(string id)
    {
        // An invalid id returns null before any path is built.
        if (!ValidId(id)) return null;
        lock (Lock)
        {
            string p = FileOf(id);
            if (!File.Exists(p)) return null;
            // Only IOException is turned into null; other exceptions reach the caller.
            try { return J.Obj(File.ReadAllText(p, Encoding.UTF8)); }
            catch (IOException) { return null; }
        }
    }

    // Écriture atomique : un fichier .tmp puis un renommage, pour ne jamais lire un JSON
    // à moitié écrit si l'app redémarre en plein milieu.
    public static void Save(Dictionary<string, object> g)
    {
        // The id is read from the document itself; a missing or malformed id means nothing is
        // written, with no error.
        string id = J.Str(g, "id");
        if (!ValidId(id)) return;
        lock (Lock)
        {
            Directory.CreateDirectory(Dir);
            // Every save restamps updatedAt, including the ones made by Delete, Cleanup and the
            // clip helpers.
            g["updatedAt"] = Now();
            string p = FileOf(id);
            string tmp = p + ".tmp";
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(tmp, J.Write(g), new UTF8Encoding(false));
            // File.Replace requires an existing destination, hence the Move branch for a first
            // save; no backup file is kept and metadata errors are ignored.
            if (File.Exists(p)) File.Replace(tmp, p, null, true);
            else File.Move(tmp, p);
        }
    }

    // Résumés légers pour l'historique : pas les gros tableaux d'événements.
    public static List<Dictionary<string, object>> Summaries()
    {
        var list = new List<Dictionary<string, object>>();
        if (!Directory.Exists(Dir)) return list;
        // Read outside the lock; it only decides the "live" flag on each row.
        string live = Program.Rec != null ? Program.Rec.CurrentId : null;
        lock (Lock)
        {
            // Ne relit que les games modifiées (date de fichier), pour éviter d'analyser
            // à chaque fois tous les gros JSON (événements, clips).
            var seen = new HashSet<string>();
            foreach (string p in Directory.GetFiles(Dir, "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(p);
                if (!ValidId(id)) continue;
                // Collected so that cache entries for files no longer on disk can be pruned
                // afterwards.
                seen.Add(id);
                DateTime stamp = File.GetLastWriteTimeUtc(p);
                KeyValuePair<DateTime, Dictionary<string, object>> hit;
                Dictionary<string, object> summary;
                // A hit requires the exact same UTC write time; any rewrite through Save changes
                // it and forces a re-parse.
                if (summaryCache.TryGetValue(id, out hit) && hit.Key == stamp) { summary = hit.Value; }
                else
                {
                    Dictionary<string, object> g;
                    try { g = J.Obj(File.ReadAllText(p, Encoding.UTF8)); }
                    catch (IOException) { continue; }
                    if (g == null) continue;
                    summary = Summary(g);
                    summaryCache[id] = new KeyValuePair<DateTime, Dictionary<string, object>>(stamp, summary);
                }
                // A copy, so setting "live" never alters the cached summary shared between calls.
                var row = new Dictionary<string, object>(summary);
                row["live"] = (id == live);
                list.Add(row);
            }
            // ToList materialises the keys first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (string k in summaryCache.Keys.Where(k => !seen.Contains(k)).ToList()) summaryCache.Remove(k);
        }
        // Descending string order of the fixed-width ids puts the newest game first.
        return list.OrderByDescending(s => J.Str(s, "id")).ToList(); // plus récent d'abord
    }

    static Dictionary<string, object> Summary(Dictionary<string, object> g)
    {
        // Falls back to an empty object so the nested video summary is still built when the game
        // has no video entry.
        var video = J.GetDictionary(g, "video") ?? new Dictionary<string, object>();
        var notes = J.GetDictionary(g, "notes");
        return J.New(
            "id", J.Str(g, "id"),
            "startedAt", J.Str(g, "startedAt"),
            "mode", J.Str(g, "mode"),
            "mapNumber", J.Num(g, "mapNumber", 0),
            "champion", J.Str(g, "champion"),
            "championKey", J.Str(g, "championKey"),
            "skin", J.Num(g, "skin", 0),
            "kda", J.GetDictionary(g, "kda"),
            "result", J.Str(g, "result"),
            "resultChecked", J.Bool(g, "resultChecked", false),
            "highlights", J.Get(g, "highlights") == null ? -1 : J.List(J.GetDictionary(g, "highlights"), "items").Count,
            "duration", J.Num(g, "duration", 0),
            "star", J.Bool(g, "star", false),
            "status", J.Str(g, "status"),
            "multikill", J.Num(g, "multikill", 0),
            "hasNotes", (!string.IsNullOrEmpty(J.Str(g, "note"))) || (notes != null && notes.Count > 0) || J.List(g, "custom").Count > 0,
            "clips", J.List(g, "clips").Count,
            "video", J.New("status", J.Str(video, "status"), "size", J.Num(video, "size", 0), "error", J.Str(video, "error"))
        );
    }

    // Modification d'une game (étoile, notes). Ne touche qu'aux notes/métadonnées.
    public static Dictionary<string, object> Patch(string id, Dictionary<string, object> changes)
    {
        // Holding the lock across Load, the edits and Save makes the whole patch one step with
        // respect to other locked operations.
        lock (Lock)
        {
            var g = Load(id);
            if (g == null) return null;

            object b;
            // Only a real boolean is accepted; any other type leaves star unchanged.
            if (changes.TryGetValue("star", out b) && b is bool) g["star"] = b;
            if (changes.TryGetValue("note", out b) && b is string) g["note"] = Limit((string)b, 8000);

            // Categories are merged key by key: keys over 40 characters are ignored, non-string or
            // blank values remove the category, others are trimmed and cut to 2000 characters.
            var notes = J.GetDictionary(changes, "notes");
            if (notes != null)
            {
                // fusion partielle : {"graves": "texte"}, chaîne vide pour effacer une catégorie
                var cur = J.GetDictionary(g, "notes") ?? new Dictionary<string, object>();
                foreach (var kv in notes)
                {
                    if (kv.Key.Length > 40) continue;
                    string t = ((kv.Value as string) ?? "").Trim();
                    if (t.Length == 0) cur.Remove(kv.Key); else cur[kv.Key] = Limit(t, 2000);
                }
                g["notes"] = cur;
            }

            // Unlike notes, custom replaces the whole list: at most the first 300 entries, only
            // objects, ids of 1 to 40 characters, t rounded to two decimals (12.3456 becomes
            // 12.35) and text cut to 300 characters.
            var custom = J.GetArray(changes, "custom");
            if (custom != null)
            {
                var items = new List<object>();
                foreach (var raw in custom.OfType<Dictionary<string, object>>().Take(300))
                {
                    string cid = J.Str(raw, "id") ?? "";
                    if (cid.Length == 0 || cid.Length > 40) continue; // protection contre des id bidon
                    items.Add(J.New("id", cid, "t", Math.Round(J.Num(raw, "t", 0), 2), "text", Limit(J.Str(raw, "text") ?? "", 300)));
                }
                g["custom"] = items;
            }

            Save(g);
            // Returns the full saved game, including the new updatedAt.
            return g;
        }
    }

    /// <summary>
    /// Keeps the first max characters; for example a 9000-character note passed with 8000 keeps
    /// characters 0 to 7999.
    /// </summary>
    static string Limit(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }

    // Suppression d'une game. clips = true supprime aussi les fichiers des clips ; false on les garde.
    // Supprime l'entrée d'historique si all == true, sinon marque la vidéo comme supprimée manuellement.
    public static string Delete(string id, bool all, bool clips = false)
    {
        // Checked before taking the lock; a returned string is a user-facing error and null means
        // success.
        if (Program.Rec != null && Program.Rec.CurrentId == id) return "Cette game est en cours d'enregistrement.";
        lock (Lock)
        {
            var g = Load(id);
            if (g == null) return "Game introuvable.";
            var video = J.GetDictionary(g, "video");
            string path = J.Str(video, "path");
            // The main video is removed in both modes, and a failure returns before the JSON is
            // touched.
            if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path))
            {
                try { File.Delete(path); }
                catch (Exception e) { return "Impossible de supprimer la vidéo (elle est peut-être ouverte) : " + e.Message; }
            }
            if (all)
            {
                // Clip deletion failures are only logged, so the entry is still removed even if
                // some clip files remain.
                if (clips)
                {
                    foreach (var c in J.List(g, "clips").OfType<Dictionary<string, object>>())
                    {
                        string cp = J.Str(c, "path");
                        if (!string.IsNullOrEmpty(cp) && IsVideo(cp) && File.Exists(cp))
                        {
                            try { File.Delete(cp); }
                            catch (Exception e) { Log.Write("Clip non supprimé (" + cp + ") : " + e.Message); }
                        }
                    }
                }
                File.Delete(FileOf(id));
                return null;
            }
            // Only a video marked "ok" is relabelled; any other status is kept, but the game is
            // saved anyway.
            if (video != null && J.Str(video, "status") == "ok")
            {
                video["status"] = "supprimée";
                video["deletedAt"] = Now();
            }
            Save(g);
            return null;
        }
    }

    // ---------- Vidéos ----------

    public static bool IsVideo(string path)
    {
        // Path.GetExtension yields an empty string for a name without extension, which never
        // matches; callers check for an empty path first.
        return VideoExt.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    // Chemin réel de la vidéo à servir : jamais un chemin fourni par le navigateur.
    public static string VideoPath(string id)
    {
        var g = Load(id);
        var video = J.GetDictionary(g, "video");
        string path = J.Str(video, "path");
        if (string.IsNullOrEmpty(path) || !IsVideo(path) || !File.Exists(path)) return null;
        return path;
    }

    /// <summary>
    /// n is a position in the clips list, checked against its bounds before the entry is read.
    /// </summary>
    public static string ClipPath(string id, int n)
    {
        var g = Load(id);
        var clips = J.List(g, "clips");
        if (n < 0 || n >= clips.Count) return null;
        // A non-object entry becomes null through the cast, and no path is returned for it.
        string path = J.Str(clips[n] as Dictionary<string, object>, "path");
        if (string.IsNullOrEmpty(path) || !IsVideo(path) || !File.Exists(path)) return null;
        return path;
    }

    // Ajoute l'entrée de clip déjà remplie et la sauvegarde.
    public static void AddClip(string id, Dictionary<string, object> clip)
    {
        // The clip is appended at the end, so its index equals the previous clip count; a missing
        // game drops it silently.
        lock (Lock)
        {
            var g = Load(id);
            if (g == null) return;
            var clips = J.List(g, "clips");
            clips.Add(clip);
            g["clips"] = clips;
            Save(g);
        }
    }

    // Met une clé d'un clip. Renvoie le clip modifié.
    public static Dictionary<string, object> PatchClip(string id, int n, string key, object value)
    {
        lock (Lock)
        {
            var g = Load(id);
            var clips = J.List(g, "clips");
            if (g == null || n < 0 || n >= clips.Count) return null;
            var c = clips[n] as Dictionary<string, object>;
            if (c == null) return null;
            // The key and value are stored as given, with no check of either.
            c[key] = value;
            g["clips"] = clips;
            Save(g);
            return c;
        }
    }

    // Supprime un clip et décale les index des highlights placés après lui (ils pointaient
    // par index, sans ça ils se retrouvent sur le mauvais clip).
    public static string DeleteClip(string id, int n)
    {
        lock (Lock)
        {
            var g = Load(id);
            var clips = J.List(g, "clips");
            if (g == null || n < 0 || n >= clips.Count) return "Clip introuvable.";
            string path = J.Str(clips[n] as Dictionary<string, object>, "path");
            if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path))
            {
                // If the file cannot be deleted, the entry stays and no index is shifted.
                try { File.Delete(path); }
                catch (Exception e) { return "Impossible de supprimer le clip : " + e.Message; }
            }
            clips.RemoveAt(n);
            g["clips"] = clips;
            // on re-numérote : les highlights sur ce clip perdent leur lien mais restent,
            // ceux des clips après lui remontent d'un cran.
            var hl = J.GetDictionary(g, "highlights");
            if (hl != null)
                foreach (var it in J.List(hl, "items").OfType<Dictionary<string, object>>())
                {
                    // A highlight without a clip reads as -1, which is never equal to or above n,
                    // so it is untouched. Example: deleting clip 1 from clips 0, 1, 2 unlinks
                    // highlights on 1, moves those on 2 to 1 and leaves 0 alone.
                    int ci = (int)J.Num(it, "clip", -1);
                    if (ci == n) it.Remove("clip");
                    else if (ci > n) it["clip"] = ci - 1;
                }
            Save(g);
            return null;
        }
    }

    // ---------- Nettoyage ----------

    public static void Cleanup()
    {
        // The outer catch only logs, so a failure such as listing the directory ends the pass
        // without reaching the caller.
        try
        {
            // Zero or a negative value turns cleanup off.
            int days = (int)Settings.Num("cleanupDays");
            if (days <= 0 || !Directory.Exists(Dir)) return;
            if (Program.Rec != null && Program.Rec.InGame) return; // jamais au beau milieu d'une game
            // A game qualifies when it started at or before this instant; with 30 days, one
            // started 31 days ago is cleaned and one started 29 days ago is kept.
            var limit = DateTimeOffset.Now.AddDays(-days);
            foreach (string p in Directory.GetFiles(Dir, "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(p);
                if (!ValidId(id)) continue;
                if (Program.Rec != null && Program.Rec.CurrentId == id) continue;
                // Locked per file, so other operations can run between two games of the same pass.
                lock (Lock)
                {
                    var g = Load(id);
                    if (g == null || J.Bool(g, "star", false)) continue; // étoilée : jamais supprimée
                    var video = J.GetDictionary(g, "video");
                    // Skipping anything not "ok" means games already cleaned or deleted are
                    // neither processed nor logged again.
                    if (J.Str(video, "status") != "ok") continue;
                    DateTimeOffset when;
                    if (!DateTimeOffset.TryParse(J.Str(g, "startedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) continue;
                    if (when > limit) continue;
                    string path = J.Str(video, "path");
                    try
                    {
                        // If the file is already gone, the status still becomes "nettoyée" and the
                        // game is saved.
                        if (!string.IsNullOrEmpty(path) && IsVideo(path) && File.Exists(path)) File.Delete(path);
                        video["status"] = "nettoyée";
                        video["deletedAt"] = Now();
                        Save(g);
                        Log.Write("Nettoyage : vidéo de la game " + id + " supprimée (" + days + " jours).");
                    }
                    catch (Exception e) { Log.Write("Nettoyage de " + id + " impossible : " + e.Message); }
                }
            }
        }
        catch (Exception e) { Log.Write("Nettoyage : " + e.Message); }
    }
}
