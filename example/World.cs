// The host's part of a running server, as a stand-in: the world's singletons, the game's own prefabs
// the plug-in builds on (Dragon, ships, tombstone, items), the plug-in loaded as the loader does it,
// and players who join, stand on a ship and strike. Frames are driven by Step.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using SeaDragon;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class World
{
    private static readonly MethodInfo PluginUpdate = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
    private static World _current;
    private Plugin _plugin;

    // One world per process: the plug-in's Harmony patches and statics live as long as the process.
    public static World Start(string folder)
    {
        if (_current != null) return _current;
        Paths.ConfigPath = Path.Combine(folder, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The dragon is off by default; the server owner switches it on in the settings file.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[General]\nEnabled = true\n[Rewards]\nMinFightSeconds = 0\n");
        new ZDOMan(1L);
        new ZRoutedRpc(true);
        ZNet.Start(true, "Example", new[] { "Ragnar" });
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
        prefabs.m_prefabs.Add(Make(shelf, "Player", typeof(ZNetView), typeof(Player)));
        prefabs.m_prefabs.Add(Make(shelf, "Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone)));
        GameObject karve = Make(shelf, "Karve", typeof(ZNetView), typeof(Ship), typeof(BoxCollider));
        karve.GetComponent<Ship>().m_floatCollider = karve.GetComponent<BoxCollider>();
        karve.GetComponent<BoxCollider>().size = new Vector3(4f, 1f, 10f);
        prefabs.m_prefabs.Add(karve);

        World world = _current = new World();
        world._plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The scene wakes after the loader: its Awake registers the dragon prefab, then the game's
        // items become available to the plug-ins.
        Object.Instantiate(scene);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        return world;
    }

    private static GameObject Make(GameObject shelf, string name, params Type[] parts)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(shelf.transform);
        foreach (Type part in parts)
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(part).Invoke(go, null);
        return go;
    }

    // A player joins the server at sea, standing on a Karve of their own.
    public ZNetPeer Join(string name, long id, Vector3 at, bool onShip = true)
    {
        if (onShip) ZDOMan.instance.CreateNewZDO(at, "Karve".GetStableHashCode());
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
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            if (zdo.GetPrefab() != "ElralixSeaDragon".GetStableHashCode()) continue;
            ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>()
                .Damage(new HitData { m_damage = damage, m_attacker = peer.m_characterID });
        }
    }

    private sealed class Socket : ISocket
    {
        private readonly string _host;
        public Socket(string host) { _host = host; }
        public string GetHostName() => _host;
    }
}
