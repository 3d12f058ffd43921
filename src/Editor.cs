using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using JObj = System.Collections.Generic.Dictionary<string, object>;

/*
  Résumé de match et montage de clips.

  Le moteur des sous-titres (whisper.cpp) est téléchargé au premier besoin.
*/

class EditJob : ClipJob {
  public string Kind;
  public string Step;
  public string Note;
  public object[] Segments;
  public JObj Subs;
}

// Moteur de transcription local : whisper.cpp (ggml-org/whisper.cpp), téléchargé
// au premier besoin, avec le modèle large-v3-turbo-q5_0.
static class Speech {
  const string ReleasesUrl = "https://api.github.com/repos/ggml-org/whisper.cpp/releases?per_page=15";
  static readonly string[] Assets = { "whisper-blas-bin-x64.zip", "whisper-bin-x64.zip" };
  public const string ModelName = "ggml-large-v3-turbo-q5_0.bin";
  const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + ModelName;
  const string ModelSha = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2";
  static readonly object Lock = new object();
  static string state = "idle", phase, error;
  static long bytes, total;

  public static string Dir { get { return Path.Combine(Program.LocalDir, "whisper"); } }
  public static string Exe { get { return Path.Combine(Dir, "whisper-cli.exe"); } }
  public static string Model { get { return Path.Combine(Dir, ModelName); } }
  public static bool Installed { get { return File.Exists(Exe) && File.Exists(Model); } }

  public static JObj Status() {
    lock (Lock) return JsonHelper.New("installed", Installed, "state", state, "phase", phase, "bytes", bytes, "total", total, "error", error);
  }

  public static void StartDownload() {
    lock (Lock) {
      if (Installed || state == "téléchargement") return;
      state = "téléchargement"; phase = "moteur"; bytes = total = 0; error = null;
    }
    new Thread(Download) { IsBackground = true, Name = "whisper" }.Start();
  }

  static HttpWebRequest Request(string url) {
    HttpWebRequest wr = (HttpWebRequest) WebRequest.Create(url);
    wr.UserAgent = "Braralix/" + Program.Version; wr.Timeout = 30000; wr.ReadWriteTimeout = 120000;
    return wr;
  }

  static void Fetch(string url, string file, string expectedSha) {
    using (SHA256 sha = SHA256.Create())
    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse) Request(url).GetResponse())
    using (Stream net = resp.GetResponseStream())
    using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write)) {
      lock (Lock) { bytes = 0; total = resp.ContentLength; }
      byte[] buf = new byte[256 * 1024]; int n;
      while ((n = net.Read(buf, 0, buf.Length)) > 0) {
        fs.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0);
        lock (Lock) bytes += n;
      }
      sha.TransformFinalBlock(new byte[0], 0, 0);
      string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
      if (expectedSha != null && got != expectedSha)
        throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte officielle.");
    }
  }

  static void Download() {
    string zip = Path.Combine(Dir, "whisper.zip.part"), modPart = Model + ".part";
    try {
      Directory.CreateDirectory(Dir);
      if (!File.Exists(Exe)) {
        HttpWebRequest wr = Request(ReleasesUrl); wr.Accept = "application/vnd.github+json";
        string json;
        using (System.Net.WebResponse resp = wr.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
        string url = null, digest = null, tag = null;
        foreach (JObj rel in (JsonHelper.Read(json) as object[] ?? new object[0]).OfType<JObj>()) {
          foreach (string want in Assets) {
            JObj a = JsonHelper.List(rel, "assets").OfType<JObj>().FirstOrDefault(x => JsonHelper.Str(x, "name") == want);
            if (a != null) { url = JsonHelper.Str(a, "browser_download_url"); digest = JsonHelper.Str(a, "digest"); tag = JsonHelper.Str(rel, "tag_name"); break; }
          }
          if (url != null) break;
        }
        // La source est le dépôt officiel sur le compte officiel : rien d'autre n'est accepté.
        if (url == null || !url.StartsWith("https://github.com/ggml-org/whisper.cpp/releases/download/"))
          throw new Exception("binaire Windows de whisper.cpp introuvable sur GitHub.");
        // GitHub publie l'empreinte de chaque fichier ("digest"). Vérification bloquante.
        string sha = digest != null && digest.StartsWith("sha256:") ? digest.Substring(7).ToLowerInvariant() : null;
        if (sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) throw new Exception("empreinte du binaire whisper.cpp absente.");
        Fetch(url, zip, sha);
        using (FileStream fs = File.OpenRead(zip))
        using (System.IO.Compression.ZipArchive ar = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
        foreach (System.IO.Compression.ZipArchiveEntry en in ar.Entries) {
          string name = en.Name.ToLowerInvariant();
          if (name == "whisper-cli.exe" || name == "whisper.dll" || name == "libopenblas.dll" ||
              (name.StartsWith("ggml") && name.EndsWith(".dll")))
            using (Stream e = en.Open(), o = new FileStream(Path.Combine(Dir, en.Name), FileMode.Create, FileAccess.Write)) e.CopyTo(o);
        }
        File.Delete(zip);
        if (!File.Exists(Exe)) throw new Exception("whisper-cli.exe absent de l'archive.");
        Log.Write("whisper.cpp " + tag + " téléchargé et vérifié (SHA-256 " + sha + ").");
      }
      if (!File.Exists(Model)) {
        lock (Lock) phase = "modèle";
        Fetch(ModelUrl, modPart, ModelSha);
        File.Move(modPart, Model);
        Log.Write("Modèle " + ModelName + " téléchargé et vérifié.");
      }
      lock (Lock) state = "ok";
    } catch (Exception e) {
      try { File.Delete(zip); } catch {} try { File.Delete(modPart); } catch {}
      lock (Lock) { state = "erreur"; error = "Téléchargement du moteur de sous-titres impossible : " + e.Message; }
      Log.Write(error);
    }
  }
}

// Déclarations seules : le contenu vient avec son propre ticket.
static class Edit {
  public static string ClaudePath { get { return null; } }
  public static void Handle(HttpListenerRequest req, HttpListenerResponse res, string path, string method) {
    Program.SendJson(res, 404, JsonHelper.New("error", "Introuvable"));
  }
  public static void AutoMontage(string id, int clip) { }
  public static void Probe(string video, out int width, out int height, out double duration) { width = height = 0; duration = 0; }
}
