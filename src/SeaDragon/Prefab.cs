/*
 * This builds a clone of the game's Dragon prefab and retunes it as a persistent, non-boss
 * creature with a neutral faction. The clone gets its own name token, its own group and an empty
 * drop table. It is then registered in ZNetScene under Name. The container and the clone are
 * created once and reused, so a repeated Register only re-adds the same object to m_prefabs and to
 * the named-prefab dictionary. Hash and Group are the values the other patches compare against to
 * recognise the clone. Every failure is logged and leaves the clone unregistered.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace SeaDragon
{
    static class Prefab
    {
        internal const string Name = "ElralixSeaDragon";
        // префаб, с которого снимается клон
        internal const string Source = "Dragon";
        /// <summary>
        /// This stable hash of Name is the key in m_namedPrefabs and the value compared with a
        /// ZDO's prefab in the death report.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(Name);
        internal const string Group = "elralix.SeaDragon";
        internal const string NameToken = "$elralix_seadragon";

        // Контейнер клона и сам клон: готовятся один раз на загрузку игры.
        static GameObject _container, _built;

        internal const float PrefabHealth = 3000f;

        // m_namedPrefabs приватный — доступ через FieldRefAccess.
        private static readonly HarmonyLib.AccessTools.FieldRef<ZNetScene, System.Collections.Generic.Dictionary<int, UnityEngine.GameObject>> NamedPrefabs
            = HarmonyLib.AccessTools.FieldRefAccess<ZNetScene, System.Collections.Generic.Dictionary<int, UnityEngine.GameObject>>("m_namedPrefabs");

        internal static void Register(ZNetScene scene)
        {
            try
            {
                GameObject source = scene.GetPrefab(Source);
                // Both components are required because Build and the log below read them without
                // null checks.
                if (source == null || source.GetComponent<Humanoid>() == null
                    || source.GetComponent<MonsterAI>() == null)
                {
                    Plugin.Log.LogError("Морской дракон: префаб " + Source + " не найден — клон не создан.");
                    return;
                }

                if (_container == null)
                {
                    _container = new GameObject("Elralix_SeaDragon_Prefabs");
                    _container.SetActive(false); // регистрируемые префабы лежат неактивными
                    // The container survives scene loads, so _container and _built stay valid for
                    // later calls.
                    Object.DontDestroyOnLoad(_container);
                }

                if (_built == null)
                {
                    _built = Build(source);
                    if (_built == null) { return; }   // Build уже записал почему
                }

                // имя занято другим объектом
                Dictionary<int, GameObject> named = NamedPrefabs(scene);
                GameObject taken;
                // A hash already mapped to _built, as after an earlier call, does not block
                // registration; only a different object does.
                if (named.TryGetValue(Hash, out taken) && taken != _built)
                {
                    Plugin.Log.LogError("Морской дракон: имя префаба " + Name
                        + " уже занято — клон не зарегистрирован.");
                    return;
                }

                // The Contains check keeps repeated calls from adding duplicates, and the
                // dictionary write simply overwrites.
                if (!scene.m_prefabs.Contains(_built)) { scene.m_prefabs.Add(_built); }
                named[Hash] = _built;

                Humanoid c = _built.GetComponent<Humanoid>();
                MonsterAI ai = _built.GetComponent<MonsterAI>();
                Plugin.Log.LogInfo("Морской дракон: префаб " + Name + " зарегистрирован (из " + Source + "): фракция "
                    + c.m_faction + ", босс " + c.m_boss + ", "
                    + "m_aggravatable " + ai.m_aggravatable + ", m_randomFly " + ai.m_randomFly
                    + ", m_enableHuntPlayer " + ai.m_enableHuntPlayer
                    + ", полёт " + c.m_flying + ", "
                    + "здоровье " + DragonConfig.Health.Value.ToString("0") + " (префаб "
                    + c.m_health.ToString("0") + ").");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Морской дракон: ошибка при создании префаба: " + e);
            }
        }

        static GameObject Build(GameObject source)
        {
            // Parenting under the inactive container means the clone never becomes active in the
            // scene.
            GameObject clone = Object.Instantiate(source, _container.transform, false);
            clone.name = Name;
            try
            {
                // The Humanoid is read through its Character base for the shared fields set below.
                Character c = clone.GetComponent<Humanoid>();
                c.m_name = NameToken;
                c.m_group = Group;
                c.m_faction = Character.Faction.Dverger; // нейтральная фракция: сама игроков не трогает
                c.m_boss = false;
                // Empty strings clear the source's boss event, global key and cinematic.
                c.m_bossEvent = "";
                c.m_bossOrder = 0;
                c.m_defeatSetGlobalKey = "";
                c.m_dreamCinematic = "";
                c.m_health = PrefabHealth;
                MonsterAI ai = clone.GetComponent<MonsterAI>();
                c.m_flying = true;
                ai.m_aggravatable = true;          // ответ на удар: ярость
                ai.m_enableHuntPlayer = false;     // игроков сам не выслеживает
                ai.m_randomFly = false;
                ai.m_spawnMessage = "";
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                ai.m_attackPlayerObjects = false;  // постройки игроков не рубить
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfNotAlerted = false;

                CharacterDrop drop = clone.GetComponent<CharacterDrop>();
                if (drop == null) { drop = clone.AddComponent<CharacterDrop>(); }
                // The table stays empty here; DropsPatch sets the real list when drops are
                // generated.
                drop.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();

                // Persistent means the dragon's ZDO is kept with the world.
                clone.GetComponent<ZNetView>().m_persistent = true;
                // DropsPatch reads this marker through DragonTag.Of to decide on Revenge loot.
                clone.AddComponent<DragonTag>();
                return clone;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Морской дракон: " + Name + " не создан: " + e);
                // The half-configured clone is destroyed so _built stays null and the next
                // Register tries the build again.
                Object.DestroyImmediate(clone);
                return null;
            }
        }
    }
}
