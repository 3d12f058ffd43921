/*
 * Keeps user settings in memory as one dictionary, loaded from parametres.json over built-in
 * defaults and written back after each change. Every read and write goes through Lock, and
 * SaveLocked expects the caller to hold it. Before Load runs, data is empty: Str returns null,
 * while Num and Bool fall back to Defaults(). Update validates a whole batch from the interface on
 * a copy and commits it only if every key is accepted, whereas SetInternal and SetObsPassword
 * store values without that validation. Public keeps the stored password out of what the interface
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Réglages persistés dans parametres.json (dossier des données).
internal static class Settings
{
    public const string DefaultUpdateUrl = "https://updates.example/version.json";
    private const string OldUpdateUrl = "https://old-updates.example/version.json";
    private static readonly object Lock = new object();
    private static Dictionary<string, object> data = new Dictionary<string, object>();

    // Qualités d'encodage proposées.
    public static readonly string[] Qualities = { "Small", "HQ" };

    // code de skin : "Aatrox_0", "Zed_3"
    private static readonly Regex SkinRx = new Regex(@"^[A-Za-z0-9]{2,30}_\d{1,3}$");

    private static string FilePath { get { return Path.Combine(Program.DataDir, "parametres.json"); } }

    /// <summary>
    /// Builds a fresh dictionary on every call, so callers may change the result. It also serves as
    /// the fallback source for Num and Bool. In test mode, videos go under the data folder instead
    /// of the user's Videos folder.
    /// </summary>
    private static Dictionary<string, object> Defaults()
    {
        string videos = Program.TestMode
            ? Path.Combine(Program.DataDir, "videos")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Riftplay");
        return JsonHelper.New(
            "videosDir", videos,
            "cleanupDays", 30,
            "autostart", true,
            "obsAuto", true,
            "obsLaunch", true,
            "obsPort", 4455,
            "obsPassword", "",
            "fps", 120,
            "quality", "Small",
            "audioMode", "jeu",
            "mic", true,
            "ignoredModes", new object[] { "PRACTICETOOL", "TUTORIAL", "TFT" },
            "seekBack", 10,
            "stopDelay", 5,
            "minFreeGb", 10,
            "ffmpegOk", false,
            "updateUrl", DefaultUpdateUrl,
            // Apparence : thème actif, skin champion ("Aatrox_0"), image personnalisée,
            // flou et assombrissement de l'image, teinte d'accent.
            "theme", "riftplay",
            "themeSkin", "",
            "themeImage", "",
            "themeBlur", 14,
            "themeDim", 68,
            "themeAccent", true,
            // Moments forts
            "featClips", false,
            "featEdit", false,
            "highlightsAuto", false,
            "highlightsCount", 3,
            "highlightsFormat", "916",     // "916" ou "169"
            "highlightsMontage", false
        );
    }

    public static void Load()
    {
        lock (Lock)
        {
            // Starting from the defaults means keys missing from the file keep their default. Keys
            // in the file overwrite them, and unknown keys are carried along.
            data = Defaults();
            try
            {
                if (File.Exists(FilePath))
                {
                    Dictionary<string, object> file = JsonHelper.Obj(File.ReadAllText(FilePath, Encoding.UTF8));
                    // An unparsable file throws, so the catch returns before SaveLocked. The file
                    // on disk stays untouched, while memory holds only the defaults.
                    if (file == null) throw new FormatException("JSON invalide.");
                    foreach (KeyValuePair<string, object> kv in file) data[kv.Key] = kv.Value;
                    // A file that already had videosDir but has no featClips key turns both video
                    // features on.
                    if (file.ContainsKey("videosDir") && !file.ContainsKey("featClips"))
                    {   // migration : ceux qui utilisaient déjà les vidéos conservent l'accès
                        data["featClips"] = true; data["featEdit"] = true;
                    }
                    if (JsonHelper.Str(data, "updateUrl") == OldUpdateUrl) data["updateUrl"] = DefaultUpdateUrl; // ancienne adresse
                }
            }
            catch (Exception ex) { Log.Write("parametres.json illisible : " + ex.Message); return; }   // gardé tel quel, sans les valeurs par défaut par-dessus
            // Saving even when nothing was read creates the file on the first run and writes back
            // any migrated values.
            SaveLocked();   // écrit les valeurs par défaut au premier lancement
        }
    }

    /// <summary>
    /// Writes to a .tmp file first, then swaps it in with File.Replace, keeping the previous
    /// version as .bak; the first save simply moves the file into place. An interrupted write
    /// therefore leaves the old file intact. Errors are only logged.
    /// </summary>
    private static void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Program.DataDir);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonHelper.Write(data), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak", true);
            else File.Move(tmp, FilePath);
        }
        catch (Exception ex) { Log.Write("Enregistrement des réglages impossible : " + ex.Message); }
    }

    public static string Str(string key) { lock (Lock) { return JsonHelper.Str(data, key); } }
    /// <summary>
    /// Falls back to the key's default, then to 0. A stored "abc" for fps yields 120.
    /// </summary>
    public static double Num(string key) { lock (Lock) { return JsonHelper.Num(data, key, JsonHelper.Num(Defaults(), key, 0)); } }
    /// <summary>
    /// A stored string other than "true" yields false, not the default, because JsonHelper.Bool
    /// uses the fallback only for missing or non-string values.
    /// </summary>
    public static bool Bool(string key) { lock (Lock) { return JsonHelper.Bool(data, key, JsonHelper.Bool(Defaults(), key, false)); } }
    public static string VideosDir { get { return Str("videosDir"); } }
    /// <summary>
    /// Each entry is converted to text. A missing or non-array value gives an empty array.
    /// </summary>
    public static string[] IgnoredModes { get { lock (Lock) { return JsonHelper.List(data, "ignoredModes").Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray(); } } }

    // Pour l'interface : aucun mot de passe, indicateur de présence.
    public static Dictionary<string, object> Public()
    {
        lock (Lock)
        {
            // This is a shallow copy, so removing the password here leaves the stored settings
            // alone. The interface gets a presence flag and the default videos folder instead.
            Dictionary<string, object> d = new Dictionary<string, object>(data);
            d.Remove("obsPassword");
            d["obsPasswordSet"] = !String.IsNullOrEmpty(JsonHelper.Str(data, "obsPassword"));
            d["defaultVideosDir"] = JsonHelper.Str(Defaults(), "videosDir");
            return d;
        }
    }

    // Renvoie un message d'erreur (réglage refusé) ou null si tout est accepté.
    public static string Update(Dictionary<string, object> changes)
    {
        // Set whenever the batch contains autostart, even with an unchanged value. ApplyAutostart
        // then runs after the lock is released, only if the batch was accepted and not in test
        // mode.
        bool autostartChanged = false;
        lock (Lock)
        {
            // sur une copie (ce data masque Settings.data), gardée seulement si tout est accepté
            Dictionary<string, object> data = new Dictionary<string, object>(Settings.data);
            // A rejected key returns its message at once and the copy is discarded, so a batch is
            // all-or-nothing. Keys that are not listed in the switch are rejected too.
            foreach (KeyValuePair<string, object> kv in changes)
            {
                object v = kv.Value;
                switch (kv.Key)
                {
                    case "videosDir":
                        string dir = ((v as string) ?? "").Trim();
                        if (dir.Length < 3 || !Path.IsPathRooted(dir) || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                            return "Dossier des vidéos invalide.";
                        // The folder is created during validation, so it remains even if a later
                        // key rejects the batch.
                        try { Directory.CreateDirectory(dir); }
                        catch (Exception ex) { return "Impossible de créer ce dossier : " + ex.Message; }
                        string full = Path.GetFullPath(dir);
                        // Trailing backslashes are removed except from a drive root, so
                        // "D:\Videos\" becomes "D:\Videos".
                        data["videosDir"] = full == Path.GetPathRoot(full) ? full : full.TrimEnd('\\');   // « D:\ » reste la racine
                        break;
                    case "cleanupDays": case "seekBack": case "stopDelay": case "obsPort":
                    case "fps": case "minFreeGb": case "themeBlur": case "themeDim":
                    case "highlightsCount":
                        double n;
                        // Both numbers and numeric strings are accepted, read with the invariant
                        // culture.
                        try { n = Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                        catch { return "Valeur invalide pour " + kv.Key + "."; }
                        if (kv.Key == "fps" && n != 30 && n != 60 && n != 120) return "Images par seconde : 30, 60 ou 120.";
                        if (kv.Key == "obsPort" && (n < 1 || n > 65535)) return "Port OBS invalide.";
                        if (kv.Key == "themeBlur" && n > 40) return "Flou : 40 au maximum.";
                        if (kv.Key == "themeDim" && n > 95) return "Assombrissement : 95 % au maximum.";
                        if (kv.Key == "highlightsCount" && (n < 1 || n > 6)) return "Moments forts : de 1 à 6 clips.";
                        // obsPort is exempt from this general 0–3650 range, which also supplies
                        // the lower bound of 0 for blur and dimming.
                        if (kv.Key != "obsPort" && (n < 0 || n > 3650)) return "Valeur hors limites pour " + kv.Key + ".";
                        // Values are stored as rounded ints, so "7.6" becomes 8. Math.Round rounds
                        // halves to even, so 2.5 becomes 2.
                        data[kv.Key] = (int)Math.Round(n);
                        break;
                    case "autostart": case "obsAuto": case "obsLaunch": case "mic": case "ffmpegOk": case "themeAccent":
                    case "featClips": case "featEdit": case "highlightsAuto": case "highlightsMontage":
                        // Only a real bool passes; the string "true" is rejected.
                        if (!(v is bool)) return "Valeur invalide pour " + kv.Key + ".";
                        if (kv.Key == "autostart") autostartChanged = true;
                        data[kv.Key] = v;
                        break;
                    case "audioMode":
                        if (!((v as string) == "jeu" || (v as string) == "pc")) return "Mode audio invalide.";
                        data[kv.Key] = v;
                        break;
                    case "quality":
                        if (!Qualities.Contains(v as string)) return "Qualité invalide.";
                        data[kv.Key] = v;
                        break;
                    case "theme":
                        if (!Themes.Contains(v as string)) return "Thème invalide.";
                        data[kv.Key] = v;
                        break;
                    case "highlightsFormat":
                        if (!((v as string) == "916" || (v as string) == "169")) return "Format des moments forts invalide.";
                        data[kv.Key] = v;
                        break;
                    case "themeSkin":
                        // An empty string clears the skin. Any other value must match SkinRx, such
                        // as "Zed_3".
                        if (!(v is string) || ((string)v != "" && !SkinRx.IsMatch((string)v))) return "Skin invalide.";
                        data[kv.Key] = v;
                        break;
                    case "ignoredModes":
                        // Accepts only an object[], the form the serializer gives JSON arrays,
                        // whose items are strings of up to 40 characters. An empty list is
                        // allowed.
                        object[] modes = v as object[];
                        if (modes == null || modes.Any(o => !(o is string) || ((string)o).Length > 40)) return "Liste de modes invalide.";
                        data[kv.Key] = modes;
                        break;
                    default:
                        return "Réglage inconnu : " + kv.Key;
                }
            }
            // Swapping the field reference commits the whole batch in one step.
            Settings.data = data;
            SaveLocked();
        }
        if (autostartChanged && !Program.TestMode) Setup.ApplyAutostart();
        return null;
    }

    // Écriture d'un réglage "interne" (chemin OBS, etc.), sans validation.
    public static void SetInternal(string key, object value) { lock (Lock) { data[key] = value; SaveLocked(); } }

    // Mot de passe OBS : stocké chiffré (DPAPI, lié à l'utilisateur Windows), jamais renvoyé à l'interface.
    public static void SetObsPassword(string password)
    {
        string stored = "";
        if (!String.IsNullOrEmpty(password))
        {
            // The password is encrypted with DPAPI for the current Windows user, with no extra
            // entropy, then Base64-encoded. An empty password is stored as "", which Public
            // reports as not set.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            stored = Convert.ToBase64String(enc);
        }
        lock (Lock) { data["obsPassword"] = stored; SaveLocked(); }
    }

    public static string ManualObsPassword()
    {
        string stored = Str("obsPassword");
        if (String.IsNullOrEmpty(stored)) return null;
        // Returns null when nothing is stored or when decryption fails, for instance under another
        // Windows account.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    /// <summary>
    /// Update checks the theme key against this list. SaveImage sets "image" directly through
    /// SetInternal.
    /// </summary>
    public static readonly string[] Themes = { "riftplay", "skin", "image", "champion" };
}
