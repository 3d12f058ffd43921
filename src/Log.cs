/*
 * Appends timestamped lines to riftplay.log under Program.LocalDir, with one lock so that
 * concurrent writers don't interleave. Every error is swallowed, which lets catch blocks elsewhere
 * log without risking a second exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

// Mini-journal : riftplay.log dans le dossier local de l'application.
internal static class Log
{
    private static readonly object Lock = new object();

    public static void Write(string line)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Program.LocalDir);
                string path = Path.Combine(Program.LocalDir, "riftplay.log");
                FileInfo fi = new FileInfo(path);
                // Past 2 MiB the file is copied to riftplay.log.1, overwriting any earlier copy,
                // so at most one older generation survives.
                if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                {   // rotation grossière : on garde l'historique récent
                    File.Copy(path, path + ".1", true);
                    File.Delete(path);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch { }
    }
}
