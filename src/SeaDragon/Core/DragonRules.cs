/*
 * Pure rules for a hunt-and-revenge cycle, checkable without a game world: times are seconds held
 * as doubles, while most settings are read in minutes or hours and converted here. The timing
 * helpers schedule the periodic check, and the revenge helpers add, expire, list and clear the
 * marks and cooldowns held in a DragonState. Started must run when a revenge begins, because
 * OnCooldown and Offend later read the LastRevenge time it writes. The kill helpers turn the
 * server's own health reads into a verdict, and the pool helpers split lists and pick indices
 * without repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SeaDragon.Core
{
    public static class DragonRules
    {
        public const string TrophyPrefab = "TrophySeaDragon";
        public const string DefaultDrops = "TrophySeaDragon:1:1:1,DragonTear:3:3:1";
        public const string DeedKind = "seadragon";
        public const int DeedTier = 4;
        public const string ChronicleKind = "hunt";

        // ---- timing

        public static bool CheckDue(double now, double nextCheckAt) => now >= nextCheckAt;

        /// <summary>
        /// CheckMinutes is floored at one, so a zero or negative setting cannot schedule a check on
        /// every tick; now=1000 with CheckMinutes=5 gives 1300.
        /// </summary>
        public static double NextCheck(double now, DragonSettings s) => now + Math.Max(1d, s.CheckMinutes) * 60d;

        /// <summary>Whatever is on disk, the next hunt is at most CheckMinutes away: a zero or a value
        /// too far in the future is replaced by a fresh check time.</summary>
        public static double Sane(double now, double nextCheckAt, DragonSettings s)
        {
            // The extra 60 seconds lets a stored time sit slightly past one fresh interval; with
            // now=1000 and CheckMinutes=5, 1360 is kept and 1361 is replaced by 1300.
            if (nextCheckAt <= 0d || nextCheckAt > NextCheck(now, s) + 60d) return NextCheck(now, s);
            return nextCheckAt;
        }

        /// <summary>
        /// Chance is clamped to [0,1], so chance 0 never passes and chance 1 passes for any roll
        /// below 1.
        /// </summary>
        public static bool Roll(double roll, double chance) => roll < Math.Max(0d, Math.Min(1d, chance));

        public static int Pick(int count, double roll)
        {
            if (count <= 0) return -1;
            // The Min on the next line keeps a roll of 1 or more in range: count 4, roll 0.99
            // gives 3, and roll 1.0 gives 4, which is clamped to 3; a negative roll gives 0.
            int i = (int)Math.Floor(Math.Max(0d, roll) * count);
            return Math.Min(count - 1, i);
        }

        // ---- revenge

        public static bool OnCooldown(DragonState state, long playerId, double now, DragonSettings s)
        {
            double last;
            // A player with no LastRevenge entry is never on cooldown; the clock runs from the
            // time Started stamped.
            return state.LastRevenge.TryGetValue(playerId, out last) && now - last < s.CooldownHours * 3600d;
        }

        public static OffenceResult Offend(DragonState state, long playerId, string name, double now, DragonSettings s, double roll)
        {
            // A player holds at most one mark, and an existing mark is reported before any
            // cooldown.
            if (state.Mark(playerId) != null) return OffenceResult.AlreadyMarked;
            if (OnCooldown(state, playerId, now, s)) return OffenceResult.Cooldown;
            // The two delay settings may come in either order, and lo is floored at zero; min 10
            // and max 5 give lo=5 and hi=10, so roll 0.5 gives 7.5 minutes and DueAt = now+450.
            double lo = Math.Max(0d, Math.Min(s.DelayMinMinutes, s.DelayMaxMinutes));
            double hi = Math.Max(lo, Math.Max(s.DelayMinMinutes, s.DelayMaxMinutes));
            double minutes = lo + (hi - lo) * Math.Max(0d, Math.Min(1d, roll));
            state.Marks.Add(new RevengeMark { PlayerId = playerId, Name = name ?? "", OffendedAt = now, DueAt = now + minutes * 60d });
            return OffenceResult.Marked;
        }

        /// <summary>
        /// Marks older than MarkHours, counted from the offence, are removed whether or not they
        /// fell due. Cooldowns older than CooldownHours are dropped too. Both selections are copied
        /// with ToList before removal, so neither collection changes while it is enumerated.
        /// </summary>
        public static List<RevengeMark> Expire(DragonState state, double now, DragonSettings s)
        {
            var dead = state.Marks.Where(m => now - m.OffendedAt >= s.MarkHours * 3600d).ToList();
            foreach (var m in dead) state.Marks.Remove(m);
            foreach (long id in state.LastRevenge.Where(c => now - c.Value >= s.CooldownHours * 3600d).Select(c => c.Key).ToList())
                state.LastRevenge.Remove(id);
            return dead;
        }

        /// <summary>
        /// Ties on DueAt are broken by player id, so the order stays stable between calls.
        /// </summary>
        public static List<RevengeMark> Due(DragonState state, double now) =>
            state.Marks.Where(m => m.DueAt <= now).OrderBy(m => m.DueAt).ThenBy(m => m.PlayerId).ToList();

        public static void Started(DragonState state, long playerId, double now)
        {
            // Clearing the player's marks and stamping LastRevenge together means that player
            // cannot be marked again until the cooldown passes.
            state.Marks.RemoveAll(m => m.PlayerId == playerId);
            state.LastRevenge[playerId] = now;
        }

        /// <summary>
        /// Checks run in a fixed order: offline, then dead, then ship, then timeout. offShipSince
        /// is state the caller keeps between ticks, with zero meaning aboard. The first tick off
        /// the ship only stamps it; with OffShipMinutes=2 and a stamp at 100, a tick at 219
        /// continues and one at 220 ends with LeftShip.
        /// </summary>
        public static RevengeEnd Verdict(double now, double startedAt, bool online, bool dead, bool onShip, ref double offShipSince, DragonSettings s)
        {
            if (!online) return RevengeEnd.OffenderGone;
            if (dead) return RevengeEnd.OffenderDead;
            if (onShip) offShipSince = 0d;
            else if (offShipSince <= 0d) offShipSince = now;
            else if (now - offShipSince >= s.OffShipMinutes * 60d) return RevengeEnd.LeftShip;
            return now - startedAt >= s.FightMinutes * 60d ? RevengeEnd.TimeOut : RevengeEnd.None;
        }

        /// <summary>
        /// FlybySeconds is compared in seconds as it stands, unlike the minute-based settings.
        /// </summary>
        public static bool FlybyExpired(double now, double startedAt, DragonSettings s) => now - startedAt >= s.FlybySeconds;

        /// <summary>
        /// leftAt of zero or below means the leave has not begun, so it never counts as expired.
        /// </summary>
        public static bool LeaveExpired(double now, double leftAt, DragonSettings s) => leftAt > 0d && now - leftAt >= s.LeaveSeconds;

        /// <summary>
        /// Any other value, including None, gives an empty string.
        /// </summary>
        public static string EndText(RevengeEnd end)
        {
            switch (end)
            {
                case RevengeEnd.OffenderGone: return "обидчик вышел из игры";
                case RevengeEnd.OffenderDead: return "обидчик погиб";
                case RevengeEnd.LeftShip: return "обидчик сошёл с корабля";
                case RevengeEnd.TimeOut: return "бой затянулся";
                default: return "";
            }
        }

        // ---- the kill

        /// <summary>Judged ONLY from the server's two reads of the dragon's OWN max health and lowest health.</summary>
        public static double DamageShare(double maxHealth, double lowest)
        {
            // A NaN lowest means health was never read, which gives no share; a negative lowest
            // counts as zero. With max 1000 and lowest 250, the share is 0.75.
            if (maxHealth <= 0d || double.IsNaN(lowest)) return 0d;
            return Math.Max(0d, Math.Min(1d, (maxHealth - Math.Max(0d, lowest)) / maxHealth));
        }

        /// <summary>The owner's own report, arriving within the window after its own 0-health read.</summary>
        public static bool DeathConfirmed(double now, double reportAt, double reportSeconds, bool zeroHealthSeen) =>
            zeroHealthSeen || (reportAt > 0d && now >= reportAt && now - reportAt <= Math.Max(1d, reportSeconds));

        /// <summary>Why the fight the server watched did NOT have the shape of a fight — null
        /// when it did. Two things count against a give-away, both read off the server's own copy of the
        /// health bar: how many times it went down, and how long that took.</summary>
        public static string NotGradualReason(HealthTrack track, double deathAt, int minSteps, double minSeconds)
        {
            // A null track counts as zero steps and zero seconds, so it fails any positive
            // threshold. A threshold of zero or below turns its test off. With minSteps 3 and one
            // step seen, one reason is returned.
            int steps = track != null ? track.Steps : 0;
            double fight = track != null ? track.FightSeconds(deathAt) : 0d;
            var misses = new List<string>();
            if (minSteps > 0 && steps < minSteps)
                misses.Add("снижений здоровья по данным сервера " + steps + " из " + minSteps + " нужных");
            if (minSeconds > 0d && fight + 1e-6 < minSeconds)
                misses.Add("от первого урона до смерти " + fight.ToString("0.#", CultureInfo.InvariantCulture)
                    + " с из " + minSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " нужных");
            return misses.Count == 0 ? null : string.Join(", ", misses.ToArray());
        }

        /// <summary>
        /// The first failed check decides, in order: confirmed, cheated, gradual, damage, hunters.
        /// minDamageShare is clamped to [0,1], and 1e-9 lets a share exactly at the minimum pass; a
        /// share of 0.4 against 0.5 gives LittleDamage.
        /// </summary>
        public static KillVerdict Judge(bool confirmed, bool cheated, bool gradual, double damageShare, double minDamageShare, int hunters)
        {
            if (!confirmed) return KillVerdict.NotConfirmed;
            if (cheated) return KillVerdict.Cheated;
            if (!gradual) return KillVerdict.NotGradual;
            if (damageShare + 1e-9 < Math.Max(0d, Math.Min(1d, minDamageShare))) return KillVerdict.LittleDamage;
            return hunters > 0 ? KillVerdict.Victory : KillVerdict.NoHunters;
        }

        /// <summary>Who is still the hunter when the verdict is read: in the game, alive, near the dragon.</summary>
        public static bool Credited(bool online, bool dead, double distance, double maxDistance) =>
            online && !dead && (maxDistance <= 0d || distance <= maxDistance);

        /// <summary>
        /// Any other value gives an empty string.
        /// </summary>
        public static string VerdictText(KillVerdict v)
        {
            switch (v)
            {
                case KillVerdict.Victory: return "победа";
                case KillVerdict.NotConfirmed: return "смерть не подтверждена (нет отчёта владельца о гибели и нулевого здоровья) — объект удалён, а не убит";
                case KillVerdict.Cheated: return "у дракона флаг читов игры (режим бога, полёт, читерский предмет)";
                case KillVerdict.LittleDamage: return "сервер не видел существенного урона";
                case KillVerdict.NoHunters: return "рядом нет живых ударивших в игре";
                case KillVerdict.NotGradual: return "сервер не видел постепенного снижения здоровья";
                default: return "";
            }
        }

        // ---- pools

        /// <summary>A list split on comma, semicolon or whitespace.</summary>
        public static string[] Pool(string text)
        {
            // Null gives an empty array, and empty entries are dropped, so ",, a" yields one
            // element.
            return (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Distinct indices: a partial shuffle with no repeats until the pool runs out.
        /// <paramref name="next"/> returns an integer in [0, max).</summary>
        public static int[] PickDistinct(int poolLength, int count, Func<int, int> next)
        {
            // Each run of poolLength picks is a fresh partial Fisher–Yates pass, so an index
            // repeats only after the pool is used up. With pool 3 and count 5, picks 0–2 are a
            // permutation, and picks 3–4 are two distinct indices from a new one.
            if (poolLength <= 0 || count <= 0) return new int[0];
            var result = new int[count];
            int[] order = null;
            for (int i = 0; i < count; i++)
            {
                int pos = i % poolLength;
                if (pos == 0)
                {
                    order = new int[poolLength];
                    for (int k = 0; k < poolLength; k++) order[k] = k;
                }
                // next's result is clamped, so j always lies in [pos, poolLength-1] even if the
                // generator returns out of range.
                int j = pos + Math.Max(0, Math.Min(poolLength - pos - 1, next(poolLength - pos)));
                int tmp = order[pos]; order[pos] = order[j]; order[j] = tmp;
                result[i] = order[pos];
            }
            return result;
        }

        /// <summary>Where one copy of the hunt is known from — its start time, plus a number when the
        /// pool asked for more than one.</summary>
        public static string Reason(double startedAt, int n) =>
            "seadragon:" + ((long)startedAt).ToString(CultureInfo.InvariantCulture) + (n > 1 ? "/" + n.ToString(CultureInfo.InvariantCulture) : "");

        /// <summary>
        /// The minutes are rounded up, so 61 seconds gives "2" and zero or negative seconds give
        /// "0".
        /// </summary>
        public static string Minutes(double seconds) => Math.Max(0d, Math.Ceiling(seconds / 60d)).ToString("0", CultureInfo.InvariantCulture);
    }
}
