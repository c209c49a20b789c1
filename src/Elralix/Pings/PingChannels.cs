/*
 * Builds the text shown on server channel pings and picks a stable sender id for each channel.
 * Senders join the non-blank parts of a ping with the separator and may leave the distance token
 * in place. The receiving side calls Expand to put in its own distance, or to drop that part when
 * it has none. SenderId hashes the channel key and keeps remixing until the caller's predicate
 * accepts an id, so the same key gives the same id while the set of taken ids stays the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elralix.Pings
{
    /// <summary>
    /// Текст пинга серверного канала (расстояние, время, части через разделитель)
    /// и id отправителя, который получается из имени канала.
    /// </summary>
    public static class PingChannels
    {
        // FNV-1a по UTF-16: имя канала сводится к этому хэшу.
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        const ulong Golden = 0x9E3779B97F4A7C15UL;
        const int MaxSteps = 1000;

        /// <summary>Марка в тексте пинга, на место которой встаёт расстояние.</summary>
        public const string DistToken = "{dist}";

        /// <summary>Разделитель частей текста пинга.</summary>
        public const string Separator = " · ";

        static CultureInfo Invariant => CultureInfo.InvariantCulture;

        /// <summary>
        /// Расстояние одним числом: «850 м» до километра, после — «1,2 км».
        /// </summary>
        public static string Distance(double metres)
        {
            // Invalid or negative input is shown as "0 м" instead of failing.
            if (double.IsNaN(metres) || double.IsInfinity(metres) || metres < 0) metres = 0;
            double m = Math.Round(metres, MidpointRounding.AwayFromZero);
            // Rounding comes first, so 999.6 becomes 1000 and falls through to kilometres, giving
            // "1 км" instead of "1000 м"; 1234 gives "1,2 км".
            if (m < 1000) return m.ToString("0", Invariant) + " м";
            double km = Math.Round(metres / 1000.0, 1, MidpointRounding.AwayFromZero);
            return Comma(km) + " км";
        }

        /// <summary>
        /// Время в пути: «2 мин», «1,5 ч». Секунды не показываются, меньше минуты — «1 мин».
        /// </summary>
        public static string Minutes(double seconds)
        {
            // Negative seconds count as zero; from 120 minutes on the value is shown in hours, so
            // 7200 s gives "2 ч".
            double minutes = Math.Max(0, seconds) / 60.0;
            if (minutes >= 120) return Comma(Math.Round(minutes / 60.0, 1, MidpointRounding.AwayFromZero)) + " ч";
            // The tiny subtraction keeps an exact whole minute from being pushed up by float
            // noise; 90 s rounds up to "2 мин", and anything under a minute, even zero, shows "1
            // мин".
            double m = Math.Max(1, Math.Ceiling(minutes - 1e-9));
            return m.ToString("0", Invariant) + " мин";
        }

        /// <summary>Непустые части текста, обрезанные и соединённые разделителем.</summary>
        public static string Detail(params string[] parts)
        {
            if (parts == null) return "";
            var kept = new List<string>();
            foreach (string p in parts)
                if (!string.IsNullOrWhiteSpace(p)) kept.Add(p.Trim());
            return string.Join(Separator, kept.ToArray());
        }

        /// <summary>
        /// Марку расстояния в тексте принятого пинга заменяет числом. Без числа марка
        /// убирается вместе с опустевшей частью.
        /// </summary>
        public static string Expand(string detail, double metres)
        {
            if (string.IsNullOrWhiteSpace(detail)) return "";
            string dist = double.IsNaN(metres) ? "" : Distance(metres);
            // Splitting on the separator lets Detail drop a part that only the token filled:
            // "{dist} · Босс" with NaN metres becomes "Босс".
            return Detail(detail.Replace(DistToken, dist).Split(new[] { Separator }, StringSplitOptions.None));
        }

        // одна десятая с запятой: «1,2 км», «1 км», «2,5 ч».
        static string Comma(double value) => value.ToString("0.#", Invariant).Replace('.', ',');

        /// <summary>Ключ канала: «мод.вид:id».</summary>
        public static string Key(string mod, string kind, string id) => $"{mod}.{kind}:{id}";

        /// <summary>
        /// FNV-1a по UTF-16 → mix64 → неотрицательный id. Ноль и занятые id пропускаются
        /// следующим шагом перемешивания; за <see cref="MaxSteps"/> шагов без свободного id — исключение.
        /// </summary>
        public static long SenderId(string channelKey, Func<long, bool> taken)
        {
            ulong h = Mix(Fnv(channelKey ?? ""));
            for (int n = 0; n < MaxSteps; n++)
            {
                // Only the low 63 bits are kept, so the id is never negative; zero or a taken id
                // moves on to the next remix of the hash.
                long id = (long)(h & long.MaxValue);
                if (id != 0 && (taken == null || !taken(id))) return id;
                h = Mix(h + Golden);
            }
            throw new InvalidOperationException(
                $"Каналы пингов: для «{channelKey}» нет свободного id за {MaxSteps} шагов.");
        }

        static ulong Fnv(string s)
        {
            ulong h = FnvOffset;
            foreach (char c in s)
            {
                // Both bytes of each UTF-16 char are hashed, low byte first, so characters beyond
                // the first 256 still change the result.
                h = (h ^ (byte)(c & 0xFF)) * FnvPrime;
                h = (h ^ (byte)(c >> 8)) * FnvPrime;
            }
            return h;
        }

        static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
