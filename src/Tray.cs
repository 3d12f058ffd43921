// Déclarations seules : le contenu vient avec son propre ticket.
static class Tray
{
    public static void Run() { Program.QuitEvent.WaitOne(); }
    public static void Quit() { Program.QuitEvent.Set(); }
    public static void Notify(string title, string text) { }
}
