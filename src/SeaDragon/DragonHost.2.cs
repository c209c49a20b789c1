using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SeaDragon.Core;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Clock;
using Elralix.Deeds;
using Elralix.Pings;
using UnityEngine;

namespace SeaDragon
{
    /// <summary>Хозяин дракона на сервере: состояние, полёт, проверка гибели.</summary>
    internal static class DragonHost
    {
        const float TickSeconds = 1f;
        const float RemoveIfNobodyMeters = 600f;
        const float LeaveRpcSeconds = 5f;
        const double DeathReportSeconds = 10d;
        static readonly Random Rng = new Random();

        static DragonState _state;
        static string _path;
        static string _lastWait = "";
        static bool _hooked;
        static bool _booted;
        static float _nextTick;
        static float _lastFrame;
        static Active _active;
        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly Dictionary<int, HullBox> Hulls = new Dictionary<int, HullBox>();
        static readonly HashSet<int> ShipHashes = new HashSet<int>(
            Hull.ShipPrefabs.Select(n => n.GetStableHashCode()));

        static FieldInfo _ewpSkip;
        static bool _ewpChecked;
        static MethodInfo _enqueue;
        static bool _enqueueChecked;
        static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        static double _endedAt;
        static long _endedTarget;
        static ZDOID _endedUid = ZDOID.None;

