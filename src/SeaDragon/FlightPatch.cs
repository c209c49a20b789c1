/*
 * Takes over MonsterAI.UpdateAI for dragons their peer owns and steers them toward a computed
 * point through BaseAI.MoveTo. In revenge mode the dragon flies to the target player from afar and
 * hands close combat to the normal AI. In flyby and leaving modes it follows FlightPlan targets
 * built from the anchor and the exit stored in the ZDO. Two postfixes limit the dragon's enemies
 * to its revenge target and rescale its base health from the config.
 */
using BepInEx.Logging;
using HarmonyLib;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    // Полёт: ведомая точка вместо обычного AI.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class FlightPatch
    {
        /// <summary>
        /// Set after the first exception so only that one is logged; later failures fall back to
        /// the normal AI without logging.
        /// </summary>
        private static bool _failed;
        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // Returning true lets the original UpdateAI run; returning false with __result set to
            // true skips it for this frame.
            if (DragonTag.Count == 0) return true;
            var tag = DragonTag.Of(__instance);
            if (tag == null) return true;

            try
            {
                var zdo = tag.Zdo;
                if (zdo == null || !tag.View.IsOwner() || tag.Character.IsDead()) return true;
                var mode = DragonKeys.ModeOf(zdo);
                var pos = __instance.transform.position;
                var cfg = DragonConfig.FlightFor(zdo);

                if (mode == DragonMode.Revenge)
                {
                    // Месть: издали летит к игроку сам, вблизи — бой обычным AI.
                    var player = DragonTag.FindPlayer(zdo.GetLong(DragonKeys.Target));
                    if (player == null || player.IsDead()) return true;

                    if (Vector3.Distance(player.transform.position, pos) > DragonConfig.EngageDistance.Value)
                    {
                        // Не ниже уровня воды, плюс высота полёта.
                        var underPlayer = player.transform.position;
                        // Height is added above the higher of player and water level: a player at
                        // y 25 with Water 30 and Height 10 gives a target y of 40, and with Water
                        // 0 only the player's y counts.
                        underPlayer.y = Mathf.Max(underPlayer.y, cfg.Water > 0 ? (float)cfg.Water : underPlayer.y) + (float)cfg.Height;
                        MoveTo(__instance, dt, underPlayer, 1f, true);
                        __result = true;
                        return false;
                    }

                    // Within engage distance the player becomes the creature target, so the
                    // original AI attacks it.
                    TargetCreature(__instance) = player;
                    TargetStatic(__instance) = null;
                    return true; // дальше обычный UpdateAI
                }

                var anchor = DragonKeys.ToVec(DragonKeys.AnchorOf(zdo));
                int phase = zdo.GetInt(DragonKeys.Phase);

                var at = DragonKeys.ToVec(pos);
                // Only a Flyby still on approach switches once past the anchor. The exit is fixed
                // in the ZDO, so a new owner keeps the same course.
                if (mode == DragonMode.Flyby && phase == (int)FlightPhase.Approach && FlightPlan.Passed(at, anchor, cfg))
                {
                    phase = (int)FlightPhase.Departing;
                    zdo.Set(DragonKeys.Phase, (int)FlightPhase.Departing);
                    zdo.Set(DragonKeys.Exit, DragonKeys.ToVector3(FlightPlan.Exit(DragonKeys.ToVec(zdo.GetVec3(DragonKeys.Start, pos)), anchor, at, cfg)));
                }

                // Before any exit is stored, this falls back to the current position.
                var exit = DragonKeys.ToVec(zdo.GetVec3(DragonKeys.Exit, pos));

                var target = DragonKeys.ToVector3(FlightPlan.Target(mode, phase, anchor, exit, cfg));
                // Both targets are cleared so nothing the normal AI picked up carries over into
                // the scripted flight.
                TargetCreature(__instance) = null;
                TargetStatic(__instance) = null;
                // Only a leaving dragon runs; a flyby's approach and departure move at the slower
                // pace.
                MoveTo(__instance, dt, target, 1f, mode == DragonMode.Leaving);
                __result = true;
                return false;
            }
            catch (System.Exception e)
            {
                if (!_failed) { _failed = true; Plugin.Log.LogError("Морской дракон: полёт: " + e); }
                return true; // при сбое — обычный AI
            }
        }
    }

    // Враг дракона — только игрок-цель в режиме мести.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class IsEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (DragonTag.Count == 0 || a == null || b == null) return;
            // Only one side needs the dragon group; if neither side is a registered dragon, the
            // original result stands.
            var tag = a.m_group == "elralix.SeaDragon" ? DragonTag.Of(a) : b.m_group == "elralix.SeaDragon" ? DragonTag.Of(b) : null;
            if (tag == null) return;

            var other = tag.Character == a ? b : a;
            // The result is overwritten: outside revenge the dragon has no enemies, and a player
            // ID of zero never matches.
            __result = tag.Mode == DragonMode.Revenge && other is Player p && p.GetPlayerID() != 0L && p.GetPlayerID() == tag.Target;
        }
    }

    // Здоровье из конфига вместо m_health префаба.
    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class HealthPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Scales by configured over prefab health, so a prefab m_health of 500 with a
            // configured 2000 multiplies the base by 4; zero prefab health skips the division.
            if (__instance.m_group == "elralix.SeaDragon" && __instance.m_health > 0f)
                __result *= DragonConfig.Health.Value / __instance.m_health;
        }
    }
}
