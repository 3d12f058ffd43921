// Stand-in for the Claude command-line tool (claude.exe, found by Edit.ClaudePath under the user's
// profile): a small .NET program that takes `-p [--output-format json|text] [prompt]`, reads the
// prompt from its argument and from standard input, and answers from what the prompt holds:
// to a montage request (asking for {"segments":...}) it keeps the subtitle spans [start-end] it
// was given, widened by half a second and merged; to a summary request it writes a French text
// from the game line, the players and the counted events of the prompt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class ClaudeStandIn
{
    static int Main(string[] args)
    {
        var rest = new List<string>(); string format = "text";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--output-format" && i + 1 < args.Length) format = args[++i];
            else if (!args[i].StartsWith("-")) rest.Add(args[i]);
        }
        if (!args.Contains("-p") && !args.Contains("--print")) { Console.Error.WriteLine("stand-in: seul le mode -p est pris en charge."); return 1; }
        string prompt = string.Join("\n", rest);
        if (Console.IsInputRedirected)
            using (var r = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) prompt += "\n" + r.ReadToEnd();
        if (prompt.Trim().Length == 0) { Console.Error.WriteLine("Error: Input must be provided either through stdin or as a prompt argument when using --print"); return 1; }

        string answer = prompt.Contains("\"segments\"") ? Segments(prompt) : Summary(prompt);
        var inv = CultureInfo.InvariantCulture;
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        if (format == "json")
            stdout.Write(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "type", "result" }, { "subtype", "success" }, { "is_error", false }, { "num_turns", 1 },
                { "result", answer }, { "session_id", Guid.NewGuid().ToString() } }));
        else stdout.Write(answer);
        stdout.Flush();
        return 0;
    }

    static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

    static string Segments(string prompt)
    {
        var m = Regex.Match(prompt, @"durée ([0-9.]+) s");
        double dur = m.Success ? D(m.Groups[1].Value) : 30;
        var spans = new List<double[]>();
        foreach (Match s in Regex.Matches(prompt, @"^\[([0-9.]+)-([0-9.]+)\]", RegexOptions.Multiline))
        {
            double a = Math.Max(0, D(s.Groups[1].Value) - 0.5), b = Math.Min(dur, D(s.Groups[2].Value) + 0.5);
            if (spans.Count > 0 && a <= spans[spans.Count - 1][1]) spans[spans.Count - 1][1] = Math.Max(b, spans[spans.Count - 1][1]);
            else spans.Add(new[] { a, b });
        }
        if (spans.Count == 0) spans.Add(new[] { 0, Math.Min(dur, 10) });   // sans paroles : le début du clip
        return "{\"segments\":[" + string.Join(",", spans.Select(s => "[" + s[0].ToString("0.##", CultureInfo.InvariantCulture) + ","
            + s[1].ToString("0.##", CultureInfo.InvariantCulture) + "]")) + "]}";
    }

    static string Summary(string prompt)
    {
        string game = Regex.Match(prompt, @"^Partie : (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var players = Regex.Matches(prompt, @"^- (\S[^(\n]*) \(", RegexOptions.Multiline).Cast<Match>().Select(x => x.Groups[1].Value.Trim()).ToList();
        int kills = Regex.Matches(prompt, @"EventName ChampionKill").Count;
        var kinds = Regex.Matches(prompt, @"EventName (\w+)").Cast<Match>().GroupBy(x => x.Groups[1].Value)
            .Select(gr => gr.Count() + " " + gr.Key).ToList();
        string notes = prompt.Contains("Notes du joueur :") ? prompt.Substring(prompt.IndexOf("Notes du joueur :") + 17).Trim() : "";
        var sb = new StringBuilder();
        sb.Append("Partie résumée : ").Append(game.Length > 0 ? game : "partie sans détails").Append(".\n\n");
        sb.Append(players.Count).Append(" joueurs" + (players.Count > 0 ? " (" + string.Join(", ", players) + ")" : "") + ", ")
          .Append(kills).Append(" éliminations au total.");
        if (kinds.Count > 0) sb.Append(" Événements : ").Append(string.Join(", ", kinds)).Append(".");
        if (notes.Length > 0) sb.Append("\n\nTes notes : ").Append(notes.Replace("\n", " ").Trim());
        return sb.ToString();
    }
}
