// The host's part, and no more: a stand-in server world, the plug-in loaded as the loader does it
// (Awake once, then Update every frame), and each command line handed over through the command file.
// Usage: dotnet run --project example -- "dragon status" ["dragon flyby" ...]
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using SeaDragon;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "world", "config");
        new ZDOMan(1L);
        new ZRoutedRpc(true);
        ZNet.Start(true, "Example", new string[0]);
        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        ObjectDB.instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        Game.instance = new GameObject("_Game").AddComponent<Game>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();

        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        MethodInfo update = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        string file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".command");
        foreach (string line in args.Length > 0 ? args : new[] { "dragon status" })
        {
            File.WriteAllText(file, line.StartsWith("dragon ") ? line.Substring(7) : line);
            for (int frame = 0; frame < 3 && File.Exists(file); frame++)
            {
                Time.Skipped += 5.0;
                ZNet.instance.AdvanceTime(5.0);
                update.Invoke(plugin, null);
                ZNetScene.instance.CreateDestroyObjects();
            }
        }
        foreach (string shown in Shown.Lines) Console.WriteLine(shown);
    }
}
