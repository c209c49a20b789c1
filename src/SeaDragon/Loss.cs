/*
 * Takes a player's inventory for the dragon when the dragon kills them and LossRules agrees. The
 * OnDeath prefix runs Decide, which checks the last hit's attacker against the dragon prefab and
 * the server's revenge confirmation, and on a seize verdict stores Pending and Dragon. The
 * TombStone.Setup postfix then captures the grave made in that death as Grave. The OnDeath
 * finalizer calls Finish, which moves the taken items into an owned grave, tags its ZDO, removes
 * the death pin, shows a message and reports to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    internal static class Loss
    {
        /// <summary>
        /// Used in HarmonyAfter so the finalizer runs after that mod's OnDeath patches.
        /// </summary>
        internal const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";

        private const string RewardKey = "elralix.EventRewards.id"; // метка награды Event Rewards
        /// <summary>
        /// Pending and Dragon hold the victim and the killer's ZDOID between the OnDeath prefix and
        /// the finalizer; Pending also gates OnSetup.
        /// </summary>
        internal static Player Pending;
        internal static ZDOID Dragon;
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> ItemList = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        private static readonly AccessTools.FieldRef<Inventory, int> Height = AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Found by reflection; if the method is absent, the invocations in Seize do nothing.
        /// </summary>
        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        internal static TombStone Grave;

        /// <summary>
        /// Seconds since the client started, the clock that confirmations are stored and checked
        /// against.
        /// </summary>
        private static double ClientNow => UnityEngine.Time.realtimeSinceStartup;
        internal static readonly RevengeConfirmation Confirmation = new RevengeConfirmation();

        internal static DragonRef Ref(ZDOID id) => new DragonRef(id.UserID, id.ID);

        internal static void OnConnection(ZNet net, ZNetPeer peer)
        {
            // Only clients register, and the handler is bound to this connection's own ZRpc;
            // earlier confirmations are dropped on each new connection.
            if (net == null || net.IsServer() || (object)(peer?.m_rpc) == null) return;

            Confirmation.Clear();
            var registered = peer.m_rpc;
            registered.Register(DragonKeys.RevengeRpc, (ZRpc rpc, ZPackage pkg) => OnRevengeRpc(registered, rpc, pkg));
        }

        private static void OnRevengeRpc(ZRpc registered, ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var server = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
                // The call is rejected unless it arrives on the connection it was registered for
                // and that connection is the current server peer; on a server, or with no server
                // peer, it is always rejected.
                if (!ReferenceEquals(rpc, registered) || server == null || !ReferenceEquals(server.m_rpc, rpc))
                {
                    Plugin.Log.LogWarning("Морской дракон: подтверждение мести не с соединения сервера — отклонено.");
                    return;
                }

                var version = pkg.ReadInt();
                if (version != DragonKeys.RevengeRpcVersion)
                {
                    Plugin.Log.LogWarning($"Морской дракон: подтверждение мести версии {version} — отклонено.");
                    return;
                }

                var dragonId = pkg.ReadZDOID();
                var playerId = pkg.ReadLong();
                var self = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                // A confirmation naming another player is refused; a none dragon ID skips this
                // check and goes to Accept as is.
                if (!dragonId.IsNone() && playerId != self)
                {
                    Plugin.Log.LogWarning($"Морской дракон: подтверждение мести для игрока {playerId}, а не для {self} — отклонено.");
                    return;
                }

                var origin = Confirmation.Accept(Ref(dragonId), playerId, ClientNow);
                if (origin != null) Plugin.Log.LogInfo("Морской дракон: месть " + origin + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: подтверждение мести: " + e.Message);
            }
        }

        // Решение — до того, как инвентарь сгорел вместе с игроком
        internal static void Decide(Player player, ZNetView view)
        {
            // Cleared first so state from an earlier death cannot carry over when this call
            // returns early.
            Pending = null;
            Grave = null;
            // Only the local player's own death, on a view this peer owns, is judged.
            if (player == null || player != Player.m_localPlayer || view == null || !view.IsValid() || !view.IsOwner() || ZDOMan.instance == null)
                return;

            var hit = LastHit(player);
            var attacker = hit != null ? hit.m_attacker : ZDOID.None;
            var zdo = attacker.IsNone() ? null : ZDOMan.instance.GetZDO(attacker);

            // Убил ли наш дракон: префаб того, кто нанёс последний удар.
            bool ours = zdo != null && zdo.GetPrefab() == Prefab.Hash;
            long playerId = player.GetPlayerID();
            // Confirmation is consulted only when the killer matches the dragon prefab; otherwise
            // distance is NaN.
            bool confirmed = ours && Confirmation.Holds(Ref(attacker), playerId, ClientNow);
            double distance = ours ? Vector3.Distance(player.transform.position, zdo.GetPosition()) : double.NaN;
            // LossRules turns the setting, the killer check, the dragon's mode and target, the
            // victim, the confirmation and the distance into one verdict.
            var verdict = LossRules.OnDeath(DragonConfig.LoseInventoryOnDeath.Value, ours, ours ? DragonKeys.ModeOf(zdo) : default(DragonMode),
                ours ? zdo.GetLong(DragonKeys.Target) : 0L, playerId, confirmed, distance);
            if (ours)
            {
                string seen = Confirmation.Dragon.IsNone
                    ? "подтверждения сервера нет"
                    : $"сервер подтвердил {Confirmation.Dragon} {ClientNow - Confirmation.ReceivedAt:0.#} с назад";
                Plugin.Log.LogInfo($"Морской дракон: {player.GetPlayerName()} погиб от вдовы {attacker} "
                    + $"({DragonKeys.ModeOf(zdo)}, {distance:0} м; {seen}) — " + LossRules.VerdictText(verdict) + ".");
            }

            // Only a seize verdict arms the finalizer; any other verdict leaves Pending null and
            // the death runs as usual.
            if (verdict == LossVerdict.Seize)
            {
                Pending = player;
                Dragon = attacker;
            }
        }

        internal static void OnSetup(TombStone grave)
        {
            // Надгробие, созданное во время этой смерти: в него и переложим вещи.
            if (Pending != null && grave != null) Grave = grave;
        }

        internal static void Finish(Player player)
        {
            TombStone grave = null;
            int items = 0, rewards = 0;
            try
            {
                // If Seize throws, the grave stays as the game left it, and no pin removal,
                // message or report follows.
                grave = Seize(player, out items, out rewards);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: изъятие вещей — надгробие остаётся обычным: " + e);
                return;
            }

            // ZDOID.None is reported when there was nothing to take.
            var graveId = grave != null ? grave.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
            Plugin.Log.LogInfo(grave != null
                ? "Морской дракон: месть — вещи переложены в надгробие " + graveId + " для сервера ("
                    + LossRules.Items(items) + ", наград Event Rewards " + rewards + ")."
                : "Морской дракон: месть — изымать нечего, инвентарь пуст.");

            try { RemoveDeathPin(player.transform.position); }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: метка смерти: " + e.Message); }

            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Ледяная вдова забрала всё, что было при вас", 0, null, false, true); }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: сообщение об утрате: " + e.Message); }

            Report(player, items, rewards, graveId);
        }

        // Перекладывает изымаемые вещи в надгробие и помечает его ZDO для сервера.
        private static TombStone Seize(Player player, out int items, out int rewards)
        {
            items = rewards = 0;
            var inv = player.GetInventory();

            // Что забирать, решает LossRules по признаку квестового предмета
            var taken = ItemList(inv).Where(i => i != null && LossRules.Takes(i.m_shared.m_questItem)).ToList();
            // Taken items are unequipped first so the player no longer wears what moves into the
            // grave.
            foreach (var item in taken) { player.UnequipItem(item, false); item.m_equipped = false; }

            // Надгробие этой смерти годится, только если мы им владеем: без владения запись в ZDO не ляжет.
            TombStone grave = null;
            if (Grave != null)
            {
                var owner = Grave.GetComponent<ZNetView>();
                // A captured grave owned by another peer is ignored, since only the owner's ZDO
                // writes take effect.
                if (owner != null && owner.IsValid() && owner.IsOwner()) grave = Grave;
            }

            // Своего надгробия нет, а забирать есть что — создаём его тем же префабом.
            if (grave == null && taken.Count > 0)
            {
                // The new grave receives the inventory through MoveInventoryToGrave, so the taken
                // list is cleared and nothing is placed twice.
                var obj = UnityEngine.Object.Instantiate(player.m_tombstone, player.GetCenterPoint(), player.transform.rotation);
                obj.GetComponent<Container>().GetInventory().MoveInventoryToGrave(inv);
                grave = obj.GetComponent<TombStone>();
                var profile = Game.instance.GetPlayerProfile();
                grave.Setup(profile.GetName(), profile.GetPlayerID());
                taken.Clear(); // перенесены с остальным
            }
            // With no owned grave and nothing to take, it returns null, which Finish reports as an
            // empty inventory.
            if (grave == null) return null;

            var box = grave.GetComponent<Container>().GetInventory();
            var left = ItemList(inv);
            foreach (var item in taken)
            {
                // Each taken item is removed from the player's list directly and put into the
                // grave through Place.
                left.Remove(item);
                Place(box, item);
            }

            // Both inventories are notified of the direct list edits above.
            Changed?.Invoke(inv, new object[] { false, false });
            Changed?.Invoke(box, new object[] { false, false });

            // Counts every item in the grave, including any already there, and counts as rewards
            // those carrying a non-empty Event Rewards ID.
            foreach (var item in box.GetAllItems())
            {
                items++;
                if (item.m_customData != null && item.m_customData.TryGetValue(RewardKey, out var id) && !string.IsNullOrEmpty(id)) rewards++;
            }

            var zdo = grave.GetComponent<ZNetView>().GetZDO();
            var pkg = new ZPackage();
            // The grave's contents are serialised into its items entry, so the ZDO holds the moved
            // items along with the victim, the dragon and the seizure time in ticks.
            box.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            zdo.Set(DragonKeys.SeizedPlayer, player.GetPlayerID());
            zdo.Set(DragonKeys.SeizedName, player.GetPlayerName());
            zdo.Set(DragonKeys.SeizedDragonUser, Dragon.UserID);
            zdo.Set(DragonKeys.SeizedDragonId, (int)Dragon.ID);
            zdo.Set(DragonKeys.SeizedItems, items);
            zdo.Set(DragonKeys.Seized, ZNet.instance.GetTime().Ticks);
            return grave;
        }

        // На прежнюю ячейку, если свободна; иначе куда примет инвентарь; иначе за сеткой, чтобы вещь не пропала.
        private static void Place(Inventory grave, ItemDrop.ItemData item)
        {
            // For example, an item at 3,1 in an 8 by 4 grave whose cell 3,1 is empty is appended
            // with its position unchanged.
            var at = item.m_gridPos;
            var list = ItemList(grave);
            if (at.x >= 0 && at.y >= 0 && at.x < grave.GetWidth() && at.y < grave.GetHeight()
                && grave.GetItemAt(at.x, at.y) == null)
            {
                list.Add(item);
                return;
            }
            // Returns if AddItem accepted the item, if its stack dropped to zero, or if it is
            // already in the list; only a remainder falls through.
            if (grave.AddItem(item) || item.m_stack <= 0 || list.Contains(item)) return;

            // Места нет: первая свободная ячейка в строках ниже сетки.
            int height = Height(grave);
            // Starts at the first row past m_height and goes on without a bound, so a free cell is
            // always found: in a full 8 by 4 grave the item lands at 0,4 and the next one at 1,4.
            for (int row = height; ; row++)
            {
                for (int x = 0; x < grave.GetWidth(); x++)
                {
                    if (grave.GetItemAt(x, row) != null) continue;
                    item.m_gridPos = new Vector2i(x, row);
                    list.Add(item);
                    Plugin.Log.LogWarning($"Морской дракон: в надгробии нет места — {item.m_shared.m_name} в ячейке {x},{row} за сеткой.");
                    return;
                }
            }
        }

        // Убрать метку смерти у места гибели.
        private static void RemoveDeathPin(Vector3 at)
        {
            var map = Minimap.instance;
            if (map == null) return;
            // Matches death pins within one metre on XZ and removes only the last of them.
            var pin = Pins(map).Where(p => p != null && p.m_type == Minimap.PinType.Death && Utils.DistanceXZ(p.m_pos, at) < 1f).LastOrDefault();
            if (pin != null) map.RemovePin(pin); // последняя — метка этой смерти
        }

        private static void Report(Player player, int items, int rewards, ZDOID grave)
        {
            try
            {
                if (ZNet.instance == null) return;
                var pkg = new ZPackage();
                // The package holds the version, the dragon ZDOID, the item count, the reward
                // count and the grave ZDOID, in that order.
                pkg.Write(DragonKeys.LossRpcVersion);
                pkg.Write(Dragon);
                pkg.Write(items);
                pkg.Write(rewards);
                pkg.Write(grave);

                if (ZNet.instance.IsServer())
                {
                    // On the server the package is rewound and handed straight to the handler,
                    // with no RPC.
                    pkg.SetPos(0);
                    DragonHost.OnLossReport(player.GetPlayerName(), player.GetPlayerID(), pkg);
                }
                else
                    ZNet.instance.GetServerPeer()?.m_rpc?.Invoke(DragonKeys.LossRpc, pkg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: отчёт об утрате: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class RevengeRpcPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try { Loss.OnConnection(__instance, peer); }
            catch (Exception e) { Plugin.Log.LogError("Морской дракон: регистрация подтверждения мести: " + e); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class LossOnDeathPatch
    {
        /// <summary>
        /// First priority puts the decision ahead of other OnDeath prefixes.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ZNetView ___m_nview)
        {
            try { Loss.Decide(__instance, ___m_nview); }
            catch (Exception e) { Loss.Pending = null; Plugin.Log.LogError("Морской дракон: смерть игрока: " + e); }
        }

        /// <summary>
        /// Last priority and ordering after the equipment mod let other OnDeath patches finish
        /// before items are seized.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(Loss.EaqsGuid)] // после EquipmentAndQuickSlots
        private static Exception Finalizer(Player __instance, Exception __exception)
        {
            try
            {
                // ReferenceEquals makes the finalizer act only on the same player that Decide
                // armed.
                if (Loss.Pending != null && ReferenceEquals(Loss.Pending, __instance)) Loss.Finish(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: изъятие вещей: " + e);
            }
            finally
            {
                Loss.Pending = null;
                Loss.Grave = null;
            }
            // The original exception, if any, is passed on unchanged.
            return __exception;
        }
    }

    // Запомнить надгробие, созданное при этой смерти.
    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class LossTombStoneSetupPatch
    {
        private static void Postfix(TombStone __instance)
        {
            try { Loss.OnSetup(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: надгробие: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Hands the scene to Prefab.Register after ZNetScene.Awake has run.
        /// </summary>
        private static void Postfix(ZNetScene __instance) { Prefab.Register(__instance); }
    }
}
