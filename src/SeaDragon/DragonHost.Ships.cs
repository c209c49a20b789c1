/*
 * Finds which ship, if any, a world position stands on. ShipUnder collects the objects in the
 * position's zone into the shared Found list and skips every object that is not a ship prefab. It
 * then tests the position against each ship's hull box together with that ship's yaw. HullOf
 * builds each box once from the prefab's float collider and caches it in Hulls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SeaDragon.Core;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Clock;
using Elralix.Deeds;
using Elralix.Pings;
using UnityEngine;

namespace SeaDragon
{
    /// <summary>Хозяин дракона на сервере: состояние, полёт, проверка гибели.</summary>
    internal static partial class DragonHost
    {

        /// <summary>
        /// Reused buffer. Each ShipUnder call clears and refills it, so calls must not overlap.
        /// </summary>
        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly Dictionary<int, HullBox> Hulls = new Dictionary<int, HullBox>();
        /// <summary>
        /// Stable hashes of Hull.ShipPrefabs, which let ShipUnder skip non-ship objects before any
        /// hull work.
        /// </summary>
        static readonly HashSet<int> ShipHashes = new HashSet<int>(
            Hull.ShipPrefabs.Select(n => n.GetStableHashCode()));

        // --- логика ---

        // --- гибель ---

        // --- здоровье и отчёт о гибели ---

        // --- месть: подтверждение и приём урона показом ---

        // --- создание ---

        // --- вокруг мира ---

        /// <summary>Корабль под ногами: среди кораблей в секторе — чей float-коллайдер держит игрока.</summary>
        static ZDO ShipUnder(Vector3 pos)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            foreach (ZDO z in Found)
            {
                if (!ShipHashes.Contains(z.GetPrefab())) continue;
                HullBox box = HullOf(z.GetPrefab());
                // The offset is in world axes, and the ship's yaw is passed to Hull.OnBoard
                // alongside it.
                Vector3 local = pos - z.GetPosition();
                if (Hull.OnBoard(box, local.x, local.y, local.z, z.GetRotation().eulerAngles.y)) return z;
            }
            // Reached when no ship's box holds the position; otherwise the first match found is
            // returned.
            return null;
        }

        static HullBox HullOf(int prefabHash)
        {
            HullBox cached;
            if (Hulls.TryGetValue(prefabHash, out cached)) return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            BoxCollider fc = ship != null ? ship.m_floatCollider : null;
            if (fc != null)
            {
                // The collider centre is expressed in the prefab root's local space, so the box is
                // measured from the same pivot as the ZDO position.
                Vector3 c = prefab.transform.InverseTransformPoint(fc.transform.TransformPoint(fc.center));
                Vector3 s = Vector3.Scale(fc.size, fc.transform.lossyScale);
                cached = new HullBox { CenterX = c.x, CenterZ = c.z, HalfX = Mathf.Abs(s.x) / 2f, HalfZ = Mathf.Abs(s.z) / 2f };
            }
            else Plugin.Log.LogWarning(string.Format("Морской дракон: у префаба корабля {0} нет m_floatCollider — «на борту» не определяется.", prefabHash));
            // The result is stored even when there is no collider, so the warning logs only once
            // per prefab.
            Hulls[prefabHash] = cached;
            return cached;
        }

        // --- команда dragon ---

    }
}
