// Stand-in for the Windows build of ffmpeg.exe: a small .NET program (Mono runs it when the
// program starts "ffmpeg.exe") that hands its arguments on to Debian's ffmpeg, which inherits
// its standard input, output and error, and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class FfmpegStandIn
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", line) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
