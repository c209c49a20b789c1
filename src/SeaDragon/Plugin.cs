/*
 * This is the plugin entry point, and it requires Jotunn and the same mod on every peer. Awake
 * binds the config and adds the name translations. It registers the trophy, wires the logger into
 * the ping helpers and registers the "dragon" admin channel with DragonHost's handlers. Only then
 * does it apply every Harmony patch in the assembly. Update ticks the admin channel every frame on
 * all peers; on the server it also ticks DragonHost and checks the admin file at most every five
 * seconds once DragonHost is ready.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using SeaDragon.Core;

namespace SeaDragon
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.SeaDragon";
        public const string Name = "Elralix Sea Dragon";
        public const string Version = "0.1.6";

        /// <summary>
        /// The logger shared with the patches; it is null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The realtime at which the next admin file check is allowed. It starts at 0, so the first
        /// check runs as soon as DragonHost is Ready.
        /// </summary>
        private float _nextFile;

        private void Awake()
        {
            Log = Logger;
            DragonConfig.Bind(Config);

            // The key matches Prefab.NameToken without its leading $.
            LocalizationManager.Instance.GetLocalization().AddTranslation("Russian", "elralix_seadragon", "Ледяная вдова");
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", "elralix_seadragon", "Ice Widow");
            Trophy.Register();

            Elralix.Pings.PingSender.Log = Log;
            Elralix.Pings.PingTextPatch.Log = Log;
            Elralix.Pings.PingTextPatch.Ensure();

            Elralix.Admin.AdminChannel.Register("dragon", DragonHost.Verbs, DragonHost.HandleAdmin, Log);
            // Patching comes last because the patches use Plugin.Log and DragonConfig, which must
            // already be set.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Elralix Sea Dragon " + Version + " загружен: " + DragonConfig.Describe() + ".");
        }

        // консоль; на сервере каждые несколько секунд — файл настройки дракона
        private void Update()
        {
            try
            {
                Elralix.Admin.AdminChannel.Tick();
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                DragonHost.Tick();
                if (Time.realtimeSinceStartup >= _nextFile && DragonHost.Ready)
                {
                    // A check at 100 s sets the next one for 105 s. While DragonHost is not Ready
                    // the time is not advanced, so the check runs on the first frame it becomes
                    // Ready.
                    _nextFile = Time.realtimeSinceStartup + 5f;
                    Elralix.Admin.AdminChannel.CheckFile(Guid, "Морской дракон", DragonHost.HandleAdmin);
                }
            }
            catch (Exception e)
            {
                Log.LogError("Морской дракон: tick: " + e);
            }
        }
    }
}
