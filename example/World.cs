// The host's part, as a stand-in, in one of the plug-in's two roles: the dedicated server, or a
// player's own machine (Client.cs). Both have the world's singletons, the game's own prefabs the
// plug-in builds on (Dragon, ships, raft, tombstone, items) and the plug-in loaded as the loader
// does it. On the server, players join, stand on a ship or a consecrated raft, strike and report a
// loss. Frames are driven by Step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SeaDragon;
using SeaDragon.Core;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed partial class World
{
    public const long ServerUid = 1L;
    private static readonly MethodInfo PluginUpdate = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
    // Routed calls the plug-in sends, by name, to read their envelopes.
    private static readonly string[] RoutedNames = { "ShowMessage", "ChatMessage", DragonKeys.LeaveRpc };
    private static World _current;
    private Plugin _plugin;
    private uint _made;

    // One world per process, in one role: the plug-in's Harmony patches and statics live as long as
    // the process.
    public static World Start(string folder, bool server = true)
    {
        if (_current != null) return _current;
        Paths.ConfigPath = Path.Combine(folder, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The dragon is off by default; the server owner switches it on in the settings file.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[General]\nEnabled = true\n[Rewards]\nMinFightSeconds = 0\nRewardPool = PearlOfTheDeep, WidowScale, TideRing, FrostCloak, StormHorn\n");
        new ZDOMan(server ? ServerUid : LocalUid);
        new ZRoutedRpc(server);
        ZNet.Start(server, "Example", new[] { "Ragnar" });
        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        Game.instance = new GameObject("_Game").AddComponent<Game>();

        // The game's prefabs lie inactive until the scene makes instances of them.
        GameObject shelf = new GameObject("_Prefabs");
        shelf.SetActive(false);
        ObjectDB.instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        foreach (string item in new[] { "TrophyDragonQueen", "DragonTear", "Wood", "SwordIron" })
            ObjectDB.instance.m_items.Add(Make(shelf, item, typeof(ItemDrop)));
        GameObject scene = Make(shelf, "_ZNetScene", typeof(ZNetScene));
        ZNetScene prefabs = scene.GetComponent<ZNetScene>();
        prefabs.m_prefabs.Add(Make(shelf, "Dragon", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop)));
        GameObject player = Make(shelf, "Player", typeof(ZNetView), typeof(Player));
        prefabs.m_prefabs.Add(player);
        player.GetComponent<Player>().m_tombstone = Make(shelf, "Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        prefabs.m_prefabs.Add(player.GetComponent<Player>().m_tombstone);
        prefabs.m_prefabs.Add(Boat(shelf, "Karve", new Vector3(4f, 1f, 10f)));
        prefabs.m_prefabs.Add(Boat(shelf, "Raft", new Vector3(3f, 1f, 4f)));

        World world = _current = new World();
        if (!server) world.Screen();
        world._plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The scene wakes after the loader: its Awake registers the dragon prefab, then the game's
        // items become available to the plug-ins.
        Object.Instantiate(scene);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        if (!server) world.Connect();
        return world;
    }

    private static GameObject Boat(GameObject shelf, string name, Vector3 size)
    {
        GameObject boat = Make(shelf, name, typeof(ZNetView), typeof(Ship), typeof(BoxCollider));
        boat.GetComponent<Ship>().m_floatCollider = boat.GetComponent<BoxCollider>();
        boat.GetComponent<BoxCollider>().size = size;
        return boat;
    }

    private static GameObject Make(GameObject shelf, string name, params Type[] parts)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(shelf.transform);
        foreach (Type part in parts)
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(part).Invoke(go, null);
        return go;
    }

    // A player joins the server at sea, standing on a boat of their own (none when null): a Karve,
    // or a Raft consecrated to their Path.
    public ZNetPeer Join(string name, long id, Vector3 at, string boat = "Karve")
    {
        ZDO hull = boat != null ? ZDOMan.instance.CreateNewZDO(at, boat.GetStableHashCode()) : null;
        if (boat == "Raft") hull.Set("elralix.Path.ship", name);
        ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.Set(ZDOVars.s_playerID, id);
        ZNetPeer peer = new ZNetPeer(new Socket(name), false) { m_uid = 100 + id, m_playerName = name, m_characterID = character.m_uid };
        peer.m_rpc.Remote = new ZRpc { Remote = peer.m_rpc };
        ZNet.instance.Connect(peer, new ZNet.PlayerInfo { m_name = name, m_host = name, m_characterID = character.m_uid });
        ZNetScene.instance.CreateDestroyObjects();
        ZNetScene.instance.FindInstance(character).GetComponent<Player>().Setup(id, name);
        return peer;
    }

    // One frame after the given seconds: the game's clock, the plug-in's Update, the scene's objects.
    public void Step(double seconds)
    {
        Time.Skipped += seconds;
        ZNet.instance.AdvanceTime(seconds);
        PluginUpdate.Invoke(_plugin, null);
        ZNetScene.instance.CreateDestroyObjects();
    }

    // A player strikes the live dragon, as the game does on a hit.
    public void Hit(ZNetPeer peer, float damage)
    {
        foreach (ZDO zdo in Dragons()) Instance(zdo)?.Damage(new HitData { m_damage = damage, m_attacker = peer.m_characterID });
    }

    public static List<ZDO> Dragons() => ZDOMan.instance.All.Where(z => z.GetPrefab() == Prefab.Hash).ToList();

    private static Character Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>();

    // The player died to the live revenge dragon: their machine marks the character dead and the
    // things lost, the tombstone it marked for the server arrives with the world, and the machine
    // sends its loss report.
    public ZDO Loss(ZNetPeer peer)
    {
        ZDOID dragon = Dragons().FirstOrDefault()?.m_uid ?? ZDOID.None;
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        character.Set(ZDOVars.s_dead, true);
        long id = character.GetLong(ZDOVars.s_playerID), now = ZNet.instance.GetTime().Ticks;
        Inventory bag = new Inventory("Grave", 8, 4);
        foreach (ItemDrop.ItemData item in Kit()) bag.AddItem(item);
        ZPackage items = new ZPackage();
        bag.Save(items);
        ZDO grave = ZDOMan.instance.CreateNewZDO(new ZDOID(peer.m_uid, ++_made), character.GetPosition(), DragonKeys.TombstoneHash);
        grave.SetOwner(peer.m_uid);
        grave.Set(ZDOVars.s_owner, id);
        grave.Set(ZDOVars.s_ownerName, peer.m_playerName);
        grave.Set(ZDOVars.s_timeOfDeath, now);
        grave.Set(ZDOVars.s_items, items.GetArray());
        grave.Set(DragonKeys.SeizedPlayer, id);
        grave.Set(DragonKeys.SeizedName, peer.m_playerName);
        grave.Set(DragonKeys.SeizedDragonUser, dragon.UserID);
        grave.Set(DragonKeys.SeizedDragonId, (int)dragon.ID);
        grave.Set(DragonKeys.SeizedItems, bag.NrOfItems());
        grave.Set(DragonKeys.Seized, now);
        ZPackage report = new ZPackage();
        report.Write(DragonKeys.LossRpcVersion);
        report.Write(dragon);
        report.Write(bag.NrOfItems());
        report.Write(1);
        report.Write(grave.m_uid);
        peer.m_rpc.Remote.Invoke(DragonKeys.LossRpc, report);
        return grave;
    }

    // What a player carries: wood, and a sword given as an Event Rewards reward.
    private static IEnumerable<ItemDrop.ItemData> Kit()
    {
        ItemDrop.ItemData wood = Item("Wood"), sword = Item("SwordIron");
        wood.m_stack = 10;
        sword.m_customData[InventoryPackage.RewardKey] = "example";
        return new[] { wood, sword };
    }

    private static ItemDrop.ItemData Item(string name)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    // What reached one end of a connection, a line a call, as that side reads it.
    public static List<string> Calls(ZRpc end)
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, byte[]> call in end.Received)
        {
            string method = call.Key;
            ZPackage p = new ZPackage(call.Value).ReadPackage();
            if (method == "RoutedRPC")
            {
                ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(p);
                method = RoutedNames.FirstOrDefault(m => m.GetStableHashCode() == data.m_methodHash) ?? "#" + data.m_methodHash;
                p = data.m_parameters;
            }
            if (method == "ShowMessage") lines.Add("[" + (MessageHud.MessageType)p.ReadInt() + "] " + p.ReadString());
            else if (method == "ChatMessage")
            {
                p.ReadVector3();
                string type = ((Talker.Type)p.ReadInt()).ToString(), name = p.ReadString();
                p.ReadString();
                lines.Add("[чат " + type + "] " + name + ": " + p.ReadString());
            }
            else if (method == DragonKeys.RevengeRpc) lines.Add($"{method}: версия {p.ReadInt()}, дракон {p.ReadZDOID()}, цель {p.ReadLong()}");
            else if (method == DragonKeys.DeathRpc) lines.Add($"{method}: версия {p.ReadInt()}, дракон {p.ReadZDOID()}, здоровье {p.ReadSingle():0}, читы {p.ReadBool()}, ударивших {p.ReadInt()}");
            else if (method == DragonKeys.LossRpc) lines.Add($"{method}: версия {p.ReadInt()}, дракон {p.ReadZDOID()}, предметов {p.ReadInt()}, наград {p.ReadInt()}, надгробие {p.ReadZDOID()}");
            else lines.Add(method);
        }
        return lines;
    }

    private sealed class Socket : ISocket
    {
        private readonly string _host;
        public Socket(string host) { _host = host; }
        public string GetHostName() => _host;
    }
}
