/*
 * Holds one chronicle record and converts it to and from a tab-separated line: time, date, kind,
 * key, result and a players cell of "id=name" pairs joined by "|". Writing strips the characters
 * the format uses as separators, so every written line splits back into the same fields. Reading
 * skips blank lines and "#" lines and rejects lines it cannot use; ParseAll counts only those
 * rejected lines as bad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Elralix.Chronicle
{
    /// <summary>Участник записи летописи: id и имя.</summary>
    public sealed class ChroniclePlayer
    {
        public ChroniclePlayer(long id, string name) { Id = id; Name = name ?? ""; }
        public long Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Одна строка летописи: время, дата, вид, ключ, исход и участники. Строка — TSV,
    /// числа везде в инвариантной культуре.
    /// </summary>
    public sealed class ChronicleEntry
    {
        public const string Victory = "victory";

        public double Time;
        public string Date = "";
        public string Kind = "";
        public string Id = "";
        public string Result = "";     // victory, found или другой исход
        public List<ChroniclePlayer> Players = new List<ChroniclePlayer>();

        /// <summary>
        /// Both "victory" and "found" count as a win for the statistics.
        /// </summary>
        public bool IsVictory => Result == Victory || Result == "found";

        /// <summary>TSV: табуляции, переводы строк, «|» и «=» из клеток выкидываются — они в формате служебные.</summary>
        public static string Clean(string s) =>
            new string((s ?? "").Where(c => c != '\t' && c != '\n' && c != '\r' && c != '|' && c != '=').ToArray()).Trim();

        public string ToLine()
        {
            string players = string.Join("|", Players.Select(
                p => p.Id.ToString(CultureInfo.InvariantCulture) + "=" + Clean(p.Name)));
            // Time is written with "R" so it reads back as the same double.
            return string.Join("\t", new[]
            {
                Time.ToString("R", CultureInfo.InvariantCulture),
                Clean(Date), Clean(Kind), Clean(Id), Clean(Result), players,
            });
        }

        public static ChronicleEntry Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) return null;
            var f = line.TrimEnd('\r').Split('\t');
            // A line needs at least five fields, a numeric time and a non-empty kind and key; the
            // players field is optional.
            if (f.Length < 5 || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double t)
                || f[2].Trim() == "" || f[3].Trim() == "") return null;
            var entry = new ChronicleEntry { Time = t, Date = f[1].Trim(), Kind = f[2].Trim(),
                Id = f[3].Trim(), Result = f[4].Trim() };
            if (f.Length > 5) foreach (string pair in f[5].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int e = pair.IndexOf('=');
                // A pair without a usable id gets id 0: "7=Ann|=Bob|Cyd" gives Ann with 7, Bob
                // with 0, and Cyd with 0 as a bare name.
                long.TryParse(e > 0 ? pair.Substring(0, e) : "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
                entry.Players.Add(new ChroniclePlayer(id, e >= 0 ? pair.Substring(e + 1) : pair));
            }
            return entry;
        }

        public static List<ChronicleEntry> ParseAll(string text, out int bad)
        {
            var list = new List<ChronicleEntry>();
            bad = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                ChronicleEntry e = Parse(line);
                if (e != null) list.Add(e);
                else if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal)) bad++;
            }
            return list;
        }
    }
}
