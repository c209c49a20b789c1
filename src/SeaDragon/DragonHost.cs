/*
 * Runs the server side of the sea dragon. Tick is meant to be called often: once the world is
 * ready it hooks ZDO destruction, loads the per-world state file, clears dragons left from a
 * previous run and registers RPC handlers on peers. It then moves the tracked dragon on every call
 * and runs Logic at most once per TickSeconds. Only one dragon is tracked, in _active. Logic
 * either watches that dragon or spawns a revenge or flyby dragon, and OnDestroyed decides on
 * revenge marks or rewards when a client destroys it. Client death and loss reports, admin
 * commands and the loop all read and change the same static fields, and the persisted DragonState
 * is written back after the changes that matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    // Жизненный цикл и главный цикл = серверная часть: полёт, пение, спавн пролёта,
    // события гибели, месть.
    internal static partial class DragonHost
    {
        /// <summary>
        /// Sender identity given to chat lines that Speak sends to nearby players, so the line
        /// appears under the dragon's name rather than a real player's.
        /// </summary>
        private static readonly Splatform.PlatformUserID ServerUser = new Splatform.PlatformUserID("Steam_0");
        /// <summary>
        /// One shared Random serves the flyby chance roll, candidate picks, start angles, Offend
        /// rolls, reward picks and spoken-line choice.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Logic runs at most once per this many real seconds. Glide and the health tracking inside
        /// it run on every Tick call.
        /// </summary>
        private const float TickSeconds = 1f;
        /// <summary>
        /// A dragon spawned over a player is removed when no player is within this many metres on
        /// the XZ plane. Admin test dragons are exempt.
        /// </summary>
        private const float RemoveIfNobodyMeters = 600f;
        /// <summary>
        /// Minimum real-time gap between repeated leave RPCs to a client that owns the dragon.
        /// </summary>
        private const float LeaveRpcSeconds = 5f;
        /// <summary>
        /// XZ radius within which players receive the dragon's spoken chat line.
        /// </summary>
        private const float ChatMeters = 120f;

        /// <summary>
        /// Per-world persisted state. It stays null until the first ready Tick calls Load, and
        /// HandleAdmin and OnDeathReport refuse to act while it is null.
        /// </summary>
        private static DragonState _state;
        /// <summary>
        /// Full path of this world's state file, set by Load and used by every Save.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Set once the destroy handler is attached, so later Ticks do not subscribe again.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Once set, BootSweep never runs again in this process, because nothing clears the flag.
        /// </summary>
        private static bool _booted;
        /// <summary>
        /// Real-time moment when Logic may run next. It is pushed ahead by TickSeconds on success
        /// and by 10 s after an exception.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Real time of the previous Tick, used to derive the glide step. Zero means no previous
        /// call, which gives a step of zero.
        /// </summary>
        private static float _lastFrame;
        private static string _lastWait = "";
        /// <summary>
        /// The single dragon being tracked, or null. Logic spawns only while this is null, and
        /// spawn commands refuse while it is set. End, OnDestroyed, Watch and clear reset it.
        /// </summary>
        private static Active _active;

        /// <summary>
        /// Cached reflection lookup of another module's static skip field. The flag below makes the
        /// lookup happen once, even when nothing is found.
        /// </summary>
        private static FieldInfo _ewpSkip;
        private static bool _ewpChecked;
        /// <summary>
        /// Cached reward-queue method found by reflection. Its flag likewise allows one lookup per
        /// process.
        /// </summary>
        private static MethodInfo _enqueue;
        private static bool _enqueueChecked;

        /// <summary>
        /// Window in seconds passed to DeathConfirmed along with the time of the owner's death
        /// report.
        /// </summary>
        private const double DeathReportSeconds = 10d;

        /// <summary>
        /// ZRpc objects that already carry this module's handlers. The set is pruned each call to
        /// the peers still connected, so a reconnect with a new ZRpc registers again.
        /// </summary>
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();

        /// <summary>
        /// Identity of the last revenge that ended: dragon id, target player and end time.
        /// RevengeDoubt can then still judge loss reports that arrive after the revenge is over.
        /// </summary>
        private static ZDOID _endedUid = ZDOID.None;
        private static long _endedTarget;
        private static double _endedAt;

        // Последняя произнесённая реплика: не повторяем подряд.
        private static int _lastLine = -1;

        /// <summary>
        /// Known admin verbs, returned in the unknown-verb reply. The empty verb is handled too, as
        /// status.
        /// </summary>
        internal static readonly string[] Verbs =
        {
            "status", "flyby", "revenge", "leave", "clear", "test", "seized", "restore", "testgrave"
        };

        /// <summary>
        /// Every persisted or compared game time (marks, NextCheckAt, StartedAt, LeftAt, report
        /// times) uses this clock. Per-process repeat timers such as pings, leave RPCs and
        /// confirmations use Unity's realtimeSinceStartup instead.
        /// </summary>
        private static double Now
        {
            get { return Elralix.Clock.RealClock.Now; }
        }

        // Мир на сервере, и наши списки живы. Без этого Tick просто выходит.
        /// True only on a server where all the game singletons this class uses exist.
        internal static bool Ready
        {
            get
            {
                // Server only, and every singleton Tick touches must exist. On a client, or while
                // the world loads, Tick and admin commands do nothing.
                return ZNet.instance != null && ZNet.instance.IsServer()
                    && ZDOMan.instance != null && ZNetScene.instance != null
                    && ZoneSystem.instance != null && WorldGenerator.instance != null;
            }
        }

        /// <summary>
        /// Order per call: hook destruction, load state, sweep leftovers, register peers, tick
        /// seizure, glide the live dragon, then run the gated Logic step. An exception anywhere is
        /// logged, and the gated step is delayed 10 s instead of retrying every call.
        /// Called every frame. It hooks destruction events, loads the state, sweeps old dragons,
        /// glides the dragon and runs the once-per-second logic.
        /// </summary>
        internal static void Tick()
        {
            if (!Ready)
            {
                return;
            }

            try
            {
                // Removing before adding keeps exactly one OnDestroyed subscription, even if the
                // handler was attached before this flag was set.
                if (!_hooked)
                {
                    // Detaching before attaching keeps OnDestroyed from being attached twice to
                    // the same event.
                    ZDOMan.instance.m_onZDODestroyed -= OnDestroyed;
                    ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
                    _hooked = true;
                }

                if (_state == null)
                {
                    Load();
                }

                // The sweep must come before Logic, so a dragon that survived a restart is
                // destroyed before a fresh one can be spawned alongside it.
                BootSweep();
                RegisterPeers();

                // Seizure has its own try, so a failure there is logged without stopping dragon
                // movement or logic on this call.
                try { Seizure.Tick(); }
                catch (Exception ex) { Plugin.Log.LogError("Морской дракон: изъятие надгробий: " + ex); }

                float frame = Time.realtimeSinceStartup;
                // Step in seconds since the previous call, capped at 2. Calls at 10.0 and 10.5
                // give 0.5. A 5 s stall gives 2, so the dragon does not jump far. The first call
                // gives 0, so Glide only records health.
                // dt is capped at 2 s, so a long stall cannot make the dragon jump. On the first
                // frame dt is 0, and Glide only observes health.
                float dt = _lastFrame > 0f
                    ? Mathf.Min(2f, frame - _lastFrame)
                    : 0f;
                _lastFrame = frame;

                // Gliding happens before the once-per-second gate, so movement is as smooth as the
                // call rate allows.
                // Gliding runs every frame. Logic runs at most once per TickSeconds.
                if (_active != null)
                {
                    Glide(dt);
                }

                if (Time.realtimeSinceStartup < _nextTick)
                {
                    return;
                }

                // The next deadline is set before Logic runs. If Logic throws, the catch replaces
                // it with a 10 s delay.
                _nextTick = Time.realtimeSinceStartup + TickSeconds;
                Logic(Now);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Морской дракон: " + ex);
                // After an error, Logic waits 10 s so a repeating failure does not flood the log.
                // Glide still runs every frame because it is called before the tick gate.
                _nextTick = Time.realtimeSinceStartup + 10f;
            }
        }

        //
        // ---- состояние ----
        //

        private static void Load()
        {
            // State lives in one text file per world under the config folder, in a subfolder
            // created on demand.
            string dir = System.IO.Path.Combine(Paths.ConfigPath, "elralix.SeaDragon");
            Directory.CreateDirectory(dir);

            string world = ZNet.instance.GetWorldName();
            // Characters invalid in file names are dropped from the world name: on any platform
            // "a/b" becomes "ab". A name made only of such characters gives ".state.txt".
            string safe = string.Concat(world.Split(System.IO.Path.GetInvalidFileNameChars()));
            _path = System.IO.Path.Combine(dir, safe + ".state.txt");

            var warnings = new List<string>();
            // A missing file starts fresh state. Parse problems come back as warnings to log, so a
            // damaged file still loads whatever parsed.
            _state = File.Exists(_path)
                ? DragonState.Parse(File.ReadAllText(_path), warnings)
                : new DragonState();
            foreach (string w in warnings)
            {
                Plugin.Log.LogWarning("Морской дракон: файл состояния: " + w);
            }

            double now = Now;
            // The loaded next-check time goes through DragonRules.Sane against the current clock
            // and settings, and the result is saved straight away.
            // NextCheckAt is passed through Sane on load and saved straight away, so the corrected
            // value is what persists.
            _state.NextCheckAt = DragonRules.Sane(now, _state.NextCheckAt, DragonConfig.Settings());
            Save();
            Plugin.Log.LogInfo("Морской дракон: состояние " + System.IO.Path.GetFileName(_path)
                + " — следующая проверка пролёта через "
                + string.Format("{0} мин, меток мести {1}, откатов {2}; {3}.",
                    DragonRules.Minutes(_state.NextCheckAt - now), _state.Marks.Count,
                    _state.LastRevenge.Count, DragonConfig.Describe()));
        }

        /// <summary>
        /// A write failure is only logged. The in-memory state stays current, and the next Save
        /// writes it again.
        /// </summary>
        private static void Save()
        {
            try
            {
                File.WriteAllText(_path, _state.Serialize());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: состояние не сохранено: " + e.Message);
            }
        }

        //
        // ---- уборка при входе ----
        //

        // Один раз за сессию: все драконы, пережившие перезапуск, убираются.
        /// <summary>После загрузки мира убирает оставшихся драконов.</summary>
        private static void BootSweep()
        {
            // With zero objects the world data is not loaded yet. Returning without setting
            // _booted makes the sweep retry on later Ticks until objects exist.
            // An object count of zero means the world is not loaded yet. The sweep waits for that
            // and then runs only once per process.
            if (_booted || ZDOMan.instance.NrOfObjects() == 0)
            {
                return;
            }

            // Every dragon present at load is removed through Remove, so none of these removals
            // counts as a kill or offence in OnDestroyed.
            _booted = true;
            List<ZDO> all = AllDragons();
            foreach (ZDO zdo in all)
            {
                Remove(zdo);
            }

            Plugin.Log.LogInfo(all.Count == 0
                ? "Морской дракон: после загрузки мира драконов нет."
                : string.Format("Морской дракон: после загрузки мира убрано драконов: {0}.", all.Count));
        }

        /// <summary>
        /// Collects every ZDO of the dragon prefab, whether loaded near players or not.
        /// </summary>
        private static List<ZDO> AllDragons()
        {
            var result = new List<ZDO>();
            int i = 0;
            bool done;
            do
            {
                // The lookup works in pages. The index is advanced by ref, and the loop repeats
                // until the manager reports the scan done.
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("ElralixSeaDragon", result, ref i);
            }
            while (!done);
            return result;
        }

        //
        // ---- один шаг сервера ----
        //

        private static void Logic(double now)
        {
            // One step: expire old marks, watch the live dragon if there is one, otherwise try a
            // due revenge, then the timed flyby roll. At most one spawn happens per step.
            DragonSettings settings = DragonConfig.Settings();
            // Expired marks are removed inside Expire and only logged here. The save below
            // persists the removal.
            List<RevengeMark> expired = DragonRules.Expire(_state, now, settings);
            foreach (RevengeMark gone in expired)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: метка мести {0} ({1}) снята — {2:0.#} ч без выхода в океан.",
                    gone.Name, gone.PlayerId, DragonConfig.MarkHours.Value));
            }

            if (expired.Count > 0)
            {
                Save();
            }

            // While a dragon exists nothing new spawns, and Watch runs even with the add-on
            // disabled, so it can remove that dragon.
            // While a dragon exists, no other dragon can spawn. Only its watch logic runs, and it
            // runs even when disabled so that the dragon can be removed.
            if (_active != null)
            {
                Watch(now, settings);
                return;
            }

            if (!DragonConfig.Enabled.Value)
            {
                return;
            }

            // One snapshot of players, with their boats, serves both the revenge and flyby passes
            // of this step.
            List<PlayerInfo> players = Players();

            // Сначала месть.
            // 1) месть по сроку — первому подходящему игроку на корабле в открытом океане.
            foreach (RevengeMark mark in DragonRules.Due(_state, now))
            {
                // Due marks whose player is offline are skipped and stay. The first online player
                // for whom RevengeCanStart passes gets the dragon, and the step ends there.
                PlayerInfo target = players.FirstOrDefault(p => p.Id == mark.PlayerId);
                if (target == null)
                {
                    continue;
                }

                // The player must be on a ship, not just a raft, in open ocean, with the death
                // state judged by RevengeCanStart.
                if (RaftRules.RevengeCanStart(target.Dead, target.Ship != null ? Boat.Ship : Boat.None,
                    target.Ship != null && OpenOcean(target.Ship.GetPosition())))
                {
                    SpawnRevenge(now, target, "срок метки");
                    return;
                }
            }

            // 2) случайная проверка пролёта над кораблём в открытом океане.
            // Flyby rolls happen only when the saved next-check time is reached.
            if (!DragonRules.CheckDue(now, _state.NextCheckAt))
            {
                return;
            }

            // The next check is advanced and saved before the roll. A step with no candidates or a
            // failed roll therefore waits a full interval, not one tick.
            _state.NextCheckAt = DragonRules.NextCheck(now, settings);
            Save();

            // Candidates depend on death, boat kind (rafts count only as Boat allows under the
            // Visits setting) and open ocean under the hull, ship first.
            List<PlayerInfo> candidates = players.Where(p =>
                RaftRules.FlybyCandidate(p.Dead, p.Boat, p.Hull != null && OpenOcean(p.Hull.GetPosition()))).ToList();

            if (candidates.Count == 0)
            {
                Wait(DragonConfig.Visits.Value
                    ? "нет игроков на корабле или освящённом плоту в открытом океане"
                    : "нет игроков на корабле в открытом океане");
                return;
            }

            // One uniform draw against the configured chance decides whether any dragon comes this
            // check.
            if (!DragonRules.Roll(Rng.NextDouble(), settings.Chance))
            {
                Wait(string.Format("шанс {0:0.##} не выпал", settings.Chance));
                return;
            }

            // A second draw picks the player, so every candidate has its own share of the pick.
            PlayerInfo picked = candidates[DragonRules.Pick(candidates.Count, Rng.NextDouble())];
            SpawnFlyby(now, picked, null);
        }

        /// <summary>
        /// Logs each missed check with its reason and the configured interval.
        /// </summary>
        private static void Wait(string why)
        {
            string line = why;
            if (line != _lastWait)
            {
                _lastWait = line;
            }

            Plugin.Log.LogInfo("Морской дракон: пролёта нет — " + why + "; следующая проверка через "
                + DragonConfig.CheckMinutes.Value.ToString("0.#") + " мин.");
        }

        //
        // ---- наблюдение за живым драконом ----
        //

        /// Per-second rules for the live dragon: removal, leaving, the revenge verdict and pings.
        private static void Watch(double now, DragonSettings s)
        {
            // Runs once per Logic step for the live dragon. It handles its disappearance, the
            // disabled setting, strikes, the no-player rule, the revenge verdict and the ends of a
            // flight.
            Active a = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(a.Uid);
            if (zdo == null)
            {
                // The object vanished without passing through OnDestroyed, so the state is cleared
                // here and client damage is revoked.
                // The object is gone without OnDestroyed clearing _active first. Tracking just
                // stops and any revenge is revoked, with no marks or rewards.
                Plugin.Log.LogInfo("Морской дракон: " + a.Tag + " пропал из мира.");
                _active = null;
                Revoke(a);
                return;
            }

            if (!DragonConfig.Enabled.Value)
            {
                // Turning the add-on off removes a live dragon at the next Logic step.
                End(zdo, "выключен в настройках ([General] Enabled = false)");
                return;
            }

            List<PlayerInfo> players = Players();
            DragonMode mode = DragonKeys.ModeOf(zdo);
            Vector3 pos = zdo.GetPosition();

            // Strikes are noted before any early end below, so hits made this step still mark the
            // players even if the dragon is removed now.
            NoteStrikers(zdo, a, players, now, s, mode);

            // Никого рядом — уходит сам, чтобы не висеть за игроком вечно.
            if (!a.TestPoint && !players.Any(p => Utils.DistanceXZ(p.Pos, pos) <= RemoveIfNobodyMeters))
            {
                // A test-point dragon is never removed for lack of players. Any other dragon is
                // removed when no player is within 600 m on the XZ plane.
                // Applies to dragons spawned over a player. A dragon from the admin test point
                // stays even with nobody near.
                End(zdo, string.Format("рядом нет игроков ({0:0} м)", RemoveIfNobodyMeters));
                return;
            }

            // The revenge branch always returns, so the flight-end checks further down apply only
            // once the dragon has switched to another mode such as Leaving.
            if (mode == DragonMode.Revenge)
            {
                PlayerInfo t = players.FirstOrDefault(p => p.Id == a.TargetId);
                if (t != null && t.Peer != null)
                {
                    // Refreshes the seizure record with the target's current peer, since a
                    // reconnect gives the target a new peer id.
                    // The target's current peer is handed to Seizure on every tick, so a reconnect
                    // under a new peer uid is followed.
                    Seizure.Revenges.Peer(Loss.Ref(a.Uid), t.Peer.m_uid);
                }

                // A leave has been ordered, but the object is still in revenge mode, for example
                // while a client owner has not reacted. The order is repeated until LeaveExpired
                // removes the dragon outright.
                // Once a revenge dragon has been told to leave, it only repeats the leave order
                // until LeaveExpired removes it.
                if (a.LeftAt > 0.0)
                {
                    if (DragonRules.LeaveExpired(now, a.LeftAt, s))
                    {
                        End(zdo, string.Format("не улетел за {0:0} с", s.LeaveSeconds));
                        return;
                    }

                    OrderLeave(zdo, a, now, t != null ? t.Pos : pos);
                    return;
                }

                // The off-ship start time goes by ref, so Verdict can start or reset the timer,
                // and the new value is kept for the next step.
                double since = a.OffShipSince;
                RevengeEnd verdict = DragonRules.Verdict(now, a.StartedAt,
                    t != null, t != null && t.Dead, t != null && t.Ship != null, ref since, s);
                a.OffShipSince = since;

                // The default RevengeEnd value means the fight goes on.
                if (verdict != RevengeEnd.None)
                {
                    Plugin.Log.LogInfo("Морской дракон: месть " + a.TargetName + " окончена без победы — "
                        + DragonRules.EndText(verdict) + "; дракон улетает.");
                    if (t != null)
                    {
                        // A dead offender gets the notice in the top-left corner. Other endings
                        // show it centred.
                        Message(t.Peer, "Ледяная вдова улетает: " + DragonRules.EndText(verdict) + ".",
                            verdict == RevengeEnd.OffenderDead ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center);
                    }

                    OrderLeave(zdo, a, now, t != null ? t.Pos : pos);
                    return;
                }

                if (t != null)
                {
                    // While the revenge continues, the target is reminded of it. Confirm limits
                    // the sends to one per 5 s.
                    Confirm(a, t.Peer);
                }

                // A PingSeconds of zero or less turns pings off. Otherwise they go to the target
                // at that real-time interval.
                // A PingSeconds value of 0 or less turns pings off.
                if (t != null && DragonConfig.PingSeconds.Value > 0f && Time.realtimeSinceStartup >= a.NextPing)
                {
                    a.NextPing = Time.realtimeSinceStartup + DragonConfig.PingSeconds.Value;
                    Elralix.Pings.PingSender.Send(Elralix.Pings.PingChannels.Key("seadragon", "revenge", a.Tag),
                        "Ледяная вдова", pos, t.Peer,
                        Elralix.Pings.PingChannels.Detail("{dist}", "месть"));
                }

                return;
            }
            else
            {
                // Пролёт, по которому ударили, улетает к своему якорю.
                // A peaceful flyby that has been struck, or flagged aggravated, is sent away
                // toward its anchor. OrderLeave is called on each step while this holds, and it
                // limits repeated RPCs itself.
                if (mode == DragonMode.Flyby && (a.Strikers.Count > 0 || zdo.GetBool(ZDOVars.s_aggravated, false)))
                {
                    OrderLeave(zdo, a, now, DragonKeys.AnchorOf(zdo));
                }
            }

            // The object reached Leaving mode through a client owner or OrderLeave. LeftAt is
            // recorded once, so the leave timeout counts from here.
            // A Leaving mode written by the owning client is noticed here, and the leave timer
            // starts from this tick if it has not started yet.
            if (mode == DragonMode.Leaving && a.LeftAt <= 0.0)
            {
                a.LeftAt = now;
                Plugin.Log.LogInfo(string.Format("Морской дракон: {0} улетает (режим «улёт» в объекте, владелец {1}).",
                    a.Tag, zdo.GetOwner()));
            }

            FlightNumbers flight = DragonConfig.FlightFor(zdo);
            Vec at = DragonKeys.ToVec(pos);
            Vec anchor = DragonKeys.ToVec(DragonKeys.AnchorOf(zdo));
            // The exit point saved on the object. The current position is the fallback when none
            // is stored.
            Vec exit = DragonKeys.ToVec(zdo.GetVec3(DragonKeys.Exit, pos));

            // Визит к освящённому плоту: заметил — поёт, один раз в полёте.
            if (RaftRules.ShouldSpeak(a.Visit, a.Spoke, mode, zdo.GetInt(DragonKeys.Phase, 0),
                Vec.DistXZ(at, anchor), flight.PassRadius))
            {
                // Speaking sets Spoke, and ShouldSpeak receives that flag, which keeps a raft
                // visit to one line per flight.
                Speak(zdo, a, players);
            }

            // FlightPlan decides from mode, phase and the three points whether the flight is over.
            // The log reports the XZ distance to the anchor.
            if (FlightPlan.Done(mode, zdo.GetInt(DragonKeys.Phase, 0), at, anchor, exit, flight))
            {
                End(zdo, string.Format("улетел ({0:0} м от корабля)", Vec.DistXZ(at, anchor)));
                return;
            }

            // Kind is fixed at spawn, so a flyby that has switched to Leaving is still limited by
            // the flyby time cap.
            // The flyby time limit goes by the spawn kind, not the current mode, so it still
            // applies after the dragon switches to leaving.
            if (a.Kind == DragonMode.Flyby && DragonRules.FlybyExpired(now, a.StartedAt, s))
            {
                End(zdo, string.Format("предел пролёта {0:0} с", s.FlybySeconds));
                return;
            }

            // Any dragon past the leave window is removed outright, whether or not it has reached
            // its exit.
            if (DragonRules.LeaveExpired(now, a.LeftAt, s))
            {
                End(zdo, string.Format("улетает дольше {0:0} с", s.LeaveSeconds));
            }
        }

        /// <summary>
        /// The game sets a per-player attacker flag on the dragon's ZDO, named with the player's
        /// name. Each new name is recorded once, either as an ignored raft striker or a real
        /// striker. Only strikes on a peaceful dragon reach Offend, which may set a revenge mark.
        /// </summary>
        private static void NoteStrikers(ZDO zdo, Active a, List<PlayerInfo> players, double now,
            DragonSettings s, DragonMode mode)
        {
            foreach (PlayerInfo p in players)
            {
                // Each striker is recorded once per dragon, keyed by name. Players whose id is
                // still 0 are skipped. The flag key is s_attackers followed by the player name.
                // Players with id 0, names already handled in either set and players without the
                // flag on this dragon are skipped. This makes the pass repeatable every step.
                if (p.Id == 0L || a.Strikers.ContainsKey(p.Name) || a.RaftStrikers.Contains(p.Name)
                    || !zdo.GetBool(ZDOVars.s_attackers + p.Name, false))
                {
                    continue;
                }

                // RaftRules decides, from the Visits setting, whether the dragon is peaceful and
                // whether the player stands on a raft, if a hit is ignored.
                if (RaftRules.IgnoredStrike(DragonConfig.Visits.Value, a.Kind != DragonMode.Revenge, true,
                    p.Raft != null))
                {
                    a.RaftStrikers.Add(p.Name);
                    Plugin.Log.LogInfo("Морской дракон: " + p.Name + " ударил мирного дракона с освящённого плота (" + a.Tag
                        + ") — не считается, метки мести нет.");
                    continue;
                }

                // Strikers maps name to player id. Both OnDestroyed's reward credit and the
                // rejected names in death reports are checked against it.
                a.Strikers[p.Name] = p.Id;

                if (a.Kind == DragonMode.Revenge)
                {
                    Plugin.Log.LogInfo("Морской дракон: " + p.Name + " ранил мстящего дракона (" + a.Tag + ").");
                    continue;
                }

                // Offend rolls with one draw and may mark, find an existing mark, or refuse
                // because of the cooldown. The state is saved straight away, so a crash keeps the
                // mark.
                OffenceResult result = DragonRules.Offend(_state, p.Id, p.Name, now, s, Rng.NextDouble());
                Save();
                RevengeMark mark = _state.Mark(p.Id);
                Plugin.Log.LogInfo(result == OffenceResult.Marked
                    ? string.Format("Морской дракон: {0} ({1}) ударил мирного дракона — месть через {2} мин.",
                        p.Name, p.Id, DragonRules.Minutes(mark.DueAt - now))
                    : result == OffenceResult.AlreadyMarked
                        ? "Морской дракон: " + p.Name + " ударил мирного дракона — метка мести уже есть."
                        : string.Format("Морской дракон: {0} ударил мирного дракона — месть уже была за последние {1:0.#} ч, метки нет.",
                            p.Name, s.CooldownHours));
            }
        }

        // Просьба улетать. Если владелец объекта — подключённый клиент, ему шлётся RPC;
        // иначе объект забирает сервер и сам переводит в режим «улёт».
        private static void OrderLeave(ZDO zdo, Active a, double now, Vector3 away)
        {
            // Only the first order sets LeftAt. Later calls keep the original time, so repeats
            // cannot extend the leave window.
            if (a.LeftAt <= 0.0)
            {
                a.LeftAt = now;
            }

            // The revenge confirmation is withdrawn as soon as leaving is ordered. Revoke ignores
            // the call after the first time.
            Revoke(a);

            long owner = zdo.GetOwner();
            // A connected client owner simulates the dragon, so it is asked by RPC, at most once
            // per 5 s and not once it already reports Leaving.
            if (owner != 0L && owner != ZDOMan.GetSessionID() && IsPeer(owner))
            {
                if (Time.realtimeSinceStartup >= a.NextLeaveRpc
                    && DragonKeys.ModeOf(zdo) != DragonMode.Leaving)
                {
                    a.NextLeaveRpc = Time.realtimeSinceStartup + LeaveRpcSeconds;
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "ElralixSeaDragon_Leave");
                }
            }
            else
            {
                // With no owner, a disconnected owner or the server as owner, the server takes the
                // object and sets Leaving mode directly, toward the given point.
                zdo.SetOwner(ZDOMan.GetSessionID());
                DragonKeys.SetLeaving(zdo, zdo.GetPosition(), away);
            }
        }

        /// <summary>
        /// An owner id that no connected peer has counts as no owner, so the server takes the
        /// dragon over.
        /// </summary>
        private static bool IsPeer(long uid)
        {
            return ZNet.instance.GetPeers().Any(p => p != null && p.m_uid == uid);
        }

        /// <summary>
        /// Moves the dragon on the server whenever no connected client owns it. Health is observed
        /// first on every call, so the kill check has a health track even while a client simulates
        /// the flight.
        /// </summary>
        private static void Glide(float dt)
        {
            Active a = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(a.Uid);
            if (zdo == null)
            {
                return;
            }

            Observe(a, zdo);

            // With a zero step only health is recorded. This happens on the first Tick and on
            // calls in the same frame.
            if (dt <= 0f)
            {
                return;
            }

            long owner = zdo.GetOwner();
            long me = ZDOMan.GetSessionID();

            // A connected client owner moves the dragon itself, so the server leaves the position
            // alone.
            if (owner != 0L && owner != me && IsPeer(owner))
            {
                return;
            }

            // Otherwise the server claims ownership before writing position and rotation.
            if (owner != me) zdo.SetOwner(me);

            FlightNumbers flight = DragonConfig.FlightFor(zdo);
            Vector3 position = zdo.GetPosition();
            var at = DragonKeys.ToVec(position);
            DragonMode mode = DragonKeys.ModeOf(zdo);

            Vec goal;
            if (mode == DragonMode.Revenge)
            {
                // A revenge dragon follows the offender's character. If that character is not
                // found, the dragon holds still this step.
                ZDO offender = OffenderCharacter(a.TargetId);
                if (offender == null)
                {
                    return;
                }

                Vector3 offenderPos = offender.GetPosition();
                // Inside EngageDistance on the XZ plane the dragon stops moving and stays over the
                // offender.
                if (Utils.DistanceXZ(offenderPos, position) <= DragonConfig.EngageDistance.Value)
                {
                    return; // встал над обидчиком
                }

                goal = FlightPlan.Above(DragonKeys.ToVec(offenderPos), flight);
            }
            else
            {
                Vec anchor = DragonKeys.ToVec(DragonKeys.AnchorOf(zdo));
                int phase = zdo.GetInt(DragonKeys.Phase, 0);
                // A flyby that has passed its anchor goes to phase 1 once. The exit is computed
                // from its start point, the anchor and the current position, and stored for Target
                // and for Watch's end check.
                if (mode == DragonMode.Flyby && phase == 0 && FlightPlan.Passed(at, anchor, flight))
                {
                    phase = 1;
                    zdo.Set(DragonKeys.Phase, 1, false);
                    zdo.Set(DragonKeys.Exit, DragonKeys.ToVector3(FlightPlan.Exit(DragonKeys.ToVec(
                        zdo.GetVec3(DragonKeys.Start, position)), anchor, at, flight)));
                }

                goal = FlightPlan.Target(mode, phase, anchor,
                    DragonKeys.ToVec(zdo.GetVec3(DragonKeys.Exit, position)), flight);
            }

            // The dragon moves from its position toward the goal at GlideSpeed for this step.
            Vec moved = FlightPlan.Glide(at, goal, DragonConfig.GlideSpeed.Value, dt);
            // Heading changes only on a real XZ move over 0.01 m, so a dragon holding still keeps
            // its last facing.
            if (Vec.DistXZ(at, moved) > 0.01)
            {
                zdo.SetRotation(Quaternion.Euler(0f, (float)FlightPlan.Yaw(at, moved), 0f));
            }

            zdo.SetPosition(DragonKeys.ToVector3(moved));
        }

        /// <summary>
        /// Finds the character ZDO of a connected player by player id, through the peers' character
        /// ids. Returns null when the player is offline or has no character.
        /// </summary>
        private static ZDO OffenderCharacter(long playerId)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone())
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                {
                    return zdo;
                }
            }

            return null;
        }

        //
        // ---- уход и гибель ----
        //

        private static void End(ZDO zdo, string why)
        {
            // _active is cleared and the revenge revoked before the object is destroyed. Remove
            // marks the destruction silent, so OnDestroyed ignores this removal and gives no marks
            // or rewards.
            Active a = _active;
            _active = null;
            Revoke(a);
            Remove(zdo);
            Plugin.Log.LogInfo("Морской дракон: " + (a != null ? a.Tag : null) + " убран — " + why + ".");
        }

        private static void Remove(ZDO zdo)
        {
            // The uid is added to the silent set before destruction, for OnDestroyed to consume.
            // Taking ownership first lets the server destroy the object.
            // The uid goes into the silent set before the destroy call, because OnDestroyed treats
            // only uids found in that set as server removals. The server also takes ownership of
            // the object before destroying it.
            SilentRemovePatch.Silent.Add(zdo.m_uid);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // Гибель дракона, уничтоженного не сервером: мирного — метки ударившим,
        // мстящего — зачёт убийства и награда.
        private static void OnDestroyed(ZDO zdo)
        {
            // Only destructions of the dragon prefab matter. The silent entry is removed whether
            // or not this is the tracked dragon, so the set does not keep stale ids.
            try
            {
                if (zdo == null || zdo.GetPrefab() != Prefab.Hash)
                {
                    return;
                }

                bool silent = SilentRemovePatch.Silent.Remove(zdo.m_uid);
                Active a = _active;
                // Silent removals, and dragons other than the tracked one, end here without marks
                // or rewards.
                if (silent || a == null || zdo.m_uid != a.Uid)
                {
                    return;
                }

                // Tracking is cleared and the revenge revoked before judging, so an exception
                // below cannot leave a dead dragon as _active.
                _active = null;
                Revoke(a);

                double now = Now;
                List<PlayerInfo> players = Players();

                // A final pass over the attacker flags catches hits made after the last Logic
                // step. Names already in Strikers stay strikers, even on a raft.
                foreach (PlayerInfo p in players)
                {
                    if (p.Id != 0L && !a.RaftStrikers.Contains(p.Name)
                        && zdo.GetBool(ZDOVars.s_attackers + p.Name, false))
                    {
                        if (!a.Strikers.ContainsKey(p.Name) && RaftRules.IgnoredStrike(DragonConfig.Visits.Value,
                            a.Kind != DragonMode.Revenge, true, p.Raft != null))
                        {
                            a.RaftStrikers.Add(p.Name);
                        }
                        else
                        {
                            a.Strikers[p.Name] = p.Id;
                        }
                    }
                }

                Plugin.Log.LogInfo(string.Format(
                    "Морской дракон: {0} уничтожен не сервером (режим {1}, здоровье {2:0}, ",
                    a.Tag, DragonKeys.ModeOf(zdo), zdo.GetFloat(ZDOVars.s_health, -1f))
                    + string.Format("ударивших {0}): {1}.",
                        zdo.GetInt(ZDOVars.s_attackers, 0), string.Join(", ", a.Strikers.Keys.ToArray())));

                // Killing a peaceful dragon gives no reward. Each striker goes through Offend with
                // its own draw, and the state is saved once after all of them.
                if (a.Kind != DragonMode.Revenge)
                {
                    DragonSettings settings = DragonConfig.Settings();
                    foreach (KeyValuePair<string, long> hit in a.Strikers)
                    {
                        DragonRules.Offend(_state, hit.Value, hit.Key, now, settings, Rng.NextDouble());
                    }

                    Save();
                    Plugin.Log.LogInfo("Морской дракон: убит мирный дракон — без награды, ударившим поставлены метки мести.");
                    return;
                }

                // A revenge dragon with no server-seen strikers gives no reward, whatever any
                // report claimed.
                if (a.Strikers.Count == 0)
                {
                    Plugin.Log.LogInfo("Морской дракон: мстящий дракон пропал без отметок атакующих — награды нет.");
                    return;
                }

                // Records the final health reading before the damage share and step counts are
                // taken.
                Observe(a, zdo);

                // True only when the track saw health at or below zero. A missing reading (NaN)
                // counts as not seen.
                bool lowOk = !float.IsNaN(a.Lowest) && a.Lowest <= 0f;
                // The owner's report time, the 10 s window and whether zero health was seen
                // combine into one confirmation flag.
                bool confirmed = DragonRules.DeathConfirmed(now, a.ReportAt, DeathReportSeconds, lowOk);

                float maxHealth = a.MaxHealth;
                // With no health reading, lowest is taken as max health before DamageShare is
                // computed.
                double share = DragonRules.DamageShare(maxHealth,
                    float.IsNaN(a.Lowest) ? maxHealth : a.Lowest);

                Vector3 deathAt = zdo.GetPosition();
                float credit = DragonConfig.CreditDistance.Value;
                var hunters = new List<KeyValuePair<string, long>>();
                var keptOut = new List<string>();
                // Strikers are walked in ordinal name order, so credit, rewards and logs come out
                // in the same order every time.
                foreach (KeyValuePair<string, long> hit in a.Strikers.OrderBy(h => h.Key, StringComparer.Ordinal))
                {
                    PlayerInfo p = players.FirstOrDefault(x => x.Id == hit.Value);
                    // An offline striker gets an infinite gap, so no distance limit can credit
                    // them.
                    float gap = p != null ? Utils.DistanceXZ(p.Pos, deathAt) : float.PositiveInfinity;
                    if (DragonRules.Credited(p != null, p != null && p.Dead, gap, credit))
                    {
                        hunters.Add(hit);
                    }
                    else
                    {
                        keptOut.Add(hit.Key + (p == null ? " (не в игре)"
                            : p.Dead ? " (мёртв)" : string.Format(" ({0:0} м)", gap)));
                    }
                }

                // Cheating counts if any accepted owner report set its flag, or if the object's
                // cheated value is 2.
                bool cheated = a.ReportCheated || zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
                int steps = DragonConfig.MinHealthSteps.Value;
                float fightSeconds = DragonConfig.MinFightSeconds.Value;
                // Null means the health track meets the minimum number of drops and fight length.
                // Otherwise the text gives the reason.
                string gradual = DragonRules.NotGradualReason(a.Track, now, steps, fightSeconds);
                // Judge folds confirmation, cheating, gradual damage, damage share against its
                // threshold and the credited count into one verdict. Only Victory rewards the hunters.
                KillVerdict verdict = DragonRules.Judge(confirmed, cheated, gradual == null,
                    share, DragonConfig.MinDamageShare.Value, hunters.Count);

                int trackSteps = a.Track != null ? a.Track.Steps : 0;
                double trackSeconds = a.Track != null ? a.Track.FightSeconds(now) : 0.0;

                Plugin.Log.LogInfo("Морской дракон: зачёт " + a.Tag + " — "
                    + DragonRules.VerdictText(verdict)
                    + (verdict == KillVerdict.NotGradual ? " (" + gradual + ")" : "")
                    + ": отчёт о гибели "
                    + (a.ReportAt > 0.0 ? string.Format("от {0} за {1:0.#} с до удаления", a.ReportBy, now - a.ReportAt) : "нет")
                    + string.Format(", нулевое здоровье {0}, урон по данным сервера {1:P0} (наименьшее здоровье ",
                        lowOk ? "видно" : "не видно", share)
                    + string.Format("{0} из {1:0}, порог {2:P0}), ",
                        float.IsNaN(a.Lowest) ? "—" : a.Lowest.ToString("0"), maxHealth, DragonConfig.MinDamageShare.Value)
                    + string.Format("снижений здоровья {0} (нужно {1}) за {2:0.#} с от первого урона (нужно {3:0.#}), ",
                        trackSteps, steps, trackSeconds, fightSeconds)
                    + string.Format("в зачёт {0} из {1}", hunters.Count, a.Strikers.Count)
                    + (keptOut.Count > 0
                        ? string.Format(", не в зачёт (предел {0:0} м): {1}", credit, string.Join(", ", keptOut.ToArray()))
                        : "") + ".");

                if (verdict != KillVerdict.Victory)
                {
                    Plugin.Log.LogInfo("Морской дракон: месть " + a.TargetName + " — дракон убран без награды ("
                        + DragonRules.VerdictText(verdict) + ").");
                    return;
                }

                Victory(a, now, hunters);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Морской дракон: удаление объекта: " + e);
            }
        }

        /// <summary>
        /// Each credited hunter is rewarded, a centred notice goes to everyone, a chronicle entry
        /// is written and the deed is published. The announcement names all credited hunters, the
        /// log the rewarded ones.
        /// </summary>
        private static void Victory(Active a, double now, List<KeyValuePair<string, long>> hunters)
        {
            var rewarded = new List<string>();
            foreach (KeyValuePair<string, long> h in hunters)
            {
                if (Reward(h.Value, a.StartedAt))
                {
                    rewarded.Add(h.Key);
                }
            }

            string names = string.Join(", ", hunters.Select(h => h.Key).ToArray());
            MessageAll("Месть отражена: Ледяная вдова повержена! (" + names + ")");
            Plugin.Log.LogInfo("Морской дракон: месть " + a.TargetName + " отражена — дракон убит; участники "
                + names + "; награждены " + string.Join(", ", rewarded.ToArray()) + ".");
            WriteChronicle(now, hunters);
            // Publish returns how many subscribers received the deed. Its warnings are routed to
            // this module's log.
            int subs = Elralix.Deeds.DeedBus.Publish("seadragon", "ElralixSeaDragon", 4, "victory",
                hunters.Select(h => h.Value).ToArray(), hunters.Select(h => h.Key).ToArray(),
                m => Plugin.Log.LogWarning(m));
            Plugin.Log.LogInfo("Морской дракон: деяние «Месть отражена» опубликовано, подписчиков " + subs + ".");
        }

        /// <summary>
        /// Appends one hunt entry, with the UTC date and the credited players, to the world's
        /// chronicle file. Any failure becomes a warning, so Victory continues.
        /// </summary>
        private static void WriteChronicle(double now, List<KeyValuePair<string, long>> hunters)
        {
            try
            {
                var entry = new Elralix.Chronicle.ChronicleEntry
                {
                    Time = now,
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "hunt",
                    Id = "ElralixSeaDragon",
                    Result = "victory",
                    Players = hunters.Select(h => new Elralix.Chronicle.ChroniclePlayer(h.Value, h.Key)).ToList()
                };
                Elralix.Chronicle.ChronicleFile.Append(
                    Elralix.Chronicle.ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
                Plugin.Log.LogInfo(string.Format("Морской дракон: летопись — «месть отражена» ({0}/{1}, участников {2}).",
                    entry.Kind, entry.Id, entry.Players.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: летопись не записана: " + e.Message);
            }
        }

        // Награда ставится через Event Rewards (ExternalRewards.Enqueue). Числа — [Rewards].
        private static bool Reward(long playerId, double startedAt)
        {
            // The pool is parsed from the setting, and the count is held to 0..10: a setting of 15
            // gives 10. An empty pool or zero count grants nothing and returns false.
            string[] pool = DragonRules.Pool(DragonConfig.RewardPool.Value);
            // Between 0 and 10 items are given per hunter.
            int count = Mathf.Clamp(DragonConfig.RewardCount.Value, 0, 10);
            if (pool.Length == 0 || count == 0)
            {
                Plugin.Log.LogWarning("Морской дракон: награда игроку " + playerId
                    + " не выдана — [Rewards] RewardPool пуст или RewardCount = 0.");
                return false;
            }

            // The reward queue is looked up by type name once. If it is missing, every later
            // reward logs an error and returns false, with no new lookup.
            // The Event Rewards method is looked up only on the first reward. A null result is
            // kept for the rest of the process.
            if (!_enqueueChecked)
            {
                _enqueueChecked = true;
                Type rewards = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueue = rewards == null ? null
                    : AccessTools.Method(rewards, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }

            if (_enqueue == null)
            {
                Plugin.Log.LogError(string.Format(
                    "Морской дракон: награда игроку {0} не выдана — нет Event Rewards (ExternalRewards.Enqueue).", playerId));
                return false;
            }

            bool any = false;
            // PickDistinct supplies pool indices using the shared Random.
            int[] picks = DragonRules.PickDistinct(pool.Length, count, Rng.Next);
            for (int n = 1; n <= count; n++)
            {
                string card = pool[picks[n - 1]];
                // Reason is built from the revenge start time and the item's position n, starting
                // at 1.
                string reason = DragonRules.Reason(startedAt, n);
                // A null return means the item was queued. Any string is treated as the error text
                // and logged, and the loop moves on.
                string err = (string)_enqueue.Invoke(null, new object[] { playerId, card, reason });
                if (err != null)
                {
                    Plugin.Log.LogError(string.Format("Морской дракон: награда {0} игроку {1} не выдана: {2}.",
                        card, playerId, err));
                    continue;
                }

                any = true;
                Plugin.Log.LogInfo(string.Format("Морской дракон: игроку {0} поставлена награда {1} ({2}).",
                    playerId, card, reason));
            }

            // True when at least one item was queued, which puts the hunter on the rewarded list.
            return any;
        }

        /// <summary>
        /// Creates the health track on first use from the spawn-time max health. It then feeds in
        /// the current health, or NaN when the object has none, stamped with Now.
        /// </summary>
        private static void Observe(Active a, ZDO zdo)
        {
            if (a.Track == null)
            {
                a.Track = new HealthTrack(a.MaxHealth);
            }

            // NaN is passed when the object has no health value.
            a.Track.Observe(zdo.GetFloat(ZDOVars.s_health, float.NaN), Now);
        }

        /// <summary>
        /// Tracking record for the one live dragon. Double times use Now. Float times (NextPing,
        /// NextLeaveRpc, NextConfirm) use realtimeSinceStartup. LeftAt of zero means no leave yet.
        /// </summary>
        private sealed class Active
        {
            public ZDOID Uid;
            public DragonMode Kind;
            public string Tag = "";
            public double StartedAt;
            public long TargetId;
            public string TargetName = "";
            public double LeftAt;
            /// <summary>
            /// Start of the target's current time off a ship, kept between steps for Verdict.
            /// </summary>
            public double OffShipSince;
            public float NextPing;
            public float NextLeaveRpc;
            public bool TestPoint;
            public float MaxHealth;
            public HealthTrack Track;
            /// <summary>
            /// Time of the last accepted owner death report. Zero means none, and Status and the
            /// kill log read it that way.
            /// </summary>
            public double ReportAt;
            public string ReportBy = "";
            public bool ReportCheated;
            public float NextConfirm;
            public long ConfirmPeer;
            /// <summary>
            /// Set by the first Revoke, so the end-of-revenge record and the empty confirmation
            /// happen once per revenge.
            /// </summary>
            public bool Revoked;
            public bool Visit;
            public bool Spoke;
            /// <summary>
            /// Names whose hits were ignored because they came from a raft. Both sets compare names
            /// ordinally, so case differences count as different players.
            /// </summary>
            public readonly HashSet<string> RaftStrikers = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, long> Strikers = new Dictionary<string, long>(StringComparer.Ordinal);

            /// <summary>
            /// NaN when there is no track yet or it has no reading. Callers substitute max health
            /// in that case.
            /// </summary>
            public float Lowest
            {
                get
                {
                    return Track != null && !double.IsNaN(Track.Lowest) ? (float)Track.Lowest : float.NaN;
                }
            }
        }

        /// <summary>
        /// Snapshot of one connected player built by Players. Ship and Raft are the hulls found
        /// under the character's position.
        /// </summary>
        private sealed class PlayerInfo
        {
            public ZNetPeer Peer;
            public long Id;
            public string Name = "";
            public Vector3 Pos;
            public ZDO Ship;
            public ZDO Raft;
            public bool Dead;

            /// <summary>
            /// Whether a raft counts depends on the Visits setting as well as the hulls found.
            /// </summary>
            public Boat Boat
            {
                get { return RaftRules.Seen(DragonConfig.Visits.Value, Ship != null, Raft != null); }
            }

            /// <summary>
            /// A ship takes precedence over a raft when both are found.
            /// </summary>
            public ZDO Hull
            {
                get { return Ship ?? Raft; }
            }
        }

        // Подписка на RPC на каждом ZRpc отдельно; дёшево вызывать каждый тик.
        private static void RegisterPeers()
        {
            // Peers without an RPC object are skipped until they have one.
            var live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_rpc == null)
                {
                    continue;
                }

                live.Add(peer.m_rpc);
                if (Registered.Add(peer.m_rpc))
                {
                    peer.m_rpc.Register<ZPackage>("ElralixSeaDragon_Death", OnDeathRpc);
                    peer.m_rpc.Register<ZPackage>("ElralixSeaDragon_Loss", OnLossRpc);
                }
            }

            // Dropping ZRpc objects that are no longer connected keeps the set small and lets a
            // fresh connection register again.
            Registered.RemoveWhere(r => !live.Contains(r));
        }

        private static void OnDeathRpc(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // The sending peer is found by its ZRpc. Reports from an unknown connection are
                // ignored.
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p != null && p.m_rpc == rpc);
                if (peer != null)
                {
                    OnDeathReport(peer.m_uid, peer.m_playerName ?? "?", pkg);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: отчёт о гибели: " + e.Message);
            }
        }

        private static void OnLossRpc(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p != null && p.m_rpc == rpc);
                if (peer == null) return;
                // The reporter's player id is read from their character ZDO, and is 0 when there
                // is none.
                ZDO character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                OnLossReport(peer.m_playerName ?? "?", character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L, pkg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: отчёт об утрате: " + e.Message);
            }
        }

        /// <summary>
        /// Accepts versions 1 and 2. Both carry a ZDOID used as the dragon reference, a gear count
        /// and a skill count, with negatives raised to 0. Version 1 is only logged. Version 2 adds
        /// a grave id that Seizure is told to expect.
        /// </summary>
        internal static void OnLossReport(string playerName, long playerId, ZPackage pkg)
        {
            int version = pkg.ReadInt();
            if (version != 2 && version != 1)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: отчёт {0} об утрате инвентаря отклонён — версия {1}.",
                    playerName, version));
                return;
            }

            ZDOID dragon = pkg.ReadZDOID();
            int gear = System.Math.Max(0, pkg.ReadInt());
            int skills = System.Math.Max(0, pkg.ReadInt());
            string doubt = RevengeDoubt(Loss.Ref(dragon), playerId);

            if (version == 1)
            {
                Plugin.Log.LogInfo(LossRules.LogLine(playerName, gear, skills, doubt)
                    + " Клиент до 0.1.5: вещи удалены, надгробия нет.");
                return;
            }

            ZDOID gid = pkg.ReadZDOID();
            Plugin.Log.LogInfo(LossRules.SeizeReportLine(playerName, gear, skills, gid.ToString(), doubt));
            Seizure.Expect(gid, playerName, playerId);
        }

        /// <summary>
        /// Compares a report with the live revenge, if any. Otherwise it uses the last revenge that
        /// ended. The elapsed value is -1 while a revenge is live or none has ended yet, and
        /// otherwise seconds since the end.
        /// </summary>
        internal static string RevengeDoubt(DragonRef dragon, long playerId)
        {
            Active a = _active;
            bool view = a != null && a.Kind == DragonMode.Revenge;
            ZDOID node = view ? a.Uid : _endedUid;
            long target = view ? a.TargetId : _endedTarget;
            double gone = view || _endedUid.IsNone() ? -1.0 : Now - _endedAt;
            return LossRules.ReportDoubt(dragon, Loss.Ref(node), target, view, gone, playerId);
        }

        // Отчёт о гибели от клиента-владельца дракона. Имена ударивших из отчёта только
        // записываются в журнал; зачёт идёт по отметкам ZDO, которые видит сервер.
        /// <summary>Отчёт о гибели от владельца; список ударивших в нём не учитывается.</summary>
        internal static void OnDeathReport(long sender, string senderName, ZPackage pkg)
        {
            // A report is accepted only when the version is 1, it names the tracked dragon, the
            // sender currently owns it and the reported health is at most zero. The reasons are
            // checked in that order.
            if (!Ready || _state == null)
            {
                return;
            }

            int version = pkg.ReadInt();
            ZDOID uid = pkg.ReadZDOID();
            float health = pkg.ReadSingle();
            bool cheated = pkg.ReadBool();
            // The name count is held to 0..64: a claim of 1000 reads just 64 names.
            int count = System.Math.Max(0, System.Math.Min(64, pkg.ReadInt()));
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                names.Add(pkg.ReadString());
            }

            Active a = _active;
            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            string why = version != 1 ? string.Format("версия отчёта {0}", version)
                : a == null || uid != a.Uid || zdo == null ? "не текущий дракон"
                : zdo.GetOwner() != sender
                    ? string.Format("отправитель не владелец (владелец {0})", zdo.GetOwner())
                : health > 0f ? string.Format("здоровье {0:0} > 0", health) : null;
            if (why != null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Морской дракон: отчёт {0} о гибели {1} отклонён — {2}.", senderName, uid, why));
                return;
            }

            // An accepted report only records its time and sender and adds its cheat flag, which
            // then stays set. The names are logged against the server's strikers and never
            // credited.
            Observe(a, zdo);
            // ReportAt feeds DeathConfirmed, which is checked against DeathReportSeconds (10 s)
            // when the object is destroyed.
            a.ReportAt = Now;
            a.ReportBy = senderName;
            // The cheat flag is sticky: a later clean report cannot clear an earlier cheated one.
            a.ReportCheated = a.ReportCheated || cheated;

            string[] unknown = names.Where(n => !a.Strikers.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Plugin.Log.LogInfo(string.Format(
                "Морской дракон: {0} (владелец) сообщил о гибели {1}: здоровье {2:0}, флаг читов {3}, ",
                senderName, a.Tag, health, cheated)
                + string.Format("ударивших в отчёте {0} (не учитываются; сервер видел {1}",
                    names.Count, a.Strikers.Count)
                + (unknown.Length > 0 ? ", нет в отметках сервера: " + string.Join(", ", unknown) : "") + ").");
        }

        /// <summary>
        /// While a revenge is live and not revoked, the target's client gets the dragon id every 5
        /// s. A log line is written the first time, and again whenever the target arrives on a
        /// different connection.
        /// </summary>
        private static void Confirm(Active a, ZNetPeer peer)
        {
            if (a == null || a.Kind != DragonMode.Revenge || a.Revoked || peer == null
                || peer.m_rpc == null || Time.realtimeSinceStartup < a.NextConfirm)
                return;
            // The confirmation is re-sent every 5 s while the revenge runs, so a reconnected
            // client receives it again.
            a.NextConfirm = Time.realtimeSinceStartup + 5f;
            Send(peer, a.Uid, a.TargetId);
            // A log line is written only when the confirming peer changes.
            if (a.ConfirmPeer != peer.m_uid)
            {
                Plugin.Log.LogInfo(string.Format("Морской дракон: {0} — подтверждение мести {1} отправлено", a.TargetName, a.Uid)
                    + (a.ConfirmPeer != 0L ? " (новое соединение)" : "")
                    + string.Format(", повтор каждые {0:0} с.", 5d));
                a.ConfirmPeer = peer.m_uid;
            }
        }

        // Конец мести: цель получает пустое подтверждение.
        private static void Revoke(Active a)
        {
            // Ends a revenge once. It records the ended dragon for later loss reports, closes the
            // seizure record and sends the target a confirmation with no dragon id. Non-revenge
            // and null arguments are ignored.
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
                PlayerInfo target = Players().FirstOrDefault(p => p.Id == a.TargetId);
                ZNetPeer peer = target != null ? target.Peer : null;
                if (peer != null && peer.m_rpc != null)
                {
                    Send(peer, ZDOID.None, a.TargetId);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Морской дракон: конец подтверждения мести: " + e.Message);
            }
        }

        /// <summary>
        /// Confirmation layout: format number 1, the dragon id (None to withdraw), then the target
        /// player id.
        /// </summary>
        private static void Send(ZNetPeer peer, ZDOID dragon, long target)
        {
            ZPackage pkg = new ZPackage();
            // The package layout is: version 1, then the dragon id, then the target player id.
            pkg.Write(DragonKeys.RevengeRpcVersion);
            pkg.Write(dragon);
            pkg.Write(target);
            peer.m_rpc.Invoke("ElralixSeaDragon_Revenge", pkg);
        }

        /// <summary>
        /// A static skip field on another module's handler type, found by name once. It stays null
        /// when that module is not loaded.
        /// </summary>
        private static FieldInfo EwpSkip
        {
            get
            {
                if (!_ewpChecked)
                {
                    _ewpChecked = true;
                    Type handler = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                    _ewpSkip = handler == null ? null : AccessTools.Field(handler, "Skip");
                }

                return _ewpSkip;
            }
        }

        /// <summary>
        /// Creates a persistent ZDO for a registered prefab, copying type and distance flags from
        /// its ZNetView. Throws when the prefab or its view is missing.
        /// </summary>
        internal static ZDO NewZdo(Vector3 pos, int hash, string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                throw new InvalidOperationException("префаба " + name + " нет в ZNetScene");
            }

            // The skip flag is set during creation and restored to its previous value afterwards,
            // even if creation throws.
            object before = EwpSkip != null ? EwpSkip.GetValue(null) : null;
            ZDO zdo;
            try
            {
                if (EwpSkip != null) EwpSkip.SetValue(null, true);
                zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            }
            finally
            {
                if (before != null) EwpSkip.SetValue(null, before);
            }

            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            return zdo;
        }

        private static ZDO Create(Vector3 pos, Vector3 lookAt, DragonMode mode, string tag)
        {
            // Builds a new dragon facing lookAt, with health, spawn time, mode, phase 0, start
            // point and tag set on the object.
            ZDO zdo = NewZdo(pos, Prefab.Hash, "ElralixSeaDragon");
            zdo.SetRotation(Quaternion.Euler(0f, (float)FlightPlan.Yaw(DragonKeys.ToVec(pos),
                DragonKeys.ToVec(lookAt)), 0f));
            zdo.Set(ZDOVars.s_level, 1, false);

            float health = DragonConfig.Health.Value;
            if (Game.m_worldLevel > 0 && Game.instance != null)
            {
                // Health scales with world level: Health 1000, level 2 and a multiplier of 1.5
                // give 1000 × 2 × 1.5 = 3000.
                health *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            }

            zdo.Set(ZDOVars.s_maxHealth, health);
            zdo.Set(ZDOVars.s_health, health);
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            zdo.Set(DragonKeys.Mode, (int)mode, false);
            zdo.Set(DragonKeys.Phase, 0, false);
            zdo.Set(DragonKeys.Start, pos);
            zdo.Set(DragonKeys.Tag, tag);
            return zdo;
        }

        private static string NewTag(string kind, double now)
        {
            // The tag is the kind plus the clock truncated to whole units: kind "flyby" at 12345.9
            // gives "flyby:12345".
            return kind + ":" + ((long)now).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A flyby is anchored on the player's hull, or on a fixed point for the admin test. A raft
        /// hull makes it a visit with its own flight numbers.
        /// </summary>
        private static string SpawnFlyby(double now, PlayerInfo p, Vector3? testAnchor)
        {
            ZDO hull = testAnchor.HasValue ? null : (p != null ? p.Hull : null);
            bool visit = hull != null && RaftRules.IsVisit(p.Boat);
            FlightNumbers flight = visit ? DragonConfig.VisitFlight() : DragonConfig.Flight();

            Vector3 anchorPos = testAnchor.HasValue ? testAnchor.Value : hull.GetPosition();
            Vec anchor = DragonKeys.ToVec(anchorPos);
            // The start point lies at a random angle, ApproachDistance from the anchor.
            Vec spawn = FlightPlan.StartPoint(anchor,
                Rng.NextDouble() * 2.0 * Math.PI, DragonConfig.ApproachDistance.Value, flight);
            string tag = NewTag(visit ? "visit" : "flyby", now);

            ZDO zdo = Create(DragonKeys.ToVector3(spawn), anchorPos, DragonMode.Flyby, tag);
            zdo.Set(DragonKeys.Anchor, anchorPos);
            if (hull != null)
            {
                // The hull id is stored on the dragon, so Speak can tell which players stand on
                // the visited raft.
                zdo.Set(DragonKeys.ShipUser, hull.m_uid.UserID);
                zdo.Set(DragonKeys.ShipId, (int)hull.m_uid.ID, false);
            }

            if (visit)
            {
                zdo.Set(DragonKeys.Visit, 1, false);
            }

            // The first exit uses the spawn point for both the start and the current position.
            // Glide recomputes it when phase 1 begins.
            zdo.Set(DragonKeys.Exit, DragonKeys.ToVector3(FlightPlan.Exit(spawn, anchor, spawn, flight)));

            _active = new Active
            {
                Uid = zdo.m_uid, Kind = DragonMode.Flyby, Tag = tag, StartedAt = now,
                TargetId = p != null ? p.Id : 0L,
                TargetName = (p != null ? p.Name : null) ?? "",
                TestPoint = testAnchor.HasValue,
                MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, 0f),
                Visit = visit
            };

            string who = p != null ? p.Name : "точка";
            string over = testAnchor.HasValue
                ? "точкой"
                : (visit ? "освящённым плотом " : "кораблём ") + SeaPrefabName(hull) + " игрока " + who;
            Plugin.Log.LogInfo("Морской дракон: " + (visit ? "визит" : "пролёт") + " " + tag + " — над " + over + " "
                + string.Format("({0:0}, {1:0}), заход с {2:0} м из {3}, объект {4}.",
                    anchorPos.x, anchorPos.z, DragonConfig.ApproachDistance.Value, spawn, zdo.m_uid));

            if (p != null)
            {
                Message(p.Peer, visit ? "Ледяная вдова заметила твой плот…" : "Над морем показалась Ледяная вдова…",
                    MessageHud.MessageType.Center);
            }

            return string.Format("{0} {1} над {2} ({3:0}, {4:0}), объект {5}",
                visit ? "визит" : "пролёт", tag, p != null ? who : "точкой", anchorPos.x, anchorPos.z, zdo.m_uid);
        }

        private static void Speak(ZDO zdo, Active a, List<PlayerInfo> players)
        {
            a.Spoke = true;
            // The line is picked with the previous index passed in, and that index is kept in
            // _lastLine, shared by all dragons in this process.
            int line = RaftRules.PickLine(Rng.NextDouble(), _lastLine);
            _lastLine = line;
            string text = RaftRules.Lines[line];
            Vector3 at = zdo.GetPosition();
            // The visited raft's id is rebuilt from the two values SpawnFlyby stored, with 0 for
            // both when none were stored.
            ZDOID raft = new ZDOID(zdo.GetLong(DragonKeys.ShipUser, 0L), (uint)zdo.GetInt(DragonKeys.ShipId, 0));

            var heard = new List<string>();
            var aboard = new List<string>();
            foreach (PlayerInfo p in players)
            {
                if (p.Peer == null)
                {
                    continue;
                }

                if (Utils.DistanceXZ(p.Pos, at) <= ChatMeters)
                {
                    // Players within ChatMeters get a normal chat message positioned at the
                    // dragon. Players on the visited raft also get it centred on screen, even if
                    // farther away.
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.Peer.m_uid, "ChatMessage", at, (int)Talker.Type.Normal,
                        new UserInfo { Name = "Ледяная вдова", UserId = ServerUser }, text);
                    heard.Add(p.Name);
                }

                if (p.Raft != null && p.Raft.m_uid == raft)
                {
                    Message(p.Peer, RaftRules.CenterText(text), MessageHud.MessageType.Center);
                    aboard.Add(p.Name);
                }
            }

            Plugin.Log.LogInfo(string.Format("Морской дракон: {0} — реплика «{1}» в ({2:0}, {3:0}, {4:0}); ",
                    a.Tag, text, at.x, at.y, at.z)
                + string.Format("слышали {0} ({1}), пассажиров плота {2}.",
                    heard.Count, string.Join(", ", heard.ToArray()), aboard.Count));
        }

        private static string SpawnRevenge(double now, PlayerInfo p, string why)
        {
            var flight = DragonConfig.Flight();
            // The revenge dragon starts SpawnDistance from the player, at a random angle, using
            // the normal flight numbers.
            var spawn = FlightPlan.StartPoint(DragonKeys.ToVec(p.Pos),
                Rng.NextDouble() * 2.0 * Math.PI, DragonConfig.SpawnDistance.Value, flight);
            string tag = NewTag("revenge", now);

            ZDO zdo = Create(DragonKeys.ToVector3(spawn), p.Pos, DragonMode.Revenge, tag);
            zdo.Set(DragonKeys.Anchor, p.Pos);
            zdo.Set(DragonKeys.Target, p.Id);
            zdo.Set(ZDOVars.s_aggravated, true);
            zdo.Set(ZDOVars.s_huntPlayer, true);

            // The start is recorded in state through DragonRules.Started and saved before tracking
            // begins.
            // The revenge start is recorded and saved before the dragon becomes active, so the
            // cooldown holds even after a restart.
            DragonRules.Started(_state, p.Id, now);
            Save();

            _active = new Active
            {
                Uid = zdo.m_uid, Kind = DragonMode.Revenge, Tag = tag, StartedAt = now,
                TargetId = p.Id, TargetName = p.Name, MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, 0f)
            };

            Plugin.Log.LogInfo(string.Format(
                "Морской дракон: месть {0} ({1}) — {2} ({3}) на корабле в ({4:0}, {5:0}), дракон в {6}, объект {7}; ",
                tag, why, p.Name, p.Id, p.Pos.x, p.Pos.z, spawn, zdo.m_uid)
                + string.Format("следующая месть этому игроку не раньше чем через {0:0.#} ч.",
                    DragonConfig.CooldownHours.Value));
            // Seizure tracking starts with the dragon id, and the target is confirmed straight
            // away, not at the next Logic step.
            Seizure.Revenges.Start(Loss.Ref(zdo.m_uid), p.Id, p.Name, now, ZNet.instance.GetTime().Ticks);
            if (p.Peer != null) Seizure.Revenges.Peer(Loss.Ref(zdo.m_uid), p.Peer.m_uid);
            Confirm(_active, p.Peer);
            Message(p.Peer, "Ледяная вдова вернулась за тобой — месть за удар!", MessageHud.MessageType.Center);

            return string.Format("месть {0}: {1}, дракон в {2}, объект {3}",
                tag, p.Name, spawn, zdo.m_uid);
        }

        private static string SeaPrefabName(ZDO ship)
        {
            // Returns "?" when there is no ship or its prefab is unknown.
            GameObject prefab = ship != null ? ZNetScene.instance.GetPrefab(ship.GetPrefab()) : null;
            return prefab != null ? prefab.name : "?";
        }

        /// <summary>
        /// Only peers with a socket, a name and a character ZDO are included. Boats.Under finds the
        /// ship or raft under each character.
        /// </summary>
        private static List<PlayerInfo> Players()
        {
            var result = new List<PlayerInfo>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName)
                    || peer.m_characterID.IsNone())
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null)
                    continue;

                Vector3 pos = zdo.GetPosition();
                ZDO ship, raft;
                Boats.Under(pos, out ship, out raft);
                result.Add(new PlayerInfo
                {
                    Peer = peer, Id = zdo.GetLong(ZDOVars.s_playerID, 0L), Name = peer.m_playerName, Pos = pos,
                    Ship = ship, Raft = raft, Dead = zdo.GetBool(ZDOVars.s_dead, false)
                });
            }

            return result;
        }

        // Открытый океан: биом «океан» вне Пепельных земель и Глубокого севера, глубина
        // не меньше MinDepth в самой точке и в 8 точках на окружности радиусом 20 м.
        private static bool OpenOcean(Vector3 p)
        {
            // The configured depth is raised to at least 2. The point is moved to water level for
            // the biome lookup.
            float water = ZoneSystem.instance.m_waterLevel;
            float minDepth = Mathf.Max(2f, DragonConfig.MinDepth.Value);
            p.y = water;
            if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Ocean
                || WorldGenerator.IsAshlands(p.x, p.z) || WorldGenerator.IsDeepnorth(p.x, p.z))
            {
                return false;
            }

            if (water - WorldGenerator.instance.GetHeight(p.x, p.z) < minDepth)
            {
                return false;
            }

            // Eight probes sit 20 m out, every 45 degrees, and every one must be deep enough. For
            // example, i = 2 is 90 degrees and probes (x, z + 20).
            for (int i = 0; i < 8; i++)
            {
                // Samples lie at 45° steps: i = 2 checks (x, z + 20), and i = 4 checks (x − 20,
                // z).
                float angle = i * Mathf.PI / 4f;
                if (water - WorldGenerator.instance.GetHeight(p.x + 20f * Mathf.Cos(angle), p.z + 20f * Mathf.Sin(angle)) < minDepth)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Message(ZNetPeer peer, string text, MessageHud.MessageType type = MessageHud.MessageType.Center)
        {
            // A null peer sends nothing, so callers can pass an offline target's missing peer.
            if (peer != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", (int)type, text);
            }
        }

        private static void MessageAll(string text)
        {
            // Sends one centred message to every connected client.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, text);
        }

        //
        // ---- команды администратора ----
        //

        internal static string HandleAdmin(string line, string admin, string adminId)
        {
            // Every command is logged with the admin's name. A missing or empty verb shows status.
            if (!Ready || _state == null)
            {
                return "мир ещё загружается";
            }

            Elralix.Admin.AdminCommand cmd = Elralix.Admin.AdminCommand.Parse(line);
            string verb = (cmd.Verb ?? "").ToLowerInvariant();
            double now = Now;
            Plugin.Log.LogInfo("Морской дракон: " + admin + ": dragon " + line);

            switch (verb)
            {
                case "status":
                case "":
                    return Status(now);

                case "flyby":
                case "revenge":
                case "test":
                    // Spawn commands refuse while the add-on is disabled or a dragon already
                    // exists, since only one can be tracked.
                    if (!DragonConfig.Enabled.Value)
                    {
                        return "дракон выключен в настройках ([General] Enabled = false)";
                    }

                    if (_active != null)
                    {
                        return "в мире уже есть дракон (" + _active.Tag + ") — сначала dragon leave или dragon clear";
                    }

                    if (verb == "flyby")
                    {
                        return AdminFlyby(now, cmd.Argument);
                    }

                    if (verb == "revenge")
                    {
                        return AdminRevenge(now, cmd.Args);
                    }

                    return AdminTest(now, cmd.Args);

                case "leave":
                {
                    ZDO zdo = _active != null ? ZDOMan.instance.GetZDO(_active.Uid) : null;
                    if (zdo == null)
                    {
                        return "дракона сейчас нет";
                    }

                    // The dragon leaves toward its stored anchor, or its own position when none is
                    // stored.
                    OrderLeave(zdo, _active, now, zdo.GetVec3(DragonKeys.Anchor, zdo.GetPosition()));
                    return string.Format("{0}: приказ улетать отправлен (владелец {1})", _active.Tag, zdo.GetOwner());
                }

                case "clear":
                {
                    // Every dragon object is removed silently, then any revenge is revoked. Adding
                    // "marks" also wipes all revenge marks and cooldowns.
                    List<ZDO> all = AllDragons();
                    foreach (ZDO zdo in all)
                    {
                        Remove(zdo);
                    }

                    Revoke(_active);
                    _active = null;
                    bool marks = cmd.Args.Any(x => x.ToLowerInvariant() == "marks");
                    if (marks)
                    {
                        _state.Marks.Clear();
                        _state.LastRevenge.Clear();
                        Save();
                    }

                    return string.Format("убрано драконов: {0}", all.Count) + (marks ? "; метки мести и откаты сброшены" : "");
                }

                case "seized":
                    return Seizure.List(cmd.Args);

                case "restore":
                    return Seizure.Restore(cmd.Args, admin, adminId);

                case "testgrave":
                    return Seizure.TestGrave(cmd.Args);

                default:
                    return Elralix.Admin.AdminProtocol.Unknown(verb, Verbs);
            }
        }

        private static PlayerInfo Named(List<PlayerInfo> players, string who)
        {
            // Player names match after trimming and ignoring case, and the first match wins.
            // Names match case-insensitively after trimming, and the first match is used.
            return players.FirstOrDefault(p => string.Equals(p.Name, (who ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static string AdminFlyby(double now, string who)
        {
            // The admin flyby skips the open-ocean check and the chance roll. With no name, a
            // random player on a ship or counted raft is chosen.
            List<PlayerInfo> deck = Players().Where(p => !p.Dead && p.Boat != Boat.None).ToList();
            PlayerInfo target = who.Trim() == ""
                ? (deck.Count > 0 ? deck[Rng.Next(deck.Count)] : null)
                : Named(deck, who);
            if (target == null)
            {
                string where = DragonConfig.Visits.Value ? "корабле или освящённом плоту" : "корабле";
                return who.Trim() == "" ? "никто не стоит на " + where : "«" + who + "» не в игре или не на " + where;
            }

            return SpawnFlyby(now, target, null);
        }

        private static string AdminRevenge(double now, List<string> args)
        {
            // A trailing "now" asks for an immediate spawn, and only when more than one word was
            // given: "Old Sailor now" targets "Old Sailor", while "now" alone is taken as the
            // name.
            bool urgent = args.Count > 1 && args[args.Count - 1].ToLowerInvariant() == "now";
            string name = string.Join(" ", (urgent ? args.Take(args.Count - 1) : args).ToArray());
            if (name.Trim() == "")
            {
                return "нужно имя игрока: dragon revenge <игрок> [now]";
            }

            PlayerInfo p = Named(Players(), name);
            if (p == null || p.Id == 0L)
            {
                return "«" + name + "» не в игре";
            }

            // The cooldown is cleared either way. Without "now", any mark is replaced by one
            // already due, and it fires at the first step the player is on a ship in open ocean.
            // The target's revenge cooldown is cleared before either path.
            _state.LastRevenge.Remove(p.Id);

            if (urgent)
            {
                if (p.Ship == null || p.Dead)
                {
                    return p.Name + " не на корабле";
                }

                return SpawnRevenge(now, p, "команда администратора");
            }

            // Any existing mark for the player is replaced by one that is due now.
            _state.Marks.RemoveAll(m => m.PlayerId == p.Id);
            _state.Marks.Add(new RevengeMark { PlayerId = p.Id, Name = p.Name, OffendedAt = now, DueAt = now });
            Save();
            return p.Name + ": метка мести со сроком сейчас — дракон придёт, когда он будет на корабле в открытом океане";
        }

        private static string AdminTest(double now, List<string> args)
        {
            float x, z;
            // Coordinates are parsed with invariant culture, so "12.5" works on any locale. The
            // test dragon is anchored at water level and kept even with nobody near.
            // Parsing uses the invariant culture, so "12.5" parses whatever the server's locale
            // is.
            if (args.Count < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return "нужно: dragon test <x> <z>";
            }

            return SpawnFlyby(now, null, new Vector3(x, ZoneSystem.instance.m_waterLevel, z));
        }

        private static string Status(double now)
        {
            // Builds one line each for the check timer, the live dragon, the marks, the cooldown
            // and object counts, and the seizures, joined with newlines.
            var lines = new List<string>();
            lines.Add(string.Format("Enabled = {0}; следующая проверка пролёта через {1} мин (шанс {2:0.##}); визиты к освящённому плоту {3}.",
                DragonConfig.Enabled.Value, DragonRules.Minutes(_state.NextCheckAt - now), DragonConfig.Chance.Value,
                DragonConfig.Visits.Value));

            if (_active == null)
            {
                lines.Add("дракона в мире нет.");
            }
            else
            {
                ZDO zdo = ZDOMan.instance.GetZDO(_active.Uid);
                if (zdo == null)
                {
                    lines.Add(_active.Tag + ": объект не найден.");
                }
                else
                {
                    Vector3 p = zdo.GetPosition();
                    lines.Add(string.Format("{0}: режим {1}{2}, фаза {3}, в ({4:0}, {5:0}, {6:0}), ",
                        _active.Tag, DragonKeys.ModeOf(zdo),
                        _active.Visit ? (_active.Spoke ? " (визит к плоту, реплика сказана)" : " (визит к плоту)") : "", zdo.GetInt(DragonKeys.Phase, 0),
                        p.x, p.y, p.z)
                        + "владелец " + (zdo.GetOwner() == ZDOMan.GetSessionID() ? "сервер" : zdo.GetOwner().ToString()) + ", "
                        + string.Format("здоровье {0:0}/{1:0}, идёт {2:0} с",
                            zdo.GetFloat(ZDOVars.s_health, -1f), zdo.GetFloat(ZDOVars.s_maxHealth, 0f), now - _active.StartedAt)
                        + (_active.TargetName != "" ? ", игрок " + _active.TargetName : "")
                        + (_active.Strikers.Count > 0 ? ", ударили: " + string.Join(", ", _active.Strikers.Keys.ToArray()) : "")
                        + string.Format(", урон по данным сервера {0:P0}",
                            DragonRules.DamageShare(_active.MaxHealth, float.IsNaN(_active.Lowest) ? _active.MaxHealth : _active.Lowest))
                        + (_active.Track != null && _active.Track.Steps > 0
                            ? string.Format(" (снижений здоровья {0} за {1:0.#} с)", _active.Track.Steps, _active.Track.FightSeconds(now))
                            : "")
                        + (_active.ReportAt > 0.0 ? ", отчёт о гибели от " + _active.ReportBy : "") + ".");
                }
            }

            lines.Add(_state.Marks.Count == 0
                ? "меток мести нет."
                : "метки мести: " + string.Join("; ", _state.Marks.Select(m =>
                    string.Format("{0} ({1}) — ", m.Name, m.PlayerId)
                    + (m.DueAt > now ? "через " + DragonRules.Minutes(m.DueAt - now) + " мин" : "срок наступил, ждёт выхода в океан")).ToArray()) + ".");
            // Counts dragon objects in the world directly, so a leftover object not in _active
            // still shows.
            lines.Add(string.Format("откатов мести: {0}; драконов-объектов в мире: {1}.", _state.LastRevenge.Count, AllDragons().Count));

            int gone;
            int total = Seizure.Count(out gone);
            lines.Add(total == 0
                ? "изъятых надгробий нет."
                : string.Format("изъятых надгробий {0}, не возвращено {1} (dragon seized).", total, gone));

            return string.Join("\n", lines.ToArray());
        }
    }
}
