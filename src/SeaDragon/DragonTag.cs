/*
 * Marks a dragon instance and keeps two static lookups, one by Character and one by MonsterAI, so
 * patches can tell whether a creature is a dragon. Awake fills both lookups and subscribes to
 * damage and aggravation, and OnDestroy removes the entries. A counted player hit, aggravation and
 * the Leave RPC all end in DragonKeys.SetLeaving on the owning peer. That call switches the dragon
 * to leaving, with an exit point away from the ship, the attacker, the target or the start point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    internal sealed class DragonTag : MonoBehaviour
    {
        internal ZNetView View;
        internal Character Character;
        internal MonsterAI Ai;

        /// <summary>
        /// Patches read this to skip the dictionary lookup entirely while no dragon exists.
        /// </summary>
        internal static int Count => ByCharacter.Count;

        private static readonly Dictionary<Character, DragonTag> ByCharacter = new Dictionary<Character, DragonTag>();
        private static readonly Dictionary<BaseAI, DragonTag> ByAi = new Dictionary<BaseAI, DragonTag>();

        internal static DragonTag Of(Character c) =>
            c != null && ByCharacter.TryGetValue(c, out var tag) ? tag : null;

        internal static DragonTag Of(BaseAI ai) =>
            ai != null && ByAi.TryGetValue(ai, out var tag) ? tag : null;

        internal ZDO Zdo => View != null && View.IsValid() ? View.GetZDO() : null;
        internal DragonMode Mode => DragonKeys.ModeOf(Zdo);
        internal long Target => Zdo?.GetLong(DragonKeys.Target) ?? 0L;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            // A copy without a valid view, Character or MonsterAI is never registered, so Of
            // returns null for it and the flight patches leave it to the normal AI.
            if (View == null || !View.IsValid() || Character == null || Ai == null) return;

            ByCharacter[Character] = this;
            ByAi[Ai] = this;

            View.Register(DragonKeys.LeaveRpc, RPC_Leave);

            // Удар игрока — повод улететь.
            Character.m_onDamaged += OnDamaged;

            // Разозлили без известного обидчика — тоже улетает.
            Ai.m_onBecameAggravated += _ => Struck(null);
        }

        private void OnDestroy()
        {
            if (Character != null) ByCharacter.Remove(Character);
            if (Ai != null) ByAi.Remove(Ai);
        }

        private void OnDamaged(float damage, Character attacker)
        {
            // Only damage from a player counts. Hits from other creatures never make it leave.
            // Nor does a player's hit from a consecrated raft, by the rule the server counts strikes
            // with; the dragon is peaceful, as Struck moves only a flyby.
            if (attacker != null && attacker.IsPlayer() && RaftRules.IgnoredStrike(DragonConfig.Visits.Value, true, true,
                Boats.RaftUnder(attacker.transform.position) != null)) return;
            // Only player hits that the raft rule did not ignore get here; non-player and null
            // attackers have no effect.
            if (attacker != null && attacker.IsPlayer()) Struck(attacker);
        }

        // Только владелец и только из облёта: улетает от корабля или от обидчика.
        private void Struck(Character attacker)
        {
            try
            {
                var zdo = Zdo;
                // Non-owners return so only one peer writes the ZDO, and a dragon already leaving
                // or in revenge keeps its mode.
                if (zdo == null || !View.IsOwner() || DragonKeys.ModeOf(zdo) != DragonMode.Flyby) return;

                // It flees from the anchor when a ship is recorded or there is no attacker, as on
                // aggravation; otherwise it flees from the attacker's position.
                var ownerZdo = zdo.GetLong(DragonKeys.ShipUser) != 0L || attacker == null
                    ? DragonKeys.AnchorOf(zdo)
                    : attacker.transform.position;
                DragonKeys.SetLeaving(zdo, transform.position, ownerZdo);
                Plugin.Log.LogInfo("Морской дракон: удар "
                    + (attacker is Player p ? p.GetPlayerName() : "игрока") + " — дракон улетает.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: удар: " + e.Message);
            }
        }

        private void RPC_Leave(long sender)
        {
            try
            {
                var zdo = Zdo;
                if (zdo == null || !View.IsOwner()) return;

                // Any peer may send this. The owner flees from the target player if that player is
                // loaded here, else from the stored start point, which falls back to the anchor.
                var player = FindPlayer(zdo.GetLong(DragonKeys.Target));
                var away = player != null ? player.transform.position : zdo.GetVec3(DragonKeys.Start, DragonKeys.AnchorOf(zdo));
                DragonKeys.SetLeaving(zdo, transform.position, away);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: улёт: " + e.Message);
            }
        }

        internal static Player FindPlayer(long playerId)
        {
            // Zero means no target, so it returns null without scanning; otherwise it searches the
            // loaded players one by one.
            if (playerId == 0L) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == playerId) return p;
            return null;
        }
    }
}
