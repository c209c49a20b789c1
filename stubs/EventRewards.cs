// Stand-in for Event Rewards, another mod the plug-in finds by name, which is not served here. Its
// one called member queues a reward card for a player, shows it as a line the player would see and
// returns null, as the mod does for a card it accepts. Not that mod's code.
using System.Collections.Generic;

namespace EventRewards
{
    public static class ExternalRewards
    {
        // The cards queued for each player, in the order given.
        public static readonly Dictionary<long, List<string>> Queued = new Dictionary<long, List<string>>();

        public static string Enqueue(long playerId, string card, string reason)
        {
            if (!Queued.TryGetValue(playerId, out List<string> cards)) Queued[playerId] = cards = new List<string>();
            cards.Add(card);
            Shown.Lines.Add("[награда] игроку " + playerId + ": " + card + " (" + reason + ")");
            return null;
        }
    }
}
