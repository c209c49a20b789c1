// The host's part, and no more, in either role. The server (World.cs): a stand-in server world with
// one player at sea on a Karve, the plug-in loaded as the loader does it, and each line handed over
// as the host would: "dragon <verb> ..." through the command file, "hit <damage> [player]" as a
// player's strike on the dragon, "raft <player>" as a player joining on a consecrated raft, "loss"
// as Ragnar's death to the revenge dragon and his machine's report, "wait <seconds>" as time passing.
// The client (Client.cs), after the word "client": Ragnar's own machine, with lines for what the
// server and the game hand over: "confirm", "revenge|flyby <metres>", "ai <frames>",
// "strike <damage>", "bite <damage>", "leave", "ping <metres> <text>", "wait <seconds>".
// Usage: dotnet run --project example -- [client] "dragon status" ["dragon flyby" "hit 500" ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeaDragon;
using SeaDragon.Core;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        bool client = args.Length > 0 && args[0] == "client";
        World world = World.Start(Path.Combine(Environment.CurrentDirectory, "world", client ? "client" : ""), !client);
        if (client) Client(world, args.Skip(1));
        else Server(world, args.Length > 0 ? args : new[] { "dragon status" });
        foreach (string shown in Shown.Lines) Console.WriteLine(shown);
        if (client)
        {
            foreach (ZDO dragon in World.Dragons())
                Console.WriteLine($"дракон {dragon.m_uid}: {DragonKeys.ModeOf(dragon)}, {Utils.DistanceXZ(dragon.GetPosition(), world.Local.transform.position):0} м от игрока");
            foreach (string call in World.Calls(world.ServerEnd)) Console.WriteLine("→ сервер: " + call);
        }
        else foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            foreach (string call in World.Calls(peer.m_rpc.Remote)) Console.WriteLine("→ " + peer.m_playerName + ": " + call);
    }

    static void Server(World world, IEnumerable<string> lines)
    {
        var players = new Dictionary<string, ZNetPeer> { ["Ragnar"] = world.Join("Ragnar", 7L, new Vector3(500f, 30f, 500f)) };
        string file = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".command");
        foreach (string line in lines)
        {
            string[] words = line.Split(' ');
            if (words[0] == "hit") world.Hit(players[words.Length > 2 ? words[2] : "Ragnar"], float.Parse(words[1]));
            else if (words[0] == "raft") players[words[1]] = world.Join(words[1], 7L + players.Count, new Vector3(560f, 30f, 500f), "Raft");
            else if (words[0] == "loss") world.Loss(players["Ragnar"]);
            else if (words[0] == "wait") for (double s = 0; s < double.Parse(words[1]); s += 1.0) world.Step(1.0);
            else File.WriteAllText(file, line.StartsWith("dragon ") ? line.Substring(7) : line);
            for (int frame = 0; frame < 6 && (File.Exists(file) || frame < 2); frame++) world.Step(1.0);
        }
    }

    static void Client(World world, IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            string[] words = line.Split(' ');
            switch (words[0])
            {
                case "confirm": world.Confirm(); break;
                case "revenge": world.HandOver(DragonMode.Revenge, float.Parse(words[1])); break;
                case "flyby": world.HandOver(DragonMode.Flyby, float.Parse(words[1])); break;
                case "ai": world.Frames(int.Parse(words[1])); break;
                case "strike": world.Strike(float.Parse(words[1])); break;
                case "bite": world.Bite(float.Parse(words[1])); break;
                case "leave": world.Leave(); break;
                case "ping": world.Ping(float.Parse(words[1]), string.Join(" ", words.Skip(2))); break;
                case "wait": for (double s = 1.0; s < double.Parse(words[1]); s += 1.0) world.Step(1.0); break;
            }
            world.Step(1.0);
        }
    }
}
