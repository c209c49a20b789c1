using System.Collections.Generic;
using System.Globalization;

namespace SeaDragon.Core
{
    /// <summary>
    /// Правила утраты вещей при смерти от мести: когда смерть считается местью,
    /// сомнения сервера и строки журнала об изъятии.
    /// </summary>
    public static class LossRules
    {
        public const double ResendSeconds = 5d;
        public const double HoldSeconds = 20d;
        public const double MaxDistance = 100d;
        public const double ReportGraceSeconds = 60d;

        /// <summary>Тот текст, что игрок читает в тосте смерти — на русском, как весь остальной текст для игрока.</summary>
        public const string PlayerMessage = "Ледяная вдова забрала всё, что было при вас";

        /// <summary>
        /// The first failing test names the verdict, so the order decides which reason is logged.
        /// </summary>
        public static LossVerdict OnDeath(bool enabled, bool attackerIsWidow, DragonMode mode, long target,
                                          long victimId, bool confirmed, double distance)
        {
            if (!enabled) return LossVerdict.Disabled;
            if (!attackerIsWidow) return LossVerdict.NotWidow;
            if (mode != DragonMode.Revenge) return LossVerdict.NotRevenge;
            // A zero id on either side never matches, even when both are zero.
            if (target == 0 || victimId == 0 || target != victimId) return LossVerdict.NotTarget;
            if (!confirmed) return LossVerdict.NotConfirmed;
            // A NaN distance counts as too far, while exactly MaxDistance still loses.
            if (double.IsNaN(distance) || distance > MaxDistance) return LossVerdict.TooFar;
            return LossVerdict.Lose;
        }

        public static string VerdictText(LossVerdict v)
        {
            switch (v)
            {
                case LossVerdict.Lose: return "цель мести, вещи изымаются (надгробие забирает сервер)";
                case LossVerdict.Disabled: return "обычная смерть — [Revenge] LoseInventoryOnDeath = false";
                case LossVerdict.NotWidow: return "обычная смерть — последний удар не вдовы";
                case LossVerdict.NotRevenge: return "обычная смерть — вдова не в режиме мести";
                case LossVerdict.NotTarget: return "обычная смерть — погибший не цель этой мести";
                case LossVerdict.NotConfirmed: return "обычная смерть — сервер не подтвердил эту вдову как месть погибшему";
                case LossVerdict.TooFar: return "обычная смерть — вдова дальше " + MaxDistance.ToString("0", CultureInfo.InvariantCulture) + " м";
                default: return v.ToString();
            }
        }

        // ---- сомнения сервера

        /// <summary>
        /// Почему сервер сомневается в сообщении о смерти от мести — или null, если сомнений нет.
        /// </summary>
        public static string ReportDoubt(DragonRef reported, DragonRef revenge, long revengeTarget,
                                         bool revengeLive, double endedAgo, long playerId)
        {
            // Doubts are checked in order (wrong dragon, revenge long over, wrong player), and
            // only the first is returned.
            if (revenge.IsNone || !revenge.Same(reported)) return "дракон " + reported + " — не месть сервера"
                + (revenge.IsNone ? " (мести нет)" : " (месть — " + revenge + ")");
            // An ended revenge still accepts reports for ReportGraceSeconds. A negative or NaN
            // endedAgo gives a doubt.
            if (!revengeLive && !(endedAgo >= 0 && endedAgo <= ReportGraceSeconds))
                return "месть " + revenge + " окончена " + endedAgo.ToString("0") + " с назад";
            // Player 0 is always a doubt, even if the revenge target is also 0.
            if (playerId == 0 || revengeTarget != playerId) return "игрок " + playerId + " не цель мести " + revenge;
            return null;
        }

        // ---- стоимость и изъятие

        /// <summary>Заказной предмет Event Rewards при смерти остаётся у владельца.</summary>
        public static bool Takes(bool questItem) => !questItem;

        /// <summary>«2 предмета» / «3 предмета» / «11 предметов» — русский требует и падежей.</summary>
        public static string Items(int n)
        {
            // Teens 11–14 take the plural form whatever the last digit is. For example, 21 gives
            // "предмет", 22 "предмета" and 112 "предметов". Negative counts fall to "предметов".
            int n100 = n % 100, n10 = n % 10;
            string form = n100 >= 11 && n100 <= 14 ? "предметов"
                        : n10 == 1 ? "предмет"
                        : n10 >= 2 && n10 <= 4 ? "предмета"
                        : "предметов";
            return n.ToString() + " " + form;
        }

        /// <summary>Строка журнала о смерти от мести.</summary>
        public static string LogLine(string player, int items, int rewards, string doubt)
        {
            // A doubt is appended, not used as a reason to skip, so the loss is logged even when
            // the server disagrees.
            string s = "Морской дракон: " + player + " погиб от мести — инвентарь утрачен (" + Items(items);
            if (rewards > 0) s += ", из них наград Event Rewards " + rewards;
            s += ")";
            if (!string.IsNullOrEmpty(doubt)) s += "; сервер не подтверждает: " + doubt;
            return s + ".";
        }

        /// <summary>Строка отчёта, когда вещи переложены в надгробие для изъятия.</summary>
        public static string SeizeReportLine(string player, int items, int rewards, string grave, string doubt)
        {
            string s = "Морской дракон: " + player + " погиб от мести — вещи переложены в надгробие " + grave + " для изъятия (" + Items(items);
            if (rewards > 0) s += ", из них наград Event Rewards " + rewards;
            s += ")";
            if (!string.IsNullOrEmpty(doubt)) s += "; сервер не подтверждает: " + doubt;
            return s + ".";
        }
    }

    /// <summary>
    /// Один изъятый предмет в том виде, в каком его записывают.
    /// </summary>
    public sealed class SeizedItem
    {
        public int PrefabHash, Variant, X, Y, CustomCount;
        public long CrafterId;
        public bool Equipped;
        public string Prefab = "", CrafterName = "", RewardId = "";
        public int Stack = 1, Quality = 1;
    }
}
