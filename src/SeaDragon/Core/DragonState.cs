/*
 * Holds revenge marks, per-player last-revenge times and the next check time, and round-trips them
 * through a line-based text format. That format has a "next" line, one "mark" line per mark and
 * one "cool" line per cooldown, all with invariant-culture numbers. Parse skips any line it cannot
 * read and adds a warning, so a partly damaged file still loads what it can.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SeaDragon.Core
{
    public sealed class RevengeMark
    {
        public long PlayerId;
        public string Name = "";
        public double OffendedAt;
        public double DueAt;
    }

    public sealed class DragonState
    {
        /// <summary>
        /// At most one mark per player: Offend and Parse both check Mark before adding.
        /// </summary>
        public readonly List<RevengeMark> Marks = new List<RevengeMark>();
        public readonly Dictionary<long, double> LastRevenge = new Dictionary<long, double>();
        public double NextCheckAt;

        /// <summary>
        /// A linear search that returns null when the player has no mark.
        /// </summary>
        public RevengeMark Mark(long playerId) => Marks.FirstOrDefault(m => m.PlayerId == playerId);

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("next ").Append(F(NextCheckAt)).Append('\n');
            foreach (var m in Marks)
                sb.Append("mark ").Append(m.PlayerId.ToString(CultureInfo.InvariantCulture))
                  .Append(' ').Append(F(m.OffendedAt)).Append(' ').Append(F(m.DueAt))
                  .Append(' ').Append(Clean(m.Name)).Append('\n');
            // Cooldowns are written sorted by id, so the output does not depend on dictionary
            // order.
            foreach (var c in LastRevenge.OrderBy(c => c.Key))
                sb.Append("cool ").Append(c.Key.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(F(c.Value)).Append('\n');
            return sb.ToString();
        }

        public static DragonState Parse(string text, List<string> warnings = null)
        {
            var s = new DragonState();
            int n = 0;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // The split stops at five parts, so the name, as the last field, keeps its spaces;
                // Clean strips line breaks so a name cannot break the record.
                string[] p = line.Split(new[] { ' ' }, 5);
                bool ok = false;
                switch (p[0])
                {
                    case "next":
                        // If "next" appears more than once, the last readable one wins.
                        if (p.Length >= 2) ok = TryD(p[1], out s.NextCheckAt);
                        break;
                    case "mark":
                        long id;
                        double off, due;
                        // A second mark for the same id is rejected and reported, and the first
                        // one is kept.
                        if (p.Length >= 4 && long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                            && TryD(p[2], out off) && TryD(p[3], out due) && s.Mark(id) == null)
                        {
                            s.Marks.Add(new RevengeMark { PlayerId = id, OffendedAt = off, DueAt = due, Name = p.Length >= 5 ? p[4] : "" });
                            ok = true;
                        }
                        break;
                    case "cool":
                        long cid;
                        double at;
                        if (p.Length >= 3 && long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) && TryD(p[2], out at))
                        { s.LastRevenge[cid] = at; ok = true; }
                        break;
                }
                // Unknown keywords are warned about as well; n counts every raw line, blank ones
                // included, so it matches the line in the text.
                if (!ok) warnings?.Add("строка " + n + " пропущена: «" + line + "»");
            }
            return s;
        }

        /// <summary>
        /// Three decimals, so a reloaded time can differ from the saved one by under a millisecond.
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static bool TryD(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        private static string Clean(string s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
    }
}
