// Stand-in for the host game's own types (characters, AI, items, inventories, tombstones, world,
// HUD), which are not served here. Plain holders of the state the plug-in reads and writes;
// no rendering, physics or AI of its own. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_distant;
    public int m_type;
    private ZDO _zdo;

    // A new object appears in the world with a fresh ZDO, unless the scene hands one in.
    private void Awake()
    {
        if (_zdo != null || ZDOMan.instance == null || ZNetScene.instance == null) return;
        _zdo = ZNetScene.instance.Adopting ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        _zdo.Persistent = m_persistent;
        ZNetScene.instance.Track(_zdo, gameObject);
    }

    public ZDO GetZDO() => _zdo;
    /// <summary>
    /// Handlers go into the one global routed table under the method name alone. A second view that
    /// registers the same name therefore replaces the first, and a call is not tied to this object.
    /// In the game, each view keeps its own handlers, and calls reach them through the target ZDO.
    /// </summary>
    public void Register(string name, Action<long> f) { ZRoutedRpc.instance.Register(name, (long s, ZPackage _) => f(s)); }
    public bool IsValid() => _zdo != null && _zdo.IsValid();
    public bool IsOwner() => IsValid() && _zdo.IsOwner();
    public void ClaimOwnership() { _zdo?.SetOwner(ZDOMan.GetSessionID()); }
    public void InvokeRPC(long target, string method, params object[] parameters) { ZRoutedRpc.instance.InvokeRoutedRPC(target, _zdo.m_uid, method, parameters); }
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(ZRoutedRpc.Everybody, method, parameters); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, GameObject> _instances = new Dictionary<ZDO, GameObject>();
    internal ZDO Adopting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDO zdo) => zdo != null && _instances.TryGetValue(zdo, out GameObject go) ? go : null;
    internal void Track(ZDO zdo, GameObject go) { _instances[zdo] = go; }

    // Makes an instance for each object that has none and removes instances of destroyed ones,
    // as the game does for the objects near its players.
    public void CreateDestroyObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            if (_instances.ContainsKey(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            Adopting = zdo;
            try { Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { Adopting = null; }
        }
        foreach (KeyValuePair<ZDO, GameObject> pair in _instances.ToList())
        {
            if (pair.Key.IsValid() && pair.Value) { pair.Value.transform.position = pair.Key.GetPosition(); continue; }
            _instances.Remove(pair.Key);
            Object.Destroy(pair.Value);
        }
    }

    internal IEnumerable<GameObject> Instances => _instances.Values.ToList();
}

public class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public static Vector2i GetZone(Vector3 point) => new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Ocean = 256, DeepNorth = 64, AshLands = 32 }
}

// The world's shape: land where the plain height function rises above the water, ocean elsewhere.
public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    /// <summary>
    /// By default every point has height 0, which is below the water level of 30. So GetBiome gives
    /// Ocean for every point between the two z limits until a host sets Height; the game generates
    /// real terrain here.
    /// </summary>
    public static Func<float, float, float> Height = (x, z) => 0f;

    public float GetHeight(float x, float z) => Height(x, z);
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float x, float z) =>
        IsAshlands(x, z) ? Heightmap.Biome.AshLands : IsDeepnorth(x, z) ? Heightmap.Biome.DeepNorth
        : GetHeight(x, z) < ZoneSystem.instance.m_waterLevel ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    public static bool IsAshlands(float x, float z) => z < -12000f;
    public static bool IsDeepnorth(float x, float z) => z > 12000f;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
