namespace SeaDragon.Core
{
    /// <summary>Which dragon is in which revenge. The dragon's own numeric id is not globally unique,
    /// so it is paired with the user part of its network id.</summary>
    public struct DragonRef
    {
        public long User;
        public uint Id;
        public DragonRef(long user, uint id) { User = user; Id = id; }
        /// <summary>
        /// User 0 with Id 0 means no dragon. Same is false for it, even against another empty ref.
        /// </summary>
        public bool IsNone => User == 0 && Id == 0;
        public bool Same(DragonRef other) => !IsNone && User == other.User && Id == other.Id;
        public override string ToString() => User + ":" + Id;
    }

    /// <summary>The standing answer the plugin has heard from its server: which dragon is in a
    /// revenge, and which player is its target.</summary>
    public sealed class RevengeConfirmation
    {
        /// <summary>When the last word was heard. An answer older than 20 seconds no longer holds.</summary>
        public double ReceivedAt = double.NegativeInfinity;
        public DragonRef Dragon;
        public long Target;

        /// <summary>Store it. Returns what changed, for the log — null when nothing did.</summary>
        public string Accept(DragonRef dragon, long target, double now)
        {
            // An empty dragon or a zero target means the server withdrew the revenge. A log text
            // comes back only if something was held.
            if (dragon.IsNone || target == 0)
            {
                bool had = !Dragon.IsNone;
                Clear();
                return had ? "снято сервером" : null;
            }
            bool same = Dragon.Same(dragon) && Target == target;
            // ReceivedAt is refreshed even when nothing changed, so a repeated word keeps the
            // answer fresh.
            Dragon = dragon; Target = target; ReceivedAt = now;
            return same ? null : "подтверждено сервером: дракон " + dragon + ", цель " + target;
        }

        /// <summary>
        /// NegativeInfinity makes a cleared answer stale for any time.
        /// </summary>
        public void Clear() { Dragon = default; Target = 0; ReceivedAt = double.NegativeInfinity; }

        /// <summary>Has a fresh word arrived that says THIS dragon is in a revenge against THIS player?
        /// <paramref name="attacker"/> is the dragon doing the killing.</summary>
        public bool Holds(DragonRef attacker, long victimId, double now) =>
            !Dragon.IsNone && Dragon.Same(attacker) && Target != 0 && Target == victimId
            && now >= ReceivedAt && now - ReceivedAt <= 20;
    }
}
