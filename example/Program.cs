// The host's part, and no more: a stand-in server world (World.cs) with one player at sea on a
// Karve, the plug-in loaded as the loader does it, and each line handed over as the host would:
// "dragon <verb> ..." through the command file, "hit <damage>" as the player's strike on the dragon,
// "wait <seconds>" as time passing.
// Usage: dotnet run --project example -- "dragon status" ["dragon flyby" "hit 500" "wait 30" ...]
using System;
using System.IO;
using SeaDragon;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        World world = World.Start(Path.Combine(Environment.CurrentDirectory, "world"));
        ZNetPeer ragnar = world.Join("Ragnar", 7L, new Vector3(500f, 30f, 500f));
        string file = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".command");
        foreach (string line in args.Length > 0 ? args : new[] { "dragon status" })
        {
            string[] words = line.Split(' ');
            if (words[0] == "hit") world.Hit(ragnar, float.Parse(words[1]));
            else if (words[0] == "wait") for (double s = 0; s < double.Parse(words[1]); s += 1.0) world.Step(1.0);
            else File.WriteAllText(file, line.StartsWith("dragon ") ? line.Substring(7) : line);
            for (int frame = 0; frame < 6 && (File.Exists(file) || frame < 2); frame++) world.Step(1.0);
        }
        foreach (string shown in Shown.Lines) Console.WriteLine(shown);
    }
}
