/*
 * Lets addons exchange deed events through a subscriber table kept in AppDomain data under a fixed
 * key. Every assembly loaded in the process finds the same table without referencing the others.
 * The table is created on first use, and each owner name holds at most one handler. Publish calls
 * every handler with the same arguments. Errors at any step become return values or log lines,
 * never exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Deeds
{
    /// <summary>
    /// Шина подвигов между аддонами: таблица подписчиков хранится в данных домена под
    /// <see cref="Key"/>, так что её видят все сборки процесса.
    /// </summary>
    public static class DeedBus
    {
        /// <summary>Ключ таблицы подписчиков в данных домена.</summary>
        public const string Key = "elralix.Deeds.v1";

        static Dictionary<string, Action<string, string, int, string, long[], string[]>> Table
        {
            get
            {
                // The first reader creates and stores the table; later readers get that same
                // instance.
                object held = AppDomain.CurrentDomain.GetData(Key);
                if (held == null)
                {
                    var table = new Dictionary<string, Action<string, string, int, string, long[], string[]>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(Key, table);
                    return table;
                }
                // Data of another type under the key throws. Subscribe and Unsubscribe turn that
                // into false, and Publish turns it into a log line and 0.
                return held as Dictionary<string, Action<string, string, int, string, long[], string[]>>
                    ?? throw new InvalidOperationException("данные " + Key + " другого формата");
            }
        }

        /// <summary>
        /// Подписка под именем владельца; повторная подписка того же владельца заменяет обработчик.
        /// Возвращает, принята ли подписка.
        /// </summary>
        public static bool Subscribe(string owner, Action<string, string, int, string, long[], string[]> handler)
        {
            // A null owner or handler throws inside the try, so it is refused with false and
            // nothing is stored.
            try { Table[owner] = handler ?? throw new ArgumentNullException(nameof(handler)); return true; }
            catch (Exception) { return false; }
        }

        public static bool Unsubscribe(string owner)
        {
            try { Table.Remove(owner); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Рассылает подвиг всем подписчикам; ошибка одного не мешает остальным.
        /// Без участников или при несовпадении списков id и имён ничего не шлёт.
        /// Возвращает число подписчиков.
        /// </summary>
        public static int Publish(string kind, string id, int tier, string result, long[] playerIds, string[] playerNames, Action<string> log)
        {
            if (playerIds == null || playerNames == null || playerIds.Length == 0 || playerIds.Length != playerNames.Length) return 0;
            KeyValuePair<string, Action<string, string, int, string, long[], string[]>>[] snapshot;
            // Handlers run over a copy, so a handler that subscribes or unsubscribes during
            // dispatch does not break the loop.
            try { snapshot = Table.ToArray(); }
            catch (Exception e) { if (log != null) log("Шина подвигов: " + e.Message); return 0; }
            foreach (KeyValuePair<string, Action<string, string, int, string, long[], string[]>> sub in snapshot)
            {
                try { sub.Value(kind, id, tier, result, playerIds, playerNames); }
                catch (Exception e) { if (log != null) log($"Шина подвигов: подписчик {sub.Key}: {e}"); }
            }
            // The count includes subscribers whose handler threw.
            return snapshot.Length;
        }
    }
}
