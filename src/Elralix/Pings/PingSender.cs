/*
 * Sends ping messages from server channels straight to clients. It packs the ChatMessage
 * arguments, wraps them in a routed RPC envelope addressed to one peer and invokes it on that
 * peer's connection. The sender id comes from the channel key and avoids the server's id and the
 * peers' ids, so the ping shows under the channel name and not under a real player. All failures
 * are caught, and only the first one is logged.
 */
using System;
using BepInEx.Logging;
using Splatform;
using UnityEngine;

namespace Elralix.Pings
{
    /// <summary>Отправка пинга серверного мира.</summary>
    public static class PingSender
    {
        static readonly PlatformUserID ServerUser = new PlatformUserID("Steam_0");
        static readonly int ChatMessageHash = "ChatMessage".GetStableHashCode();
        static int _msgCounter;
        static bool _failLogged;

        /// <summary>Журнал ошибок отправки; без него ошибки идут в журнал Unity.</summary>
        public static ManualLogSource Log;

        /// <summary>Пинг одному готовому игроку; только на сервере.</summary>
        public static void Send(string channelKey, string name, Vector3 pos, ZNetPeer peer, string detail = null)
        {
            try
            {
                // Does nothing off the server, or for a peer that is missing or not ready.
                if (!IsServer() || peer == null || !peer.IsReady()) return;
                Deliver(SenderId(channelKey), peer, Parameters(name, pos, detail));
            }
            catch (Exception e) { Fail(channelKey, e); }
        }

        /// <summary>Пинг всем подключённым готовым игрокам от одного и того же id канала.</summary>
        public static void SendAll(string channelKey, string name, Vector3 pos, string detail = null)
        {
            try
            {
                if (!IsServer()) return;
                // The id and the arguments are computed once and shared by every peer, so all
                // players see one sender for the channel.
                long id = SenderId(channelKey);
                ZPackage parameters = Parameters(name, pos, detail);
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    if (peer != null && peer.IsReady()) Deliver(id, peer, parameters);
            }
            catch (Exception e) { Fail(channelKey, e); }
        }

        /// <summary>id канала, не совпадающий ни с id сервера, ни с id подключённых игроков.</summary>
        public static long SenderId(string channelKey)
        {
            long self = ZNet.GetUID();
            // The predicate checks every peer from GetPeers, ready or not, as well as the server's
            // own uid.
            return PingChannels.SenderId(channelKey,
                id => { if (id == self) return true; foreach (ZNetPeer p in ZNet.instance.GetPeers()) if (p != null && p.m_uid == id) return true; return false; });
        }

        static bool IsServer() =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;

        // параметры ChatMessage: позиция, тип пинга, отправитель с именем канала, текст.
        static ZPackage Parameters(string name, Vector3 pos, string detail)
        {
            var parameters = new ZPackage();
            ZRpc.Serialize(new object[] { pos, 3, new UserInfo { Name = name ?? "", UserId = ServerUser }, detail ?? "" }, ref parameters);
            // The position is reset to zero so that reading the arguments starts at the first
            // serialized value.
            parameters.SetPos(0);
            return parameters;
        }

        // конверт RoutedRPC с вызовом ChatMessage: messageID = senderID + msgCounter.
        static void Deliver(long senderId, ZNetPeer peer, ZPackage parameters)
        {
            var rd = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = senderId + (++_msgCounter),
                m_senderPeerID = senderId,
                m_targetPeerID = peer.m_uid,
                m_targetZDO = ZDOID.None,
                m_methodHash = ChatMessageHash,
                m_parameters = parameters,
            };
            var pkg = new ZPackage();
            rd.Serialize(pkg);
            peer.m_rpc.Invoke("RoutedRPC", new object[] { pkg });
        }

        static void Fail(string channelKey, Exception e)
        {
            // One flag covers all channels: after the first failure no further failures are
            // logged.
            if (_failLogged) return;
            _failLogged = true;
            string text = $"Каналы пингов: пинг канала «{channelKey}» не отправлен (дальше такие ошибки не пишутся): {e}";
            if (Log != null) Log.LogError(text);
            else Debug.LogError(text);
        }
    }
}
