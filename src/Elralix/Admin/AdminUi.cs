using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// Ответ для окна Elralix Admin: первая строка «ui=1», дальше строки «ключ=поле;поле;…», ключ — строчная латиница.
    /// </summary>
    public static class AdminUi
    {
        /// <summary>Глагол модуля, отдающий ответ в этом виде.</summary>
        public const string Verb = "ui";

        /// <summary>Первая строка ответа.</summary>
        public const string Head = "ui=1";

        /// <summary>Строка «заметка вместо окна»: весь текст после «=» показывают так, как он есть.</summary>
        public const string NoteKey = "note";

        /// <summary>Что не влезло в ответ — «ещё N».</summary>
        public const string MoreKey = "more";

        /// <summary>Запас под строку «more» до потолка ответа.</summary>
        private const int Reserve = 16;

        /// <summary>Значение поля: bool как 1/0, инвариантная культура, «;» заменена запятой, управляющие символы — пробелами.</summary>
        public static string Field(object value)
        {
            // A bool is written as 1/0 rather than True/False. Other values use the invariant
            // culture, so 1.5 is always "1.5".
            var text = value is bool b
                ? (b ? "1" : "0")
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                // ';' separates fields and '\n' separates rows, so the first becomes ',' and
                // control characters become spaces.
                if (chars[i] == ';') chars[i] = ',';
                else if (char.IsControl(chars[i])) chars[i] = ' ';
            }
            return new string(chars).Trim();
        }

        /// <summary>Одна строка: ключ=поле;поле;… (ключ — латиница со строчными, по правилам глагола).</summary>
        public static string Row(string key, params object[] fields)
        {
            // The key follows the name rules so the reader can split each row at its first '='.
            if (!AdminProtocol.IsName(key))
            {
                throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);
            }
            // Null fields give a bare "key=".
            return key + "=" + string.Join(";", (fields ?? new object[0]).Select(Field));
        }

        /// <summary>Ответ из одной заметки.</summary>
        public static string Note(string text)
        {
            // The note text also goes through Field, so any ';' in it arrives as ','.
            return Text(new[] { Row(NoteKey, text) });
        }

        /// <summary>Ответ целиком: что не влезло под потолок — одна строка «ещё N».</summary>
        public static string Text(IEnumerable<string> rows)
        {
            var all = (rows ?? Enumerable.Empty<string>()).ToList();
            var text = new StringBuilder(Head);
            for (var i = 0; i < all.Count; i++)
            {
                // The 1 counts the newline. With the 16-character reserve, rows stop at 3984
                // characters, leaving room for "\nmore=N".
                if (text.Length + 1 + all[i].Length > AdminProtocol.MaxReply - Reserve)
                {
                    // N counts this row and all rows after it. The first row that does not fit
                    // ends output, even if shorter later rows would fit.
                    text.Append('\n').Append(MoreKey).Append('=').Append((all.Count - i).ToString(CultureInfo.InvariantCulture));
                    break;
                }
                text.Append('\n').Append(all[i]);
            }
            return text.ToString();
        }
    }
}
