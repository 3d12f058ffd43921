/*
 * Checks a published version.json for a newer version and, when asked, replaces the running
 * executable with the downloaded one. Start runs Check a minute after launch and then every six
 * hours. Check stores a newer manifest in latest, Status exposes it, and Apply downloads the file,
 * checks its SHA-256 against the manifest, swaps the executable and relaunches. latest, state,
 * error and lastCheck are shared between the timer thread and request threads and are touched only
 * under Lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Mises à jour. version.json est publié avec le site : on y lit la version,
// un lien vers l'exécutable et son empreinte SHA-256, que l'on vérifie avant
// de remplacer l'exécutable en cours.
static class Updates {
  static readonly object Lock = new object();
  static Dictionary<string, object> latest;
  /// <summary>
  /// Manifest of a strictly newer version, or null when none is known.
  /// </summary>
  static string state = "idle"; // idle | téléchargement | redémarrage | erreur
  static string error;
  static DateTime lastCheck = DateTime.MinValue;

  public static void Start() {
    new Thread(delegate(){ Thread.Sleep(60000); while (true){ Check(false); Thread.Sleep(TimeSpan.FromHours(6)); } })
      { IsBackground = true, Name = "maj" }.Start();
  }

  // Compare "1.4.0" et "1.3.1" numériquement, composante par composante.
  static int Compare(string a, string b) {
    Func<string, int[]> parse = delegate(string v) {
      string[] parts = (v ?? "0").Split('.');
      // Non-numeric parts count as 0, and the list is padded and cut to three parts: "1.4" becomes
      // 1,4,0, and "1.10.0" ranks above "1.9.3" because 10 > 9.
      IEnumerable<int> nums = parts.Select(delegate(string x) { int n; return int.TryParse(x, out n) ? n : 0; });
      return nums.Concat(new int[] { 0, 0 }).Take(3).ToArray();
    };
    int[] x = parse(a), y = parse(b);
    for (int i = 0; i < 3; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
    return 0;
  }

  static string Get(string url) {
    HttpWebRequest wr = (HttpWebRequest) WebRequest.Create(url);
    wr.UserAgent = "Braralix/" + Program.Version; wr.Timeout = 15000;
    using (WebResponse resp = wr.GetResponse())
    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
  }

  public static void Check(bool force) {
    if (Program.TestMode) return; // mode test : jamais de réseau
    lock (Lock) {
      // Unforced checks within five hours of the last one are skipped. The timestamp is set before
      // the request, so a failed check also waits five hours.
      if (!force && (DateTime.UtcNow - lastCheck).TotalHours < 5) return; // évite d'appeler plusieurs fois à l'ouverture
      lastCheck = DateTime.UtcNow;
    }
    try {
      Dictionary<string, object> v = JsonHelper.Obj(Get(Settings.Str("updateUrl") ?? Program.DataUrl + "/version.json"));
      lock (Lock) {
        latest = (v != null && Compare(JsonHelper.Str(v, "version"), Program.Version) > 0) ? v : null;
        // A running download or pending restart is left alone; only an idle or failed state is
        // reset.
        if (state == "erreur" || state == "idle") { state = "idle"; error = null; }
      }
    } catch (Exception e) {
      // Background failures stay silent; only a check the user asked for reports an error.
      if (force) lock (Lock) { error = "Vérification impossible : " + e.Message; }
    }
  }

  public static Dictionary<string, object> Status() {
    lock (Lock) {
      return JsonHelper.New("current", Program.Version, "available", latest == null ? null : JsonHelper.Str(latest, "version"),
                   "notes", latest == null ? null : JsonHelper.Str(latest, "notes"), "state", state, "error", error,
                   "canUninstall", Setup.IsStandardInstall);
    }
  }

  // Télécharge, vérifie, remplace l'exécutable, puis relance avec --apres-maj.
  public static Dictionary<string, object> Apply() {
    Dictionary<string, object> info;
    lock (Lock) {
      info = latest;
      if (info == null) return JsonHelper.New("ok", false, "error", "Pas de mise à jour disponible.");
      if (state == "téléchargement") return JsonHelper.New("ok", false, "error", "Mise à jour déjà en cours.");
      // Claiming the download state under the same lock that read latest stops two concurrent
      // Apply calls from both proceeding.
      state = "téléchargement";
    }
    // On ne remplace pas l'exécutable pendant qu'un match est en cours.
    if (Program.Rec.InGame) { lock (Lock) { state = "idle"; } return JsonHelper.New("ok", false, "error", "Une game est en cours : réessaie après."); }
    try {
      // Le fichier doit venir du site : jamais d'URL arbitraire, même via un
      // version.json modifié (détournement faisant exécuter un programme).
      Uri baseUri = new Uri(Settings.Str("updateUrl") ?? (Program.DataUrl + "/version.json"));
      // A relative url resolves against the manifest's location, and a missing one defaults to the
      // executable's name next to it.
      Uri file = new Uri(baseUri, JsonHelper.Str(info, "url") ?? "Braralix.exe");
      if (file.Scheme != "https" || file.Host != baseUri.Host)
        throw new Exception("adresse de téléchargement refusée.");
      string expectedSha = (JsonHelper.Str(info, "sha256") ?? "").ToLowerInvariant();
      string dir = Path.Combine(Program.LocalDir, "maj");
      Directory.CreateDirectory(dir);
      string tmp = Path.Combine(dir, "Braralix.exe");
      HttpWebRequest wr = (HttpWebRequest) WebRequest.Create(file);
      wr.UserAgent = "Braralix/" + Program.Version; wr.Timeout = 30000;
      using (WebResponse resp = wr.GetResponse())
      using (Stream net = resp.GetResponseStream())
      using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write)) net.CopyTo(fs);
      string sha;
      using (SHA256 h = SHA256.Create()) using (FileStream fs = File.OpenRead(tmp)) sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
      if (sha != expectedSha) throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte annoncée.");
      string old = Program.ExePath + ".old";
      if (File.Exists(old)) File.Delete(old);
      // The running executable is renamed aside rather than deleted, and the copy replaces it. If
      // the copy fails, the partial file is removed and the old executable is put back.
      File.Move(Program.ExePath, old);
      try { File.Copy(tmp, Program.ExePath); }
      catch { File.Delete(Program.ExePath); File.Move(old, Program.ExePath); throw; }   // l'exécutable reprend sa place
      File.Delete(tmp);
      // The new process receives the current process id through --apres-maj; this process asks to
      // quit 800 ms later.
      Process.Start(new ProcessStartInfo(Program.ExePath, "--fond --apres-maj=" + Process.GetCurrentProcess().Id) { UseShellExecute = false });
      Log.Write("Mise à jour vers " + JsonHelper.Str(info, "version") + " : redémarrage.");
      new Thread(delegate(){ Thread.Sleep(800); Program.RequestQuit(); }) { IsBackground = true }.Start();
      lock (Lock) { state = "redémarrage"; }
      return JsonHelper.New("ok", true);
    } catch (Exception e) {
      lock (Lock) { state = "erreur"; error = "Mise à jour impossible : " + e.Message; }
      Log.Write(error);
      return JsonHelper.New("ok", false, "error", error);
    }
  }
}
