// Stand-in for the host game's networking and world objects: ZDOs stored by key, a ZDO manager
// that creates, finds and destroys them, peers, RPCs routed to registered handlers, and a server
// that knows its world, players and admin list. Not the game's code; it runs in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

public class ZDO
{
    /// <summary>
    /// Values of every type share this one map, keyed by hash. Setting a float under a hash that
    /// held an int replaces the int, and GetInt then returns its fallback. The game keeps each
    /// value type in a map of its own, so such keys do not collide there.
    /// </summary>
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public ZDOID m_uid;
    public uint DataRevision;
    public int Type;
    public bool Distant;
    public bool Persistent;
    private int _prefab;
    private long _owner;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;

    private static string Key(int hash) => "#" + hash;
    private static string Key(string name) => "#" + name.GetStableHashCode();

    private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    private void Put(string key, object value) { _values[key] = value; DataRevision++; }

    public void Set(int hash, int value, bool okForNotOwner = false) { Put(Key(hash), value); }
    public void Set(int hash, long value) { Put(Key(hash), value); }
    public void Set(int hash, float value) { Put(Key(hash), value); }
    public void Set(int hash, bool value) { Put(Key(hash), value); }
    public void Set(int hash, string value) { Put(Key(hash), value); }
    public void Set(int hash, Vector3 value) { Put(Key(hash), value); }
    public void Set(int hash, byte[] value) { Put(Key(hash), value); }
    public void Set(int hash, ZDOID value) { Put(Key(hash), value); }
    public void Set(string name, int value) { Put(Key(name), value); }
    public void Set(string name, long value) { Put(Key(name), value); }
    public void Set(string name, bool value) { Put(Key(name), value); }
    public void Set(string name, string value) { Put(Key(name), value); }

    public int GetInt(int hash, int fallback = 0) => Get(Key(hash), fallback);
    public int GetInt(string name, int fallback = 0) => Get(Key(name), fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(Key(hash), fallback);
    public long GetLong(string name, long fallback = 0L) => Get(Key(name), fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(Key(hash), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(Key(hash), fallback);
    public bool GetBool(string name, bool fallback = false) => Get(Key(name), fallback);
    public string GetString(int hash, string fallback = "") => Get(Key(hash), fallback);
    public string GetString(string name, string fallback = "") => Get(Key(name), fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(Key(hash), fallback);
    public byte[] GetByteArray(int hash, byte[] fallback = null) => Get(Key(hash), fallback);
    public ZDOID GetZDOID(int hash) => Get(Key(hash), ZDOID.None);

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) { _prefab = prefab; }
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) { _position = pos; }
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rot) { _rotation = rot; }
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { _owner = uid; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public bool IsValid() => ZDOMan.instance.GetZDO(m_uid) == this;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long _session;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private uint _next;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long session) { _session = session; instance = this; }

    public static long GetSessionID() => _session;
    public int NrOfObjects() => _objects.Count;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out ZDO z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(_session, ++_next), position, prefabHash);

    // An object under the id another peer gave it, as it arrives from that peer; this peer owns it.
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(_session);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !_objects.ContainsKey(zdo.m_uid)) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    // Removes a destroyed object and tells the listeners, as the game does for each dead id.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!_objects.TryGetValue(uid, out ZDO zdo)) return;
        m_onZDODestroyed?.Invoke(zdo);
        _objects.Remove(uid);
    }

    // Fills the list with the objects of one prefab; true when the whole world has been looked at.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // This scans every object in one call, sets index to the object count and always returns
        // true. The game's version walks the world a part per call and may return false until
        // later calls have covered it all.
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(_objects.Values.Where(z => z.GetPrefab() == hash));
        index = _objects.Count;
        return true;
    }

    // Objects in the zone around a sector and its neighbours (64 m zones).
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO z in _objects.Values)
        {
            Vector2i s = ZoneSystem.GetZone(z.GetPosition());
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= distance.Area) sectorObjects.Add(z);
            else distantSectorObjects?.Add(z);
        }
    }

    public IEnumerable<ZDO> All => _objects.Values.ToList();
}

public class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _handlers = new Dictionary<int, Action<ZRpc, ZPackage>>();
    // The other end of the connection, which receives what this end invokes.
    public ZRpc Remote;
    // Every call that arrived at this end, by method name and call data, so a host can show it.
    public readonly List<KeyValuePair<string, byte[]>> Received = new List<KeyValuePair<string, byte[]>>();

    public void Register<T>(string name, Action<ZRpc, T> handler) { _handlers[name.GetStableHashCode()] = (rpc, pkg) => handler(rpc, (T)Read(pkg, typeof(T))); }

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        Serialize(parameters, ref pkg);
        // With no Remote set, the call is dropped without error, whereas the game sends it over
        // the peer's socket. A ZNetPeer built here gets a fresh ZRpc with no Remote and ignores
        // its server flag.
        Remote?.Receive(method, pkg.GetArray());
    }

    private void Receive(string method, byte[] data)
    {
        Received.Add(new KeyValuePair<string, byte[]>(method, data));
        if (_handlers.TryGetValue(method.GetStableHashCode(), out Action<ZRpc, ZPackage> handler)) handler(this, new ZPackage(data));
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case byte[] a: pkg.Write(a); break;
                case ZPackage z: pkg.Write(z); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion q: pkg.Write(q); break;
                case UserInfo u: pkg.Write(u.Name); pkg.Write(u.UserId.ToString()); break;
                default: throw new ArgumentException("тип параметра RPC не поддержан: " + p?.GetType());
            }
        }
    }

    internal static object Read(ZPackage pkg, Type t)
    {
        // Only these eight parameter types can be read back. A handler parameter of type uint,
        // double, byte[] or Quaternion throws here, even though Serialize writes those types. The
        // game's reader also takes the other types its writer sends.
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        throw new ArgumentException("тип параметра RPC не поддержан: " + t);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public ISocket m_socket;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(); }
    public bool IsReady() => true;
}

