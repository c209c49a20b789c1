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
    public static partial class AdminProtocol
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

    // Реестр модулей на сервере: модуль регистрирует свои глаголы, ядро
    // выполняет запрос. Таблица хранится в данных AppDomain.CurrentDomain
    // под ключом, поэтому общая для всех сборок.
    public sealed partial class AdminRegistry
    {
        // Ключ таблицы в данных домена.
        /// <summary>Ключ общего реестра в данных AppDomain.</summary>
        public const string SharedKey = "elralix.Admin.v1";

        /// <summary>
        /// AppDomain data slot holding the table. The owner record uses the same key with ".owner"
        /// appended, so registries built on different keys share nothing.
        /// Two instances with the same key share one table and one owner slot.
        /// </summary>
        private readonly string _key;
        public AdminRegistry(string key) { this._key = key; }

        // Таблица в данных домена. Отсутствующая создаётся.
        /// <summary>
        /// The table is built from framework types only, so the cast below succeeds whichever
        /// assembly first stored the table.
        /// </summary>
        private Dictionary<string, Tuple<string[], Func<string, string, string, string>>> Table
        {
            get
            {
                // The slot is reread on every access rather than cached, so each assembly sees
                // entries added by the others. The table is built only from framework types, which
                // lets a dictionary stored by another assembly cast back here. Any other object in
                // the slot throws.
                object slot = AppDomain.CurrentDomain.GetData(this._key);
                if (slot == null)
                {
                    // The comparer is ordinal. Callers lowercase names before lookup.
                    Dictionary<string, Tuple<string[], Func<string, string, string, string>>> fresh =
                        new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(this._key, fresh);
                    return fresh;
                }
                // Data of any other type under the key throws rather than being replaced.
                return slot as Dictionary<string, Tuple<string[], Func<string, string, string, string>>>
                    ?? throw new InvalidOperationException("данные " + this._key + " другого формата");
            }
        }

        // Регистрирует модуль: имя и глаголы — латинские буквы нижнего
        // регистра. Новая регистрация имени затрёт старую. Возвращает true,
        // если имя уже было зарегистрировано.
        /// <summary>
        /// Регистрирует модуль; повторная регистрация того же имени заменяет запись.
        /// Возвращает true, если модуль с таким именем уже был.
        /// </summary>
        public bool Register(string module, string[] verbs, Func<string, string, string, string> handler)
        {
            // The name is trimmed and lowercased before validation, so " Dragon " registers as
            // "dragon". Verbs are validated exactly as given and are not lowercased.
            // The module name is lowercased before the check, so "Dragon" registers as "dragon".
            // Verbs are not lowercased and must already be lowercase.
            string name = (module ?? "").Trim().ToLowerInvariant();
            if (!AdminProtocol.IsName(name))
                throw new ArgumentException("имя модуля — латинские буквы: " + module);
            foreach (string verb in verbs ?? new string[0])
                if (!AdminProtocol.IsName(verb))
                    throw new ArgumentException("глагол — латинские буквы: " + verb);
            if (handler == null)
                throw new ArgumentNullException("handler");
            // All validation runs before the table is touched, so a rejected call leaves an
            // earlier registration of the same name in place. A null verbs array is stored as
            // empty, and HelpText then prints the module with no verbs.
            Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = this.Table;
            bool replaced = table.ContainsKey(name);
            // Null verbs are stored as an empty array, so HelpText can always join them.
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        // Первая сборка записывает в домен своё имя как владельца реестра;
        // true — владелец она.
        /// <summary>
        /// Закрепляет реестр за сборкой, если владельца ещё нет. Возвращает true, если владелец — эта сборка.
        /// </summary>
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentException("пустое имя сборки", "assembly");
            string ownerKey = this._key + ".owner";
            // The first caller writes its name and gets true. Later callers get true only when
            // they pass that same name, so an assembly that repeats the call stays owner.
            // The first non-empty name claims the slot and is never released. Later callers get
            // true only when they pass the same name.
            string current = AppDomain.CurrentDomain.GetData(ownerKey) as string;
            if (current == null)
            {
                AppDomain.CurrentDomain.SetData(ownerKey, (object)assembly);
                return true;
            }
            return current == assembly;
        }

        // Имя владельца реестра или пусто.
        /// <summary>Имя сборки, закрепившей за собой реестр через ClaimOwner; пусто, если никто.</summary>
        public string Owner
        {
            get { return AppDomain.CurrentDomain.GetData(this._key + ".owner") as string ?? ""; }
        }

        // Модули по имени, в порядковом сравнении.
        public List<string> Modules()
        {
            // Ordinal sorting keeps the module order independent of the current culture.
            // Ordinal order keeps the help and "available" lists stable from call to call.
            return this.Table.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        // Справочник: один модуль в одной строке.
        /// <summary>Общая справка: по строке на каждый модуль.</summary>
        public string HelpText()
        {
            Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = this.Table;
            // Lines come from HelpLine, the format ParseHelp reads back. An empty table yields a
            // fixed message instead.
            return table.Count == 0 ? "на сервере нет модулей Elralix Admin"
                : string.Join("\n", this.Modules().Select(
                    name => AdminProtocol.HelpLine(name, table[name].Item1)));
        }

        // Выполняет запрос: без модуля — справочник, неизвестный модуль —
        // список известных. Исключение обработчика возвращается в error,
        // а в ответе — его сообщение.
        /// <summary>Выполнение команды: общие случаи разбираются здесь, остальное — обработчику; его ошибка возвращается ответом.</summary>
        public AdminReply Dispatch(string module, string line, string adminName, string adminId, out Exception error)
        {
            error = null;
            try
            {
                // Lowercasing mirrors Register, so "Dragon" finds a module registered as "dragon".
                // A blank module returns the help text with code Done.
                string name = (module ?? "").Trim().ToLowerInvariant();
                // An empty module returns the general help with status Done, not NoModule.
                if (name == "")
                    return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(this.HelpText()));
                Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = this.Table;
                Tuple<string[], Func<string, string, string, string>> entry;
                // An unknown module gets NoModule with the sorted names of all registered modules,
                // or a fixed word when the table is empty.
                if (!table.TryGetValue(name, out entry))
                    return new AdminReply(AdminProtocol.NoModule,
                        $"модуля {name} нет на сервере; есть: " + (table.Count == 0 ? "ничего" : string.Join(", ", this.Modules())));
                // The handler receives the trimmed argument line, the admin's name and the admin's
                // id, with nulls turned into empty strings. An empty or null result is replaced by
                // a fixed confirmation text, and every result is capped by Truncate.
                // The handler gets a trimmed line and names that are never null. Any exception it
                // throws becomes a Failed reply carrying the message, and the exception itself
                // goes out through error for logging.
                string result = entry.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
                // A null or empty handler result is replaced by a fixed confirmation text.
                return new AdminReply(AdminProtocol.Done,
                    AdminProtocol.Truncate(string.IsNullOrEmpty(result) ? "готово" : result));
            }
            catch (Exception ex)
            {
                // Any exception in the try block, from the handler or from a slot of the wrong
                // type, is handed back through error for the caller to log. The reply carries only
                // its message, with code Failed.
                error = ex;
                return new AdminReply(AdminProtocol.Failed, AdminProtocol.Truncate("ошибка: " + ex.Message));
            }
        }

        /// <summary>
        /// Instance on SharedKey. Other registries created with the same key share its table
        /// through the AppDomain slot.
        /// </summary>
        public static readonly AdminRegistry Shared = new AdminRegistry(AdminRegistry.SharedKey);
    }

    // UI-блок ответа: первая строка Head, дальше строки «ключ=поле;поле».
    public static partial class AdminUi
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
