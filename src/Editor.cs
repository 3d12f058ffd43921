/*
 * Runs two kinds of background jobs on a recorded game, a clip edit and a text summary, and
 * manages the local speech-to-text engine that edits need. Speech downloads the whisper.cpp
 * binaries and model on its own thread and reports progress through a status kept under a lock.
 * Edit serves the HTTP routes: Start checks a request, registers an EditJob and runs it on a new
 * thread, and clients poll JobStatus by id. An edit transcribes the clip's audio, asks the Claude
 * command-line tool which passages to keep, then cuts, joins and subtitles them with ffmpeg and
 * adds the result to the game's clips; job fields are shared with clip jobs under Clips.Lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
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
  /// <summary>
  /// Job type taken from the route: "montage" or "resume".
  /// </summary>
  public string Kind;
  /// <summary>
  /// Human-readable stage shown while polling, such as "transcription" or "choix des passages".
  /// </summary>
  public string Step;
  /// <summary>
  /// Summary text, filled only by a successful summary job.
  /// </summary>
  public string Note;
  /// <summary>
  /// Kept passages as [start, end] pairs in seconds, rounded to two decimals.
  /// </summary>
  public object[] Segments;
  /// <summary>
  /// Transcript published as soon as transcription ends: a language tag plus items holding start,
  /// end and text.
  /// </summary>
  public JObj Subs;
}

// Moteur de transcription local : whisper.cpp (ggml-org/whisper.cpp), téléchargé
// au premier besoin, avec le modèle large-v3-turbo-q5_0.
static class Speech {
  const string ReleasesUrl = "https://api.github.com/repos/ggml-org/whisper.cpp/releases?per_page=15";
  /// <summary>
  /// Checked in this order within each release, so the BLAS build wins over the plain build when
  /// one release offers both.
  /// </summary>
  static readonly string[] Assets = { "whisper-blas-bin-x64.zip", "whisper-bin-x64.zip" };
  public const string ModelName = "ggml-large-v3-turbo-q5_0.bin";
  const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + ModelName;
  const string ModelSha = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2";
  static readonly object Lock = new object();
  /// <summary>
  /// Shared with the download thread and read by Status; every read and write happens under Lock.
  /// </summary>
  static string state = "idle", phase, error;
  /// <summary>
  /// Progress of the file currently being fetched; total comes from Content-Length and can be -1
  /// when the server sends none.
  /// </summary>
  static long bytes, total;

  public static string Dir { get { return Path.Combine(Program.LocalDir, "whisper"); } }
  public static string Exe { get { return Path.Combine(Dir, "whisper-cli.exe"); } }
  public static string Model { get { return Path.Combine(Dir, ModelName); } }
  /// <summary>
  /// Both files must exist. Because the model is written under a .part name and renamed only after
  /// its hash matches, a present model is a fully verified one.
  /// </summary>
  public static bool Installed { get { return File.Exists(Exe) && File.Exists(Model); } }

  public static JObj Status() {
    lock (Lock) return JsonHelper.New("installed", Installed, "state", state, "phase", phase, "bytes", bytes, "total", total, "error", error);
  }

  public static void StartDownload() {
    lock (Lock) {
      // Stops a second download from starting while one runs or once everything is present;
      // setting state inside the same lock closes the gap between check and start.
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

  /// <summary>
  /// Streams the response to disk and hashes the same bytes as they pass, so the file is never read
  /// twice. If expectedSha is null, no check is made. On a mismatch the file stays on disk, and
  /// Download's catch deletes it.
  /// </summary>
  static void Fetch(string url, string file, string expectedSha) {
    using (SHA256 sha = SHA256.Create())
    using (HttpWebResponse resp = (HttpWebResponse) Request(url).GetResponse())
    using (Stream net = resp.GetResponseStream())
    using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write)) {
      // Resets the counters for each file, so the progress bar starts over when the phase moves
      // from engine to model.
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
    // Both temporary names are declared before the try so the catch can delete whichever one was
    // left behind.
    string zip = Path.Combine(Dir, "whisper.zip.part"), modPart = Model + ".part";
    try {
      Directory.CreateDirectory(Dir);
      // Each part is skipped when already present, so a retry after a failed model download does
      // not fetch the engine again.
      if (!File.Exists(Exe)) {
        HttpWebRequest wr = Request(ReleasesUrl); wr.Accept = "application/vnd.github+json";
        string json;
        using (WebResponse resp = wr.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
        string url = null, digest = null, tag = null;
        // Releases arrive newest first; the first release holding a wanted asset is used, and
        // anything that is not a JSON array is treated as an empty list.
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
        // The digest must look like "sha256:" followed by 64 lowercase hex digits; a missing or
        // malformed digest stops the install before anything is fetched.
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
        // Guards against an archive that passes the hash check but does not contain the executable
        // under that name.
        if (!File.Exists(Exe)) throw new Exception("whisper-cli.exe absent de l'archive.");
        Log.Write("whisper.cpp " + tag + " téléchargé et vérifié (SHA-256 " + sha + ").");
      }
      if (!File.Exists(Model)) {
        lock (Lock) phase = "modèle";
        Fetch(ModelUrl, modPart, ModelSha);
        // The rename happens only after Fetch has verified the hash, so Installed never sees a
        // partial model.
        File.Move(modPart, Model);
        Log.Write("Modèle " + ModelName + " téléchargé et vérifié.");
      }
      lock (Lock) state = "ok";
    } catch (Exception e) {
      // Each delete has its own try so that a failure on one file does not skip the other.
      try { File.Delete(zip); } catch {} try { File.Delete(modPart); } catch {}
      lock (Lock) { state = "erreur"; error = "Téléchargement du moteur de sous-titres impossible : " + e.Message; }
      Log.Write(error);
    }
  }
}

// Montage d'un clip et résumé de match : des jobs suivis comme les clips, sous Clips.Lock.
static class Edit {
  /// <summary>
  /// Keyed by job id; read and modified only under Clips.Lock, and entries older than two hours are
  /// dropped when a new job starts.
  /// </summary>
  static readonly Dictionary<string, EditJob> Jobs = new Dictionary<string, EditJob>();

  // L'outil Claude en ligne de commande : installeur officiel, puis npm. null s'il est absent.
  public static string ClaudePath {
    get {
      string[] paths = {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "claude.cmd") };
      // The first existing candidate wins, so the standalone install is preferred over the npm
      // shim.
      return paths.FirstOrDefault(File.Exists);
    }
  }

  public static void Handle(HttpListenerRequest req, HttpListenerResponse res, string path, string method) {
    if (path == "/api/edit/moteur") {
      JObj s = Speech.Status(); s["claude"] = ClaudePath != null;
      Program.SendJson(res, 200, s);
    } else if (path == "/api/edit/moteur/telecharger" && method == "POST") {
      Speech.StartDownload();
      Program.SendJson(res, 200, Speech.Status());
    } else if ((path == "/api/edit/montage" || path == "/api/edit/resume") && method == "POST") {
      // Substring(10) removes "/api/edit/", leaving "montage" or "resume" as the job kind.
      string error, job = Start(path.Substring(10), Program.ReadJson(req), out error);
      if (job == null) Program.SendJson(res, 400, JsonHelper.New("error", error));
      else Program.SendJson(res, 200, JsonHelper.New("job", job));
    } else if (path == "/api/edit/etat") {
      Program.SendJson(res, 200, JobStatus(req.QueryString["job"]));
    } else Program.SendJson(res, 404, JsonHelper.New("error", "Introuvable"));
  }

  static JObj JobStatus(string id) {
    lock (Clips.Lock) {
      EditJob j;
      // An unknown or expired id gives state "inconnu" rather than an error status, so a poller
      // can tell the job is gone.
      if (id == null || !Jobs.TryGetValue(id, out j)) return JsonHelper.New("state", "inconnu");
      return JsonHelper.New("state", j.State, "kind", j.Kind, "progress", Math.Round(j.Progress, 3), "step", j.Step,
        "note", j.Note, "error", j.Error, "gameId", j.GameId, "index", j.Index, "path", j.OutPath,
        "name", j.OutPath == null ? null : Path.GetFileName(j.OutPath), "segments", j.Segments, "subs", j.Subs);
    }
  }

  // Vérifie la demande et lance le job : rend son identifiant, ou null et l'erreur.
  static string Start(string kind, JObj body, out string error) {
    error = null;
    string id = JsonHelper.Str(body, "id");
    // A missing clip number becomes -1, which ClipPath is expected to reject for edits; summaries
    // ignore it.
    int n = (int)JsonHelper.Num(body, "clip", -1);
    JObj g = Games.Load(id);
    if (g == null) error = "Game introuvable.";
    else if (ClaudePath == null) error = "L'outil Claude n'est pas installé.";
    else if (kind == "montage" && Games.ClipPath(id, n) == null) error = "Clip introuvable.";
    else if (kind == "montage" && !File.Exists(Clips.Exe)) error = "ffmpeg n'est pas encore téléchargé.";
    else if (kind == "montage" && !Speech.Installed) error = "Le moteur de sous-titres n'est pas installé.";
    // The checks stop at the first failure, so the caller gets one message; summaries need only
    // the game and the Claude tool.
    if (error != null) return null;
    EditJob job = new EditJob { Id = Guid.NewGuid().ToString("N"), GameId = id, Kind = kind, Step = "préparation" };
    lock (Clips.Lock) {
      // Pruning happens here, on the next job creation, so old finished jobs stay pollable for up
      // to two hours.
      foreach (string k in Jobs.Where(kv => (DateTime.UtcNow - kv.Value.CreatedAt).TotalHours > 2).Select(kv => kv.Key).ToList()) Jobs.Remove(k);
      Jobs[job.Id] = job;
    }
    new Thread(() => Run(job, g, n)) { IsBackground = true, Name = kind }.Start();
    return job.Id;
  }

  // Montage lancé par les moments forts : le même job, attendu jusqu'au bout.
  public static void AutoMontage(string id, int clip) {
    string error, job = Start("montage", JsonHelper.New("id", id, "clip", clip), out error);
    if (job == null) throw new Exception(error);
    JObj st;
    // Polls every 700 ms while the state is still "encodage"; any other state ends the wait.
    do { Thread.Sleep(700); st = JobStatus(job); } while (JsonHelper.Str(st, "state") == "encodage");
    if (JsonHelper.Str(st, "state") != "ok") throw new Exception(JsonHelper.Str(st, "error"));
  }

  static void Run(EditJob job, JObj g, int n) {
    // One scratch folder per job id, so parallel jobs never share audio.wav, audio.json or
    // subs.srt; the finally block removes it.
    string tmp = Path.Combine(Path.GetTempPath(), "riftplay-" + job.Id);
    try {
      Directory.CreateDirectory(tmp);
      if (job.Kind == "montage") Montage(job, g, n, tmp);
      else {
        lock (Clips.Lock) job.Step = "résumé";
        // A summary needs only the Claude tool; the prompt is built entirely from the stored game
        // data.
        string text = Claude(SummaryPrompt(g), tmp).Trim();
        if (text.Length == 0) throw new Exception("réponse vide.");
        lock (Clips.Lock) { job.Note = text; job.Progress = 1; job.State = "ok"; }
      }
    } catch (Exception e) {
      lock (Clips.Lock) { job.State = "erreur"; job.Error = (job.Kind == "montage" ? "Le montage" : "Le résumé") + " n'a pas pu être fait : " + e.Message; }
      Log.Write(job.Error);
    } finally {
      try { Directory.Delete(tmp, true); } catch {}
    }
  }

  static void Montage(EditJob job, JObj g, int n, string tmp) {
    string src = Games.ClipPath(job.GameId, n), err;
    JObj clip = (JObj) JsonHelper.List(g, "clips")[n];
    int w, h; double dur;
    Probe(src, out w, out h, out dur);
    // When ffmpeg cannot read a duration, the clip's recorded start and end are used instead.
    if (dur <= 0) dur = JsonHelper.Num(clip, "end") - JsonHelper.Num(clip, "start");
    bool audio = Clips.AudioStreams(src) > 0;

    // 1. La voix : l'audio en 16 kHz mono, transcrit en français par whisper.cpp.
    lock (Clips.Lock) job.Step = "transcription";
    List<JObj> subs = new List<JObj>();
    if (audio) {
      // whisper.cpp is given 16 kHz mono 16-bit PCM; output paths are relative because both tools
      // run with tmp as their working directory.
      if (Clips.Ffmpeg(job, "-hide_banner -nostdin -y -i \"" + src + "\" -vn -ac 1 -ar 16000 -c:a pcm_s16le audio.wav", out err, tmp) != 0)
        throw new Exception(Clips.Tail(err));
      // -oj with -of audio makes whisper write its transcript to audio.json in tmp, which is read
      // back just below.
      Tool(Speech.Exe, "-m \"" + Speech.Model + "\" -f audio.wav -l fr -oj -of audio -np", null, tmp);
      JObj tr = JsonHelper.Obj(File.ReadAllText(Path.Combine(tmp, "audio.json"), Encoding.UTF8));
      foreach (JObj s in JsonHelper.List(tr, "transcription").OfType<JObj>()) {
        JObj o = JsonHelper.GetDictionary(s, "offsets");
        string t = (JsonHelper.Str(s, "text") ?? "").Trim();
        // Offsets come in milliseconds and are stored in seconds; blank segments are dropped so
        // they do not produce empty subtitle lines.
        if (t.Length > 0) subs.Add(JsonHelper.New("start", JsonHelper.Num(o, "from") / 1000, "end", JsonHelper.Num(o, "to") / 1000, "text", t));
      }
    }
    lock (Clips.Lock) job.Subs = JsonHelper.New("lang", "fr", "items", subs.ToArray());

    // 2. Les passages à garder, choisis par Claude d'après le contexte et les paroles.
    lock (Clips.Lock) job.Step = "choix des passages";
    StringBuilder p = new StringBuilder("Tu montes un clip de League of Legends pour les réseaux sociaux.\n");
    p.Append("Partie : ").Append(Context(g)).Append("\nClip : « ").Append(JsonHelper.Str(clip, "label")).Append(" », durée ").Append(Clips.Inv(dur)).Append(" s.\n");
    p.Append("Sous-titres (secondes, voix du joueur) :\n");
    foreach (JObj s in subs) p.Append("[").Append(Clips.Inv(JsonHelper.Num(s, "start"))).Append("-").Append(Clips.Inv(JsonHelper.Num(s, "end"))).Append("] ").Append(JsonHelper.Str(s, "text")).Append("\n");
    if (subs.Count == 0) p.Append("(aucune parole)\n");
    p.Append("Choisis les passages à garder : l'action et les réactions, sans temps morts, dans l'ordre, entre 0 et ").Append(Clips.Inv(dur)).Append(" s.\n");
    p.Append("Réponds seulement par ce JSON : {\"segments\":[[début,fin],...]}");
    string answer = Claude(p.ToString(), tmp);
    // Only the text from the first '{' to the last '}' is parsed, so prose around the JSON is
    // tolerated; without braces the list is empty and the job fails below.
    int a = answer.IndexOf('{'), b = answer.LastIndexOf('}');
    List<double[]> segs = new List<double[]>();
    foreach (object[] s in JsonHelper.List(a >= 0 && b > a ? JsonHelper.Obj(answer.Substring(a, b - a + 1)) : null, "segments").OfType<object[]>()) {
      if (s.Length < 2) continue;
      double s0 = Math.Max(0, Convert.ToDouble(s[0], CultureInfo.InvariantCulture)), s1 = Math.Min(dur, Convert.ToDouble(s[1], CultureInfo.InvariantCulture));
      // Segments are clamped to [0, dur] and kept only if they last at least 0.5 s and start no
      // earlier than the previous kept end. With dur 15, [[2,5],[4,8],[9,9.3],[10,20]] keeps [2,5]
      // and [10,15].
      if (s1 - s0 >= 0.5 && (segs.Count == 0 || s0 >= segs[segs.Count - 1][1])) segs.Add(new[] { s0, s1 });
    }
    if (segs.Count == 0) throw new Exception("Claude n'a proposé aucun passage.");
    lock (Clips.Lock) { job.Segments = segs.Select(s => (object) new object[] { Math.Round(s[0], 2), Math.Round(s[1], 2) }).ToArray(); job.Step = "montage"; }

    // 3. Coupe, recollage et sous-titres recalés sur le montage (fichier relatif : d'où cwd = tmp).
    StringBuilder srt = new StringBuilder(), fc = new StringBuilder();
    string cat = "";
    double at = 0; int k = 0;
    for (int i = 0; i < segs.Count; i++) {
      double s0 = segs[i][0], s1 = segs[i][1];
      foreach (JObj s in subs) {
        // Each subtitle is clipped to the segment and shifted by the edited time already laid
        // down. With segments [2,5] and [10,15], a line at 4–11 gives 2–3 s in the first piece and
        // 3–4 s in the second.
        double f = Math.Max(s0, JsonHelper.Num(s, "start")), t = Math.Min(s1, JsonHelper.Num(s, "end"));
        // Overlaps of 0.2 s or less are skipped; k counts the SRT entries written and numbers them
        // from 1.
        if (t - f > 0.2) srt.Append(++k).Append("\n").Append(SrtTime(at + f - s0)).Append(" --> ").Append(SrtTime(at + t - s0)).Append("\n").Append(JsonHelper.Str(s, "text")).Append("\n\n");
      }
      at += s1 - s0;
      // Each passage gets its own trimmed stream with timestamps reset to zero so concat can join
      // them, for example [0:v]trim=2:5,setpts=PTS-STARTPTS[v0];.
      fc.Append("[0:v]trim=").Append(Clips.Inv(s0)).Append(":").Append(Clips.Inv(s1)).Append(",setpts=PTS-STARTPTS[v").Append(i).Append("];");
      if (audio) fc.Append("[0:a]atrim=").Append(Clips.Inv(s0)).Append(":").Append(Clips.Inv(s1)).Append(",asetpts=PTS-STARTPTS[a").Append(i).Append("];");
      // concat expects inputs ordered per segment, video then audio, as in [v0][a0][v1][a1].
      cat += "[v" + i + "]" + (audio ? "[a" + i + "]" : "");
    }
    // Written without a BOM. The subtitles filter finds subs.srt by a relative name, which works
    // because ffmpeg runs in tmp.
    File.WriteAllText(Path.Combine(tmp, "subs.srt"), srt.ToString(), new UTF8Encoding(false));
    fc.Append(cat).Append("concat=n=").Append(segs.Count).Append(":v=1:a=").Append(audio ? "1[vc][ac];" : "0[vc];")
      .Append(k > 0 ? "[vc]subtitles=subs.srt:force_style='FontSize=18,Outline=2,MarginV=40'[v]" : "[vc]null[v]");
    string dir = Path.GetDirectoryName(src), name = Path.GetFileNameWithoutExtension(src) + " (montage)";
    string outPath = Path.Combine(dir, name + ".mp4");
    // Tries " 2" through " 99" after the name until one is free, so earlier edits of the same clip
    // are kept.
    for (int i = 2; File.Exists(outPath) && i < 100; i++) outPath = Path.Combine(dir, name + " " + i + ".mp4");
    // The edited length lets the shared ffmpeg runner turn -progress output into a fraction of the
    // final duration.
    lock (Clips.Lock) job.Duration = at;
    if (Clips.Ffmpeg(job, "-hide_banner -nostdin -y -nostats -progress pipe:1 -i \"" + src + "\" -filter_complex \"" + fc + "\" -map \"[v]\"" + (audio ? " -map \"[ac]\"" : "")
        + " -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -c:a aac -b:a 160k -movflags +faststart \"" + outPath + "\"", out err, tmp) != 0) {
      // A failed encode may leave a partial file, so it is removed before the error is reported.
      try { File.Delete(outPath); } catch {}
      throw new Exception(Clips.Tail(err));
    }

    // Le montage rejoint les clips de la game ; le clip source garde le lien vers lui.
    JObj info = new JObj(clip);
    foreach (var kv in JsonHelper.New("path", outPath, "name", Path.GetFileName(outPath), "size", new FileInfo(outPath).Length,
        "label", "Montage : " + JsonHelper.Str(clip, "label"), "at", Games.Now(), "source", n, "segments", job.Segments, "subtitles", k > 0)) info[kv.Key] = kv.Value;
    // The source's link to its own edit is not carried over to the new clip.
    info.Remove("montage");
    Games.AddClip(job.GameId, info);
    // The new clip's index is taken as the last position after adding, and the source clip records
    // it under "montage".
    int index = JsonHelper.List(Games.Load(job.GameId), "clips").Count - 1;
    Games.PatchClip(job.GameId, n, "montage", index);
    lock (Clips.Lock) { job.OutPath = outPath; job.Index = index; job.Progress = 1; job.State = "ok"; }
    Log.Write("Montage créé : " + outPath);
  }

  static string SrtTime(double s) {
    // Rounds to whole milliseconds in SRT form: 65.4321 s becomes 65432 ms, written 00:01:05,432.
    return TimeSpan.FromMilliseconds(Math.Round(s * 1000)).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
  }

  static string Context(JObj g) {
    JObj kda = JsonHelper.GetDictionary(g, "kda");
    // Missing fields show as empty text except the result, which falls back to "inconnu"; the
    // duration is given in whole minutes.
    return JsonHelper.Str(g, "mode") + ", champion " + JsonHelper.Str(g, "champion") + " (équipe " + JsonHelper.Str(g, "team") + "), résultat "
      + (JsonHelper.Str(g, "result") ?? "inconnu") + ", KDA " + JsonHelper.Num(kda, "k") + "/" + JsonHelper.Num(kda, "d") + "/" + JsonHelper.Num(kda, "a")
      + ", " + Math.Round(JsonHelper.Num(g, "duration") / 60) + " min";
  }

  static string Flat(object v) {
    object[] arr = v as object[];
    // Nested arrays are flattened into one comma-separated list, and scalars are formatted with
    // the invariant culture.
    return arr != null ? string.Join(", ", arr.Select(Flat)) : Convert.ToString(v, CultureInfo.InvariantCulture);
  }

  // Le résumé part de ce que la game a gardé : joueurs, événements, notes du joueur.
  static string SummaryPrompt(JObj g) {
    StringBuilder p = new StringBuilder("Résume en français, en quelques paragraphes, cette partie de League of Legends pour le joueur qui l'a enregistrée : "
      + "déroulé, moments clés, points forts et points à travailler. Texte simple, sans titre ni mise en forme.\n");
    p.Append("Partie : ").Append(Context(g)).Append(", début ").Append(JsonHelper.Str(g, "startedAt")).Append("\nJoueurs :\n");
    foreach (JObj pl in JsonHelper.List(g, "players").OfType<JObj>()) {
      JObj sc = JsonHelper.GetDictionary(pl, "scores");
      // The player label uses riotId and falls back to summonerName when riotId is absent.
      p.Append("- ").Append(JsonHelper.Str(pl, "champion")).Append(" (").Append(JsonHelper.Str(pl, "riotId") ?? JsonHelper.Str(pl, "summonerName"))
       .Append(", ").Append(JsonHelper.Str(pl, "team")).Append(", ").Append(JsonHelper.Str(pl, "position")).Append(") ")
       .Append(JsonHelper.Num(sc, "kills")).Append("/").Append(JsonHelper.Num(sc, "deaths")).Append("/").Append(JsonHelper.Num(sc, "assists"))
       .Append(", ").Append(JsonHelper.Num(sc, "cs")).Append(" cs\n");
    }
    p.Append("Événements (temps de jeu) :\n");
    // At most 400 events are included to keep the prompt bounded. Each line shows the game time as
    // mm:ss followed by every other field except the id and time.
    foreach (JObj ev in JsonHelper.List(g, "events").OfType<JObj>().Take(400))
      p.Append("- ").Append(TimeSpan.FromSeconds(JsonHelper.Num(ev, "EventTime")).ToString(@"mm\:ss")).Append(" ")
       .Append(string.Join(", ", ev.Where(kv => kv.Key != "EventID" && kv.Key != "EventTime").Select(kv => kv.Key + " " + Flat(kv.Value)))).Append("\n");
    p.Append("Notes du joueur :\n").Append(JsonHelper.Str(g, "note")).Append("\n");
    foreach (var kv in JsonHelper.GetDictionary(g, "notes") ?? new JObj()) p.Append(kv.Key).Append(" : ").Append(Flat(kv.Value)).Append("\n");
    foreach (JObj c in JsonHelper.List(g, "custom").OfType<JObj>())
      p.Append("Repère ").Append(TimeSpan.FromSeconds(JsonHelper.Num(c, "t")).ToString(@"mm\:ss")).Append(" : ").Append(JsonHelper.Str(c, "text")).Append("\n");
    return p.ToString();
  }

  // Pose la question à l'outil Claude (sur l'entrée standard) ; le texte rendu est dans « result ».
  static string Claude(string prompt, string cwd) {
    // The prompt goes in on standard input with -p, and the JSON output is expected to hold
    // is_error and result.
    JObj r = JsonHelper.Obj(Tool(ClaudePath, "-p --output-format json", prompt, cwd));
    if (r == null || JsonHelper.Bool(r, "is_error", false))
      throw new Exception("l'outil Claude a répondu une erreur" + (r == null ? "." : " : " + JsonHelper.Str(r, "result")));
    return JsonHelper.Str(r, "result") ?? "";
  }

  // Lance un outil, lui passe le texte sur l'entrée standard et rend sa sortie ; une erreur lève une exception.
  static string Tool(string exe, string args, string input, string cwd) {
    ProcessStartInfo psi = new ProcessStartInfo(exe, args) {
      WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    using (Process p = Process.Start(psi)) {
      // Both output streams are drained asynchronously before the prompt is written, so a tool
      // that fills a pipe cannot block while stdin is still being fed.
      System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync(), err = p.StandardError.ReadToEndAsync();
      // Disposing the writer closes stdin, which tells the tool the input is complete; null input
      // sends an empty stream.
      using (StreamWriter sw = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false))) sw.Write(input ?? "");
      // A run over ten minutes is killed and reported as not responding.
      if (!p.WaitForExit(600000)) { try { p.Kill(); } catch {} throw new Exception(Path.GetFileName(exe) + " ne répond plus."); }
      // The error message uses the tail of stderr, or stdout when stderr is empty.
      if (p.ExitCode != 0) throw new Exception(Path.GetFileName(exe) + " a échoué : " + Clips.Tail(err.Result.Length > 0 ? err.Result : output.Result));
      return output.Result;
    }
  }

  // Largeur, hauteur et durée d'une vidéo, lues dans ce qu'écrit ffmpeg (0 si illisible).
  public static void Probe(string video, out int width, out int height, out double duration) {
    width = height = 0; duration = 0;
    try {
      string err;
      ProcessStartInfo psi = new ProcessStartInfo(Clips.Exe, "-hide_banner -nostdin -i \"" + video + "\"") {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
      // With only -i, ffmpeg prints the stream info to stderr and exits; its exit code is ignored
      // because only the text matters.
      using (Process p = Process.Start(psi)) { err = p.StandardError.ReadToEnd(); p.WaitForExit(10000); }
      Match d = Regex.Match(err, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
      // "Duration: 00:01:05.50" gives 0*3600 + 1*60 + 5.5 = 65.5 seconds.
      if (d.Success) duration = int.Parse(d.Groups[1].Value) * 3600 + int.Parse(d.Groups[2].Value) * 60 + double.Parse(d.Groups[3].Value, CultureInfo.InvariantCulture);
      // Takes the first WxH with 2 to 5 digits per side after "Video:", such as 1920x1080.
      Match s = Regex.Match(err, @"Video:.*?\b(\d{2,5})x(\d{2,5})\b");
      if (s.Success) { width = int.Parse(s.Groups[1].Value); height = int.Parse(s.Groups[2].Value); }
    } catch (Exception e) { Log.Write("Vidéo illisible par ffmpeg (" + video + ") : " + e.Message); }
  }
}
