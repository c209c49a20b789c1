/*
 * Before a character's death is processed, the client or server that owns this mod's dragon packs
 * a death report and routes it to the server. The report carries the death RPC version, the object
 * id, remaining health, a cheated flag and the names of listed players whose attacker flag is set
 * on the ZDO. On the server the package goes straight to DragonHost.OnDeathReport; on a client it
 * is sent to the server peer as "ElralixSeaDragon_Death". Exceptions are only logged, so the death
 * itself continues.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SeaDragon
{
    // Владелец убитого дракона сообщает серверу о гибели и о тех, кто по нему бил.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class DeathReportPatch
    {
        static void Prefix(Character __instance, ZNetView ___m_nview)
        {
            try
            {
                // Non-owners return here, so only the instance that owns the ZDO sends a report.
                if (__instance.m_group != Prefab.Group || ___m_nview == null || !___m_nview.IsValid()
                    || !___m_nview.IsOwner() || ZNet.instance == null) { return; }
                ZDO zdo = ___m_nview.GetZDO();
                // Checking the group is not enough; the prefab hash confirms the object is this
                // mod's clone.
                if (zdo.GetPrefab() != Prefab.Hash) { return; }

                List<string> attackers = new List<string>();
                // Attackers are looked up by name in the current player list, so someone who hit
                // the dragon but is no longer listed is left out.
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    if (string.IsNullOrEmpty(info.m_name)) { continue; }
                    if (zdo.GetBool(ZDOVars.s_attackers.ToString() + info.m_name, false))
                    {
                        attackers.Add(info.m_name);
                    }
                }

                // This write order is the wire format: version, uid, health, cheated, count, then
                // that many names. The reader must use the same order.
                ZPackage pkg = new ZPackage();
                pkg.Write(DragonKeys.DeathRpcVersion);
                pkg.Write(zdo.m_uid);
                pkg.Write(__instance.GetHealth());
                // The flag is true only when the stored int equals exactly 2.
                pkg.Write(zdo.GetInt(ZDOVars.s_cheated, 0) == 2);
                pkg.Write(attackers.Count);
                foreach (string name in attackers)
                {
                    pkg.Write(name);
                }

                if (ZNet.instance.IsServer())
                {
                    // The writes left the cursor at the end, and the local handler reads from the
                    // start.
                    pkg.SetPos(0);
                    DragonHost.OnDeathReport(ZDOMan.GetSessionID(),
                        Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "сервер", pkg);
                    return;
                }

                ZNetPeer peer = ZNet.instance.GetServerPeer();
                if (peer != null && peer.m_rpc != null)
                {
                    // With no server peer or RPC, nothing is sent and nothing is logged.
                    peer.m_rpc.Invoke("ElralixSeaDragon_Death", pkg);
                    Plugin.Log.LogInfo("Морской дракон: гибель " + zdo.m_uid + " передана серверу (ударивших "
                        + attackers.Count + ").");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: отчёт о гибели: " + e.Message);
            }
        }
    }
}
