using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    // UI-блок ответа: первая строка Head, дальше строки «ключ=поле;поле».
    /// <summary>
    /// Ответ для окна Elralix Admin: первая строка «ui=1», дальше строки «ключ=поле;поле;…», ключ — строчная латиница.
    /// </summary>
    public static class AdminUi
    {
        public const string Verb = "ui", Head = "ui=1";
        // Ключи строк. Note — строка заметки. More — число строк, не
        // поместившихся в обрезанный ответ.
        public const string NoteKey = "note", MoreKey = "more";
        // Запас до MaxReply под строку More, знаков.
        /// <summary>Запас под строку «more» до потолка ответа.</summary>
        private const int Reserve = 16;

        // Поле строки: bool — 1/0, прочее — в инвариантной культуре;
        // ';' заменяется на ',', управляющие знаки — на пробелы.
        /// <summary>Значение поля: bool как 1/0, инвариантная культура, «;» заменена запятой, управляющие символы — пробелами.</summary>
        public static string Field(object value)
        {
            // Invariant culture keeps numbers the same on every machine: 1.5 is written "1.5",
            // never "1,5". Semicolons become commas so one field cannot split into two, and
            // control characters become spaces so a field cannot start a new row.
            // A bool is written as 1/0 rather than True/False. Other values use the invariant
            // culture, so 1.5 is always "1.5".
            string text = value is bool ? ((bool)value ? "1" : "0")
                : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // ';' separates fields and '\n' separates rows, so the first becomes ',' and
                // control characters become spaces.
                if (chars[i] == ';')
                    chars[i] = ',';
                else if (char.IsControl(chars[i]))
                    chars[i] = ' ';
            }
            return new string(chars).Trim();
        }

        // Строка UI-блока: ключ и поля через ';'.
        /// <summary>Одна строка: ключ=поле;поле;… (ключ — латиница со строчными, по правилам глагола).</summary>
        public static string Row(string key, params object[] fields)
        {
            // Keys follow the module-name rule, so "hp" works and "HP" throws. Row("hp", 3000,
            // true) gives "hp=3000;1", and with no fields the row is just "hp=".
            // The key follows the name rules so the reader can split each row at its first '='.
            if (!AdminProtocol.IsName(key))
                throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);

            // Null fields give a bare "key=".
            return key + "=" + string.Join(";",
                   (fields ?? new object[0]).Select(Field));
        }

        // UI-блок из одной строки заметки.
        /// <summary>Ответ из одной заметки.</summary>
        public static string Note(string text)
        {
            // Goes through Text, so a note too long for the limit is replaced by "more=1" after
            // the head.
            // The note text also goes through Field, so any ';' in it arrives as ','.
            return Text(new string[] { AdminUi.Row(NoteKey, text) });
        }

        // UI-блок из строк; не поместившиеся в лимит заменяются строкой More.
        /// <summary>Ответ целиком: что не влезло под потолок — одна строка «ещё N».</summary>
        public static string Text(IEnumerable<string> rows)
        {
            List<string> all = (rows ?? Enumerable.Empty<string>()).ToList();
            System.Text.StringBuilder reply = new System.Text.StringBuilder(AdminUi.Head);
            for (int i = 0; i < all.Count; i++)
            {
                // The test counts the newline before the row and compares against MaxReply minus
                // Reserve, leaving room for "\nmore=" and its count. With 10 rows where the 7th
                // would pass 3984 characters, rows 1–6 stay and "more=4" follows, counting the row
                // that did not fit and all rows after it.
                // The 1 counts the newline. With the 16-character reserve, rows stop at 3984
                // characters, leaving room for "\nmore=N".
                if (reply.Length + 1 + all[i].Length > AdminProtocol.MaxReply - AdminUi.Reserve)
                {
                    // N counts this row and all rows after it. The first row that does not fit
                    // ends output, even if shorter later rows would fit.
                    reply.Append('\n').Append(AdminUi.MoreKey).Append('=')
                         .Append((all.Count - i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                }
                reply.Append('\n').Append(all[i]);
            }
            return reply.ToString();
        }
    }
}
