/*
 * On the server, before ZDOMan handles a destroyed ZDO, ids in Silent are written into its
 * dead-ZDO dictionary with the current network time in ticks. The prefix runs first among Harmony
 * prefixes; errors are only logged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SeaDragon
{
    // Объекты из Silent сервер сразу заносит в список удалённых.
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    static class SilentRemovePatch
    {
        /// <summary>
        /// Shared set of object ids that other code adds to; it is checked on every destroy.
        /// </summary>
        internal static readonly HashSet<ZDOID> Silent = new HashSet<ZDOID>();

        [HarmonyPriority(Priority.First)]
        static void Prefix(ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs)
        {
            try
            {
                // The Count check skips all other work in the usual case of an empty set.
                if (Silent.Count > 0 && ZNet.instance != null && ZNet.instance.IsServer() && Silent.Contains(uid))
                {
                    ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: удаление: " + e);
            }
        }
    }
}
