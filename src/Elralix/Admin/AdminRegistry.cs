using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    // Реестр модулей на сервере: модуль регистрирует свои глаголы, ядро
    // выполняет запрос. Таблица хранится в данных AppDomain.CurrentDomain
    // под ключом, поэтому общая для всех сборок.
    /// <summary>
    /// Реестр модулей Elralix Admin. Таблица хранится в данных текущего AppDomain под ключом,
    /// поэтому все сборки процесса видят одну и ту же таблицу.
    /// </summary>
    public sealed class AdminRegistry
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
                AppDomain.CurrentDomain.SetData(ownerKey, assembly);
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
}
