/*
 * Defines the admin request protocol that add-on modules share, and the server-side registry that
 * routes requests to them. A request carries a protocol number, a module name and an argument
 * line. Check validates it, then AdminRegistry.Dispatch looks the module up in a table stored in
 * AppDomain data under a key, so assemblies in the domain that use the same key read and write one
 * dictionary. Modules join with Register, and ClaimOwner records the first assembly that asks.
 * Replies are a code plus text capped by Truncate, and AdminUi builds key=field row blocks under
 * the same cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    // Общий язык аддонов Elralix для админских сообщений через RPC.
    /// <summary>
    /// Протокол Elralix Admin: запрос, ответ, правила имён и лимиты. Без зависимостей сервера.
    /// </summary>
    public static class AdminProtocol
    {
        // Номер протокола RPC. Сравнивается точно.
        /// <summary>Версия протокола. Запрос с другой версией сервер отклоняет.</summary>
        public const int Version = 1;

        // Имена RPC запроса на сервер и ответа клиенту.
        public const string RequestRpc = "Elralix_Admin";
        public const string ReplyRpc = "Elralix_AdminReply";

        // Размер строки запроса, символы.
        /// <summary>Предельная длина строки команды.</summary>
        public const int MaxLine = 256;
        // Размер ответа, символы.
        /// <summary>Потолок длины ответа.</summary>
        public const int MaxReply = 4000;

        // Коды ответа.
        // 0 — сделано. 1 — нет доступа. 2 — модуль неизвестен. 3 — модуль
        // вернул ошибку. 4 — неверный запрос.
        /// <summary>
        /// Reply status codes. Check yields only Invalid, and the registry's Dispatch yields Done,
        /// NoModule or Failed.
        /// </summary>
        public const int Done = 0, Denied = 1, NoModule = 2,
            Failed = 3, Invalid = 4;

        // Предел длины текста для журнала, символы.
        /// <summary>Предельная длина строки в журнале.</summary>
        public const int MaxLogText = 300;

        // Обрезает ответ до MaxReply; обрезанный кончается многоточием.
        public static string Truncate(string text)
        {
            string reply = text ?? "";
            // A null text becomes an empty reply. A 4001-character text keeps its first 3999
            // characters plus the ellipsis, so a cut reply is exactly MaxReply long.
            // The cut keeps the total at exactly MaxReply: 3999 characters plus the one-character
            // ellipsis gives 4000.
            return reply.Length > MaxReply ? reply.Substring(0, MaxReply - 1) + "…" : reply;
        }

        // Проверка запроса: null — запрос годен, иначе ответ с ошибкой.
        /// <summary>
        /// Проверка запроса: сначала версия, затем пустые поля, затем длина строки.
        /// Возвращает ошибку или null.
        /// </summary>
        public static AdminReply Check(int protocol, string module, string line)
        {
            // A version mismatch is reported ahead of null or length errors, with the server's
            // protocol number in the text.
            // The version is checked first, so a client on another protocol gets the update hint
            // instead of a field error.
            if (protocol != AdminProtocol.Version)
                return new AdminReply(AdminProtocol.Invalid,
                    $"неверный запрос: обновите Elralix Admin (протокол сервера {AdminProtocol.Version})");
            if (module == null || line == null)
                return new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            // The limit is measured on the normalized text the admin sees, not on the raw fields.
            // Module "dragon" with line "  flyby  " measures as "dragon flyby", 12 characters, and
            // a blank module measures as "help".
            // The limit applies to the shown form (module, space, trimmed line), not the raw line.
            // Module "dragon" (7 with the space) plus a 249-character line gives 256, which still
            // passes.
            if (AdminProtocol.Shown(module, line).Length > AdminProtocol.MaxLine)
                return new AdminReply(AdminProtocol.Invalid, $"строка длиннее {AdminProtocol.MaxLine} символов");
            return null;
        }

        // Строка запроса в том виде, в каком её увидит админ:
        // сначала имя модуля, потом его аргументы, без лишних пробелов по краям.
        // Без модуля — «help».
        /// <summary>Команда в том виде, в каком её набрал админ: модуль и строка; без модуля — «help».</summary>
        public static string Shown(string module, string line)
        {
            string name = (module ?? "").Trim();
            // Trimming the joined result drops the trailing space when the line is empty, so
            // module "dragon" with a null line gives "dragon".
            // An empty module shows as "help" whatever the line holds. The outer Trim drops the
            // trailing space when the line is empty.
            return name != "" ? (name + " " + (line ?? "").Trim()).Trim() : "help";
        }

        // Строка к записи в журнал: управляющие знаки заменяются пробелами,
        // длина не больше MaxLogText.
        /// <summary>Текст для журнала: управляющие символы заменены пробелами, длина ограничена.</summary>
        public static string ForLog(string s)
        {
            // Works on a character copy so that newlines and other control characters cannot split
            // one log entry into several lines. The cut at MaxLogText adds no marker, unlike
            // Truncate.
            char[] ignore = (s ?? "").ToCharArray();
            for (int i = 0; i < ignore.Length; i++)
                if (char.IsControl(ignore[i]))
                    ignore[i] = ' ';
            // Each control character becomes one space, so the length is unchanged before the cut
            // to at most 300 characters.
            return ignore.Length > AdminProtocol.MaxLogText
                ? new string(ignore, 0, AdminProtocol.MaxLogText)
                : new string(ignore);
        }

        // Первая строка ответа.
        public static string FirstLine(string text)
        {
            // Carriage returns are removed first, so "\n" and "\r\n" endings split at the same
            // place. Text without a newline comes back whole.
            // Carriage returns are removed first, so CRLF text yields a first line without a
            // trailing '\r'.
            string first = (text ?? "").Replace("\r", "");
            int newline = first.IndexOf('\n');
            return newline >= 0 ? first.Substring(0, newline) : first;
        }

        // Строка справочника: «модуль: глаголы через запятую».
        /// <summary>Строка справки одного модуля.</summary>
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        // Разбор справочника формата HelpLine: имя модуля → глаголы.
        // Строки без годного имени пропускаются.
        /// <summary>Имена модулей и их глаголы из текста справки; строки с неверными именами пропускаются.</summary>
        public static Dictionary<string, string[]> ParseHelp(string text)
        {
            // Ordinal keys match the exact lowercase names HelpLine writes. For example, "dragon:
            // flyby, revenge" gives dragon → [flyby, revenge]. A line with no colon, or one that
            // starts with it, is skipped, and a repeated module name keeps the last line's verbs.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int sep = raw.IndexOf(':');
                if (sep <= 0) continue;
                string head = raw.Substring(0, sep).Trim();
                if (!AdminProtocol.IsName(head)) continue;
                // Bad verb entries are dropped rather than rejecting the whole line, so "dragon:
                // flyby,, Go" yields only flyby.
                // A later row with the same name overwrites an earlier one. Verbs that are not
                // names, such as the empty piece after a trailing comma, are dropped. This reads
                // the format written by HelpLine.
                result[head] = raw.Substring(sep + 1).Split(',')
                    .Select(name => name.Trim()).Where(AdminProtocol.IsName).ToArray();
            }
            return result;
        }

        // Имя модуля и глаголы: латинские буквы нижнего регистра.
        /// <summary>Имя модуля или глагола: только строчные латинские буквы.</summary>
        public static bool IsName(string s)
        {
            // Null and empty are rejected, and only ASCII a–z passes, so digits, hyphens, spaces
            // and uppercase letters all fail.
            // Only ASCII 'a'–'z' pass. Uppercase, digits and '_' fail, and so do null and "".
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        // Сообщение о неизвестном глаголе: что написал админ и что можно.
        /// <summary>Ответ на пустой или неизвестный глагол со списком доступных.</summary>
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            // An empty verb yields a prompt to choose an action instead of quoting it. In both
            // cases the available verbs follow in the order given.
            return (string.IsNullOrEmpty(verb) ? "укажите действие" : "неизвестное действие «" + verb + "»")
                + "; есть: " + string.Join(", ", verbs);
        }
    }
}