        static double Now { get { return RealClock.Now; } }
        /// <summary>
        /// True only on a server where all the game singletons this class uses exist.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null &&
                    ZNetScene.instance != null && ZoneSystem.instance != null && WorldGenerator.instance != null;
            }
        }

        /// <summary>
        /// State of the single live dragon. It is null when no dragon exists.
        /// </summary>
        sealed class Active
        {
            public ZDOID Uid;
            public string Tag = "";
            public DragonMode Kind;
            public double StartedAt;
            public long TargetId;
            public string TargetName = "";
            public readonly Dictionary<string, long> Strikers = new Dictionary<string, long>(StringComparer.Ordinal);
            public double LeftAt;
            public double OffShipSince;
            public float NextPing;
            public float NextLeaveRpc;
            public bool TestPoint;
            public float MaxHealth;
            public HealthTrack Track;
            public double ReportAt;
            public string ReportBy = "";
            public bool ReportCheated;
            public float NextConfirm;
            public long ConfirmPeer;
            public bool Revoked;

            /// <summary>Наименьшее здоровье дракона, которое видел сервер (NaN — не видел).</summary>
            public float Lowest { get { return Track != null && !double.IsNaN(Track.Lowest) ? (float)Track.Lowest : float.NaN; } }
        }

        /// <summary>
        /// Snapshot of one connected player, rebuilt on every call to Players.
        /// </summary>
        sealed class PlayerInfo
        {
            public ZNetPeer Peer;
            public string Name = "";
            public long Id;
            public Vector3 Pos;
            public ZDO Ship;
            public bool Dead;
        }

        /// <summary>
        /// Called every frame. It hooks destruction events, loads the state, sweeps old dragons,
        /// glides the dragon and runs the once-per-second logic.
        /// </summary>
        internal static void Tick()
        {
            if (!Ready) return;
            try
            {
                if (!_hooked)
                {
                    // Detaching before attaching keeps OnDestroyed from being attached twice to
                    // the same event.
                    ZDOMan.instance.m_onZDODestroyed -= OnDestroyed;
                    ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
                    _hooked = true;
                }
                if (_state == null) Load();
                BootSweep();
                RegisterPeers();
                try { Seizure.Tick(); } catch (Exception e) { Plugin.Log.LogError("Морской дракон: изъятие надгробий: " + e); }
                float now = Time.realtimeSinceStartup;
                // dt is capped at 2 s, so a long stall cannot make the dragon jump. On the first
                // frame dt is 0, and Glide only observes health.
                float dt = _lastFrame > 0f ? Mathf.Min(2f, now - _lastFrame) : 0f;
                _lastFrame = now;
                // Gliding runs every frame. Logic runs at most once per TickSeconds.
                if (_active != null) Glide(dt);
                if (Time.realtimeSinceStartup < _nextTick) return;
                _nextTick = Time.realtimeSinceStartup + TickSeconds;
                Logic(Now);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: " + e);
                // After an error, Logic waits 10 s so a repeating failure does not flood the log.
                // Glide still runs every frame because it is called before the tick gate.
                _nextTick = Time.realtimeSinceStartup + 10f;
            }
        }

        static void Load()
        {
            string dir = Path.Combine(Paths.ConfigPath, "elralix.SeaDragon");
            Directory.CreateDirectory(dir);
            string file = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(dir, file + ".state.txt");
            List<string> problems = new List<string>();
            _state = File.Exists(_path) ? DragonState.Parse(File.ReadAllText(_path), problems) : new DragonState();
            foreach (string p in problems) Plugin.Log.LogWarning("Морской дракон: файл состояния: " + p);
            double now = Now;
            // NextCheckAt is passed through Sane on load and saved straight away, so the corrected
            // value is what persists.
            _state.NextCheckAt = DragonRules.Sane(now, _state.NextCheckAt, DragonConfig.Settings());
            Save();
            Plugin.Log.LogInfo("Морской дракон: состояние " + Path.GetFileName(_path) +
                " — следующая проверка пролёта через " +
                string.Format("{0} мин, меток мести {1}, откатов {2}; {3}.",
                    DragonRules.Minutes(_state.NextCheckAt - now), _state.Marks.Count,
                    _state.LastRevenge.Count, DragonConfig.Describe()));
        }

        static void Save()
        {
            try { File.WriteAllText(_path, _state.Serialize()); }
            catch (Exception e) { Plugin.Log.LogError("Морской дракон: состояние не сохранено: " + e.Message); }
        }

        /// <summary>После загрузки мира убирает оставшихся драконов.</summary>
        static void BootSweep()
        {
            // An object count of zero means the world is not loaded yet. The sweep waits for that
            // and then runs only once per process.
            if (_booted || ZDOMan.instance.NrOfObjects() == 0) return;
            _booted = true;
            List<ZDO> stale = AllDragons();
            foreach (ZDO z in stale) Remove(z);
            Plugin.Log.LogInfo(stale.Count == 0
                ? "Морской дракон: после загрузки мира драконов нет."
                : string.Format("Морской дракон: после загрузки мира убрано драконов: {0}.", stale.Count));
        }

        static List<ZDO> AllDragons()
        {
            List<ZDO> found = new List<ZDO>();
            int from = 0;
            // The iterative call returns false until the whole collection has been gathered into
            // found.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("ElralixSeaDragon", found, ref from)) { }
            return found;
        }

        // --- логика ---

        static void Logic(double now)
        {
            DragonSettings s = DragonConfig.Settings();
            List<RevengeMark> expired = DragonRules.Expire(_state, now, s);
            foreach (RevengeMark m in expired)
                Plugin.Log.LogInfo(string.Format("Морской дракон: метка мести {0} ({1}) снята — {2:0.#} ч без выхода в океан.",
                    m.Name, m.PlayerId, DragonConfig.MarkHours.Value));
            if (expired.Count > 0) Save();

            // While a dragon exists, no other dragon can spawn. Only its watch logic runs, and it
            // runs even when disabled so that the dragon can be removed.
            if (_active != null)
            {
                Watch(now, s);
                return;
            }
            if (!DragonConfig.Enabled.Value) return;

            List<PlayerInfo> players = Players();

            // 1) месть по сроку — первому подходящему игроку на корабле в открытом океане.
            foreach (RevengeMark mark in DragonRules.Due(_state, now))
            {
                PlayerInfo p = players.FirstOrDefault(x => x.Id == mark.PlayerId);
                if (p != null && !p.Dead && p.Ship != null && OpenOcean(p.Ship.GetPosition()))
                {
                    SpawnRevenge(now, p, "срок метки");
                    return;
                }
            }

            // 2) случайная проверка пролёта над кораблём в открытом океане.
            if (!DragonRules.CheckDue(now, _state.NextCheckAt)) return;
            // The next check is scheduled and saved before the players and the roll are looked at,
            // so a failed roll or an empty ocean still waits a full interval.
            _state.NextCheckAt = DragonRules.NextCheck(now, s);
            Save();
            List<PlayerInfo> on = players.Where(p => !p.Dead && p.Ship != null && OpenOcean(p.Ship.GetPosition())).ToList();
            if (on.Count == 0) { Wait("нет игроков на корабле в открытом океане"); return; }
            if (!DragonRules.Roll(Rng.NextDouble(), s.Chance)) { Wait(string.Format("шанс {0:0.##} не выпал", s.Chance)); return; }
            SpawnFlyby(now, on[DragonRules.Pick(on.Count, Rng.NextDouble())], null);
        }

        static void Wait(string why)
        {
            if (why != _lastWait) { _lastWait = why; }
            Plugin.Log.LogInfo(string.Format("Морской дракон: пролёта нет — {0}; следующая проверка через {1:0.#} мин.",
                why, DragonConfig.CheckMinutes.Value));
        }

        /// <summary>
        /// Per-second rules for the live dragon: removal, leaving, the revenge verdict and pings.
        /// </summary>
        static void Watch(double now, DragonSettings s)
        {
            Active act = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(act.Uid);
            // The object vanished without passing through OnDestroyed, so the state is cleared
            // here and client damage is revoked.
            if (zdo == null) { Plugin.Log.LogInfo("Морской дракон: " + act.Tag + " пропал из мира."); _active = null; Revoke(act); return; }
            if (!DragonConfig.Enabled.Value) { End(zdo, "выключен в настройках ([General] Enabled = false)"); return; }

            List<PlayerInfo> players = Players();
            DragonMode mode = DragonKeys.ModeOf(zdo);
            Vector3 pos = zdo.GetPosition();
            NoteStrikers(zdo, act, players, now, s, mode);
            // A test-point dragon is never removed for lack of players. Any other dragon is
            // removed when no player is within 600 m on the XZ plane.
            if (!act.TestPoint && !players.Any(p => Utils.DistanceXZ(p.Pos, pos) <= RemoveIfNobodyMeters))
            {
                End(zdo, string.Format("рядом нет игроков ({0:0} м)", RemoveIfNobodyMeters));
                return;
            }
            if (mode == DragonMode.Revenge)
            {
                PlayerInfo target = players.FirstOrDefault(p => p.Id == act.TargetId);
                // The target's current peer is handed to Seizure on every tick, so a reconnect
                // under a new peer uid is followed.
                if (target != null && target.Peer != null) Seizure.Revenges.Peer(Loss.Ref(act.Uid), target.Peer.m_uid);
                // Once a revenge dragon has been told to leave, it only repeats the leave order
                // until LeaveExpired removes it.
                if (act.LeftAt > 0d)
                {
                    if (DragonRules.LeaveExpired(now, act.LeftAt, s)) { End(zdo, string.Format("не улетел за {0:0} с", s.LeaveSeconds)); return; }
                    OrderLeave(zdo, act, now, target != null ? target.Pos : pos);
                    return;
                }
                // offShip is passed by reference so Verdict can start or reset the off-ship timer.
                // The result is stored back into the dragon state.
                double offShip = act.OffShipSince;
                RevengeEnd ended = DragonRules.Verdict(now, act.StartedAt, target != null, target != null && target.Dead,
                    target != null && target.Ship != null, ref offShip, s);
                act.OffShipSince = offShip;
                // The default RevengeEnd value means the fight goes on.
                if (ended != default(RevengeEnd))
                {
                    Plugin.Log.LogInfo("Морской дракон: месть " + act.TargetName + " окончена без победы — " + DragonRules.EndText(ended) + "; дракон улетает.");
                    if (target != null)
                        Message(target.Peer, "Ледяная вдова улетает: " + DragonRules.EndText(ended) + ".",
                            ended == RevengeEnd.OffenderDead ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center);
                    OrderLeave(zdo, act, now, target != null ? target.Pos : pos);
                    return;
                }
                if (target != null) Confirm(act, target.Peer);
                // A PingSeconds value of 0 or less turns pings off.
                if (target != null && DragonConfig.PingSeconds.Value > 0f && Time.realtimeSinceStartup >= act.NextPing)
                {
                    act.NextPing = Time.realtimeSinceStartup + DragonConfig.PingSeconds.Value;
                    PingSender.Send(PingChannels.Key("seadragon", "revenge", act.Tag), "Ледяная вдова", pos, target.Peer,
                        PingChannels.Detail(new[] { "{dist}", "месть" }));
                }
                return;
            }
            // Пролёт, по которому ударили, улетает к своему якорю.
            if (mode == DragonMode.Flyby && (act.Strikers.Count > 0 || zdo.GetBool(ZDOVars.s_aggravated, false)))
                OrderLeave(zdo, act, now, DragonKeys.AnchorOf(zdo));
            // A Leaving mode written by the owning client is noticed here, and the leave timer
            // starts from this tick if it has not started yet.
            if (mode == DragonMode.Leaving && act.LeftAt <= 0d) { act.LeftAt = now; Plugin.Log.LogInfo(string.Format("Морской дракон: {0} улетает (режим «улёт» в объекте, владелец {1}).", act.Tag, zdo.GetOwner())); }
            FlightNumbers n = DragonConfig.Flight();
            Vec pt = DragonKeys.V(pos);
            Vec anchor = DragonKeys.V(DragonKeys.AnchorOf(zdo));
            Vec exit = DragonKeys.V(zdo.GetVec3(DragonKeys.Exit, pos));
            if (FlightPlan.Done(mode, zdo.GetInt(DragonKeys.Phase, 0), pt, anchor, exit, n))
            { End(zdo, string.Format("улетел ({0:0} м от корабля)", Vec.DistXZ(pt, anchor))); return; }
            // The flyby time limit goes by the spawn kind, not the current mode, so it still
            // applies after the dragon switches to leaving.
            if (act.Kind == DragonMode.Flyby && DragonRules.FlybyExpired(now, act.StartedAt, s))
            { End(zdo, string.Format("предел пролёта {0:0} с", s.FlybySeconds)); return; }
            if (DragonRules.LeaveExpired(now, act.LeftAt, s))
                End(zdo, string.Format("улетает дольше {0:0} с", s.LeaveSeconds));
        }

        static void NoteStrikers(ZDO zdo, Active act, List<PlayerInfo> players, double now, DragonSettings s, DragonMode mode)
        {
            foreach (PlayerInfo p in players)
            {
                // Each striker is recorded once per dragon, keyed by name. Players whose id is
                // still 0 are skipped. The flag key is s_attackers followed by the player name.
                if (p.Id == 0 || act.Strikers.ContainsKey(p.Name) || !zdo.GetBool(ZDOVars.s_attackers + p.Name, false)) continue;
                act.Strikers[p.Name] = p.Id;
                // Striking a revenge dragon only records the striker for credit. It never adds a
                // mark.
                if (act.Kind == DragonMode.Revenge) { Plugin.Log.LogInfo("Морской дракон: " + p.Name + " ранил мстящего дракона (" + act.Tag + ")."); continue; }
                OffenceResult result = DragonRules.Offend(_state, p.Id, p.Name, now, s, Rng.NextDouble());
                // The state is saved after every offence, so a new mark survives a restart.
                Save();
                RevengeMark m = _state.Mark(p.Id);
                Plugin.Log.LogInfo(result == OffenceResult.AlreadyMarked ? "Морской дракон: " + p.Name + " ударил мирного дракона — метка мести уже есть."
                    : result == OffenceResult.Marked ? string.Format("Морской дракон: {0} ({1}) ударил мирного дракона — месть через {2} мин.", p.Name, p.Id, DragonRules.Minutes(m.DueAt - now))
                    : string.Format("Морской дракон: {0} ударил мирного дракона — месть уже была за последние {1:0.#} ч, метки нет.", p.Name, s.CooldownHours));
            }
        }

        static void OrderLeave(ZDO zdo, Active a, double now, Vector3 away)
        {
            // LeftAt is set only by the first order, so the leave timeout counts from there.
            if (a.LeftAt <= 0d) a.LeftAt = now;
            // Any leave order ends the client's permission to deal damage for a revenge fight.
            Revoke(a);
            long owner = zdo.GetOwner();
            // If no connected player owns the dragon, the server takes ownership and writes the
            // leaving state itself.
            if (owner == 0 || owner == ZDOMan.GetSessionID() || !IsPeer(owner))
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                DragonKeys.SetLeaving(zdo, zdo.GetPosition(), away);
                return;
            }
            // Otherwise the owner is asked through a routed RPC, at most once every
            // LeaveRpcSeconds (5 s), until the object reports Leaving mode.
            if (Time.realtimeSinceStartup >= a.NextLeaveRpc && DragonKeys.ModeOf(zdo) != DragonMode.Leaving)
            {
                a.NextLeaveRpc = Time.realtimeSinceStartup + LeaveRpcSeconds;
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "ElralixSeaDragon_Leave");
            }
        }

        static bool IsPeer(long uid) { return ZNet.instance.GetPeers().Any(p => p != null && p.m_uid == uid); }

        /// <summary>
        /// Server-side movement for the frame. It applies only while no connected player owns the
        /// dragon.
        /// </summary>
        static void Glide(float dt)
        {
            Active act = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(act.Uid);
            if (zdo == null) return;
            // Health is observed every frame, before the dt and ownership checks, so the lowest
            // health is tracked even while a player's client flies the dragon.
            Observe(act, zdo);
            if (dt <= 0f) return;
            long owner = zdo.GetOwner();
            long session = ZDOMan.GetSessionID();
            // While a connected player owns the object, the server does not move it. With owner 0
            // or an owner who has disconnected, the server claims the object and flies it.
            if (owner != 0 && owner != session && IsPeer(owner)) return; // владеет игрок — полёт ведёт его клиент
            if (owner != session) zdo.SetOwner(session);

            FlightNumbers n = DragonConfig.Flight();
            Vector3 pos = zdo.GetPosition();
            Vec p = DragonKeys.V(pos);
            DragonMode mode = DragonKeys.ModeOf(zdo);
            Vec target;
            if (mode == DragonMode.Revenge)
            {
                ZDO character = OffenderCharacter(act.TargetId);
                // If the target has no character in the world, the dragon holds its position for
                // this frame.
                if (character == null) return;
                Vector3 who = character.GetPosition();
                // Within EngageDistance on the XZ plane, the server leaves the position alone.
                if (Utils.DistanceXZ(who, pos) <= DragonConfig.EngageDistance.Value) return;
                target = FlightPlan.Above(DragonKeys.V(who), n);
            }
            else
            {
                Vec anchor = DragonKeys.V(DragonKeys.AnchorOf(zdo));
                int phase = zdo.GetInt(DragonKeys.Phase, 0);
                // The switch from phase 0 to 1 happens once, when the flyby passes its anchor. The
                // exit point is then recomputed from the start, anchor and current point, and
                // stored because Target and Done read it from the object.
                if (mode == DragonMode.Flyby && phase == 0 && FlightPlan.Passed(p, anchor, n))
                {
                    phase = 1;
                    zdo.Set(DragonKeys.Phase, 1, false);
                    zdo.Set(DragonKeys.Exit, DragonKeys.U(FlightPlan.Exit(DragonKeys.V(zdo.GetVec3(DragonKeys.Start, pos)), anchor, p, n)));
                }
                target = FlightPlan.Target(mode, phase, anchor, DragonKeys.V(zdo.GetVec3(DragonKeys.Exit, pos)), n);
            }
            Vec step = FlightPlan.Glide(p, target, DragonConfig.GlideSpeed.Value, dt);
            // Yaw is set only for moves longer than 1 cm, so it is never derived from a near-zero
            // vector.
            if (Vec.DistXZ(p, step) > 0.01)
                zdo.SetRotation(Quaternion.Euler(0f, (float)FlightPlan.Yaw(p, step), 0f));
            zdo.SetPosition(DragonKeys.U(step));
        }

        static ZDO OffenderCharacter(long playerId)
        {
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                ZDO c = p == null || p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                if (c != null && c.GetLong(ZDOVars.s_playerID, 0L) == playerId) return c;
            }
            return null;
        }

        // --- гибель ---

        static void End(ZDO zdo, string why)
        {
            Active act = _active;
            // _active is cleared and damage revoked before the object is removed. Because of the
            // silent mark, OnDestroyed then skips this uid.
            _active = null;
            Revoke(act);
            Remove(zdo);
            Plugin.Log.LogInfo("Морской дракон: " + (act != null ? act.Tag : null) + " убран — " + why + ".");
        }

        /// <summary>Удаление сервером: <see cref="SilentRemovePatch"/> помечает его как своё.</summary>
        static void Remove(ZDO zdo)
        {
            // The uid goes into the silent set before the destroy call, because OnDestroyed treats
            // only uids found in that set as server removals. The server also takes ownership of
            // the object before destroying it.
            SilentRemovePatch.Silent.Add(zdo.m_uid);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        static void OnDestroyed(ZDO zdo)
        {
            try
            {
                if (zdo == null || zdo.GetPrefab() != Prefab.Hash) return;
                // Remove both tests and consumes the entry, so each server removal is skipped
                // exactly once and the set does not grow.
                if (SilentRemovePatch.Silent.Remove(zdo.m_uid)) return; // свое удаление
                Active act = _active;
                if (act == null || zdo.m_uid != act.Uid) return;
                // The active dragon is cleared and client damage is revoked before judging, so
                // nothing else can act on this dragon while the verdict runs.
                _active = null;
                Revoke(act);
                double now = Now;
                List<PlayerInfo> players = Players();
                // Attacker flags are read once more from the destroyed object, to pick up strikes
                // made since the last one-second tick.
                foreach (PlayerInfo p in players)
                    if (p.Id != 0 && zdo.GetBool(ZDOVars.s_attackers + p.Name, false)) act.Strikers[p.Name] = p.Id;
                DragonMode mode = DragonKeys.ModeOf(zdo);

                Plugin.Log.LogInfo(string.Format("Морской дракон: {0} уничтожен не сервером (режим {1}, здоровье {2:0}, ",
                    act.Tag, mode, zdo.GetFloat(ZDOVars.s_health, -1f)) +
                    string.Format("ударивших {0}): {1}.", zdo.GetInt(ZDOVars.s_attackers, 0), string.Join(", ", act.Strikers.Keys.ToArray())));
                // Killing a flyby is never rewarded: every recorded striker goes through Offend
                // and may receive a revenge mark.
                if (act.Kind != DragonMode.Revenge)
                {
                    DragonSettings s = DragonConfig.Settings();
                    foreach (KeyValuePair<string, long> one in act.Strikers) DragonRules.Offend(_state, one.Value, one.Key, now, s, Rng.NextDouble());
                    Save();
                    Plugin.Log.LogInfo("Морской дракон: убит мирный дракон — без награды, ударившим поставлены метки мести.");
                    return;
                }
                if (act.Strikers.Count == 0) { Plugin.Log.LogInfo("Морской дракон: мстящий дракон пропал без отметок атакующих — награды нет."); return; }
                // зачёт: подтверждение гибели, урон по данным сервера, постепенность боя и расстояние до дракона.
                Observe(act, zdo);
                // Death counts as seen by the server only if the server itself saw health at or
                // below zero.
                bool lowSeen = !float.IsNaN(act.Lowest) && act.Lowest <= 0f;
                bool authority = DragonRules.DeathConfirmed(now, act.ReportAt, DeathReportSeconds, lowSeen);
                // If health was never observed, lowest is taken as max, so the damage share is
                // computed as if no damage had been dealt.
                double share = DragonRules.DamageShare(act.MaxHealth, float.IsNaN(act.Lowest) ? act.MaxHealth : act.Lowest);
                Vector3 at = zdo.GetPosition();
                float credit = DragonConfig.CreditDistance.Value;
                List<KeyValuePair<string, long>> hunters = new List<KeyValuePair<string, long>>();
                List<string> left = new List<string>();
                // Strikers are sorted by ordinal name, so the hunter list, the log text and the
                // reward order do not change from run to run.
                foreach (KeyValuePair<string, long> one in act.Strikers.OrderBy(h => h.Key, StringComparer.Ordinal))
                {
                    PlayerInfo p = players.FirstOrDefault(x => x.Id == one.Value);
                    // A striker who is offline gets infinite distance, so Credited can rule them
                    // out.
                    float distance = p != null ? Utils.DistanceXZ(p.Pos, at) : float.PositiveInfinity;
                    if (DragonRules.Credited(p != null, p != null && p.Dead, distance, credit)) hunters.Add(one);
                    else left.Add(one.Key + (p == null ? " (не в игре)" : p.Dead ? " (мёртв)" : string.Format(" ({0:0} м)", distance)));
                }
                // A dragon counts as cheated if the owner's report said so or if the object's
                // s_cheated value is 2.
                bool cheated = act.ReportCheated || zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
                int needSteps = DragonConfig.MinHealthSteps.Value;
                float needSeconds = DragonConfig.MinFightSeconds.Value;
                string gradual = DragonRules.NotGradualReason(act.Track, now, needSteps, needSeconds);
                KillVerdict verdict = DragonRules.Judge(authority, cheated, gradual == null, share,
                    DragonConfig.MinDamageShare.Value, hunters.Count);
                int steps = act.Track != null ? act.Track.Steps : 0;
                double seconds = act.Track != null ? act.Track.FightSeconds(now) : 0d;
                Plugin.Log.LogInfo("Морской дракон: зачёт " + act.Tag + " — " + DragonRules.VerdictText(verdict) +
                    (verdict == KillVerdict.NotGradual ? " (" + gradual + ")" : "") + ": отчёт о гибели " +
                    (act.ReportAt > 0 ? string.Format("от {0} за {1:0.#} с до удаления", act.ReportBy, now - act.ReportAt) : "нет") + ", " +
                    string.Format("нулевое здоровье {0}, урон по данным сервера {1:P0} (наименьшее здоровье ", lowSeen ? "видно" : "не видно", share) +
                    string.Format("{0} из {1:0}, порог {2:P0}), ",
                        float.IsNaN(act.Lowest) ? "—" : act.Lowest.ToString("0"), act.MaxHealth,
                        DragonConfig.MinDamageShare.Value) +
                    string.Format("снижений здоровья {0} (нужно {1}) за {2:0.#} с от первого урона (нужно {3:0.#}), ",
                        steps, needSteps, seconds, needSeconds) +
                    string.Format("в зачёт {0} из {1}", hunters.Count, act.Strikers.Count) +
                    (left.Count > 0 ? string.Format(", не в зачёт (предел {0:0} м): {1}", credit, string.Join(", ", left.ToArray())) : "") + ".");
                if (verdict != KillVerdict.Victory)
                {
                    Plugin.Log.LogInfo("Морской дракон: месть " + act.TargetName + " — дракон убран без награды (" + DragonRules.VerdictText(verdict) + ").");
                    return;
                }
                Victory(act, now, hunters);
            }
            catch (Exception e) { Plugin.Log.LogError("Морской дракон: удаление объекта: " + e); }
        }

        static void Victory(Active act, double now, List<KeyValuePair<string, long>> hunters)
        {
            List<string> rewarded = new List<string>();
            foreach (KeyValuePair<string, long> one in hunters)
            {
                // A hunter counts as rewarded if at least one item was queued.
                if (Reward(one.Value, act.StartedAt)) rewarded.Add(one.Key);
            }
            string list = string.Join(", ", hunters.Select(h => h.Key).ToArray());
            MessageAll("Месть отражена: Ледяная вдова повержена! (" + list + ")");
            Plugin.Log.LogInfo("Морской дракон: месть " + act.TargetName + " отражена — дракон убит; участники " + list + "; награждены " + string.Join(", ", rewarded.ToArray()) + ".");
            WriteChronicle(now, hunters);
            int delivered = DeedBus.Publish("seadragon", "ElralixSeaDragon", 4, "victory", hunters.Select(h => h.Value).ToArray(),
                hunters.Select(h => h.Key).ToArray(), msg => Plugin.Log.LogWarning(msg));
            Plugin.Log.LogInfo(string.Format("Морской дракон: деяние «Месть отражена» опубликовано, подписчиков {0}.", delivered));
        }

        static void WriteChronicle(double now, List<KeyValuePair<string, long>> hunters)
        {
            try
            {
                ChronicleEntry entry = new ChronicleEntry
                {
                    Time = now,
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "hunt", Id = "ElralixSeaDragon", Result = "victory",
                    Players = hunters.Select(h => new ChroniclePlayer(h.Value, h.Key)).ToList()
                };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
                Plugin.Log.LogInfo(string.Format("Морской дракон: летопись — «месть отражена» ({0}/{1}, участников {2}).", entry.Kind, entry.Id, entry.Players.Count));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: летопись не записана: " + e.Message); }
        }

        static bool Reward(long playerId, double startedAt)
        {
            string[] pool = DragonRules.Pool(DragonConfig.RewardPool.Value);
            // Between 0 and 10 items are given per hunter.
            int count = Mathf.Clamp(DragonConfig.RewardCount.Value, 0, 10);
            if (pool.Length == 0 || count == 0)
            {
                Plugin.Log.LogWarning(string.Format("Морской дракон: награда игроку {0} не выдана — [Rewards] RewardPool пуст или RewardCount = 0.", playerId));
                return false;
            }
            // The Event Rewards method is looked up only on the first reward. A null result is
            // kept for the rest of the process.
            if (!_enqueueChecked)
            {
                _enqueueChecked = true;
                Type t = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueue = t == null ? null : AccessTools.Method(t, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            if (_enqueue == null)
            {
                Plugin.Log.LogError(string.Format("Морской дракон: награда игроку {0} не выдана — нет Event Rewards (ExternalRewards.Enqueue).", playerId));
                return false;
            }
            bool any = false;
            int[] chosen = DragonRules.PickDistinct(pool.Length, count, Rng.Next);
            for (int n = 0; n < count; n++)
            {
                string prefab = pool[chosen[n]];
                string reason = DragonRules.Reason(startedAt, n + 1);
                // Enqueue returns null on success and error text otherwise.
                string error = (string)_enqueue.Invoke(null, new object[] { playerId, prefab, reason });
                if (error != null)
                    Plugin.Log.LogError(string.Format("Морской дракон: награда {0} игроку {1} не выдана: {2}.", prefab, playerId, error));
                else
                {
                    any = true;
                    Plugin.Log.LogInfo(string.Format("Морской дракон: игроку {0} поставлена награда {1} ({2}).", playerId, prefab, reason));
                }
            }
            return any;
        }

        // --- здоровье и отчёт о гибели ---

        static void Observe(Active a, ZDO zdo)
        {
            // The health track is created lazily, seeded with the spawn's max health.
            if (a.Track == null) a.Track = new HealthTrack(a.MaxHealth);
            // NaN is passed when the object has no health value.
            a.Track.Observe(zdo.GetFloat(ZDOVars.s_health, float.NaN), Now);
        }

        static void RegisterPeers()
        {
            // Handlers are registered once per connection. Connections that are gone are pruned,
            // so a reconnect with a new ZRpc gets registered again and the set does not grow.
            HashSet<ZRpc> live = new HashSet<ZRpc>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p == null || p.m_rpc == null) continue;
                live.Add(p.m_rpc);
                if (!Registered.Add(p.m_rpc)) continue;
                p.m_rpc.Register<ZPackage>("ElralixSeaDragon_Death", OnDeathRpc);
                p.m_rpc.Register<ZPackage>("ElralixSeaDragon_Loss", OnLossRpc);
            }
            Registered.RemoveWhere(r => !live.Contains(r));
        }

        static void OnDeathRpc(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // The sender is identified by its connection, never by the package contents.
                ZNetPeer sender = ZNet.instance.GetPeers().Find(p => p != null && p.m_rpc == rpc);
                if (sender != null) OnDeathReport(sender.m_uid, sender.m_playerName ?? "?", pkg);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: отчёт о гибели: " + e.Message); }
        }

        static void OnLossRpc(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer sender = ZNet.instance.GetPeers().Find(p => p != null && p.m_rpc == rpc);
                if (sender == null) return;
                ZDO character = sender.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(sender.m_characterID);
                // The player id comes from the sender's character object. It is 0 when there is no
                // character.
                OnLossReport(sender.m_playerName ?? "?", character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L, pkg);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: отчёт об утрате: " + e.Message); }
        }

        /// <summary>Версия 1 — клиент до 0.1.5 без надгробия, версия 2 — с надгробием.</summary>
        internal static void OnLossReport(string playerName, long playerId, ZPackage pkg)
        {
            int version = pkg.ReadInt();
            if (version != 2 && version != 1)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: отчёт {0} об утрате инвентаря отклонён — версия {1}.", playerName, version));
                return;
            }
            ZDOID dragon = pkg.ReadZDOID();
            // Negative counts from the package are clamped to 0.
            int items = Math.Max(0, pkg.ReadInt());
            int kept = Math.Max(0, pkg.ReadInt());
            string doubt = RevengeDoubt(Loss.Ref(dragon), playerId);
            if (version == 1)
            {
                Plugin.Log.LogInfo(LossRules.LogLine(playerName, items, kept, doubt) +
                    " Клиент до 0.1.5: вещи удалены, надгробия нет.");
                return;
            }
            // Only version 2 carries a tombstone id. Seizure is told to expect that tombstone.
            ZDOID tomb = pkg.ReadZDOID();
            Plugin.Log.LogInfo(LossRules.SeizeReportLine(playerName, items, kept, tomb.ToString(), doubt));
            Seizure.Expect(tomb, playerName, playerId);
        }

        /// <summary>Состав журнала: свой дракон; после его конца — последний бой этого игрока; иначе проверки не было.</summary>
        internal static string RevengeDoubt(DragonRef dragon, long playerId)
        {
            Active a = _active;
            bool own = a != null && a.Kind == DragonMode.Revenge;
            // During the player's own revenge, the report is compared with the live dragon.
            // Otherwise it is compared with the last revenge that ended, together with the seconds
            // since it ended. When no revenge has ended, -1 is passed.
            ZDOID seen = own ? a.Uid : _endedUid;
            long target = own ? a.TargetId : _endedTarget;
            double since = own || _endedUid.IsNone() ? -1d : Now - _endedAt;
            return LossRules.ReportDoubt(dragon, Loss.Ref(seen), target, own, since, playerId);
        }

        /// <summary>Отчёт о гибели от владельца; список ударивших в нём не учитывается.</summary>
        internal static void OnDeathReport(long sender, string senderName, ZPackage pkg)
        {
            if (!Ready || _state == null) return;
            int version = pkg.ReadInt();
            ZDOID uid = pkg.ReadZDOID();
            float health = pkg.ReadSingle();
            bool cheated = pkg.ReadBool();
            // The claimed striker count is clamped to 0..64, so a package cannot drive an
            // unbounded read loop. The names are still read only to advance the package, because
            // credit comes from the server's own attacker flags.
            int count = Math.Max(0, Math.Min(64, pkg.ReadInt()));
            HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
            for (int n = 0; n < count; n++) claimed.Add(pkg.ReadString());
            Active a = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            // The checks run in this order: version, current dragon, sender is the object's owner,
            // reported health at or below zero. Only the first failing reason is logged.
            string reject = version != 1 ? string.Format("версия отчёта {0}", version)
                : a == null || uid != a.Uid || zdo == null ? "не текущий дракон"
                : zdo.GetOwner() != sender ? string.Format("отправитель не владелец (владелец {0})", zdo.GetOwner())
                : health > 0f ? string.Format("здоровье {0:0} > 0", health)
                : null;
            if (reject != null)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: отчёт {0} о гибели {1} отклонён — {2}.", senderName, uid, reject));
                return;
            }
            Observe(a, zdo);
            // ReportAt feeds DeathConfirmed, which is checked against DeathReportSeconds (10 s)
            // when the object is destroyed.
            a.ReportAt = Now;
            a.ReportBy = senderName;
            // The cheat flag is sticky: a later clean report cannot clear an earlier cheated one.
            a.ReportCheated = a.ReportCheated || cheated;
            string[] ignored = claimed.Where(x => !a.Strikers.ContainsKey(x)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            Plugin.Log.LogInfo(string.Format("Морской дракон: {0} (владелец) сообщил о гибели {1}: здоровье {2:0}, флаг читов {3}, ",
                    senderName, a.Tag, health, cheated) +
                string.Format("ударивших в отчёте {0} (не учитываются; сервер видел {1}{2})", claimed.Count, a.Strikers.Count,
                    ignored.Length > 0 ? ", нет в отметках сервера: " + string.Join(", ", ignored) : "") + ".");
        }

        // --- месть: подтверждение и приём урона показом ---

        static void Confirm(Active a, ZNetPeer peer)
        {
            if (a == null || a.Kind != DragonMode.Revenge || a.Revoked || peer == null || peer.m_rpc == null) return;
            if (Time.realtimeSinceStartup < a.NextConfirm) return;
            // The confirmation is re-sent every 5 s while the revenge runs, so a reconnected
            // client receives it again.
            a.NextConfirm = Time.realtimeSinceStartup + 5f;
            Send(peer, a.Uid, a.TargetId);
            // A log line is written only when the confirming peer changes.
            if (a.ConfirmPeer != peer.m_uid)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: {0} — подтверждение мести {1} отправлено", a.TargetName, a.Uid) +
                    (a.ConfirmPeer != 0 ? " (новое соединение)" : "") + string.Format(", повтор каждые {0:0} с.", 5d));
                a.ConfirmPeer = peer.m_uid;
            }
        }

        /// <summary>Пустой uid = урона клиента больше не разрешать.</summary>
        static void Revoke(Active a)
        {
            // Revoke acts once per revenge dragon. Repeat calls and calls for flybys do nothing.
            if (a == null || a.Kind != DragonMode.Revenge || a.Revoked) return;
            a.Revoked = true;
            // The ended dragon, its target and the end time are kept for RevengeDoubt after the
            // active state is gone.
            _endedUid = a.Uid;
            _endedTarget = a.TargetId;
            _endedAt = Now;
            Seizure.Revenges.End(Loss.Ref(a.Uid), Now, ZNet.instance.GetTime().Ticks);
            try
            {
                PlayerInfo target = Players().FirstOrDefault(x => x.Id == a.TargetId);
                ZNetPeer peer = target != null ? target.Peer : null;
                if (peer != null && peer.m_rpc != null) Send(peer, ZDOID.None, a.TargetId);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Морской дракон: конец подтверждения мести: " + e.Message); }
        }

        static void Send(ZNetPeer peer, ZDOID dragon, long target)
        {
            ZPackage pkg = new ZPackage();
            // The package layout is: version 1, then the dragon id, then the target player id.
            pkg.Write(1);
            pkg.Write(dragon);
            pkg.Write(target);
            peer.m_rpc.Invoke("ElralixSeaDragon_Revenge", pkg);
        }

        // --- создание ---

        static FieldInfo EwpSkip
        {
            get
            {
                if (!_ewpChecked)
                {
                    _ewpChecked = true;
                    Type t = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                    _ewpSkip = t == null ? null : AccessTools.Field(t, "Skip");
                }
                return _ewpSkip;
            }
        }

        internal static ZDO NewZdo(Vector3 pos, int hash, string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
                throw new InvalidOperationException("префаба " + name + " нет в ZNetScene");
            ZDO zdo;
            // Expand World's Skip flag is forced to true around the object creation. It is
            // restored afterwards only when it existed. The reflection lookup is done once per
            // process.
            object previous = EwpSkip?.GetValue(null);
            try { EwpSkip?.SetValue(null, true); zdo = ZDOMan.instance.CreateNewZDO(pos, hash); }
            finally { if (previous != null) EwpSkip.SetValue(null, previous); }
            // Persistence, type and distance flag are copied from the prefab's ZNetView, so the
            // object is stored and streamed like that prefab.
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            return zdo;
        }

        static ZDO Create(Vector3 pos, Vector3 lookAt, DragonMode mode, string tag)
        {
            ZDO z = NewZdo(pos, Prefab.Hash, "ElralixSeaDragon");
            z.SetRotation(Quaternion.Euler(0f, (float)FlightPlan.Yaw(DragonKeys.V(pos), DragonKeys.V(lookAt)), 0f));
            z.Set(ZDOVars.s_level, 1);
            float hp = DragonConfig.Health.Value;
            // Health scales with world level, for example a base of 1000, world level 2 and a
            // multiplier of 1.5 give 3000. World level 0 keeps the base value.
            if (Game.m_worldLevel > 0 && Game.instance != null) hp *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            z.Set(ZDOVars.s_maxHealth, hp);
            z.Set(ZDOVars.s_health, hp);
            z.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            z.Set(DragonKeys.Mode, (int)mode);
            z.Set(DragonKeys.Phase, 0);
            z.Set(DragonKeys.Start, pos);
            z.Set(DragonKeys.Tag, tag);
            return z;
        }

        /// <summary>
        /// The tag uses the whole seconds of now, for example "flyby" at 1234.7 gives "flyby:1234".
        /// </summary>
        static string NewTag(string kind, double now) { return kind + ":" + ((long)now).ToString(CultureInfo.InvariantCulture); }

        static string SpawnFlyby(double now, PlayerInfo p, Vector3? testAnchor)
        {
            FlightNumbers n = DragonConfig.Flight();
            // A test anchor replaces the ship position, and p is then null.
            Vector3 anchor = testAnchor ?? p.Ship.GetPosition();
            Vec center = DragonKeys.V(anchor);
            Vec start = FlightPlan.StartPoint(center, Rng.NextDouble() * 2 * Math.PI, DragonConfig.ApproachDistance.Value, n);
            string tag = NewTag("flyby", now);
            ZDO z = Create(DragonKeys.U(start), anchor, DragonMode.Flyby, tag);
            z.Set(DragonKeys.Anchor, anchor);
            // Ship ids are stored only for a real ship, never for a test point.
            if (p != null && p.Ship != null && testAnchor == null)
            {
                z.Set(DragonKeys.ShipUser, p.Ship.m_uid.UserID);
                z.Set(DragonKeys.ShipId, (int)p.Ship.m_uid.ID);
            }
            z.Set(DragonKeys.Exit, DragonKeys.U(FlightPlan.Exit(start, center, start, n)));
            _active = new Active
            {
                Uid = z.m_uid,
                Kind = DragonMode.Flyby,
                Tag = tag,
                StartedAt = now,
                TargetId = p != null ? p.Id : 0,
                TargetName = p != null ? p.Name ?? "" : "",
                TestPoint = testAnchor != null,
                MaxHealth = z.GetFloat(ZDOVars.s_maxHealth, 0f)
            };
            string who = p != null ? p.Name : "точка";
            Plugin.Log.LogInfo("Морской дракон: пролёт " + tag + " — над " + (testAnchor == null
                ? "кораблём " + SeaPrefabName(p.Ship) + " игрока " + who
                : "точкой") +
                string.Format(" ({0:0}, {1:0}), заход с {2:0} м из {3}, объект {4}.", anchor.x, anchor.z, DragonConfig.ApproachDistance.Value, start, z.m_uid));
            if (p != null) Message(p.Peer, "Над морем показалась Ледяная вдова…");
            return string.Format("пролёт {0} над {1} ({2:0}, {3:0}), объект {4}", tag, p != null ? who : "точкой", anchor.x, anchor.z, z.m_uid);
        }

        static string SpawnRevenge(double now, PlayerInfo p, string why)
        {
            FlightNumbers n = DragonConfig.Flight();
            Vec start = FlightPlan.StartPoint(DragonKeys.V(p.Pos), Rng.NextDouble() * 2 * Math.PI, DragonConfig.SpawnDistance.Value, n);
            string tag = NewTag("revenge", now);
            ZDO z = Create(DragonKeys.U(start), p.Pos, DragonMode.Revenge, tag);
            z.Set(DragonKeys.Anchor, p.Pos);
            z.Set(DragonKeys.Target, p.Id);
            z.Set(ZDOVars.s_aggravated, true);
            z.Set(ZDOVars.s_huntPlayer, true);
            // The revenge start is recorded and saved before the dragon becomes active, so the
            // cooldown holds even after a restart.
            DragonRules.Started(_state, p.Id, now);
            Save();
            _active = new Active
            {
                Uid = z.m_uid,
                Kind = DragonMode.Revenge,
                Tag = tag,
                StartedAt = now,
                TargetId = p.Id,
                TargetName = p.Name,
                MaxHealth = z.GetFloat(ZDOVars.s_maxHealth, 0f)
            };
            Plugin.Log.LogInfo(string.Format("Морской дракон: месть {0} ({1}) — {2} ({3}) на корабле в ({4:0}, {5:0}), дракон в {6}, объект {7}; ",
                    tag, why, p.Name, p.Id, p.Pos.x, p.Pos.z, start, z.m_uid) +
                string.Format("следующая месть этому игроку не раньше чем через {0:0.#} ч.", DragonConfig.CooldownHours.Value));
            // Seizure is told about the revenge and the target's peer, and the damage confirmation
            // is sent right away instead of waiting for the next tick.
            Seizure.Revenges.Start(Loss.Ref(z.m_uid), p.Id, p.Name, now, ZNet.instance.GetTime().Ticks);
            if (p.Peer != null) Seizure.Revenges.Peer(Loss.Ref(z.m_uid), p.Peer.m_uid);
            Confirm(_active, p.Peer);
            Message(p.Peer, "Ледяная вдова вернулась за тобой — месть за удар!");
            return string.Format("месть {0}: {1}, дракон в {2}, объект {3}", tag, p.Name, start, z.m_uid);
        }

        static string SeaPrefabName(ZDO ship) { GameObject p = ship != null ? ZNetScene.instance.GetPrefab(ship.GetPrefab()) : null; return p ? p.name : "?"; }

        // --- вокруг мира ---

        static List<PlayerInfo> Players()
        {
            List<PlayerInfo> result = new List<PlayerInfo>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a socket, a name or a character are skipped.
                if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone()) continue;
                ZDO c = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (c == null) continue;
                Vector3 pos = c.GetPosition();
                result.Add(new PlayerInfo
                {
                    Peer = peer,
                    Name = peer.m_playerName,
                    Id = c.GetLong(ZDOVars.s_playerID, 0L),
                    Pos = pos,
                    Ship = ShipUnder(pos),
                    Dead = c.GetBool(ZDOVars.s_dead, false)
                });
            }
            return result;
        }

        /// <summary>Корабль под ногами: среди кораблей в секторе — чей float-коллайдер держит игрока.</summary>
        static ZDO ShipUnder(Vector3 pos)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            foreach (ZDO z in Found)
            {
                if (!ShipHashes.Contains(z.GetPrefab())) continue;
                HullBox box = HullOf(z.GetPrefab());
                // The player's position is made relative to the ship, and the ship's yaw is passed
                // so OnBoard can test against the rotated hull box.
                Vector3 local = pos - z.GetPosition();
                if (Hull.OnBoard(box, local.x, local.y, local.z, z.GetRotation().eulerAngles.y)) return z;
            }
            return null;
        }

        static HullBox HullOf(int prefabHash)
        {
            HullBox cached;
            if (Hulls.TryGetValue(prefabHash, out cached)) return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            BoxCollider fc = ship != null ? ship.m_floatCollider : null;
            if (fc != null)
            {
                // The float collider's centre is brought into prefab-local space, and its size is
                // scaled by lossy scale and halved.
                Vector3 c = prefab.transform.InverseTransformPoint(fc.transform.TransformPoint(fc.center));
                Vector3 s = Vector3.Scale(fc.size, fc.transform.lossyScale);
                cached = new HullBox { CenterX = c.x, CenterZ = c.z, HalfX = Mathf.Abs(s.x) / 2f, HalfZ = Mathf.Abs(s.z) / 2f };
            }
            else Plugin.Log.LogWarning(string.Format("Морской дракон: у префаба корабля {0} нет m_floatCollider — «на борту» не определяется.", prefabHash));
            // The result is cached even when there is no collider, so the warning is logged once
            // per prefab.
            Hulls[prefabHash] = cached;
            return cached;
        }

        static bool OpenOcean(Vector3 p)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            // The required depth is never below 2 m.
            float depth = Mathf.Max(2f, DragonConfig.MinDepth.Value);
            p.y = water;
            if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Ocean || WorldGenerator.IsAshlands(p.x, p.z) || WorldGenerator.IsDeepnorth(p.x, p.z)) return false;
            if (water - WorldGenerator.instance.GetHeight(p.x, p.z) < depth) return false;
            // Eight probes sit 20 m out, every 45 degrees, and every one must be deep enough. For
            // example, i = 2 is 90 degrees and probes (x, z + 20).
            for (int i = 0; i < 8; i++)
            {
                float a = i * (float)Math.PI / 4f;
                if (water - WorldGenerator.instance.GetHeight(p.x + 20f * Mathf.Cos(a), p.z + 20f * Mathf.Sin(a)) < depth) return false;
            }
            return true;
        }

        /// <summary>Routed-RPC уходит адресно, без рассылки всем другим клиентам.</summary>
        static void Message(ZNetPeer peer, string text, MessageHud.MessageType type = MessageHud.MessageType.Center)
        {
            if (peer != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", (int)type, text);
        }

        /// <summary>
        /// Target uid 0 sends the message to every client.
        /// </summary>
        static void MessageAll(string text) { ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text); }

        // --- команда dragon ---

        internal static readonly string[] Verbs = { "status", "flyby", "revenge", "leave", "clear", "test", "seized", "restore", "testgrave" };

        internal static string HandleAdmin(string line, string admin, string adminId)
        {
            if (!Ready || _state == null) return "мир ещё загружается";
            AdminCommand c = AdminCommand.Parse(line);
            // An empty verb shows the status.
            string verb = (c.Verb ?? "").ToLowerInvariant();
            double now = Now;
            Plugin.Log.LogInfo("Морской дракон: " + admin + ": dragon " + line);
            switch (verb)
            {
                case "status":
                case "": return Status(now);
                case "flyby":
                case "revenge":
                case "test":
                    if (!DragonConfig.Enabled.Value) return "дракон выключен в настройках ([General] Enabled = false)";
                    // Only one dragon can exist, so a manual spawn is refused while one is active.
                    if (_active != null) return "в мире уже есть дракон (" + _active.Tag + ") — сначала dragon leave или dragon clear";
                    return verb == "flyby" ? AdminFlyby(now, c.Argument)
                        : verb == "revenge" ? AdminRevenge(now, c.Args)
                        : AdminTest(now, c.Args);
                case "leave":
                {
                    ZDO zdo = _active != null ? ZDOMan.instance.GetZDO(_active.Uid) : null;
                    if (zdo == null) return "дракона сейчас нет";
                    OrderLeave(zdo, _active, now, zdo.GetVec3(DragonKeys.Anchor, zdo.GetPosition()));
                    return string.Format("{0}: приказ улетать отправлен (владелец {1})", _active.Tag, zdo.GetOwner());
                }
                case "clear":
                {
                    List<ZDO> all = AllDragons();
                    foreach (ZDO z in all) Remove(z);
                    Revoke(_active);
                    _active = null;
                    bool marks = c.Args.Any(a => a.ToLowerInvariant() == "marks");
                    // Marks and cooldowns are cleared only when "marks" is among the arguments.
                    if (marks) { _state.Marks.Clear(); _state.LastRevenge.Clear(); Save(); }
                    return string.Format("убрано драконов: {0}", all.Count) + (marks ? "; метки мести и откаты сброшены" : "");
                }
                case "seized": return Seizure.List(c.Args);
                case "restore": return Seizure.Restore(c.Args, admin, adminId);
                case "testgrave": return Seizure.TestGrave(c.Args);
                default: return AdminProtocol.Unknown(verb, Verbs);
            }
        }

        static PlayerInfo Named(List<PlayerInfo> players, string who)
        {
            // Names match case-insensitively after trimming, and the first match is used.
            return players.FirstOrDefault(p => string.Equals(p.Name, (who ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        static string AdminFlyby(double now, string who)
        {
            List<PlayerInfo> on = Players().Where(p => !p.Dead && p.Ship != null).ToList();
            // An empty name picks a random player on a ship. Admin flybys skip the open-ocean
            // check.
            PlayerInfo target = who.Trim() == "" ? (on.Count > 0 ? on[Rng.Next(on.Count)] : null) : Named(on, who);
            if (target == null) return who.Trim() == "" ? "никто не стоит на корабле" : "«" + who + "» не в игре или не на корабле";
            return SpawnFlyby(now, target, null);
        }

        /// <summary>С now — дракон сразу; без него — метка мести со сроком сейчас.</summary>
        static string AdminRevenge(double now, List<string> args)
        {
            // "now" counts only as a last word after a name, so "dragon revenge now" looks for a
            // player named "now".
            bool force = args.Count > 1 && args[args.Count - 1].ToLowerInvariant() == "now";
            string who = string.Join(" ", (force ? args.Take(args.Count - 1) : (IEnumerable<string>)args).ToArray());
            if (who.Trim() == "") return "нужно имя игрока: dragon revenge <игрок> [now]";
            PlayerInfo p = Named(Players(), who);
            if (p == null || p.Id == 0) return "«" + who + "» не в игре";
            // The target's revenge cooldown is cleared before either path.
            _state.LastRevenge.Remove(p.Id);
            if (force)
            {
                if (p.Ship == null || p.Dead) return p.Name + " не на корабле";
                return SpawnRevenge(now, p, "команда администратора");
            }
            // Any existing mark for the player is replaced by one that is due now.
            _state.Marks.RemoveAll(m => m.PlayerId == p.Id);
            _state.Marks.Add(new RevengeMark { PlayerId = p.Id, Name = p.Name, OffendedAt = now, DueAt = now });
            Save();
            return p.Name + ": метка мести со сроком сейчас — дракон придёт, когда он будет на корабле в открытом океане";
        }

        static string AdminTest(double now, List<string> args)
        {
            float x, z;
            // Parsing uses the invariant culture, so "12.5" parses whatever the server's locale
            // is.
            if (args.Count < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return "нужно: dragon test <x> <z>";
            return SpawnFlyby(now, null, new Vector3(x, ZoneSystem.instance.m_waterLevel, z));
        }

        static string Status(double now)
        {
            List<string> lines = new List<string> { string.Format("Enabled = {0}; следующая проверка пролёта через {1} мин (шанс {2:0.##}).",
                DragonConfig.Enabled.Value, DragonRules.Minutes(_state.NextCheckAt - now), DragonConfig.Chance.Value) };
            if (_active == null) lines.Add("дракона в мире нет.");
            else
            {
                ZDO zdo = ZDOMan.instance.GetZDO(_active.Uid);
                if (zdo == null) lines.Add(_active.Tag + ": объект не найден.");
                else
                {
                    Vector3 pos = zdo.GetPosition();
                    lines.Add(string.Format("{0}: режим {1}, фаза {2}, в ({3:0}, {4:0}, {5:0}), ",
                            _active.Tag, DragonKeys.ModeOf(zdo), zdo.GetInt(DragonKeys.Phase, 0), pos.x, pos.y, pos.z) +
                        "владелец " + (zdo.GetOwner() == ZDOMan.GetSessionID() ? "сервер" : zdo.GetOwner().ToString()) + ", " +
                        string.Format("здоровье {0:0}/{1:0}, идёт {2:0} с", zdo.GetFloat(ZDOVars.s_health, -1f), zdo.GetFloat(ZDOVars.s_maxHealth, 0f), now - _active.StartedAt) +
                        (_active.TargetName != "" ? ", игрок " + _active.TargetName : "") +
                        (_active.Strikers.Count > 0 ? ", ударили: " + string.Join(", ", _active.Strikers.Keys.ToArray()) : "") +
                        string.Format(", урон по данным сервера {0:P0}", DragonRules.DamageShare(_active.MaxHealth,
                            float.IsNaN(_active.Lowest) ? _active.MaxHealth : _active.Lowest)) +
                        (_active.Track != null && _active.Track.Steps > 0 ? string.Format(" (снижений здоровья {0} за {1:0.#} с)", _active.Track.Steps, _active.Track.FightSeconds(now)) : "") +
                        (_active.ReportAt > 0 ? ", отчёт о гибели от " + _active.ReportBy : "") + ".");
                }
            }
            lines.Add(_state.Marks.Count == 0 ? "меток мести нет." : "метки мести: " + string.Join("; ",
                _state.Marks.Select(m => string.Format("{0} ({1}) — ", m.Name, m.PlayerId) +
                    (m.DueAt > now ? "через " + DragonRules.Minutes(m.DueAt - now) + " мин" : "срок наступил, ждёт выхода в океан")).ToArray()) + ".");
            lines.Add(string.Format("откатов мести: {0}; драконов-объектов в мире: {1}.", _state.LastRevenge.Count, AllDragons().Count));
            int held = Seizure.Count(out int unreturned);
            lines.Add(held == 0 ? "изъятых надгробий нет." : string.Format("изъятых надгробий {0}, не возвращено {1} (dragon seized).", held, unreturned));
            return string.Join("\n", lines.ToArray());
        }
    }
}
