/*
 * Gives the current real time as UTC seconds since the Unix epoch and moves stamps taken on the
 * world's game clock onto that scale, so stamps of both kinds can be compared. A stamp counts as
 * game time only when it is positive and below the limit; zero, negatives and larger values pass
 * through unchanged.
 */
using System;

namespace Elralix.Clock
{
    /// <summary>
    /// Настоящее время реального мира в секундах UTC и перевод в эту шкалу отметок,
    /// записанных по игровым часам мира.
    /// </summary>
    public static class RealClock
    {
        /// <summary>Единый UTC-эпох для всех отметок.</summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Реальное настоящее: число всегда в UTC, шкала однородна.</summary>
        public static double Now => (DateTime.UtcNow - Epoch).TotalSeconds;

        /// <summary>Граница шкал: положительные отметки меньше неё считаются игровым временем мира.</summary>
        public const double WorldClockLimit = 1_000_000_000d;

        /// <summary>Отметка положительна и меньше <see cref="WorldClockLimit"/> — значит, она по игровым часам.</summary>
        public static bool IsWorldTime(double t) => t > 0 && t < WorldClockLimit;

        /// <summary>
        /// Игровую отметку переносит в реальную шкалу с тем же отставанием от настоящего;
        /// отметки другой шкалы возвращает как есть.
        /// </summary>
        public static double FromWorld(double t, double worldNow, double realNow)
        {
            if (!IsWorldTime(t)) return t;
            // The stamp keeps its lag behind the present: with t 500, worldNow 1500 and realNow
            // 2,000,000,000 the result is 1,999,999,000.
            return realNow - (worldNow - t);
        }
    }
}
