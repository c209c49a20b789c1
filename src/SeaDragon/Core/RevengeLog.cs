using System.Collections.Generic;

namespace SeaDragon.Core
{
    /// <summary>Одна месть, как её видел сервер: дракон, цель, соединения цели и время.</summary>
    public sealed class RevengeEntry
    {
        public DragonRef Dragon;
        public long Player;
        public string Name = "";
        /// <summary>StartedAt and EndedAt are on the real clock, the ticks on the network clock.</summary>
        public double StartedAt, EndedAt;
        public long StartTicks, EndTicks;
        public bool Ended;
        /// <summary>Set for the made-up revenge of dragon testgrave.</summary>
        public bool Test;
        /// <summary>Peer ids the target was seen on while the revenge ran; a reconnect adds one.</summary>
        public readonly HashSet<long> Peers = new HashSet<long>();
    }

    /// <summary>
    /// Мести с запуска сервера. Журнал живёт только в памяти: после перезапуска прежние мести
    /// неизвестны, и их надгробия не изымаются.
    /// </summary>
    public sealed class RevengeLog
    {
        /// <summary>An ended revenge is kept this long for graves still on their way to the server.</summary>
        public const double KeepSeconds = 600d;

        private readonly List<RevengeEntry> _entries = new List<RevengeEntry>();

        public RevengeEntry Start(DragonRef dragon, long player, string name, double now, long ticks)
        {
            // A second start for the same dragon replaces the first.
            _entries.RemoveAll(x => x.Dragon.Same(dragon));
            RevengeEntry e = new RevengeEntry { Dragon = dragon, Player = player, Name = name ?? "", StartedAt = now, StartTicks = ticks };
            _entries.Add(e);
            return e;
        }

        /// <summary>An empty ref finds nothing, because Same is false for it.</summary>
        public RevengeEntry Find(DragonRef dragon) => _entries.Find(x => x.Dragon.Same(dragon));

        public void Peer(DragonRef dragon, long peer) => Find(dragon)?.Peers.Add(peer);

        public void End(DragonRef dragon, double now, long ticks)
        {
            RevengeEntry e = Find(dragon);
            // Only the first end counts.
            if (e == null || e.Ended) return;
            e.Ended = true;
            e.EndedAt = now;
            e.EndTicks = ticks;
        }

        /// <summary>Live revenges stay; ended ones go after KeepSeconds.</summary>
        public void Prune(double now) => _entries.RemoveAll(x => x.Ended && now - x.EndedAt > KeepSeconds);
    }
}
