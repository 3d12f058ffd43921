/*
 * Stores one custom theme image as perso.<ext> in the local theme folder, and gives its path and
 * MIME type. SaveImage reads an uploaded body and picks the extension from the file's leading
 * bytes. It then replaces any earlier image, records a new themeImage value and switches the theme
 * to "image" through Settings.SetInternal.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

// Image personnalisée du thème : un seul fichier « perso.<ext> » dans le dossier local.
internal static class Theme
{
    private static readonly string[] Exts = { ".jpg", ".png", ".webp", ".gif" };

    private static string Dir { get { return Path.Combine(Program.LocalDir, "theme"); } }

    public static string ImagePath()
    {
        // Extensions are tried in Exts order. Because SaveImage deletes the others, normally at
        // most one file exists.
        foreach (string ext in Exts) { string p = Path.Combine(Dir, "perso" + ext); if (File.Exists(p)) return p; }
        return null;
    }

    public static string TypeOf(string file)
    {
        // Anything other than .png, .webp or .gif, including .jpg, maps to image/jpeg.
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".png": return "image/png"; case ".webp": return "image/webp"; case ".gif": return "image/gif";
            default: return "image/jpeg";
        }
    }

    // Contrôle de la signature réelle du fichier, indépendamment de son extension.
    public static string SaveImage(HttpListenerRequest req)
    {
        // The declared length must be positive and at most 25 MiB, so a request whose length is
        // unknown (-1) is refused.
        if (req.ContentLength64 <= 0 || req.ContentLength64 > 25 * 1024 * 1024) return "Image trop lourde (25 Mo maximum).";
        MemoryStream ms = new MemoryStream();
        byte[] buffer = new byte[65536]; int n;
        // The running total is checked again as data arrives, because the body can exceed its
        // declared length.
        while ((n = req.InputStream.Read(buffer, 0, buffer.Length)) > 0) { ms.Write(buffer, 0, n); if (ms.Length > 25 * 1024 * 1024) return "Image trop lourde (25 Mo maximum)."; }
        byte[] data = ms.ToArray();
        string ext = null;
        // More than 12 bytes guarantees that indices 0 to 11 exist for the checks below. Shorter
        // bodies leave ext null and are rejected.
        if (data.Length > 12)
        {
            if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) ext = ".jpg";
            else if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) ext = ".png";
            else if (data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50) ext = ".webp";
            else if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38) ext = ".gif";
        }
        if (ext == null) return "Ce fichier n'est pas une image JPEG, PNG, WebP ou GIF.";
        Directory.CreateDirectory(Dir);
        // Deleting every extension first keeps ImagePath from finding an older image that has a
        // different extension. Deletion failures are ignored.
        foreach (string e in Exts) try { File.Delete(Path.Combine(Dir, "perso" + e)); } catch { }
        File.WriteAllBytes(Path.Combine(Dir, "perso" + ext), data);
        // The tick count gives a new value on every upload.
        Settings.SetInternal("themeImage", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        Settings.SetInternal("theme", "image");
        return null;
    }
}
