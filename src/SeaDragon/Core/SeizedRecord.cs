/*
 * Holds one seized-grave record as plain public fields and turns it into text and back. Serialize
 * writes one key=value line per field, then one line per entry of ItemLines. Parse builds a fresh
 * record from such text and adds a warning for each line it cannot use. Numbers are written in the
 * invariant round-trip form that Parse reads, so a Serialize then Parse round trip keeps the
 * values; the one change is that line breaks inside strings come back as spaces.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeaDragon.Core
{
    /// <summary>
    /// Запись об одном изъятом надгробии — файл в папке seized. Data — вещи надгробия в base64,
    /// из них Restore ставит надгробие заново.
    /// </summary>
    public sealed class SeizedRecord
    {
        /// <summary>
        /// Strings start empty, not null, which IsRestored relies on.
        /// </summary>
        public string Id = "", Utc = "", Player = "", Grave = "", Dragon = "", Doubt = "", Data = "";
        /// <summary>Empty until restored; then when, by whom, where and which grave.</summary>
        public string Restored = "";
        public double RealTime;
        public long PlayerId;
        public float X, Y, Z;
        public bool Confirmed, Reported;
        public int Items, Rewards, Width, Height;
        /// <summary>
        /// Parse appends in file order; Serialize writes them after all other fields, in the same
        /// order.
        /// </summary>
        public readonly List<string> ItemLines = new List<string>();

        public bool IsRestored => Restored != "";

        /// <summary>
        /// One "key=value" line per field, then one "item=" line per item line. Line breaks in
        /// values become spaces, so a value cannot split a line.
        /// </summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "id", Id);
            Line(sb, "utc", Utc);
            // The invariant culture always gives '.' as the decimal point, and "R" writes enough
            // digits for Parse's invariant TryParse to get the same value back.
            Line(sb, "time", RealTime.ToString("R", CultureInfo.InvariantCulture));
            Line(sb, "player", Player);
            Line(sb, "playerId", PlayerId.ToString(CultureInfo.InvariantCulture));
            Line(sb, "grave", Grave);
            Line(sb, "dragon", Dragon);
            Line(sb, "x", X.ToString("R", CultureInfo.InvariantCulture));
            Line(sb, "y", Y.ToString("R", CultureInfo.InvariantCulture));
            Line(sb, "z", Z.ToString("R", CultureInfo.InvariantCulture));
            Line(sb, "confirmed", Confirmed ? "true" : "false");
            Line(sb, "doubt", Doubt);
            Line(sb, "reported", Reported ? "true" : "false");
            Line(sb, "items", Items.ToString(CultureInfo.InvariantCulture));
            Line(sb, "rewards", Rewards.ToString(CultureInfo.InvariantCulture));
            Line(sb, "width", Width.ToString(CultureInfo.InvariantCulture));
            Line(sb, "height", Height.ToString(CultureInfo.InvariantCulture));
            Line(sb, "restored", Restored);
            Line(sb, "data", Data);
            foreach (string item in ItemLines) Line(sb, "item", item);
            return sb.ToString();
        }

        /// <summary>
        /// Lines without "=", unknown keys and unreadable numbers are skipped with a warning; the
        /// field keeps its default.
        /// </summary>
        public static SeizedRecord Parse(string text, List<string> warnings)
        {
            SeizedRecord r = new SeizedRecord();
            int n = 0;
            // Null text counts as empty and gives a record with all defaults and no warnings.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                n++;
                // Only '\n' splits lines, so the '\r' of Windows line endings is dropped here.
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                int eq = line.IndexOf('=');
                // eq > 0 needs a key before '='. A line without '=', or one starting with it, gets
                // the empty key, falls to default and is warned about. Only the first '=' splits,
                // so "doubt=a=b" gives the value "a=b".
                string key = eq > 0 ? line.Substring(0, eq) : "";
                string v = eq > 0 ? line.Substring(eq + 1) : "";
                bool ok = true;
                switch (key)
                {
                    case "id": r.Id = v; break;
                    case "utc": r.Utc = v; break;
                    // TryParse writes straight into the field and leaves zero on failure. So with
                    // a repeated key the last line wins, and an unreadable later line leaves 0
                    // rather than an earlier good value.
                    case "time": ok = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r.RealTime); break;
                    case "player": r.Player = v; break;
                    case "playerId": ok = long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r.PlayerId); break;
                    case "grave": r.Grave = v; break;
                    case "dragon": r.Dragon = v; break;
                    case "x": ok = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r.X); break;
                    case "y": ok = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r.Y); break;
                    case "z": ok = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r.Z); break;
                    case "confirmed": ok = bool.TryParse(v, out r.Confirmed); break;
                    case "doubt": r.Doubt = v; break;
                    case "reported": ok = bool.TryParse(v, out r.Reported); break;
                    case "items": ok = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Items); break;
                    case "rewards": ok = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Rewards); break;
                    case "width": ok = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Width); break;
                    case "height": ok = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Height); break;
                    case "restored": r.Restored = v; break;
                    case "data": r.Data = v; break;
                    case "item": r.ItemLines.Add(v); break;
                    default: ok = false; break;
                }
                // The count includes blank lines, so it matches the file's line numbers.
                if (!ok) warnings?.Add("строка " + n + " пропущена: «" + line + "»");
            }
            return r;
        }

        /// <summary>
        /// Turning CR and LF into spaces keeps exactly one line per field or item; '=' stays in
        /// values, since Parse splits only at the first one.
        /// </summary>
        private static void Line(StringBuilder sb, string key, string value) =>
            sb.Append(key).Append('=').Append((value ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
    }
}
