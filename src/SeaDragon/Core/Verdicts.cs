namespace SeaDragon.Core
{
    /// <summary>Зачем дракон прилетел; хранится в ZDO числом.</summary>
    public enum DragonMode { Flyby = 0, Revenge = 1, Leaving = 2 }

    /// <summary>Фаза облёта: подлёт к станции или уход после пролёта.</summary>
    public enum FlightPhase { Approach = 0, Departing = 1 }

    /// <summary>Итог проверки гибели дракона (DragonRules.Judge).</summary>
    public enum KillVerdict { Victory, Cheated, LittleDamage, NoHunters, NotConfirmed, NotGradual }

    /// <summary>Итог отметки обидчика (DragonRules).</summary>
    public enum OffenceResult { Marked, AlreadyMarked, Cooldown }

    /// <summary>Чем кончилась месть; None — месть идёт.</summary>
    public enum RevengeEnd { None = 0, LeftShip, OffenderDead, OffenderGone, TimeOut }

    /// <summary>
    /// Что делать с вещами погибшего (LossRules.OnDeath). Lose and Seize are one verdict: the
    /// confirmed target's items are seized into the tombstone.
    /// </summary>
    public enum LossVerdict { Lose, Seize = Lose, Disabled, NotConfirmed, NotRevenge, NotTarget, NotWidow, TooFar }
}
