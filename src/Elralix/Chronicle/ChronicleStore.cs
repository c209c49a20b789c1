/*
 * Stores a world's chronicle as an append-only TSV file and derives statistics from the parsed
 * entries. Only victories of the requested kind are counted, taken in time order, so "first" means
 * the earliest stamp and later entries can replace names. Firsts gives each key's first win with
 * its players and the total number of wins. Leaders ranks players by wins, and Names squeezes a
 * list of names into a length limit for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Elralix.Chronicle
{
    /// <summary>
    /// Файл летописи мира: отдельная папка в каталоге конфигов, имя файла — имя мира.
    /// Записи только дописываются в конец.
    /// </summary>
    public static class ChronicleFile
    {
        public static string PathFor(string configDir, string world)
        {
            // Invalid file-name characters are dropped, not replaced; a null world uses "world".
            string name = string.Concat((world ?? "world").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(configDir, "elralix.Chronicle", name + ".tsv");
        }

        public static void Append(string path, ChronicleEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One line per entry, UTF-8 without a BOM; the directory is created first because it
            // may not exist yet.
            File.AppendAllText(path, entry.ToLine() + "\n", new UTF8Encoding(false));
        }

        public static List<ChronicleEntry> Read(string path, out int bad)
        {
            bad = 0;
            // A missing file gives an empty list and no bad lines.
            return File.Exists(path) ? ChronicleEntry.ParseAll(File.ReadAllText(path), out bad)
                                     : new List<ChronicleEntry>();
        }
    }

    public sealed class FirstVictory
    {
        public string Id, Date;
        public int Count;                 // сколько всего побед с этим ключом
        public List<string> Names = new List<string>();
    }

    public sealed class Leader
    {
        public string Name;
        public int Count;
    }

    public static class ChronicleStats
    {
        /// <summary>Первая победа по каждому ключу (дата и участники) и общее число побед.</summary>
        public static Dictionary<string, FirstVictory> Firsts(IEnumerable<ChronicleEntry> all, string kind)
        {
            var firsts = new Dictionary<string, FirstVictory>();
            foreach (ChronicleEntry e in all.Where(e => e.Kind == kind && e.IsVictory).OrderBy(e => e.Time))
            {
                // Names come only from the earliest win; later wins just add to Count.
                if (!firsts.TryGetValue(e.Id, out FirstVictory f))
                    firsts[e.Id] = f = new FirstVictory { Id = e.Id, Date = e.Date,
                        Names = e.Players.Select(p => p.Name).Where(n => n != "").Distinct().ToList() };
                f.Count++;
            }
            return firsts;
        }

        /// <summary>Рейтинг побед по игрокам: ключ — id (без id — имя), имя — последнее непустое.</summary>
        public static List<Leader> Leaders(IEnumerable<ChronicleEntry> all, string kind)
        {
            var counts = new Dictionary<long, int>();
            var names = new Dictionary<long, string>();
            foreach (ChronicleEntry e in all.Where(e => e.Kind == kind && e.IsVictory).OrderBy(e => e.Time))
            {
                // A player listed twice in one entry counts once: players are grouped by id, or by
                // name when the id is 0.
                foreach (ChroniclePlayer p in e.Players.GroupBy(p => p.Id != 0 ? p.Id.ToString() : p.Name).Select(g => g.First()))
                {
                    long key = p.Id != 0 ? p.Id : p.Name.GetHashCode();
                    counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                    // Entries arrive in time order, so the last non-empty name wins; a key that
                    // never had a name shows as "?".
                    if (p.Name != "") names[key] = p.Name;
                }
            }
            // Ties in count are ordered by name with ordinal comparison.
            return counts.Select(kv => new Leader { Name = names.TryGetValue(kv.Key, out string n) ? n : "?", Count = kv.Value })
                .OrderByDescending(l => l.Count).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>Перечень имён не длиннее max: лишние — числом «+N», в крайнем случае первое имя с обрезкой.</summary>
        public static string Names(IList<string> names, int max)
        {
            if (names.Count == 0) return "";
            // Drops names from the end until the text fits: for Ann, Bob, Cyd and max 10, "Ann,
            // Bob, Cyd" (13) and "Ann, Bob +1" (11) are too long, so "Ann +2" is returned.
            for (int n = names.Count; n >= 1; n--)
            {
                string text = string.Join(", ", names.Take(n)) + (n < names.Count ? $" +{names.Count - n}" : "");
                if (text.Length <= max) return text;
            }
            string first = names[0];
            // If even one name with its count does not fit, the first name is used alone, cut to
            // max-1 chars plus "…", and always keeps at least one char.
            return first.Length <= max ? first : first.Substring(0, Math.Max(1, max - 1)) + "…";
        }
    }
}
