/*
 * Downloads and installs the FFmpeg executable once, then cuts clips from recorded game videos by
 * running it as a child process. StartDownload runs Download on a background thread, and Start
 * checks a clip request and runs Run on another background thread. Run tries each encoder from
 * Encoders, builds the command line with Arguments, and runs it through Ffmpeg, which turns the
 * progress output into job progress. All download fields and every ClipJob are shared with the
 * status readers and are read and written only under Lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Forms;

/// <summary>
/// Téléchargement de FFmpeg puis encodage d'un clip.
/// 
/// FFmpeg est téléchargé une fois pour toutes dans le dossier local de l'application,
/// après vérification de son empreinte SHA-256. L'encodeur matériel est choisi d'après le
/// GPU : NVENC, AMF ou QSV, avec un repli logiciel libx264 si l'encodeur matériel
/// échoue. En qualité Discord : 720p60, audio 128 kbit/s, sous la limite de 10 Mo.
/// </summary>
static class Clips
{
    const string ZipUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
    const string ShaUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256";
    /// <summary>
    /// Size limit in bytes for Discord-quality clips; Run compares the real output file size
    /// against it.
    /// </summary>
    const long DiscordLimit = 10000000;
    /// <summary>
    /// One monitor shared by the download fields, the Jobs table and each job's fields; it is
    /// internal so the same lock can guard these jobs elsewhere.
    /// </summary>
    internal static readonly object Lock = new object();
    /// <summary>
    /// Jobs by hex id; entries are purged only when Start adds a new job.
    /// </summary>
    static readonly Dictionary<string, ClipJob> Jobs = new Dictionary<string, ClipJob>();
    /// <summary>
    /// Takes the values "idle", "téléchargement", "extraction", "ok" and "erreur"; StartDownload
    /// refuses to start only during the two active states, so a failed download can be retried.
    /// </summary>
    static string dlState = "idle";
    static long dlBytes, dlTotal;
    static string dlError;

    static string Dir { get { return Path.Combine(Program.LocalDir, "ffmpeg"); } }
    public static string Exe { get { return Path.Combine(Dir, "ffmpeg.exe"); } }

    public static void CleanTemp()
    {
        // Deletes any leftover ".part" file, either the partial archive or the partial executable;
        // a missing folder gives an empty list, and delete errors are ignored.
        try { foreach (var f in Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.part") : new string[0]) File.Delete(f); }
        catch { }
    }

    // ---- FFmpeg téléchargé ------------------------------------------------

    public static Dictionary<string, object> Status()
    {
        lock (Lock)
        {
            // "installed" depends only on the final executable existing, which Download creates by
            // a rename once extraction has finished.
            return JsonHelper.New("installed", File.Exists(Exe), "state", dlState, "bytes", dlBytes, "total", dlTotal,
                "error", dlError, "consent", Settings.Bool("ffmpegOk"));
        }
    }

    public static void StartDownload()
    {
        lock (Lock)
        {
            // The check and the state change happen under the same lock, so two quick calls cannot
            // start two download threads.
            if (File.Exists(Exe) || dlState == "téléchargement" || dlState == "extraction") return;
            dlState = "téléchargement"; dlBytes = 0; dlTotal = 0; dlError = null;
        }
        // Saves the user's consent before the thread starts, so Status reports consent even while
        // the download is still running.
        Settings.Update(JsonHelper.New("ffmpegOk", true));
        new Thread(Download) { IsBackground = true, Name = "ffmpeg" }.Start();
    }

    // Téléchargement + vérification SHA-256 + extraction.
    static void Download()
    {
        string zip = Path.Combine(Dir, "ffmpeg.zip.part");
        try
        {
            Directory.CreateDirectory(Dir);

            // L'empreinte est servie à part ; on la lit avant pour vérifier l'archive.
            string expected;
            var sreq = (HttpWebRequest)WebRequest.Create(ShaUrl);
            sreq.UserAgent = "Riftplay/" + Program.Version; sreq.Timeout = 20000;
            using (var sres = sreq.GetResponse())
            using (var sr = new StreamReader(sres.GetResponseStream()))
                expected = sr.ReadToEnd().Trim().Split(new[] { ' ', '\t', '\n' })[0].ToLowerInvariant();
            // The checksum file's first token must be exactly 64 lowercase hex characters;
            // otherwise the download stops before the archive is fetched.
            if (!Regex.IsMatch(expected, @"^[0-9a-f]{64}$")) throw new Exception("empreinte SHA-256 illisible.");

            var req = (HttpWebRequest)WebRequest.Create(ZipUrl);
            req.UserAgent = "Riftplay/" + Program.Version; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
            using (var sha = SHA256.Create())
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var src = res.GetResponseStream())
                using (var dst = new FileStream(zip, FileMode.Create, FileAccess.Write))
                {
                    // ContentLength is -1 when the server sends no length, so "total" can be
                    // negative while "bytes" keeps growing.
                    lock (Lock) dlTotal = res.ContentLength;
                    var buf = new byte[262144]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        // The archive is hashed as it is written, so the file never has to be read
                        // a second time for checking.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        lock (Lock) dlBytes += n;
                    }
                }
                // Closes the hash with an empty final block; before this call sha.Hash is not
                // available.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                string actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                if (actual != expected) throw new Exception("le fichier téléchargé ne correspond pas à l'empreinte officielle.");
            }

            lock (Lock) dlState = "extraction";
            using (var fs = File.OpenRead(zip))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // Takes the first entry whose path ends in "/bin/ffmpeg.exe", whatever folder the
                // archive wraps it in.
                var entry = z.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
                if (entry == null) throw new Exception("ffmpeg.exe absent de l'archive.");
                // Extracts to a ".part" file and renames it at the end, so Exe never exists
                // half-written.
                string tmp = Exe + ".part";
                using (var es = entry.Open()) using (var ds = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    es.CopyTo(ds);
                var lic = z.Entries.FirstOrDefault(e => e.Name.Equals("LICENSE", StringComparison.OrdinalIgnoreCase));
                if (lic != null) using (var es = lic.Open()) using (var ds = new FileStream(Path.Combine(Dir, "LICENSE.txt"), FileMode.Create, FileAccess.Write))
                    es.CopyTo(ds);
                // File.Move fails if the target exists, so any old executable is deleted first.
                if (File.Exists(Exe)) File.Delete(Exe);
                File.Move(tmp, Exe);
            }
            File.Delete(zip);
            lock (Lock) dlState = "ok";
            Log.Write("ffmpeg téléchargé et vérifié (SHA-256 " + expected + ").");
        }
        catch (Exception ex)
        {
            // On any failure the partial archive is removed, and the error text gets the exception
            // message added for Status.
            try { File.Delete(zip); } catch { }
            lock (Lock) { dlState = "erreur"; dlError = "Téléchargement de ffmpeg impossible : " + ex.Message; }
            Log.Write(dlError);
        }
    }

    // ---- clips ------------------------------------------------------------

    public static Dictionary<string, object> JobStatus(string id)
    {
        lock (Lock)
        {
            ClipJob j;
            // A null or unknown id, including one purged after two hours, reports the state
            // "inconnu".
            if (id == null || !Jobs.TryGetValue(id, out j))
                return JsonHelper.New("state", "inconnu");
            return JsonHelper.New("state", j.State, "progress", Math.Round(j.Progress, 3), "error", j.Error,
                "index", j.Index, "gameId", j.GameId,
                "path", j.OutPath, "name", j.OutPath == null ? null : Path.GetFileName(j.OutPath));
        }
    }

    /// <summary>Lance la création d'un clip ; retourne l'identifiant du job.</summary>
    public static string Start(Dictionary<string, object> body, out string error)
    {
        error = null;
        if (!File.Exists(Exe)) { error = "ffmpeg n'est pas encore téléchargé."; return null; }

        string gid = JsonHelper.Str(body, "id");
        string src = Games.ValidId(gid) ? Games.VideoPath(gid) : null;
        if (src == null) { error = "Vidéo introuvable."; return null; }

        double start = JsonHelper.Num(body, "start", -1), end = JsonHelper.Num(body, "end", -1);
        // A missing value defaults to -1, so a missing start or end is rejected here; the length
        // must be from 1 to 600 seconds.
        if (start < 0 || end <= start) { error = "Début et fin du clip invalides."; return null; }
        if (end - start < 1) { error = "Le clip doit durer au moins 1 seconde."; return null; }
        if (end - start > 600) { error = "Un clip dure 10 minutes au maximum."; return null; }

        string fmt = JsonHelper.Str(body, "format") == "916" ? "916" : "169";
        string style = JsonHelper.Str(body, "style");
        if (style != "zoom" && style != "flou") style = "mix";
        string quality = JsonHelper.Str(body, "quality") == "hq" ? "hq" : "discord";
        // Any track value other than 2 becomes 1; Run later lowers it to the number of audio
        // streams the source has.
        int track = (int)JsonHelper.Num(body, "track", 1); if (track != 2) track = 1;
        string label = (JsonHelper.Str(body, "label") ?? "").Trim(); if (label.Length > 60) label = label.Substring(0, 60);

        // Nom de sortie : date - champion - titre, dans un sous-dossier.
        var g = Games.Load(gid);
        string dir = Path.Combine(Settings.VideosDir, "Clips");
        Directory.CreateDirectory(dir);
        // If startedAt is missing or fails to parse, started stays at its default value, and the
        // name begins with "0001-01-01 00h00".
        DateTimeOffset started; DateTimeOffset.TryParse(JsonHelper.Str(g, "startedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out started);
        string baseName = started.ToString("yyyy-MM-dd HH'h'mm", CultureInfo.InvariantCulture)
                          + " " + (JsonHelper.Str(g, "champion") ?? "LoL") + " - " + (label.Length > 0 ? label : "Clip")
                          + (fmt == "916" ? " (TikTok)" : quality == "discord" ? " (Discord)" : "");
        // Replaces every character that is invalid in a file name, including the ':' a champion or
        // label could bring, with '_'.
        foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');
        string outPath = Path.Combine(dir, baseName + ".mp4");
        // Tries suffixes " 2" to " 99"; the loop stops at 99 even if that name is taken too, and
        // that candidate is kept.
        for (int i = 2; File.Exists(outPath) && i < 100; i++)
            outPath = Path.Combine(dir, baseName + " " + i + ".mp4");

        var job = new ClipJob { Id = Guid.NewGuid().ToString("N"), GameId = gid, Duration = end - start, Label = label };
        // Under the lock, removes jobs whose CreatedAt is more than two hours before now, then
        // records the new job so JobStatus can see it at once.
        lock (Lock)
        {
            // Purge des jobs créés il y a plus de 2 heures.
            foreach (var k in Jobs.Where(kv => (DateTime.UtcNow - kv.Value.CreatedAt).TotalHours > 2).Select(kv => kv.Key).ToList()) Jobs.Remove(k);
            Jobs[job.Id] = job;
        }

        var opts = JsonHelper.New("video", src, "start", start, "end", end, "format", fmt, "style", style,
            "quality", quality, "track", track, "out", outPath);

        // The job is returned as soon as the thread starts; callers poll JobStatus until the state
        // is "ok" or "erreur".
        new Thread(() => Run(job, opts)) { IsBackground = true, Name = "clip" }.Start();
        return job.Id;
    }

    // Encodeurs à essayer : matériel d'abord, libx264 en repli.
    internal static string[] Encoders()
    {
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
            {
                // Graphics card names are made uppercase and checked in order NVIDIA, RADEON,
                // INTEL, so on a machine with both NVIDIA and Intel graphics NVENC is chosen.
                var names = s.Get().Cast<ManagementObject>().Select(o => (o["Name"] as string ?? "").ToUpperInvariant()).ToList();
                if (names.Any(n => n.Contains("NVIDIA"))) return new[] { "h264_nvenc", "libx264" };
                if (names.Any(n => n.Contains("RADEON"))) return new[] { "h264_amf", "libx264" };
                if (names.Any(n => n.Contains("INTEL"))) return new[] { "h264_qsv", "libx264" };
            }
        }
        catch { }
        // Reached when no card matches or the WMI query throws; only the software encoder is then
        // tried.
        return new[] { "libx264" };
    }

    // Nombre de flux audio de la source.
    internal static int AudioStreams(string video)
    {
        try
        {
            var psi = new ProcessStartInfo(Exe, "-hide_banner -nostdin -i \"" + video + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Running ffmpeg with an input and no output prints the stream list to stderr and
                // exits; reading stderr to the end before waiting keeps the pipe from filling and
                // blocking.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit(10000);
                // Counts lines such as "Stream #0:1(und): Audio: aac"; any failure returns 1 so a
                // single track is still mapped.
                return Regex.Matches(err, @"Stream #0:\d+.*?: Audio").Count;
            }
        }
        catch { return 1; }
    }

    static void Run(ClipJob job, Dictionary<string, object> o)
    {
        string video = JsonHelper.Str(o, "video"), outPath = JsonHelper.Str(o, "out");
        double start = JsonHelper.Num(o, "start"), dur = JsonHelper.Num(o, "end") - start;
        string fmt = JsonHelper.Str(o, "format"), style = JsonHelper.Str(o, "style"), quality = JsonHelper.Str(o, "quality");
        int track = (int)JsonHelper.Num(o, "track", 1);
        int streams = AudioStreams(video);
        // With no audio streams the track becomes 0, and Arguments then maps no audio at all.
        if (track > streams) track = streams;
        bool discord = quality == "discord";
        // Scales the Discord bitrate; it stays 1 unless a first encode is too large.
        double factor = 1;                   // facteur correctif si un encodage dépasse la limite

        try
        {
            foreach (string enc in Encoders())
            {
                // At most two encodes per encoder: a normal one and, for Discord quality, one
                // correction pass with a lower bitrate.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    string args = Arguments(video, outPath, start, dur, fmt, style, discord, track, enc, factor);
                    string err;
                    int code = Ffmpeg(job, args, out err);
                    if (code != 0)
                    {
                        // Premier essai GPU raté : on retente en logiciel avant d'abandonner.
                        Log.Write("ffmpeg (" + enc + ") a échoué : " + Tail(err));
                        try { File.Delete(outPath); } catch { }
                        // A hardware encoder failure leaves the inner loop so the next encoder
                        // (libx264) is tried; a libx264 failure ends the job with the last stderr
                        // lines.
                        if (enc != "libx264") break;
                        throw new Exception(Tail(err));
                    }
                    long size = new FileInfo(outPath).Length;
                    // Only the first attempt is redone; if the corrected encode is still over the
                    // limit, it is kept as it is.
                    if (discord && size > DiscordLimit && attempt == 0)
                    {
                        // Example: a 12,500,000-byte result gives 10,000,000 × 0.8 / 12,500,000 =
                        // 0.64, so the next pass uses 64 % of the bitrate.
                        factor = DiscordLimit * 0.8 / size;   // passe de correction
                        continue;
                    }
                    var info = JsonHelper.New("path", outPath, "name", Path.GetFileName(outPath), "format", fmt,
                        "style", style, "quality", quality, "track", track, "start", Math.Round(start, 2),
                        "end", Math.Round(start + dur, 2), "size", size, "label", job.Label, "at", Games.Now());
                    Games.AddClip(job.GameId, info);
                    var g = Games.Load(job.GameId);
                    // The clip's index is the last position in the game's clip list, read back
                    // after AddClip; setting Progress to 1 here is the only way it passes 0.99.
                    lock (Lock) { job.OutPath = outPath; job.Index = JsonHelper.List(g, "clips").Count - 1; job.Progress = 1; job.State = "ok"; }
                    Log.Write("Clip créé (" + enc + ") : " + outPath);
                    return;
                }
            }
            throw new Exception("aucun encodeur n'a fonctionné.");
        }
        catch (Exception ex)
        {
            lock (Lock) { job.State = "erreur"; job.Error = "Le clip n'a pas pu être créé : " + ex.Message; }
        }
    }

    internal static string Tail(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var lines = s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // Keeps only the last three non-empty lines, joined by " | ", so log and error messages
        // hold ffmpeg's final error.
        return string.Join(" | ", lines.Skip(Math.Max(0, lines.Length - 3)));
    }

    /// <summary>
    /// Uses invariant culture and at most three decimals, so 12.34567 becomes "12.346" and 5
    /// becomes "5", never "5,0".
    /// </summary>
    internal static string Inv(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }

    static string Arguments(string video, string output, double start, double dur, string format,
                            string style, bool discord, int track, string encoder, double factor)
    {
        var a = new StringBuilder("-hide_banner -nostdin -y -nostats -progress pipe:1");
        // -ss placed before -i makes ffmpeg seek in the input, and -t then limits the output to
        // the clip length.
        a.Append(" -ss ").Append(Inv(start)).Append(" -i \"").Append(video).Append("\"");
        a.Append(" -t ").Append(Inv(dur));

        string fc;
        if (format == "916")
        {
            // The crop widths round down to an even number, as yuv420p needs: for 1080 lines,
            // 1080·9/16 = 607.5 → trunc(303.75)·2 = 606, and 1080·3/4 gives 810.
            int w = discord ? 720 : 1080, h = discord ? 1280 : 1920;
            if (style == "zoom")       // pleine hauteur, rognée aux côtés
                fc = "[0:v]fps=60,crop=trunc(ih*9/16/2)*2:ih,scale=" + w + ":" + h + ":flags=lanczos,setsar=1[v]";
            else if (style == "mix")   // fond rogné flouté + cadre 4:3 par-dessus
                fc = "[0:v]fps=60,split=2[a][b];[a]crop=trunc(ih*9/16/2)*2:ih,scale=" + w + ":" + h
                   + ",boxblur=26:2,eq=brightness=-0.07:saturation=1.15[bg];[b]crop=trunc(ih*3/4/2)*2:ih,scale=" + w
                   + ":-2:flags=lanczos[fg];[bg][fg]overlay=(W-w)/2:(H-h)/2,setsar=1[v]";
            else                        // tout dans le cadre, bords floutés
                fc = "[0:v]fps=60,split=2[a][b];[a]scale=" + w + ":" + h + ":force_original_aspect_ratio=increase,crop=" + w + ":" + h
                   + ",boxblur=24:2,eq=brightness=-0.06[bg];[b]scale=" + w + ":-2:flags=lanczos[fg];[bg][fg]overlay=(W-w)/2:(H-h)/2,setsar=1[v]";
        }
        else
        {
            // Landscape clips are 720 lines for Discord; otherwise the height is capped at 1080
            // and never upscaled, and -2 keeps the aspect ratio with an even width.
            fc = "[0:v]fps=60" + (discord ? ",scale=-2:720:flags=lanczos" : ",scale=-2:'min(1080,ih)':flags=lanczos") + ",setsar=1[v]";
        }

        a.Append(" -filter_complex \"").Append(fc).Append("\" -map \"[v]\"");
        // The trailing "?" makes the audio map optional, so a missing track does not make ffmpeg
        // fail.
        if (track > 0) a.Append(" -map 0:a:").Append(track - 1).Append("?");

        int audioBitrate = discord ? 128 : 192;
        if (discord)
        {
            // Example: 10,000 kB × 8 = 80,000 kbit × 0.93 over 30 s gives 2,480 kbit/s total,
            // minus 128 for audio leaves 2,352 kbit/s of video.
            double total = 10000.0 * 8 * 0.93 / dur * factor;          // kbit/s, 7 % de marge
            // Video bitrate is clamped to 250–8000 kbit/s, so very long clips can still exceed the
            // target, which Run then corrects.
            int videoKbps = (int)Math.Max(250, Math.Min(8000, total - audioBitrate));
            string rate = videoKbps + "k";
            if (encoder == "libx264")
                a.Append(" -c:v libx264 -preset veryfast -b:v ").Append(rate).Append(" -maxrate ").Append(rate).Append(" -bufsize ").Append(videoKbps * 2).Append("k");
            else if (encoder == "h264_nvenc")
                a.Append(" -c:v h264_nvenc -preset p5 -rc vbr -b:v ").Append(rate).Append(" -maxrate ").Append(rate).Append(" -bufsize ").Append(videoKbps * 2).Append("k");
            else   // amf, qsv
                a.Append(" -c:v ").Append(encoder).Append(" -b:v ").Append(rate).Append(" -maxrate ").Append(rate).Append(" -bufsize ").Append(videoKbps * 2).Append("k");
        }
        else
        {
            // Qualité constante, taille libre.
            if (encoder == "libx264") a.Append(" -c:v libx264 -preset veryfast -crf 19");
            else if (encoder == "h264_nvenc") a.Append(" -c:v h264_nvenc -preset p5 -rc vbr -cq 20 -b:v 0");
            else if (encoder == "h264_amf") a.Append(" -c:v h264_amf -quality quality -rc cqp -qp_i 20 -qp_p 22");
            else a.Append(" -c:v ").Append(encoder).Append(" -global_quality 22");
        }
        // yuv420p, High profile, stereo AAC and faststart (index at the front of the file) are
        // used by every encoder branch.
        a.Append(" -pix_fmt yuv420p -profile:v high -c:a aac -b:a ").Append(audioBitrate)
         .Append("k -ac 2 -movflags +faststart \"").Append(output).Append("\"");
        return a.ToString();
    }

    /// <summary>Lance ffmpeg, parse -progress, renvoie le code de sortie et stderr.</summary>
    internal static int Ffmpeg(ClipJob job, string args, out string stderr, string cwd = null)
    {
        var psi = new ProcessStartInfo(Exe, args)
        {
            WorkingDirectory = cwd ?? "", UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        var err = new StringBuilder();
        using (var p = new Process { StartInfo = psi })
        {
            // Stderr is kept to roughly its last 10,000–20,000 characters by dropping the oldest
            // half when it grows past 20,000.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) { err.AppendLine(e.Data); if (err.Length > 20000) err.Remove(0, 10000); } };
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                if (e.Data.StartsWith("out_time_us=") || e.Data.StartsWith("out_time_ms="))
                {
                    long us;
                    // Both progress keys are read as microseconds; progress is capped at 0.99 so
                    // only Run reports completion.
                    if (long.TryParse(e.Data.Substring(e.Data.IndexOf('=') + 1), out us) && job.Duration > 0)
                        lock (Lock) job.Progress = Math.Min(0.99, us / 1000000.0 / job.Duration);
                }
            };
            p.Start();
            // Lowering priority can throw if ffmpeg has already exited, which is ignored.
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // WaitForExit without a timeout also waits for the redirected output to be fully read,
            // so stderr is complete when it is copied.
            p.WaitForExit();
            lock (err) stderr = err.ToString();
            return p.ExitCode;
        }
    }
}
