// The host's part on a player's own machine (a client), as a stand-in: a screen (HUD, map, chat),
// a connection to a stand-in server that keeps what it is sent, the local player Ragnar at sea on a
// Karve with a few things, and what the game and the server hand over: the server's revenge
// confirmation, a dragon handed to this client, frames of its AI, strikes and bites, the server's
// leave order and a ping arriving in chat.
using System.Linq;
using Elralix.Pings;
using SeaDragon;
using SeaDragon.Core;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed partial class World
{
    public const long LocalId = 7L, LocalUid = 100 + LocalId;
    public ZNetPeer Server { get; private set; }
    public Player Local { get; private set; }
    // The server's end of the connection: what this client sends arrives there.
    public ZRpc ServerEnd => Server.m_rpc.Remote;

    // A player's machine has graphics, and a HUD, a map and a chat that show what reaches the player.
    private void Screen()
    {
        Application.isBatchMode = false;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        MessageHud.instance = new GameObject("_MessageHud").AddComponent<MessageHud>();
        Minimap.instance = new GameObject("_Minimap").AddComponent<Minimap>();
        new GameObject("_Chat").AddComponent<Chat>();
    }

    // The client spawns its player at sea on a Karve and joins the server.
    private void Connect()
    {
        Vector3 at = new Vector3(500f, 30f, 500f);
        ZDOMan.instance.CreateNewZDO(at, "Karve".GetStableHashCode());
        Local = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        Local.Setup(LocalId, "Ragnar");
        Local.Zdo.Set(ZDOVars.s_playerID, LocalId);
        Player.m_localPlayer = Local;
        Server = new ZNetPeer(new Socket("server"), true) { m_uid = ServerUid };
        Server.m_rpc.Remote = new ZRpc { Remote = Server.m_rpc };
        ZNet.instance.Connect(Server, new ZNet.PlayerInfo { m_name = "Ragnar", m_host = "Ragnar", m_characterID = Local.Zdo.m_uid });
        Arm();
    }

    // The local player alive, at full health, carrying the kit.
    public void Arm()
    {
        Local.Zdo.Set(ZDOVars.s_dead, false);
        Local.Zdo.Set(ZDOVars.s_health, Local.GetMaxHealth());
        Local.GetInventory().GetAllItems().Clear();
        foreach (ItemDrop.ItemData item in Kit()) Local.GetInventory().AddItem(item);
    }

    // The server hands this client a dragon the given metres off the player, with the keys the
    // server sets on it; the one handed before is gone.
    public ZDO HandOver(DragonMode mode, float metres)
    {
        foreach (ZDO old in Dragons()) ZDOMan.instance.DestroyZDO(old);
        Vector3 me = Local.transform.position, at = new Vector3(me.x + metres, me.y + DragonConfig.FlyHeight.Value, me.z);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(ServerUid, ++_made), at, Prefab.Hash);
        zdo.Set(ZDOVars.s_maxHealth, DragonConfig.Health.Value);
        zdo.Set(ZDOVars.s_health, DragonConfig.Health.Value);
        zdo.Set(DragonKeys.Mode, (int)mode);
        zdo.Set(DragonKeys.Start, at);
        zdo.Set(DragonKeys.Anchor, me);
        if (mode == DragonMode.Revenge)
        {
            zdo.Set(DragonKeys.Target, LocalId);
            zdo.Set(ZDOVars.s_aggravated, true);
            zdo.Set(ZDOVars.s_huntPlayer, true);
        }
        ZNetScene.instance.CreateDestroyObjects();
        return zdo;
    }

    // The server's word that the dragon handed over is this player's revenge, as the server sends it.
    public void Confirm()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(DragonKeys.RevengeRpcVersion);
        pkg.Write(Dragons().FirstOrDefault()?.m_uid ?? ZDOID.None);
        pkg.Write(LocalId);
        ServerEnd.Invoke(DragonKeys.RevengeRpc, pkg);
    }

    // Frames of the dragon's own AI, a second each, as the game runs it on the machine that owns it.
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            foreach (ZDO zdo in Dragons()) Instance(zdo)?.GetComponent<MonsterAI>().UpdateAI(1f);
            Step(1.0);
        }
    }

    // The local player's strike on the dragon, and the dragon's bite on the local player.
    public void Strike(float damage)
    {
        foreach (ZDO zdo in Dragons()) Instance(zdo)?.Damage(new HitData { m_damage = damage, m_attacker = Local.Zdo.m_uid });
    }

    public void Bite(float damage)
    {
        foreach (ZDO zdo in Dragons()) Local.Damage(new HitData { m_damage = damage, m_attacker = zdo.m_uid });
    }

    // The server's leave order to the dragon's owner, and a ping of the server's channel the given
    // metres off the player: each arrives over the connection in its routed envelope.
    public void Leave()
    {
        foreach (ZDO zdo in Dragons()) Routed(ServerUid, zdo.m_uid, DragonKeys.LeaveRpc);
    }

    public void Ping(float metres, string text)
    {
        long channel = PingChannels.SenderId("seadragon", id => id == ServerUid || id == LocalUid);
        Routed(channel, ZDOID.None, "ChatMessage", Local.transform.position + new Vector3(metres, 0f, 0f),
            (int)Talker.Type.Ping, new UserInfo { Name = "Ледяная вдова" }, text);
    }

    private void Routed(long sender, ZDOID target, string method, params object[] parameters)
    {
        ZPackage call = new ZPackage(), envelope = new ZPackage();
        ZRpc.Serialize(parameters, ref call);
        new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = LocalUid, m_targetZDO = target,
            m_methodHash = method.GetStableHashCode(), m_parameters = call }.Serialize(envelope);
        ServerEnd.Invoke("RoutedRPC", envelope);
    }
}
