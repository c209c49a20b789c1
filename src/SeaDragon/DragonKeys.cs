using HarmonyLib;
using SeaDragon.Core;
using System;
using UnityEngine;

namespace SeaDragon
{
    // Ключи общего состояния дракона в ZDO.
    internal static class DragonKeys
    {
        /// <summary>
        /// Keys are stable string hashes, so every peer computes the same int for the same name.
        /// Renaming a string orphans values already saved in the world.
        /// </summary>
        internal static readonly int Mode = "elralix.SeaDragon.mode".GetStableHashCode();     // Int: DragonMode
        internal static readonly int Phase = "elralix.SeaDragon.phase".GetStableHashCode();   // Int: фаза облёта
        internal static readonly int Start = "elralix.SeaDragon.start".GetStableHashCode();   // Vector3: где появился
        internal static readonly int Anchor = "elralix.SeaDragon.anchor".GetStableHashCode();   // Vector3: точка облёта
        internal static readonly int ShipUser = "elralix.SeaDragon.shipU".GetStableHashCode();  // Long: UserID корабля
        internal static readonly int ShipId = "elralix.SeaDragon.shipI".GetStableHashCode();  // UInt32: его id
        internal static readonly int Exit = "elralix.SeaDragon.exit".GetStableHashCode();         // Vector3: точка ухода
        internal static readonly int Target = "elralix.SeaDragon.target".GetStableHashCode();   // Long: PlayerID игрока-цели
        internal static readonly int Tag = "elralix.SeaDragon.tag".GetStableHashCode();
        internal static readonly int Visit = "elralix.SeaDragon.visit".GetStableHashCode();   // Int: 1 — визит к плоту

        // Утрата при смерти
        internal static readonly int Seized = "elralix.SeaDragon.seized".GetStableHashCode();              // Long: Ticks момента изъятия
        internal static readonly int SeizedPlayer = "elralix.SeaDragon.seizedPlayer".GetStableHashCode();  // Long: PlayerID погибшего
        internal static readonly int SeizedName = "elralix.SeaDragon.seizedName".GetStableHashCode();     // String: имя погибшего
        internal static readonly int SeizedDragonUser = "elralix.SeaDragon.seizedDragonU".GetStableHashCode(); // Long: UserID дракона
        internal static readonly int SeizedDragonId = "elralix.SeaDragon.seizedDragonI".GetStableHashCode();   // UInt32: его id
        internal static readonly int SeizedItems = "elralix.SeaDragon.seizedItems".GetStableHashCode();   // Int: число вещей

        internal static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();

        /// <summary>
        /// A missing ZDO reads as Flyby, so callers holding a stale view still get a usable mode.
        /// </summary>
        internal static DragonMode ModeOf(ZDO zdo) => zdo != null ? (DragonMode)zdo.GetInt(Mode) : DragonMode.Flyby;

        // Точка облёта: позиция корабля, пока его ZDO есть, иначе сохранённая
        internal static Vector3 AnchorOf(ZDO zdo)
        {
            // A ship user of 0 means there is no linked ship, and the stored anchor is used.
            long user = zdo.GetLong(ShipUser);
            if (user != 0L && ZDOMan.instance != null)
            {
                var ship = ZDOMan.instance.GetZDO(new ZDOID(user, (uint)zdo.GetInt(ShipId)));
                if (ship != null)
                {
                    var pos = ship.GetPosition();
                    // Only the owner writes. The saved anchor then trails the ship and is still
                    // there after the ship's ZDO disappears.
                    if (zdo.IsOwner()) zdo.Set(Anchor, pos);
                    return pos;
                }
            }

            // With no ship and no stored anchor, the dragon's own position is the anchor.
            return zdo.GetVec3(Anchor, zdo.GetPosition());
        }

        /// <summary>
        /// ToVector3 narrows double to float, so round trips through Core.Vec can lose precision.
        /// </summary>
        internal static Core.Vec ToVec(Vector3 v) => new Core.Vec(v.x, v.y, v.z);
        internal static Vector3 ToVector3(Core.Vec v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        // Просьба к владельцу: дракон улетает.
        internal const string LeaveRpc = "ElralixSeaDragon_Leave";

        internal const string DeathRpc = "ElralixSeaDragon_Death";
        internal const int DeathRpcVersion = 1;

        // Отчёт об утрате вещей
        internal const string LossRpc = "ElralixSeaDragon_Loss";
        /// <summary>
        /// The report packet starts with LossRpcVersion. Change it whenever the packet layout after
        /// it changes.
        /// </summary>
        internal const int LossRpcVersion = 2;
        internal const int LossRpcVersionDeleted = 1;
        internal const string TombstonePrefab = "Player_tombstone";

        // Подтверждение мести от сервера клиенту.
        internal const string RevengeRpc = "ElralixSeaDragon_Revenge";
        internal const int RevengeRpcVersion = 1;

        // Перевести в уход: точка выхода прочь от away.
        internal static void SetLeaving(ZDO zdo, Vector3 pos, Vector3 away)
        {
            // An already leaving dragon keeps its first exit point, so repeated hits never
            // redirect it.
            if (ModeOf(zdo) == DragonMode.Leaving) return;
            var exit = FlightPlan.Flee(ToVec(pos), ToVec(away), DragonConfig.Flight());
            // Mode, phase and exit are written together, so the flight patch never sees Leaving
            // without an exit.
            zdo.Set(Mode, (int)DragonMode.Leaving);
            zdo.Set(Phase, (int)FlightPhase.Departing);
            zdo.Set(Exit, ToVector3(exit));
        }
    }
}
