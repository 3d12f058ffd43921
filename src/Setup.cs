// Déclarations seules : le contenu vient avec son propre ticket.
static class Setup
{
    public static bool IsStandardInstall { get { return false; } }
    public static bool IsInstalledHere() { return true; }
    public static int Install(string[] args) { return 0; }
    public static void ApplyAutostart() { }
    public static int Uninstall() { return 0; }
    public static bool StartUninstall() { return false; }
    public static void AfterUpdate(int pid) { }
}
