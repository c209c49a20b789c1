using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// Протокол Elralix Admin: запрос, ответ, правила имён и лимиты. Без зависимостей сервера.
    /// </summary>
    public static class AdminProtocol
    {
        /// <summary>Версия протокола. Запрос с другой версией сервер отклоняет.</summary>
        public const int Version = 1;

        /// <summary>RPC админа → сервер: (int protocol, string module, string line).</summary>
        public const string RequestRpc = "Elralix_Admin";

        /// <summary>RPC сервер → админ: (string reply).</summary>
        public const string ReplyRpc = "Elralix_AdminReply";

        /// <summary>Предельная длина строки команды.</summary>
        public const int MaxLine = 256;

        /// <summary>Потолок длины ответа.</summary>
        public const int MaxReply = 4000;
        /// <summary>
        /// Reply status codes. Check yields only Invalid, and the registry's Dispatch yields Done,
        /// NoModule or Failed.
        /// </summary>
        public const int Done = 0, Denied = 1, NoModule = 2, Failed = 3, Invalid = 4;

        /// <summary>Предельная длина строки в журнале.</summary>
        public const int MaxLogText = 300;

        public static string Truncate(string text)
        {
            var s = text ?? "";
            // The cut keeps the total at exactly MaxReply: 3999 characters plus the one-character
            // ellipsis gives 4000.
            return s.Length > MaxReply ? s.Substring(0, MaxReply - 1) + "…" : s;
        }

        /// <summary>
        /// Проверка запроса: сначала версия, затем пустые поля, затем длина строки.
        /// Возвращает ошибку или null.
        /// </summary>
        public static AdminReply Check(int protocol, string module, string line)
        {
            // The version is checked first, so a client on another protocol gets the update hint
            // instead of a field error.
            if (protocol != Version)
            {
                return new AdminReply(Invalid,
                    "неверный запрос: обновите Elralix Admin (протокол сервера " + Version + ")");
            }
            if (module == null || line == null)
            {
                return new AdminReply(Invalid, "неверный запрос");
            }
            // The limit applies to the shown form (module, space, trimmed line), not the raw line.
            // Module "dragon" (7 with the space) plus a 249-character line gives 256, which still
            // passes.
            if (Shown(module, line).Length > MaxLine)
            {
                return new AdminReply(Invalid, "строка длиннее " + MaxLine + " символов");
            }
            return null;
        }

        /// <summary>Команда в том виде, в каком её набрал админ: модуль и строка; без модуля — «help».</summary>
        public static string Shown(string module, string line)
        {
            var m = (module ?? "").Trim();
            // An empty module shows as "help" whatever the line holds. The outer Trim drops the
            // trailing space when the line is empty.
            return m == "" ? "help" : (m + " " + (line ?? "").Trim()).Trim();
        }

        /// <summary>Текст для журнала: управляющие символы заменены пробелами, длина ограничена.</summary>
        public static string ForLog(string s)
        {
            var chars = (s ?? "").ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = ' ';
            }
            // Each control character becomes one space, so the length is unchanged before the cut
            // to at most 300 characters.
            return new string(chars, 0, Math.Min(chars.Length, MaxLogText));
        }

        public static string FirstLine(string text)
        {
            // Carriage returns are removed first, so CRLF text yields a first line without a
            // trailing '\r'.
            var s = (text ?? "").Replace("\r", "");
            var cut = s.IndexOf('\n');
            return cut < 0 ? s : s.Substring(0, cut);
        }

        /// <summary>Строка справки одного модуля.</summary>
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        /// <summary>Имена модулей и их глаголы из текста справки; строки с неверными именами пропускаются.</summary>
        public static Dictionary<string, string[]> ParseHelp(string text)
        {
            var res = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var row in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var i = row.IndexOf(':');
                // i <= 0 skips rows with no colon and rows that start with one.
                if (i <= 0) continue;
                var name = row.Substring(0, i).Trim();
                if (!IsName(name)) continue;
                // A later row with the same name overwrites an earlier one. Verbs that are not
                // names, such as the empty piece after a trailing comma, are dropped. This reads
                // the format written by HelpLine.
                res[name] = row.Substring(i + 1).Split(',').Select(v => v.Trim()).Where(IsName).ToArray();
            }
            return res;
        }

        /// <summary>Имя модуля или глагола: только строчные латинские буквы.</summary>
        public static bool IsName(string s)
        {
            // Only ASCII 'a'–'z' pass. Uppercase, digits and '_' fail, and so do null and "".
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        /// <summary>Ответ на пустой или неизвестный глагол со списком доступных.</summary>
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return (string.IsNullOrEmpty(verb) ? "укажите действие" : "неизвестное действие «" + verb + "»") +
                   "; есть: " + string.Join(", ", verbs);
        }
    }
}
