/*
 * Finds tombstone objects that carry a seizure mark and judges each one through `SeizeRules`. A
 * refused tombstone has its mark cleared and stays in the world. An accepted one has its inventory
 * written to a text record in a config folder, and the object is then destroyed. `Tick` drives the
 * work: loss reports queued by `Expect` are matched first, and then a paged scan of all tombstones
 * runs every 5 seconds of real time. The `Done` and `Refused` sets keep each tombstone id from
 * being judged twice in one process. The command methods list records, rebuild a tombstone from a
 * record and create marked test tombstones that the next scan will judge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using SeaDragon.Core;
using UnityEngine;
using Elralix.Clock;

namespace SeaDragon
{
    internal static class Seizure
    {
        private static double Now => RealClock.Now;
        /// <summary>
        /// Record folder under the BepInEx config path; `Take` creates it on demand, and `Ids`
        /// treats a missing folder as no records.
        /// </summary>
        internal static string Dir => Path.Combine(Paths.ConfigPath, "elralix.SeaDragon", "seized");

        /// <summary>
        /// A tombstone counts as marked only when it exists, has the tombstone prefab and has a
        /// nonzero `Seized` value; `Refuse` zeroes that value, so a refused tombstone stops
        /// matching.
        /// </summary>
        private static bool Marked(ZDO zdo) =>
            zdo != null && zdo.GetPrefab() == DragonKeys.TombstoneHash && zdo.GetLong(DragonKeys.Seized, 0L) != 0L;

        /// <summary>
        /// Network time in ticks, passed to the rules as the current time and written as death and
        /// seizure time by `TestGrave`.
        /// </summary>
        private static long NetTicks => ZNet.instance.GetTime().Ticks;

        /// <summary>
        /// Pending loss reports keyed by tombstone id. An entry is removed when its tombstone is
        /// judged, or after 60 `Now` units if the tombstone has not shown up marked.
        /// </summary>
        private static readonly Dictionary<ZDOID, Expected> Reports = new Dictionary<ZDOID, Expected>();
        /// <summary>
        /// Ids already taken in this process; the set is in memory only, is never cleared, and
        /// makes `Expect` and the scan ignore the id.
        /// </summary>
        private static readonly HashSet<ZDOID> Done = new HashSet<ZDOID>();
        /// <summary>
        /// Ids whose mark was cleared in this process; they are ignored in the same way as `Done`.
        /// </summary>
        private static readonly HashSet<ZDOID> Refused = new HashSet<ZDOID>();
        internal static readonly RevengeLog Revenges = new RevengeLog();
        /// <summary>
        /// Id counter for test revenge dragons; it starts at 0xF0000000 and advances by one per
        /// `testgrave revenge` call.
        /// </summary>
        private static uint _testDragon = 0xF0000000u;
        /// <summary>
        /// Buffer that the iterative prefab search fills across several ticks; it is cleared when a
        /// pass starts and after its results are handled.
        /// </summary>
        private static readonly List<ZDO> Scanned = new List<ZDO>();
        private const uint ClearRevisionMargin = 1000u;
        /// <summary>
        /// Scan state kept between ticks: position in the iteration, whether a pass is unfinished,
        /// the real-time moment the next pass may start, and whether the startup line was logged.
        /// </summary>
        private static int _index;
        private static bool _scanning;
        private static float _nextScan;
        private static bool _announced;

        /// <summary>
        /// One loss report: the reporter's name, the player id it claims, and the `Now` time it
        /// arrived.
        /// </summary>
        private sealed class Expected
        {
            public string Name = "";
            public long PlayerId;
            public double At;
        }

        /// <summary>
        /// Stores or replaces the report for a tombstone, so a repeated report resets its 60-unit
        /// window. It does nothing for a none id or an id already judged, and a null name is stored
        /// as empty.
        /// </summary>
        internal static void Expect(ZDOID grave, string name, long playerId)
        {
            if (grave.IsNone() || Done.Contains(grave) || Refused.Contains(grave)) return;
            Reports[grave] = new Expected { Name = name ?? "", PlayerId = playerId, At = Now };
        }


        /// <summary>
        /// Each call prunes expired revenges, then settles the reports, then advances or starts the
        /// tombstone scan. The first call also logs the relative folder and the record count.
        /// </summary>
        internal static void Tick()
        {
            if (!_announced)
            {
                _announced = true;
                Plugin.Log.LogInfo(
                    $"Морской дракон: изъятые надгробия — {Path.Combine(Path.Combine("elralix.SeaDragon", "seized"), "")}, записей {Ids().Count}; " +
                    "поиск помеченных надгробий каждые 5 с.");
            }
            Revenges.Prune(Now);

            if (Reports.Count > 0)
            {
                // The loop runs over a snapshot because entries are removed inside it.
                foreach (KeyValuePair<ZDOID, Expected> kv in Reports.ToList())
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(kv.Key);
                    // A marked tombstone is judged at once with its report. Otherwise, after 60
                    // units the report is dropped with the reason: object absent, not a tombstone,
                    // or no mark. A tombstone marked later is still caught by the scan, but then
                    // without a report.
                    if (Marked(zdo))
                    {
                        Reports.Remove(kv.Key);
                        Judge(zdo, kv.Value);
                    }
                    else if (Now - kv.Value.At > 60d)
                    {
                        Reports.Remove(kv.Key);
                        Plugin.Log.LogWarning(
                            $"Морской дракон: надгробие {kv.Key} из отчёта {kv.Value.Name} " +
                            (zdo == null ? "не пришло к серверу" : zdo.GetPrefab() != DragonKeys.TombstoneHash ? "— не надгробие" : "без метки изъятия") +
                            " за 60 с — не изъято.");
                    }
                }
            }

            // A new pass starts only when none is running and `_nextScan` has passed; it resets
            // the iteration position and the buffer.
            if (!_scanning)
            {
                if (UnityEngine.Time.realtimeSinceStartup < _nextScan) return;
                _scanning = true;
                _index = 0;
                Scanned.Clear();
            }
            // While the search reports it is unfinished, `Tick` returns here and the next call
            // resumes from the same `_index` and `Scanned`. On completion, the next pass is
            // scheduled 5 seconds of real time later.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", Scanned, ref _index)) return;
            _scanning = false;
            _nextScan = UnityEngine.Time.realtimeSinceStartup + 5f;

            foreach (ZDO zdo in Scanned)
            {
                // Each marked, not-yet-judged tombstone takes any pending report for its id, so
                // the same report cannot be used again; the report may be null.
                if (!Marked(zdo) || Done.Contains(zdo.m_uid) || Refused.Contains(zdo.m_uid)) continue;
                Expected report;
                Reports.TryGetValue(zdo.m_uid, out report);
                Reports.Remove(zdo.m_uid);
                Judge(zdo, report);
            }
            Scanned.Clear();
        }

        /// <summary>
        /// Builds the facts from the mark fields, the tombstone owner, the id of the peer that
        /// created the object and the death time. `SeizeRules.Refusal` returns a reason to refuse,
        /// or null to take.
        /// </summary>
        private static void Judge(ZDO zdo, Expected report)
        {
            GraveFacts facts = new GraveFacts
            {
                MarkPlayer = zdo.GetLong(DragonKeys.SeizedPlayer, 0L),
                MarkDragon = new DragonRef(zdo.GetLong(DragonKeys.SeizedDragonUser, 0L), (uint)zdo.GetInt(DragonKeys.SeizedDragonId, 0)),
                Owner = zdo.GetLong(ZDOVars.s_owner, 0L),
                Creator = zdo.m_uid.UserID,
                DeathTicks = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L)
            };
            string refusal = SeizeRules.Refusal(facts, Revenges, Now, NetTicks);
            if (refusal != null) { Refuse(zdo, refusal); return; }
            // A report that names a different player than the mark is only logged and dropped; the
            // seizure still goes ahead on the mark alone.
            if (report != null && report.PlayerId != facts.MarkPlayer)
            {
                Plugin.Log.LogWarning($"Морской дракон: отчёт об утрате от {report.Name} ({report.PlayerId}) назвал надгробие {zdo.m_uid} игрока {facts.MarkPlayer} — отчёт не учтён.");
                report = null;
            }
            Take(zdo, report, facts);
        }

        /// <summary>
        /// The id is added to `Refused` before any change. The name for the log is the owner name,
        /// then the seized name, then "?". Ownership is taken to this session, and all six mark
        /// fields are zeroed so `Marked` turns false.
        /// </summary>
        private static void Refuse(ZDO zdo, string reason)
        {
            Refused.Add(zdo.m_uid);
            string name = zdo.GetString(ZDOVars.s_ownerName, "");
            if (name == "") name = zdo.GetString(DragonKeys.SeizedName, "");
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(DragonKeys.Seized, 0L);
            zdo.Set(DragonKeys.SeizedPlayer, 0L);
            zdo.Set(DragonKeys.SeizedName, "");
            zdo.Set(DragonKeys.SeizedDragonUser, 0L);
            zdo.Set(DragonKeys.SeizedDragonId, 0);
            zdo.Set(DragonKeys.SeizedItems, 0);
            zdo.DataRevision += ClearRevisionMargin;
            Plugin.Log.LogWarning(SeizeRules.RefusalLine(name == "" ? "?" : name, zdo.m_uid.ToString(), reason));
        }

        /// <summary>
        /// The id enters `Done` first, so if the file write fails the tombstone stays in the world
        /// and is not tried again in this process.
        /// </summary>
        private static void Take(ZDO zdo, Expected report, GraveFacts facts)
        {
            Done.Add(zdo.m_uid);
            long player = facts.MarkPlayer;
            string name = zdo.GetString(DragonKeys.SeizedName, "");
            // Name precedence: the seized name from the mark, then a non-empty report name, then
            // the tombstone's owner name.
            if (name == "") name = (report != null && report.Name != "") ? report.Name : zdo.GetString(ZDOVars.s_ownerName, "");
            DragonRef dragon = facts.MarkDragon;
            byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
            List<SeizedItem> items = InventoryPackage.Parse(data, out string defect);
            Vector3 pos = zdo.GetPosition();
            DateTime utc = DateTime.UtcNow;
            // The raw inventory bytes are kept as base64 so `Restore` can write back the same
            // package. `Items` is the parsed count, but when parsing reports a defect it is the
            // larger of that count and the mark's count: 3 parsed with a defect and a mark of 5
            // gives 5; 3 parsed without a defect gives 3.
            SeizedRecord record = new SeizedRecord
            {
                Utc = utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC",
                RealTime = Now,
                Player = name,
                PlayerId = player,
                Grave = zdo.m_uid.ToString(),
                Dragon = dragon.ToString(),
                X = pos.x, Y = pos.y, Z = pos.z,
                Confirmed = true, Doubt = "", Reported = report != null,
                Items = defect == null ? items.Count : Math.Max(items.Count, zdo.GetInt(DragonKeys.SeizedItems, 0)),
                Rewards = items.Count(i => i.RewardId != ""),
                Width = zdo.GetInt("Container.m_width", 0),
                Height = zdo.GetInt("Container.m_height", 0),
                Data = data != null ? Convert.ToBase64String(data) : ""
            };
            // Prefab names come from `ObjectDB` when it exists and the hash is nonzero; otherwise
            // they stay empty. A parse defect is added as one bracketed line.
            foreach (SeizedItem item in items)
            {
                GameObject prefab = item.PrefabHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.PrefabHash) : null;
                item.Prefab = prefab != null ? prefab.name : "";
                record.ItemLines.Add(SeizeRules.ItemLine(item));
            }
            if (defect != null) record.ItemLines.Add("(" + defect + ")");

            // The record is written before the object is touched; any exception here leaves the
            // tombstone as it is and ends the method.
            try
            {
                Directory.CreateDirectory(Dir);
                // The new id is built from the UTC time and player id, then checked against the
                // existing ids by `Unique`.
                record.Id = SeizeRules.Unique(SeizeRules.FileId(utc, player), Ids());
                Write(Path.Combine(Dir, record.Id + ".txt"), record);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Морской дракон: надгробие {name} ({zdo.m_uid}) не изъято — файл не записан, надгробие оставлено в мире: {ex.Message}");
                return;
            }
            // Ownership is taken to this session before the object is destroyed.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            Plugin.Log.LogInfo(SeizeRules.LogLine(record, Path.Combine(Path.Combine("elralix.SeaDragon", "seized"), record.Id + ".txt")));
        }

        /// <summary>
        /// Writes to a `.txt.tmp` file first, which the `*.txt` listing in `Ids` does not pick up,
        /// then deletes any existing record and moves the temp file into place. `Restore` uses this
        /// to overwrite a record.
        /// </summary>
        private static void Write(string path, SeizedRecord record)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, record.Serialize());
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Record ids are the file names without extension, sorted ordinally; this order gives the
        /// 1-based numbers shown by `List` and accepted by `Restore`.
        /// </summary>
        private static List<string> Ids()
        {
            if (!Directory.Exists(Dir)) return new List<string>();
            return Directory.GetFiles(Dir, "*.txt").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        private static SeizedRecord Load(string id)
        {
            return SeizedRecord.Parse(File.ReadAllText(Path.Combine(Dir, id + ".txt")), null);
        }

        /// <summary>
        /// Returns the number of record files and, through `open`, how many are not restored.
        /// Unreadable files count toward the total but not toward `open`.
        /// </summary>
        internal static int Count(out int open)
        {
            List<string> ids = Ids();
            open = 0;
            foreach (string id in ids)
            {
                try { if (!Load(id).IsRestored) open++; } catch { }
            }
            return ids.Count;
        }

        /// <summary>
        /// Shows the last 20 records unless an argument equals "all" in any case. For example, with
        /// 25 ids, `from` is 5, and lines numbered 6 to 25 are shown. Unreadable files get an error
        /// line instead of a summary.
        /// </summary>
        internal static string List(List<string> args)
        {
            List<string> ids = Ids();
            if (ids.Count == 0) return "изъятых надгробий нет.";
            bool all = args.Any(a => a.ToLowerInvariant() == "all");
            const int Show = 20;
            int from = all ? 0 : Math.Max(0, ids.Count - Show);
            List<string> lines = new List<string> { $"изъятых надгробий {ids.Count}" + (from > 0 ? $", последние {ids.Count - from} (все: dragon seized all)" : "") + ":" };
            for (int i = from; i < ids.Count; i++)
            {
                try { lines.Add(SeizeRules.ListLine(i + 1, Load(ids[i]))); }
                catch (Exception ex) { lines.Add($"{i + 1}. {ids[i]} — файл не прочитан: {ex.Message}"); }
            }
            lines.Add("вернуть: dragon restore <номер|id> [x z] [force]");
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// A "force" argument anywhere is removed first. The first remaining argument is a number
        /// or id, and optional x and z may follow. An already restored record is declined without
        /// force, and a record without inventory data is declined. A new tombstone gets the stored
        /// package, the record's player as owner, the current network time as death time and the
        /// stored container size. The restore stamp is then written back to the same file.
        /// </summary>
        internal static string Restore(List<string> args, string admin, string adminId)
        {
            List<string> rest = args.ToList();
            bool force = rest.RemoveAll(a => a.ToLowerInvariant() == "force") > 0;
            if (rest.Count == 0) return "нужно: dragon restore <номер|id> [x z] [force] (номера — dragon seized)";
            string refusal;
            // On success, refusal is unused and the returned value is the record id. On failure, path
            // is null and refusal holds the message to show.
            string path = SeizeRules.Find(Ids(), rest[0], out refusal);
            if (path == null) return refusal;
            SeizedRecord record = Load(path);
            if (record.IsRestored && !force) return path + " уже возвращено: " + record.Restored + "; ещё раз — dragon restore " + path + " force";
            if (record.Data == "") return path + ": в записи нет данных инвентаря";
            byte[] package = Convert.FromBase64String(record.Data);
            Vector3 pos;
            string place;
            if (!Where(rest, adminId, record.PlayerId, out pos, out place)) return place;

            ZDO grave = DragonHost.NewZdo(pos, DragonKeys.TombstoneHash, "Player_tombstone");
            grave.Set(ZDOVars.s_items, package);
            grave.Set(ZDOVars.s_owner, record.PlayerId);
            grave.Set(ZDOVars.s_ownerName, record.Player);
            grave.Set(ZDOVars.s_addedDefaultItems, true);
            grave.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
            grave.Set(ZDOVars.s_spawnPoint, pos);
            // The field flags and sizes are written only when a size was stored, and each size
            // only when it is above zero.
            if (record.Width > 0 || record.Height > 0)
            {
                grave.Set("HasFields", true);
                grave.Set("HasFieldsContainer".GetStableHashCode(), true);
                if (record.Width > 0) grave.Set("Container.m_width", record.Width);
                if (record.Height > 0) grave.Set("Container.m_height", record.Height);
            }
            record.Restored = $"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC, {admin}, {place}, надгробие {grave.m_uid}";
            Write(Path.Combine(Dir, path + ".txt"), record);
            Plugin.Log.LogInfo($"Морской дракон: изъятое надгробие {path} ({record.Player}, {LossRules.Items(record.Items)}) возвращено — {place}, объект {grave.m_uid}.");
            return path + ": надгробие " + record.Player + " (" + LossRules.Items(record.Items) + ") создано " + place + "; забрать может " + record.Player;
        }


        /// <summary>
        /// Arguments are x and z, with "revenge" allowed anywhere. The command creates a tombstone
        /// for player id 1, named "test", holding two items, with its `Seized` mark set to the
        /// current network ticks. With revenge, it also starts, peers and ends a test revenge for a
        /// new dragon owned by this session and writes that dragon into the mark.
        /// `SeizeRules.Refusal` decides the outcome on the next scan pass.
        /// </summary>
        internal static string TestGrave(List<string> args)
        {
            List<string> rest = args.ToList();
            bool revenge = rest.RemoveAll(a => a.ToLowerInvariant() == "revenge") > 0;
            if (rest.Count < 2 || !float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return "нужно: dragon testgrave <x> <z> [revenge]";

            List<SeizedItem> tools = new List<SeizedItem>
            {
                new SeizedItem { Prefab = "Wood", PrefabHash = "Wood".GetStableHashCode(), Stack = 10, X = 0, Y = 0 },
                new SeizedItem { Prefab = "SwordIron", PrefabHash = "SwordIron".GetStableHashCode(), Quality = 2, X = 1, Y = 0, CrafterId = 1, CrafterName = "test", RewardId = "test_reward" }
            };
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
            // Height is the terrain or the water level, whichever is higher, plus 1, so a point
            // over the sea lands above the water; without a world generator the terrain counts as
            // 0.
            Vector3 pos = new Vector3(x, Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 1f, z);
            long admin = ZDOMan.GetSessionID();
            long now = NetTicks;
            DragonRef dragon = default;
            if (revenge)
            {
                dragon = new DragonRef(admin, _testDragon++);
                Revenges.Start(dragon, 1L, "test", Now, now).Test = true;
                Revenges.Peer(dragon, admin);
                Revenges.End(dragon, Now, now);
            }
            ZDO zdo = DragonHost.NewZdo(pos, DragonKeys.TombstoneHash, "Player_tombstone");
            zdo.Set(ZDOVars.s_items, InventoryPackage.Write(tools, 110));
            zdo.Set(ZDOVars.s_owner, 1L);
            zdo.Set(ZDOVars.s_ownerName, "test");
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            zdo.Set(ZDOVars.s_timeOfDeath, now);
            zdo.Set(DragonKeys.SeizedPlayer, 1L);
            zdo.Set(DragonKeys.SeizedName, "test");
            zdo.Set(DragonKeys.SeizedItems, tools.Count);
            if (revenge)
            {
                zdo.Set(DragonKeys.SeizedDragonUser, dragon.User);
                zdo.Set(DragonKeys.SeizedDragonId, (int)dragon.Id);
            }
            zdo.Set(DragonKeys.Seized, now);
            Plugin.Log.LogInfo($"Морской дракон: тестовое надгробие {zdo.m_uid} в ({x:0}, {z:0})" + (revenge ? $", тестовая месть {dragon} на игрока 1." : " без мести."));
            return $"тестовое надгробие {zdo.m_uid} в ({x:0}, {z:0}) помечено изъятием " +
                   (revenge ? $"с тестовой местью {dragon} — следующий поиск (до 5 с) заберёт его в хранилище"
                            : "без мести — следующий поиск (до 5 с) снимет метку и оставит его обычным (изъятие: dragon testgrave <x> <z> revenge)");
        }

        /// <summary>
        /// With at least three arguments (id, x, z) the given point is used. Otherwise the
        /// tombstone goes beside the character whose peer host name equals `adminId`, then beside
        /// the record's player. It fails with a message if neither is in the world. With only two
        /// arguments the single coordinate is ignored.
        /// </summary>
        private static bool Where(List<string> rest, string adminId, long playerId, out Vector3 pos, out string text)
        {
            pos = Vector3.zero;
            if (rest.Count >= 3)
            {
                if (!float.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(rest[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                { text = "нужно: dragon restore <номер|id> [x z] [force]"; return false; }
                float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
                pos = new Vector3(x, Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 1f, z);
                text = $"в ({x:0}, {z:0})";
                return true;
            }
            ZDO character = Character(p => !string.IsNullOrEmpty(adminId) && p.m_socket != null && p.m_socket.GetHostName() == adminId, null);
            string place = "рядом с администратором";
            if (character == null)
            {
                character = Character(null, playerId);
                place = "рядом с игроком";
            }
            if (character == null)
            {
                text = "администратора нет в мире (команда из файла?) и игрок не в игре — укажите x z: dragon restore <номер|id> x z";
                return false;
            }
            // The facing direction is flattened onto the ground. If almost nothing is left
            // (squared length 0.01 or less), world forward is used. The point is 2 units ahead and
            // 1 up: a character at (100, 30, 50) facing +x gives (102, 31, 50).
            Vector3 fwd = character.GetRotation() * Vector3.forward;
            fwd.y = 0f;
            pos = character.GetPosition() + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 2f + Vector3.up;
            text = $"{place} в ({pos.x:0}, {pos.z:0})";
            return true;
        }

        /// <summary>
        /// Returns the first peer's character object that passes `peerMatch`. When `playerId` is
        /// null, any such character matches; a player id of 0 never matches.
        /// </summary>
        private static ZDO Character(Func<ZNetPeer, bool> peerMatch, long? playerId)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone()) continue;
                if (peerMatch != null && !peerMatch(peer)) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) continue;
                if (playerId == null || (playerId.Value != 0L && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId.Value)) return zdo;
            }
            return null;
        }
    }
}