public interface ISocket
{
    string GetHostName();
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> _methods = new Dictionary<int, Action<long, ZPackage>>();
    // Calls a peer would see on its own machine: (target, method, parameters).
    public readonly List<RoutedRPCData> Sent = new List<RoutedRPCData>();

    public ZRoutedRpc(bool server) { instance = this; }

    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters;
        public string Method;

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    // Routed calls travel over each peer's connection in an envelope, "RoutedRPC".
    public void AddPeer(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
        {
            RoutedRPCData data = new RoutedRPCData();
            data.Deserialize(pkg);
            Deliver(data.m_senderPeerID, data.m_methodHash, data.m_parameters);
        });
    }

    public void Register(string name, Action<long, ZPackage> f) { _methods[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<long, T> f) { _methods[name.GetStableHashCode()] = (s, p) => f(s, (T)ZRpc.Read(p, typeof(T))); }
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        _methods[name.GetStableHashCode()] = (s, p) => f(s, (T1)ZRpc.Read(p, typeof(T1)), (T2)ZRpc.Read(p, typeof(T2)));

    public void InvokeRoutedRPC(string method, params object[] parameters) { InvokeRoutedRPC(Everybody, method, parameters); }
    public void InvokeRoutedRPC(long target, string method, params object[] parameters) { InvokeRoutedRPC(target, ZDOID.None, method, parameters); }

    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, ref pkg);
        RoutedRPCData data = new RoutedRPCData { m_msgID = Sent.Count + 1, m_senderPeerID = ZDOMan.GetSessionID(), m_targetPeerID = target,
            m_targetZDO = targetZDO, m_methodHash = method.GetStableHashCode(), m_parameters = pkg, Method = method };
        Sent.Add(data);
        ZPackage envelope = new ZPackage();
        data.Serialize(envelope);
        foreach (ZNetPeer peer in ZNet.instance != null ? ZNet.instance.GetPeers() : new List<ZNetPeer>())
            if (target == Everybody || target == peer.m_uid) peer.m_rpc.Invoke("RoutedRPC", envelope);
        if (target == Everybody || target == ZDOMan.GetSessionID()) Deliver(ZDOMan.GetSessionID(), data.m_methodHash, new ZPackage(pkg.GetArray()));
    }

    // Hands a call to the handler registered for it.
    private void Deliver(long sender, int method, ZPackage parameters)
    {
        if (_methods.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, parameters);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool _server;
    private string _world;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> _players = new List<PlayerInfo>();
    private readonly HashSet<string> _admins = new HashSet<string>();
    private DateTime _time = new DateTime(2026, 1, 1);

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public PlatformUserID m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet Start(bool server, string world, IEnumerable<string> admins)
    {
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net._server = server;
        net._world = world;
        foreach (string a in admins) net._admins.Add(a);
        instance = net;
        return net;
    }

    public bool IsServer() => _server;
    /// <summary>
    /// Here every server counts as dedicated. In the game, a player can host a server that is not
    /// dedicated, so IsServer can be true while IsDedicated is false.
    /// </summary>
    public bool IsDedicated() => _server;
    public string GetWorldName() => _world;
    public DateTime GetTime() => _time;
    public double GetTimeSeconds() => _time.Ticks / 1e7;
    public void AdvanceTime(double seconds) { _time = _time.AddSeconds(seconds); }
    public bool IsAdmin(string host) => _admins.Contains(host);
    public static long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => _peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => _peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault();
    public List<PlayerInfo> GetPlayerList() => _players.ToList();

    // A player joins: the peer is added and the game's connection step runs.
    public void Connect(ZNetPeer peer, PlayerInfo info)
    {
        _peers.Add(peer);
        _players.Add(info);
        ZRoutedRpc.instance?.AddPeer(peer);
        OnNewConnection(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        _peers.Remove(peer);
        _players.RemoveAll(p => p.m_characterID == peer.m_characterID);
    }

    /// <summary>
    /// The body is empty here, so Connect runs none of the game's connection handshake. The game
    /// registers the new peer's connection RPCs in this step.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) { }
}
