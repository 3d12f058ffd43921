using System;
using System.Drawing;
using System.Windows.Forms;

// Icône de la zone de notification : ouvrir la fenêtre, quitter, avis (moments forts prêts).
static class Tray
{
    private static readonly object Lock = new object();
    private static ApplicationContext context;
    private static NotifyIcon icon;
    private static Control ui; // pour revenir sur le fil de l'icône depuis les autres fils
    private static bool quitting;

    // Tourne jusqu'à Quit() ; le retour fait tout arrêter dans Program.Run.
    public static void Run()
    {
        ui = new Control();
        IntPtr handle = ui.Handle; // crée la fenêtre cachée qui reçoit les BeginInvoke
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Riftplay", null, (s, e) => Program.OpenWindow(Program.Port));
        menu.Items.Add("Quitter", null, (s, e) => Quit());
        Icon image;
        try { image = Icon.ExtractAssociatedIcon(Program.ExePath) ?? SystemIcons.Application; }
        catch { image = SystemIcons.Application; }
        icon = new NotifyIcon { Icon = image, Text = Program.Caption, ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Program.OpenWindow(Program.Port); };
        icon.BalloonTipClicked += (s, e) => Program.OpenWindow(Program.Port);
        lock (Lock) if (!quitting) context = new ApplicationContext();
        try { if (context != null) Application.Run(context); }
        finally
        {
            icon.Visible = false; // sinon l'icône reste affichée jusqu'au survol
            icon.Dispose();
            menu.Dispose();
        }
    }

    public static void Quit()
    {
        lock (Lock)
        {
            quitting = true;
            if (context == null) return; // Run() n'a pas encore démarré : il rendra la main aussitôt
            ui.BeginInvoke((MethodInvoker)context.ExitThread);
        }
    }

    public static void Notify(string title, string text)
    {
        Control c = ui;
        if (c == null || icon == null) return;
        try { c.BeginInvoke((MethodInvoker)(() => icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info))); }
        catch (Exception ex) { Log.Write("Avis impossible : " + ex.Message); }
    }
}
