/*
 * Carries admin commands over one RPC shared by several modules. Each module registers its verbs
 * and handler in the shared registry. Only the assembly that wins ownership sets _owner, and only
 * that assembly, running as server, hooks "Elralix_Admin" on each connection through Tick's
 * periodic scan. A request is unpacked and checked for a ready sender, a valid protocol, a
 * character in the world and admin rights, then dispatched through the registry. The reply goes
 * back on "Elralix_AdminReply" with the request's correlation number. Commands can also arrive as
 * a one-shot file in the config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Elralix.Admin
{
    /// <summary>
    /// Общий RPC-канал админ-команд: модули регистрируются в общем реестре, а принимает
    /// запросы и отвечает на них одна сборка-владелец.
    /// </summary>
    internal static class AdminChannel
    {
        const float ScanSeconds = 1f;
        const float DenialLogSeconds = 30f;  // отказ одному и тому же подключению пишется раз в полминуты

        /// <summary>
        /// Connections whose RPC already has the handler; Scan keeps this set in step with the live
        /// peers.
        /// </summary>
        static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        /// <summary>
        /// Time of the last warning logged for each connection, used by LogThrottled.
        /// </summary>
        static readonly Dictionary<ZRpc, float> LastDenial = new Dictionary<ZRpc, float>();
        static ManualLogSource _log;
        static bool _owner, _announced;
        static float _nextScan;

        /// <summary>Регистрирует модуль и его глаголы; первая сборка, заявившая владение, принимает запросы.</summary>
        public static void Register(string module, string[] verbs,
            Func<string, string, string, string> handler, ManualLogSource log)
        {
            // The last module to register supplies the channel's log, which CheckFile and the
            // handlers also use, so Register must run before them.
            _log = log;
            if (AdminRegistry.Shared.Register(module, verbs, handler))
                log.LogWarning("Админ-канал: модуль " + module + " зарегистрирован повторно — обработчик заменён.");
            // A module that loses the claim still stays in the registry and is served by the
            // owner.
            if (AdminRegistry.Shared.ClaimOwner(typeof(AdminChannel).Assembly.GetName().Name)) _owner = true;
        }

        /// <summary>
        /// Раз в секунду на сервере владелец регистрирует приём запросов у новых подключений.
        /// </summary>
        public static void Tick()
        {
            if (!_owner || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Scans are spaced by real time since startup, so game time scale does not affect
            // them.
            if (Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + ScanSeconds;
            try { Scan(); }
            catch (Exception e) { _log.LogError("Админ-канал: ошибка: " + e); }
        }

        /// <summary>Команда из файла в каталоге конфигов: файл читается, удаляется и выполняется.</summary>
        public static void CheckFile(string guid, string logPrefix, Func<string, string, string, string> handler)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".command");
            if (!File.Exists(path)) return;
            string line;
            // Deleting right after reading means a command runs at most once, even if it fails; a
            // failed read or delete logs a warning and skips the command.
            try { line = File.ReadAllText(path).Trim(); File.Delete(path); }
            catch (Exception e) { _log.LogWarning(logPrefix + ": файл команды не прочитан: " + e.Message); return; }
            _log.LogInfo(logPrefix + ": команда «" + AdminProtocol.ForLog(line) + "».");
            // Reply lines are joined with "; " so a multi-line reply stays on one log line.
            try { _log.LogInfo(logPrefix + ": " + handler(line, "файл команд", "").Replace("\n", "; ")); }
            catch (Exception e) { _log.LogError(logPrefix + ": ошибка команды: " + e); }
        }

        static void Scan()
        {
            if (!_announced)
            {
                _announced = true;
                _log.LogInfo("Админ-канал: владелец " + AdminRegistry.Shared.Owner +
                             ", модули: " + string.Join(", ", AdminRegistry.Shared.Modules().ToArray()) + ".");
            }
            var live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_rpc == null) continue;
                live.Add(peer.m_rpc);
                // Add returns false for a connection that is already hooked, so each RPC registers
                // the handler only once.
                if (Registered.Add(peer.m_rpc))
                    peer.m_rpc.Register<ZPackage>("Elralix_Admin", OnRequest);
            }
            // Entries for departed connections are dropped from both sets; a reconnect brings a
            // new RPC, which is then hooked again.
            Registered.RemoveWhere(rpc => !live.Contains(rpc));
            foreach (ZRpc rpc in new List<ZRpc>(LastDenial.Keys))
                if (!live.Contains(rpc)) LastDenial.Remove(rpc);
        }

        static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            int corr = 0;
            AdminReply reply;
            try
            {
                int protocol = pkg.ReadInt();
                // The correlation number is read second. If a later read fails, the error reply
                // still carries it; if reading fails before it, the reply carries 0.
                corr = pkg.ReadInt();
                string module = pkg.ReadString();
                string line = pkg.ReadString();
                reply = Handle(rpc, protocol, module, line);
            }
            catch (Exception e)
            {
                // на испорченный запрос отвечаем только готовому подключению
                ZNetPeer sender = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                // A malformed request from a connection that is gone or not ready gets no reply.
                if (sender == null || !sender.IsReady()) return;
                LogThrottled(rpc, "Админ-канал: неверный запрос от " + AdminProtocol.ForLog(sender.m_playerName) + ": "
                                  + AdminProtocol.ForLog(e.Message));
                reply = new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            }
            if (reply == null) return;  // подключение не готово — ответа нет
            var answer = new ZPackage();
            // Reply layout: format version 1, correlation number, code, then the text shortened by
            // Truncate.
            answer.Write(1);
            answer.Write(corr);
            answer.Write(reply.Code);
            answer.Write(AdminProtocol.Truncate(reply.Text));
            rpc.Invoke("Elralix_AdminReply", new object[] { answer });
        }

        /// <summary>Предупреждение в журнал не чаще раза в <see cref="DenialLogSeconds"/> секунд на подключение.</summary>
        static void LogThrottled(ZRpc rpc, string message)
        {
            float now = Time.realtimeSinceStartup;
            // The first message for a connection is always written; after that, at most one every
            // 30 s, with denial and malformed-request warnings sharing the same limit.
            if (!LastDenial.TryGetValue(rpc, out float last) || now - last >= DenialLogSeconds)
            {
                LastDenial[rpc] = now;
                _log.LogWarning(message);
            }
        }

        /// <summary>
        /// Проверяет запрос, персонажа в мире и права администратора, затем передаёт команду реестру.
        /// </summary>
        static AdminReply Handle(ZRpc rpc, int protocol, string module, string line)
        {
            ZNetPeer sender = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (sender == null || !sender.IsReady()) return null;

            // A non-null result from the protocol check is sent back unchanged before any rights
            // are checked.
            AdminReply bad = AdminProtocol.Check(protocol, module, line);
            if (bad != null) return bad;

            string name = AdminProtocol.ForLog(sender.m_playerName);
            string host = AdminProtocol.ForLog(sender.m_socket.GetHostName());
            string shown = AdminProtocol.ForLog(AdminProtocol.Shown(module, line));
            // A sender with no character id is refused even as admin, and the message tells that
            // case apart from missing rights.
            bool fellOff = sender.m_characterID.IsNone();
            if (fellOff || !ZNet.instance.IsAdmin(sender.m_socket.GetHostName()))
            {
                LogThrottled(rpc, "Админ-канал: отказано " + name + " (" + host + "): " + shown);
                return new AdminReply(AdminProtocol.Denied,
                    fellOff ? "отказано: персонаж не в мире (ещё не вошёл или погиб)"
                            : "отказано: нужны права администратора");
            }

            // Dispatch reports a handler exception through failed, which is logged with its stack;
            // the reply is returned in both cases.
            AdminReply reply = AdminRegistry.Shared.Dispatch(module, line, sender.m_playerName, sender.m_socket.GetHostName(), out Exception failed);
            if (failed != null)
                _log.LogError("Админ-канал: " + name + " (" + host + ") → " + shown + ": "
                              + AdminProtocol.ForLog(failed.Message) + Environment.NewLine + failed.StackTrace);
            else _log.LogInfo("Админ-канал: " + name + " (" + host + ") → " + shown + ": "
                              + AdminProtocol.ForLog(AdminProtocol.FirstLine(reply.Text)));
            return reply;
        }
    }
}
