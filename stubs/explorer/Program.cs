// Stand-in for Windows Explorer (explorer.exe): a small .NET program found on PATH when the
// program starts "explorer.exe /select,"file"". It appends to the journal named by the
// EXPLORER_JOURNAL variable (else explorer.log in the current folder) one line: the folder it
// would open, a tab, the file it would select, and "introuvable" if that file does not exist.
using System;
using System.IO;

static class ExplorerStandIn
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args).Trim();
        string file = line.StartsWith("/select,", StringComparison.OrdinalIgnoreCase) ? line.Substring(8).Trim().Trim('"') : null;
        string shown = file != null ? Path.GetDirectoryName(file) + "\t" + file + (File.Exists(file) ? "" : "\tintrouvable")
                                    : line.Trim('"');
        string journal = Environment.GetEnvironmentVariable("EXPLORER_JOURNAL") ?? "explorer.log";
        File.AppendAllText(journal, shown + Environment.NewLine);
        return 0;
    }
}
