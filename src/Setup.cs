/*
 * Installs the program into Program.LocalDir, sets or clears its autostart Run value, uninstalls
 * it and deletes the old exe after an update. A first run outside LocalDir copies the exe there,
 * adds shortcuts and restarts the copy with the same arguments. Uninstalling from LocalDir starts
 * a temp copy with --desinstaller. That copy, running outside LocalDir, asks a running instance to
 * quit over its local HTTP API, removes the Run value, shortcuts and program parts, and shows what
 * it did. Remove retries deletions of files still held by a closing process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Installation dans %LOCALAPPDATA%\Riftplay, démarrage automatique, désinstallation,
// ménage après une mise à jour.
static class Setup
{
    /// <summary>
    /// Per-user Run key, opened under HKEY_CURRENT_USER.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    // Ce que la désinstallation retire : le programme et ce qu'il a téléchargé.
    // L'historique (parties/), les réglages et les vidéos restent.
    private static readonly string[] ProgramParts = { "Riftplay.exe", "Riftplay.exe.old", "maj", "ffmpeg", "whisper" };

    private static string InstalledExe { get { return Path.Combine(Program.LocalDir, "Riftplay.exe"); } }

    /// <summary>
    /// Test mode never counts as installed, so StartUninstall refuses to run there.
    /// </summary>
    public static bool IsStandardInstall { get { return !Program.TestMode && IsInstalledHere(); } }

    public static bool IsInstalledHere()
    {
        // Both paths are compared fully resolved, without a trailing separator and ignoring case.
        return string.Equals(Path.GetFullPath(Program.ExeDir).TrimEnd('\\', '/'),
                             Path.GetFullPath(Program.LocalDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    // Premier démarrage hors du dossier d'installation : copie, raccourcis, relance.
    public static int Install(string[] args)
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            try { File.Copy(Program.ExePath, InstalledExe, true); }
            catch (IOException) { if (!File.Exists(InstalledExe)) throw; } // déjà installé et en cours : on relance celui-là
            // Desktop and Start menu shortcuts both point to the installed exe.
            Desktop.CreateShortcut(Desktop.DesktopShortcut, InstalledExe, null);
            Desktop.CreateShortcut(Desktop.MenuShortcut, InstalledExe, null);
            Log.Write("Installé dans " + Program.LocalDir + ".");
            // Each argument is wrapped in quotes to rebuild the command line for the installed
            // copy.
            string line = string.Join(" ", args.Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(InstalledExe, line) { UseShellExecute = false });
            return 0;
        }
        catch (Exception ex)
        {
            Log.Write("Installation impossible : " + ex.Message);
            // On any failure the user is told and the exit code is 1.
            Program.Fail("Installation impossible dans " + Program.LocalDir + " :\n" + ex.Message);
            return 1;
        }
    }

    // Réglage "autostart" -> clé Run de l'utilisateur (démarrage en arrière-plan).
    public static void ApplyAutostart()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The value is the quoted exe path plus --fond, under the Program.Caption name.
                // DeleteValue with false doesn't throw when the value is absent.
                if (Settings.Bool("autostart")) key.SetValue(Program.Caption, "\"" + Program.ExePath + "\" --fond");
                else key.DeleteValue(Program.Caption, false);
            }
        }
        catch (Exception ex) { Log.Write("Démarrage automatique non réglé : " + ex.Message); }
    }

    // --desinstaller : l'exe installé ne peut pas s'effacer lui-même, une copie s'en charge.
    public static int Uninstall()
    {
        // When run from LocalDir it hands off to a temp copy, and the exit code only reflects
        // whether that copy started.
        if (IsInstalledHere()) return RunCopy() ? 0 : 1;
        List<string> done = new List<string>();
        // A positive port means a running instance answered.
        int port = Program.FindRunningServer(0);
        if (port > 0) // l'instance en cours s'arrête d'abord
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + "/api/quitter");
                // An empty POST carrying the X-Riftplay header. The response is only closed; if
                // the instance is still exiting, Remove's retries cover files it holds.
                r.Method = "POST"; r.Proxy = null; r.ContentLength = 0; r.Headers["X-Riftplay"] = "1";
                r.GetResponse().Close();
                done.Add("Riftplay arrêté.");
            }
            catch (Exception ex) { Log.Write("Arrêt de l'instance impossible : " + ex.Message); }
        }
        try
        {
            // Opened writable; done only notes the removal when the value was present.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (key != null && key.GetValue(Program.Caption) != null)
                { key.DeleteValue(Program.Caption, false); done.Add("Démarrage automatique retiré."); }
        }
        catch (Exception ex) { Log.Write("Démarrage automatique non retiré : " + ex.Message); }
        // Null shortcut paths are skipped.
        foreach (string lnk in new[] { Desktop.DesktopShortcut, Desktop.MenuShortcut })
            if (lnk != null && Remove(lnk)) done.Add("Raccourci supprimé : " + lnk);
        bool removed = false;
        // |= tries every part even after one succeeds, and removed is true if any was deleted.
        foreach (string part in ProgramParts) removed |= Remove(Path.Combine(Program.LocalDir, part));
        if (removed) done.Add("Programme supprimé de " + Program.LocalDir + ".");
        // Nothing found at all means the program wasn't installed for this user.
        if (done.Count == 0) done.Add("Riftplay n'était pas installé pour cet utilisateur.");
        Log.Write("Désinstallation : " + string.Join(" ", done));
        MessageBox.Show(string.Join("\n", done) + "\n\nTes vidéos et ton historique des games sont conservés.",
                        "Riftplay", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // /api/desinstaller : lance la désinstallation depuis une copie, puis quitte.
    public static bool StartUninstall()
    {
        // The quit runs 500 ms later on a background thread, so this call returns true to its
        // caller first.
        if (!IsStandardInstall || !RunCopy()) return false;
        new Thread(() => { Thread.Sleep(500); Program.RequestQuit(); }) { IsBackground = true }.Start();
        return true;
    }

    private static bool RunCopy()
    {
        try
        {
            // Fixed name in the temp folder, overwritten on each uninstall.
            string copy = Path.Combine(Path.GetTempPath(), "Riftplay-desinstallation.exe");
            File.Copy(Program.ExePath, copy, true);
            Process.Start(new ProcessStartInfo(copy, "--desinstaller") { UseShellExecute = false });
            return true;
        }
        catch (Exception ex) { Log.Write("Désinstallation impossible : " + ex.Message); return false; }
    }

    // --apres-maj=PID : attend la fin de l'ancienne version puis efface son exe.
    public static void AfterUpdate(int pid)
    {
        // Waits up to 30 seconds for the old process to exit.
        try { using (Process old = Process.GetProcessById(pid)) old.WaitForExit(30000); }
        catch (ArgumentException) { } // déjà terminé
        // The old version is ExePath plus .old, next to the running exe.
        if (Remove(Program.ExePath + ".old")) Log.Write("Mise à jour terminée : ancienne version supprimée.");
    }

    // Efface un fichier ou un dossier ; réessaie tant qu'un processus qui se ferme le retient.
    private static bool Remove(string path)
    {
        // Up to 20 tries, 500 ms apart: about ten seconds in all.
        for (int i = 0; i < 20; i++)
        {
            try
            {
                // A path missing on the first try returns false, because nothing was removed.
                // Missing after a failed try returns true, since an earlier attempt was underway.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                else return i > 0;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only the last failure is logged, and the method then returns false.
                if (i == 19) Log.Write("Suppression impossible de " + path + " : " + ex.Message);
                Thread.Sleep(500);
            }
        }
        return false;
    }
}
