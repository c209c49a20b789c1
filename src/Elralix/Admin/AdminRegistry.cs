using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// Реестр модулей Elralix Admin. Таблица хранится в данных текущего AppDomain под ключом,
    /// поэтому все сборки процесса видят одну и ту же таблицу.
    /// </summary>
    public sealed class AdminRegistry
    {
        /// <summary>Ключ общего реестра в данных AppDomain.</summary>
        public const string SharedKey = "elralix.Admin.v1";

        /// <summary>Общий реестр процесса.</summary>
        public static readonly AdminRegistry Shared = new AdminRegistry(SharedKey);

        /// <summary>
        /// Two instances with the same key share one table and one owner slot.
        /// </summary>
        private readonly string _key;

        public AdminRegistry(string key)
        {
            _key = key;
        }

        /// <summary>
        /// The table is built from framework types only, so the cast below succeeds whichever
        /// assembly first stored the table.
        /// </summary>
        private Dictionary<string, Tuple<string[], Func<string, string, string, string>>> Table
        {
            get
            {
                var value = AppDomain.CurrentDomain.GetData(_key);
                if (value == null)
                {
                    // The comparer is ordinal. Callers lowercase names before lookup.
                    var fresh = new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(_key, fresh);
                    return fresh;
                }
                // Data of any other type under the key throws rather than being replaced.
                return value as Dictionary<string, Tuple<string[], Func<string, string, string, string>>> ??
                       throw new InvalidOperationException("данные " + _key + " другого формата");
            }
        }

        /// <summary>Имя сборки, закрепившей за собой реестр через ClaimOwner; пусто, если никто.</summary>
        public string Owner
        {
            get { return AppDomain.CurrentDomain.GetData(_key + ".owner") as string ?? ""; }
        }

        /// <summary>
        /// Регистрирует модуль; повторная регистрация того же имени заменяет запись.
        /// Возвращает true, если модуль с таким именем уже был.
        /// </summary>
        public bool Register(string module, string[] verbs, Func<string, string, string, string> handler)
        {
            // The module name is lowercased before the check, so "Dragon" registers as "dragon".
            // Verbs are not lowercased and must already be lowercase.
            var name = (module ?? "").Trim().ToLowerInvariant();
            if (!AdminProtocol.IsName(name)) throw new ArgumentException("имя модуля — латинские буквы: " + module);
            foreach (var verb in verbs ?? new string[0])
            {
                if (!AdminProtocol.IsName(verb)) throw new ArgumentException("глагол — латинские буквы: " + verb);
            }
            if (handler == null) throw new ArgumentNullException("handler");

            // All validation runs before the table is touched, so a rejected call leaves it
            // unchanged.
            var table = Table;
            var replaced = table.ContainsKey(name);
            // Null verbs are stored as an empty array, so HelpText can always join them.
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        /// <summary>
        /// Закрепляет реестр за сборкой, если владельца ещё нет. Возвращает true, если владелец — эта сборка.
        /// </summary>
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentException("пустое имя сборки", "assembly");
            var key = _key + ".owner";
            var owner = AppDomain.CurrentDomain.GetData(key) as string;
            // The first non-empty name claims the slot and is never released. Later callers get
            // true only when they pass the same name.
            if (owner == null)
            {
                AppDomain.CurrentDomain.SetData(key, assembly);
                return true;
            }
            return owner == assembly;
        }

        public List<string> Modules()
        {
            // Ordinal order keeps the help and "available" lists stable from call to call.
            return Table.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>Общая справка: по строке на каждый модуль.</summary>
        public string HelpText()
        {
            var table = Table;
            return table.Count == 0
                ? "на сервере нет модулей Elralix Admin"
                : string.Join("\n", Modules().Select(k => AdminProtocol.HelpLine(k, table[k].Item1)));
        }

        /// <summary>Выполнение команды: общие случаи разбираются здесь, остальное — обработчику; его ошибка возвращается ответом.</summary>
        public AdminReply Dispatch(string module, string line, string adminName, string adminId, out Exception error)
        {
            error = null;
            try
            {
                var name = (module ?? "").Trim().ToLowerInvariant();
                // An empty module returns the general help with status Done, not NoModule.
                if (name == "")
                {
                    return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(HelpText()));
                }
                var table = Table;
                Tuple<string[], Func<string, string, string, string>> entry;
                if (!table.TryGetValue(name, out entry))
                {
                    return new AdminReply(AdminProtocol.NoModule,
                        "модуля " + name + " нет на сервере; есть: " + (table.Count == 0 ? "ничего" : string.Join(", ", Modules())));
                }

                // The handler gets a trimmed line and names that are never null. Any exception it
                // throws becomes a Failed reply carrying the message, and the exception itself
                // goes out through error for logging.
                var text = entry.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
                // A null or empty handler result is replaced by a fixed confirmation text.
                return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(string.IsNullOrEmpty(text) ? "готово" : text));
            }
            catch (Exception e)
            {
                error = e;
                return new AdminReply(AdminProtocol.Failed, AdminProtocol.Truncate("ошибка: " + e.Message));
            }
        }
    }
}
