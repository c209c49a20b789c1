namespace SeaDragon.Core
{
    /// <summary>На чём стоит игрок, как его видит дракон.</summary>
    public enum Boat
    {
        None,
        Ship,
        Raft
    }

    /// <summary>
    /// Правила освящённого плота «Пути»: когда плот считается, визит вдовы к нему,
    /// её реплика и удары с плота по мирной вдове.
    /// </summary>
    public static class RaftRules
    {
        // ---- the raft

        /// <summary>
        /// A Raft object counts only with a path-ship string; a missing key reads as empty, so an
        /// ordinary raft never counts.
        /// </summary>
        public static bool Consecrated(bool raft, string pathShip) => raft && !string.IsNullOrEmpty(pathShip);

        /// <summary>
        /// A ship wins over a raft when both are under the player. A raft counts only while
        /// Visits is on.
        /// </summary>
        public static Boat Seen(bool visits, bool onShip, bool onRaft)
        {
            if (onShip) return Boat.Ship;
            return visits && onRaft ? Boat.Raft : Boat.None;
        }

        public static bool IsVisit(Boat boat) => boat == Boat.Raft;

        // ---- who the dragon comes to

        /// <summary>A living player on a counted boat in open ocean; a raft makes it a visit.</summary>
        public static bool FlybyCandidate(bool dead, Boat boat, bool openOcean) => !dead && boat != Boat.None && openOcean;

        /// <summary>Revenge needs a ship: a raft is not a ship for it.</summary>
        public static bool RevengeCanStart(bool dead, Boat boat, bool openOcean) => !dead && boat == Boat.Ship && openOcean;

        /// <summary>
        /// A hit from the raft on a peaceful widow (flyby, visit, leaving; not revenge) counts for
        /// nothing: no striker, no revenge mark. With Visits off every hit counts as before.
        /// </summary>
        public static bool IgnoredStrike(bool visits, bool peaceful, bool hit, bool onRaft) => visits && peaceful && hit && onRaft;

        // ---- the visit

        /// <summary>
        /// One line per visit, when the widow has reached the raft: within the radius, or already
        /// turned to the exit (phase past 0) between two checks. A widow sent away says nothing.
        /// </summary>
        public static bool ShouldSpeak(bool visit, bool spoke, DragonMode mode, int phase, double distance, double radius) =>
            visit && !spoke && mode == DragonMode.Flyby && (phase != 0 || distance <= radius);

        /// <summary>Что вдова говорит гостям на плоту.</summary>
        public static readonly string[] Lines =
        {
            "Плот? В открытом море? Смело. Или глупо.",
            "Я думала, корабль. А это… дрова.",
            "Не бойся, смертный. Сегодня я только смотрю.",
            "Держись крепче — волны здесь выше твоих брёвен.",
            "Передай тем, кто на кораблях: я помню каждый удар.",
            "Твой плот освящён — не трону. Пока.",
        };

        /// <summary>
        /// A line other than the last one said, while there are two or more. A last of -1 (none
        /// yet) allows every line.
        /// </summary>
        public static int PickLine(double roll, int last)
        {
            int n = Lines.Length;
            if (n < 2 || last < 0 || last >= n) return DragonRules.Pick(n, roll);
            // The pick runs over the other n - 1 lines and steps over the last one.
            int i = DragonRules.Pick(n - 1, roll);
            return i >= last ? i + 1 : i;
        }

        /// <summary>The centre of the screen has no sender, so the widow is named.</summary>
        public static string CenterText(string text) => "Ледяная вдова: «" + text + "»";

        /// <summary>
        /// The same numbers with the visit's height and radius; the input is left as it was.
        /// </summary>
        public static FlightNumbers VisitNumbers(FlightNumbers n, double height, double radius) =>
            new FlightNumbers { Height = height, PassRadius = radius, LeaveDistance = n.LeaveDistance, Water = n.Water };
    }
}
