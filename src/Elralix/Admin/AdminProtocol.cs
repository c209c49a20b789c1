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
        public const int Version = 1;

        // Имена RPC запроса на сервер и ответа клиенту.
        public const string RequestRpc = "Elralix_Admin";
        public const string ReplyRpc = "Elralix_AdminReply";

        // Размер строки запроса, символы.
        public const int MaxLine = 256;
        // Размер ответа, символы.
        public const int MaxReply = 4000;

        // Коды ответа.
        // 0 — сделано. 1 — нет доступа. 2 — модуль неизвестен. 3 — модуль
        // вернул ошибку. 4 — неверный запрос.
        public const int Done = 0, Denied = 1, NoModule = 2,
            Failed = 3, Invalid = 4;

        // Предел длины текста для журнала, символы.
        public const int MaxLogText = 300;

        // Обрезает ответ до MaxReply; обрезанный кончается многоточием.
        public static string Truncate(string text)
        {
            string reply = text ?? "";
            // A null text becomes an empty reply. A 4001-character text keeps its first 3999
            // characters plus the ellipsis, so a cut reply is exactly MaxReply long.
            return reply.Length > MaxReply ? reply.Substring(0, MaxReply - 1) + "…" : reply;
        }

        // Проверка запроса: null — запрос годен, иначе ответ с ошибкой.
        public static AdminReply Check(int protocol, string module, string line)
        {
            // A version mismatch is reported ahead of null or length errors, with the server's
            // protocol number in the text.
            if (protocol != AdminProtocol.Version)
                return new AdminReply(AdminProtocol.Invalid,
                    $"неверный запрос: обновите Elralix Admin (протокол сервера {AdminProtocol.Version})");
            if (module == null || line == null)
                return new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            // The limit is measured on the normalized text the admin sees, not on the raw fields.
            // Module "dragon" with line "  flyby  " measures as "dragon flyby", 12 characters, and
            // a blank module measures as "help".
            if (AdminProtocol.Shown(module, line).Length > AdminProtocol.MaxLine)
                return new AdminReply(AdminProtocol.Invalid, $"строка длиннее {AdminProtocol.MaxLine} символов");
            return null;
        }

        // Строка запроса в том виде, в каком её увидит админ:
        // сначала имя модуля, потом его аргументы, без лишних пробелов по краям.
        // Без модуля — «help».
        public static string Shown(string module, string line)
        {
            string name = (module ?? "").Trim();
            // Trimming the joined result drops the trailing space when the line is empty, so
            // module "dragon" with a null line gives "dragon".
            return name != "" ? (name + " " + (line ?? "").Trim()).Trim() : "help";
        }

        // Строка к записи в журнал: управляющие знаки заменяются пробелами,
        // длина не больше MaxLogText.
        public static string ForLog(string s)
        {
            // Works on a character copy so that newlines and other control characters cannot split
            // one log entry into several lines. The cut at MaxLogText adds no marker, unlike
            // Truncate.
            char[] ignore = (s ?? "").ToCharArray();
            for (int i = 0; i < ignore.Length; i++)
                if (char.IsControl(ignore[i]))
                    ignore[i] = ' ';
            return ignore.Length > AdminProtocol.MaxLogText
                ? new string(ignore, 0, AdminProtocol.MaxLogText)
                : new string(ignore);
        }

        // Первая строка ответа.
        public static string FirstLine(string text)
        {
            // Carriage returns are removed first, so "\n" and "\r\n" endings split at the same
            // place. Text without a newline comes back whole.
            string first = (text ?? "").Replace("\r", "");
            int newline = first.IndexOf('\n');
            return newline >= 0 ? first.Substring(0, newline) : first;
        }

        // Строка справочника: «модуль: глаголы через запятую».
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        // Разбор справочника формата HelpLine: имя модуля → глаголы.
        // Строки без годного имени пропускаются.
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
                result[head] = raw.Substring(sep + 1).Split(',')
                    .Select(name => name.Trim()).Where(AdminProtocol.IsName).ToArray();
            }
            return result;
        }

        // Имя модуля и глаголы: латинские буквы нижнего регистра.
        public static bool IsName(string s)
        {
            // Null and empty are rejected, and only ASCII a–z passes, so digits, hyphens, spaces
            // and uppercase letters all fail.
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        // Сообщение о неизвестном глаголе: что написал админ и что можно.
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
        public const string SharedKey = "elralix.Admin.v1";

        /// <summary>
        /// AppDomain data slot holding the table. The owner record uses the same key with ".owner"
        /// appended, so registries built on different keys share nothing.
        /// </summary>
        private readonly string _key;
        public AdminRegistry(string key) { this._key = key; }

        // Таблица в данных домена. Отсутствующая создаётся.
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
                    Dictionary<string, Tuple<string[], Func<string, string, string, string>>> fresh =
                        new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(this._key, fresh);
                    return fresh;
                }
                return slot as Dictionary<string, Tuple<string[], Func<string, string, string, string>>>
                    ?? throw new InvalidOperationException("данные " + this._key + " другого формата");
            }
        }

        // Регистрирует модуль: имя и глаголы — латинские буквы нижнего
        // регистра. Новая регистрация имени затрёт старую. Возвращает true,
        // если имя уже было зарегистрировано.
        public bool Register(string module, string[] verbs, Func<string, string, string, string> handler)
        {
            // The name is trimmed and lowercased before validation, so " Dragon " registers as
            // "dragon". Verbs are validated exactly as given and are not lowercased.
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
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        // Первая сборка записывает в домен своё имя как владельца реестра;
        // true — владелец она.
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentException("пустое имя сборки", "assembly");
            string ownerKey = this._key + ".owner";
            // The first caller writes its name and gets true. Later callers get true only when
            // they pass that same name, so an assembly that repeats the call stays owner.
            string current = AppDomain.CurrentDomain.GetData(ownerKey) as string;
            if (current == null)
            {
                AppDomain.CurrentDomain.SetData(ownerKey, (object)assembly);
                return true;
            }
            return current == assembly;
        }

        // Имя владельца реестра или пусто.
        public string Owner
        {
            get { return AppDomain.CurrentDomain.GetData(this._key + ".owner") as string ?? ""; }
        }

        // Модули по имени, в порядковом сравнении.
        public List<string> Modules()
        {
            // Ordinal sorting keeps the module order independent of the current culture.
            return this.Table.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        // Справочник: один модуль в одной строке.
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
        public AdminReply Dispatch(string module, string line, string adminName, string adminId, out Exception error)
        {
            error = null;
            try
            {
                // Lowercasing mirrors Register, so "Dragon" finds a module registered as "dragon".
                // A blank module returns the help text with code Done.
                string name = (module ?? "").Trim().ToLowerInvariant();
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
                string result = entry.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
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
        private const int Reserve = 16;

        // Поле строки: bool — 1/0, прочее — в инвариантной культуре;
        // ';' заменяется на ',', управляющие знаки — на пробелы.
        public static string Field(object value)
        {
            // Invariant culture keeps numbers the same on every machine: 1.5 is written "1.5",
            // never "1,5". Semicolons become commas so one field cannot split into two, and
            // control characters become spaces so a field cannot start a new row.
            string text = value is bool ? ((bool)value ? "1" : "0")
                : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == ';')
                    chars[i] = ',';
                else if (char.IsControl(chars[i]))
                    chars[i] = ' ';
            }
            return new string(chars).Trim();
        }

        // Строка UI-блока: ключ и поля через ';'.
        public static string Row(string key, params object[] fields)
        {
            // Keys follow the module-name rule, so "hp" works and "HP" throws. Row("hp", 3000,
            // true) gives "hp=3000;1", and with no fields the row is just "hp=".
            if (!AdminProtocol.IsName(key))
                throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);

            return key + "=" + string.Join(";",
                   (fields ?? new object[0]).Select(Field));
        }

        // UI-блок из одной строки заметки.
        public static string Note(string text)
        {
            // Goes through Text, so a note too long for the limit is replaced by "more=1" after
            // the head.
            return Text(new string[] { AdminUi.Row(NoteKey, text) });
        }

        // UI-блок из строк; не поместившиеся в лимит заменяются строкой More.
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
                if (reply.Length + 1 + all[i].Length > AdminProtocol.MaxReply - AdminUi.Reserve)
                {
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
