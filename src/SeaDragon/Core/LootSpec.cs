using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeaDragon.Core
{
    /// <summary>One item the dragon's hoard carries at death: from Min to Max of that prefab, and only
    /// with the given Chance.</summary>
    public sealed class LootEntry
    {
        public int Min;
        public int Max;
        public string Prefab = "";
        public float Chance = 1f;
    }

    /// <summary>«Prefab:min:max:chance, Prefab:min, …» — the operator's hand-written hoard.
    /// An entry that cannot be read is reported to the errors list and left out.</summary>
    public static class LootSpec
    {
        public static List<LootEntry> Parse(string text, List<string> errors)
        {
            var list = new List<LootEntry>();
            // Null text gives an empty list, and blank entries are skipped silently.
            foreach (string part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                string[] f = t.Split(':');
                // A bare prefab means exactly one, always dropped.
                var e = new LootEntry { Prefab = f[0].Trim(), Min = 1, Max = 1 };
                // An empty prefab, as in ":2", is reported as an error.
                bool ok = e.Prefab.Length > 0;
                // one count and no range: «:3» is exactly three
                if (ok && f.Length >= 2)
                {
                    ok = int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Min) && e.Min >= 0;
                    e.Max = e.Min;
                }
                // A Max below Min is refused, not swapped.
                if (ok && f.Length >= 3)
                    ok = int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Max) && e.Max >= e.Min;
                // A chance outside [0, 1] is refused, not clamped.
                if (ok && f.Length >= 4)
                    ok = float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Chance) && e.Chance >= 0f && e.Chance <= 1f;
                // More than four fields is refused even when the first four parse.
                if (!ok || f.Length > 4) errors?.Add("«" + t + "»: нужно Префаб:мин:макс:шанс");
                else list.Add(e);
            }
            return list;
        }
    }
}
