using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeaDragon.Core
{
    /// <summary>Что сервер знает о помеченном надгробии из его собственных полей.</summary>
    public sealed class GraveFacts
    {
        /// <summary>Player and dragon written into the seizure mark.</summary>
        public long MarkPlayer;
        public DragonRef MarkDragon;
        /// <summary>The tombstone's owner player id.</summary>
        public long Owner;
        /// <summary>The peer that created the grave object (the user part of its id).</summary>
        public long Creator;
        /// <summary>The tombstone's time of death, in network-clock ticks.</summary>
        public long DeathTicks;
    }

    /// <summary>
    /// Правила изъятия надгробий сервером: когда метку снять, как назвать файл записи и
    /// строки журнала и списка.
    /// </summary>
    public static class SeizeRules
    {
        /// <summary>
        /// Why the grave is not taken, or null when it is. The first failing test gives the reason.
        /// A grave is taken only for a death of the revenge's own target, on a grave that target's
        /// connection made, between the revenge start and its end plus ReportGraceSeconds.
        /// </summary>
        public static string Refusal(GraveFacts f, RevengeLog log, double now, long netTicks)
        {
            if (f.MarkPlayer == 0) return "в метке нет игрока";
            if (f.Owner != f.MarkPlayer) return "надгробие игрока " + f.Owner + ", а метка — на игрока " + f.MarkPlayer;
            if (f.MarkDragon.IsNone) return "в метке нет дракона";
            RevengeEntry e = log.Find(f.MarkDragon);
            if (e == null) return "мести дракона " + f.MarkDragon + " сервер не знает";
            // The same age Prune drops at, so the answer does not hang on whether Prune ran first.
            if (e.Ended && now - e.EndedAt > RevengeLog.KeepSeconds)
                return "месть " + e.Dragon + " окончена " + (now - e.EndedAt).ToString("0", CultureInfo.InvariantCulture) + " с назад";
            if (e.Player != f.MarkPlayer) return "месть " + e.Dragon + " была на " + e.Name + " (" + e.Player + "), а не на игрока " + f.MarkPlayer;
            if (!e.Peers.Contains(f.Creator)) return "надгробие создано не соединением " + e.Name + " (создатель " + f.Creator + ")";
            if (f.DeathTicks < e.StartTicks) return "смерть раньше начала мести " + e.Dragon;
            // A live revenge is bounded by the server's clock now.
            long last = e.Ended ? e.EndTicks : netTicks;
            long grace = (long)(LossRules.ReportGraceSeconds * TimeSpan.TicksPerSecond);
            if (f.DeathTicks > last + grace)
                return e.Ended
                    ? "смерть через " + ((f.DeathTicks - last) / TimeSpan.TicksPerSecond) + " с после конца мести " + e.Dragon
                    : "время смерти на " + ((f.DeathTicks - last) / TimeSpan.TicksPerSecond) + " с впереди часов сервера (месть " + e.Dragon + " идёт)";
            return null;
        }

        public static string RefusalLine(string name, string graveId, string reason) =>
            "Морской дракон: надгробие " + name + " (" + graveId + ") не изъято — " + reason + "; метка снята, надгробие осталось обычным.";

        /// <summary>An item without a known prefab shows its hash.</summary>
        public static string ItemLine(SeizedItem i)
        {
            string s = (i.Prefab != "" ? i.Prefab : "#" + i.PrefabHash) + " ×" + i.Stack + ", качество " + i.Quality;
            if (i.Variant != 0) s += ", вариант " + i.Variant;
            s += ", ячейка " + i.X + "," + i.Y;
            if (i.Equipped) s += ", надет";
            if (i.CrafterId != 0 || i.CrafterName != "") s += ", мастер " + i.CrafterName + " (" + i.CrafterId + ")";
            if (i.RewardId != "") s += ", награда Event Rewards " + i.RewardId;
            if (i.CustomCount > 0) s += ", доп. данных " + i.CustomCount;
            return s;
        }

        /// <summary>«n. id — when, player (id), items[, rewards], restored or not».</summary>
        public static string ListLine(int n, SeizedRecord r)
        {
            string s = n + ". " + r.Id + " — " + r.Utc + ", " + r.Player + " (" + r.PlayerId + "), " + LossRules.Items(r.Items);
            if (r.Rewards > 0) s += ", из них наград Event Rewards " + r.Rewards;
            return s + (r.IsRestored ? "; возвращено: " + r.Restored : "; не возвращено");
        }

        public static string LogLine(SeizedRecord r, string relPath)
        {
            string s = "Морской дракон: надгробие " + r.Player + " (" + r.PlayerId + ", " + r.Grave + ") изъято "
                + (r.Reported ? "по отчёту" : "поиском") + " — " + LossRules.Items(r.Items);
            if (r.Rewards > 0) s += ", из них наград Event Rewards " + r.Rewards;
            return s + "; месть " + r.Dragon + ", место ("
                + r.X.ToString("0", CultureInfo.InvariantCulture) + ", " + r.Z.ToString("0", CultureInfo.InvariantCulture)
                + "); запись " + relPath + ".";
        }

        /// <summary>
        /// Time first and fixed-width, so ordinal order of ids follows the time to the second.
        /// For example, 2024-05-01 12:30:05 and player 42 give
        /// "20240501-123005-42".
        /// </summary>
        public static string FileId(DateTime utc, long player) =>
            utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + player.ToString(CultureInfo.InvariantCulture);

        /// <summary>A taken id gets "-2", "-3" and so on, the first one not taken.</summary>
        public static string Unique(string id, List<string> ids)
        {
            if (!ids.Contains(id)) return id;
            int k = 2;
            while (ids.Contains(id + "-" + k)) k++;
            return id + "-" + k;
        }

        /// <summary>
        /// A number is a 1-based place in ids, anything else an exact id. Returns the id, or null
        /// with the message to show.
        /// </summary>
        public static string Find(List<string> ids, string arg, out string msg)
        {
            msg = null;
            if (ids.Count == 0) { msg = "изъятых надгробий нет."; return null; }
            if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                if (n >= 1 && n <= ids.Count) return ids[n - 1];
                msg = "номера " + n + " нет: записи 1–" + ids.Count + " (dragon seized)";
                return null;
            }
            if (ids.Contains(arg)) return arg;
            msg = "записи «" + arg + "» нет (номера и id — dragon seized)";
            return null;
        }
    }
}
