/*
 * Holds the dragon's tunable values as public mutable fields with defaults; the suffix of each
 * name gives its unit in minutes, seconds or hours, and `Chance` has none.
 */
namespace SeaDragon.Core
{
    /// <summary>
    /// Глобальные настройки морского дракона.
    /// </summary>
    public sealed class DragonSettings
    {
        public double CheckMinutes = 60;
        public double Chance = 0.5;
        public double FlybySeconds = 180;
        public double DelayMinMinutes = 10;
        public double DelayMaxMinutes = 20;
        public double MarkHours = 24;
        public double CooldownHours = 24;
        public double FightMinutes = 10;
        public double OffShipMinutes = 2;
        public double LeaveSeconds = 60;
    }
}
