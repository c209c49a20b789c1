/*
 * Works out which ship or blessed raft a world position is on, using the game's networked object
 * records (ZDOs). Under scans the objects of the zone that contains the point. It keeps ship
 * prefabs listed in Hull.ShipPrefabs, plus Raft objects whose stored path-ship string
 * RaftRules.Consecrated accepts. It then tests the point against each prefab's horizontal hull
 * box, which HullOf computes once per prefab hash and caches. ShipUnder and RaftUnder each return
 * one of the two results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    internal static class Boats
    {
        /// <summary>
        /// Scan buffer reused by every Under call and cleared before each scan.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly Dictionary<int, HullBox> Hulls = new Dictionary<int, HullBox>();
        private static readonly HashSet<int> ShipHashes = new HashSet<int>(
            Hull.ShipPrefabs.Select(name => name.GetStableHashCode()));
        private static readonly int RaftHash = "Raft".GetStableHashCode();
        // Ключ освящённого плота «Пути» в объекте префаба "Raft".
        private static readonly int PathShipKey = "elralix.Path.ship".GetStableHashCode();

        // Корабль и освящённый плот, на борту которых находится точка.
        internal static void Under(Vector3 pos, out ZDO ship, out ZDO raft)
        {
            ship = null;
            raft = null;
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            foreach (ZDO zdo in Found)
            {
                int prefab = zdo.GetPrefab();
                bool isShip = ShipHashes.Contains(prefab);
                if (!isShip && prefab != RaftHash)
                    continue;
                // Only the first qualifying ship and the first qualifying raft are kept, and later
                // candidates of a kind already found are skipped. A raft qualifies only when
                // Consecrated accepts its path-ship string, which reads as empty when the key is
                // missing.
                if (isShip ? ship != null : (raft != null || !RaftRules.Consecrated(true, zdo.GetString(PathShipKey, ""))))
                    continue;
                // OnBoard gets the point's offset from the boat's stored position and the boat's
                // yaw in degrees.
                Vector3 offset = pos - zdo.GetPosition();
                if (!Hull.OnBoard(HullOf(prefab), offset.x, offset.y, offset.z,
                    zdo.GetRotation().eulerAngles.y))
                    continue;
                if (isShip)
                    ship = zdo;
                else
                    raft = zdo;
            }
        }

        internal static ZDO ShipUnder(Vector3 pos)
        {
            Boats.Under(pos, out ZDO ship, out ZDO _);
            return ship;
        }

        internal static ZDO RaftUnder(Vector3 pos)
        {
            Boats.Under(pos, out ZDO _, out ZDO raft);
            return raft;
        }

        private static HullBox HullOf(int prefabHash)
        {
            if (Hulls.TryGetValue(prefabHash, out HullBox cached))
                return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            BoxCollider floats = ship != null ? ship.m_floatCollider : null;
            HullBox hull = default(HullBox);
            if (floats != null)
            {
                // The float collider's centre is taken to world space and back into the prefab
                // root's space, and its size is scaled by the collider's world scale. This gives a
                // footprint box in the root's frame, keeping only X and Z. Abs keeps the
                // half-sizes positive under a negative scale.
                Vector3 local = prefab.transform.InverseTransformPoint(floats.transform.TransformPoint(floats.center));
                Vector3 size = Vector3.Scale(floats.size, floats.transform.lossyScale);
                hull = new HullBox
                {
                    CenterX = local.x,
                    CenterZ = local.z,
                    HalfX = Mathf.Abs(size.x) / 2f,
                    HalfZ = Mathf.Abs(size.z) / 2f,
                };
            }
            else
            {
                Plugin.Log.LogWarning($"Морской дракон: у префаба корабля {prefabHash} нет m_floatCollider — «на борту» не определяется.");
            }
            // A default box is cached as well when there is no float collider, so the warning is
            // logged once per prefab hash.
            Hulls[prefabHash] = hull;
            return hull;
        }
    }
}
