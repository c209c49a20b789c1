/*
 * Declares the add-on's configuration and turns it into the value bundles the rest of the code
 * reads. Bind creates every entry, in the sections General, Dragon, Flyby, Revenge, Rewards and
 * Raft, and every numeric entry is limited to a range. Entries made by Synced, and several bound
 * directly, carry Jotunn's admin-only attribute; those made by Server do not. Bind must run before
 * any other member, because the rest read the static entries. Flight, VisitFlight and FlightFor
 * build FlightNumbers, Settings builds DragonSettings, and Describe formats a one-line status
 * summary.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System.IO;
using System.Reflection.Emit;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    /// <summary>
    /// Each entry is null until Bind runs. The members below read the entries' Value on every call,
    /// so an edited value takes effect on the next call.
    /// </summary>
    internal static class DragonConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Health;
        internal static ConfigEntry<float> FlyHeight;
        internal static ConfigEntry<float> PassRadius;
        internal static ConfigEntry<float> LeaveDistance;
        internal static ConfigEntry<float> EngageDistance;
        internal static ConfigEntry<string> Drops;
        internal static ConfigEntry<float> CheckMinutes;
        internal static ConfigEntry<float> Chance;
        internal static ConfigEntry<float> ApproachDistance;
        internal static ConfigEntry<float> FlybySeconds;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<float> GlideSpeed;
        internal static ConfigEntry<float> DelayMinMinutes;
        internal static ConfigEntry<float> DelayMaxMinutes;
        internal static ConfigEntry<float> MarkHours;
        internal static ConfigEntry<float> CooldownHours;
        internal static ConfigEntry<float> FightMinutes;
        internal static ConfigEntry<float> OffShipMinutes;
        internal static ConfigEntry<float> SpawnDistance;
        internal static ConfigEntry<float> LeaveSeconds;
        internal static ConfigEntry<float> PingSeconds;
        internal static ConfigEntry<bool> LoseInventoryOnDeath;
        internal static ConfigEntry<string> RewardPool;
        internal static ConfigEntry<int> RewardCount;
        internal static ConfigEntry<float> MinDamageShare;
        internal static ConfigEntry<float> CreditDistance;
        internal static ConfigEntry<int> MinHealthSteps;
        internal static ConfigEntry<float> MinFightSeconds;
        // Освящённый плот «Пути» — визиты дракона.
        internal static ConfigEntry<bool> Visits;
        internal static ConfigEntry<float> VisitHeight;
        internal static ConfigEntry<float> VisitRadius;

        /// <summary>
        /// Range-limited float marked admin-only through Jotunn's ConfigurationManagerAttributes.
        /// It is used for the dragon's health, its flight shape and the raft visit geometry.
        /// Float entry with a range and IsAdminOnly, which Jotunn treats as server-controlled and
        /// sends to clients.
        /// </summary>
        private static ConfigEntry<float> Synced(ConfigFile cfg, string section, string key, float value,
            float min, float max, string text)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(text,
                new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Float entry with a range only, with no admin flag.
        /// Same range limit but without the admin-only attribute. It is used for the Flyby, Revenge
        /// and Rewards timers, chances and distances.
        /// </summary>
        private static ConfigEntry<float> Server(ConfigFile cfg, string section, string key, float value,
            float min, float max, string text)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Binds every setting. Flight-shape, health, drop and inventory-loss entries carry
        /// IsAdminOnly. Timing, chance and reward-check entries are bound without it.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Bound without a ConfigDescription, so unlike the Dragon entries it carries no
            // admin-only attribute.
            // A plain bind with no range or attributes. The prefab stays registered even when this
            // is false.
            Enabled = cfg.Bind("General", "Enabled", false,
                "Сервер устраивает пролёты дракона и месть (читает сервер). false — новых драконов нет, живой убирается; префаб регистрируется всегда, иначе игра удалит уже созданного. " +
                "Админ-команды dragon работают и при false, кроме flyby/revenge.");
            // BepInEx's AcceptableValueRange clamps the value, so a file value of 60000 reads as
            // 50000.
            Health = Synced(cfg, "Dragon", "Health", 3000f, 100f, 50000f,
                "Здоровье «Ледяной вдовы» (у Модер 7500). Отряду с луками 3000 — несколько минут боя; больше — бой упрётся в предел FightMinutes.");
            FlyHeight = Synced(cfg, "Dragon", "FlyHeight", 18f, 8f, 60f,
                "Высота пролёта над водой или палубой, м. Игра сама держит не ниже 10 м над тем, что под драконом.");
            PassRadius = Synced(cfg, "Dragon", "PassRadius", 12f, 4f, 60f,
                "Расстояние по горизонтали до корабля, на котором пролёт считается «над кораблём» и дракон поворачивает к выходу, м.");
            LeaveDistance = Synced(cfg, "Dragon", "LeaveDistance", 250f, 100f, 1000f,
                "Улёт: точка выхода в стольких метрах от корабля (или от обидчика); там дракон убирается.");
            EngageDistance = Synced(cfg, "Dragon", "EngageDistance", 40f, 15f, 150f,
                "Мстящий дракон летит к обидчику сам и включает ванильный бой ближе этого расстояния, м (плевок бьёт на 5–25 м).");
            // Admin-only, but it has no value range, so its Prefab:min:max:chance format is not
            // checked here.
            // Drops is only stored here. Entries are Prefab:min:max:chance, separated by commas.
            Drops = cfg.Bind("Dragon", "Drops", "TrophySeaDragon:1:1:1,DragonTear:3:3:1",
                new ConfigDescription("Добыча мстящего дракона: Префаб:мин:макс:шанс через запятую (TrophySeaDragon — трофей «Голова ледяной вдовы»). Мирный дракон не роняет ничего (иначе — ферма слёз Модер).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CheckMinutes = Server(cfg, "Flyby", "CheckMinutes", 60f, 1f, 1440f,
                "Как часто сервер пробует устроить пролёт, мин реального времени.");
            // Chance applies once per check. With CheckMinutes 60 and Chance 0.5, a flyby comes on
            // average every two hours while a candidate is at sea.
            // With the defaults, a 60-minute check and a 0.5 chance give one flyby per two hours
            // on average, and only while a ship qualifies.
            Chance = Server(cfg, "Flyby", "Chance", 0.5f, 0f, 1f,
                "Шанс пролёта на каждой проверке, если в открытом океане есть игрок на корабле (0.5 — в среднем раз в два часа).");
            ApproachDistance = Server(cfg, "Flyby", "ApproachDistance", 150f, 60f, 400f,
                "С какого расстояния от корабля дракон заходит, м.");
            // Bound under the key TimeLimitSeconds, although the field is named FlybySeconds; the
            // config file shows only the key.
            FlybySeconds = Server(cfg, "Flyby", "TimeLimitSeconds", 180f, 30f, 900f,
                "Предел пролёта: по нему мирный дракон убирается, где бы ни был.");
            MinDepth = Server(cfg, "Flyby", "MinDepth", 10f, 2f, 100f,
                "Открытый океан: биом Ocean, не воды Пепельных земель и Дальнего Севера, глубина по генератору не меньше стольких м под кораблём и в 20 м вокруг.");
            GlideSpeed = Server(cfg, "Flyby", "GlideSpeed", 12f, 2f, 40f,
                "Скорость, м/с, с которой сервер сам ведёт дракона, пока им не владеет ни один клиент (дальше ~100 м от игроков). Своим ИИ дракон летит 10–20 м/с.");
            // Defaults of 10 and 20 put the revenge delay somewhere between 10 and 20 minutes
            // after the hit.
            DelayMinMinutes = Server(cfg, "Revenge", "DelayMinMinutes", 10f, 0f, 1440f,
                "Месть приходит не раньше стольких минут после удара.");
            // Each delay bound has its own 0–1440 range, and Bind does not compare the two with
            // each other.
            DelayMaxMinutes = Server(cfg, "Revenge", "DelayMaxMinutes", 20f, 0f, 1440f,
                "…и не позже (случайно между Min и Max), если обидчик в это время на корабле в открытом океане.");
            MarkHours = Server(cfg, "Revenge", "MarkHours", 24f, 0.1f, 720f,
                "Метка мести снимается, если обидчик за столько часов реального времени ни разу не вышел в открытый океан.");
            CooldownHours = Server(cfg, "Revenge", "CooldownHours", 24f, 0f, 720f,
                "Не больше одной мести на игрока за столько часов: удары в это время новую метку не ставят.");
            FightMinutes = Server(cfg, "Revenge", "FightMinutes", 10f, 1f, 120f,
                "Бой дольше — дракон улетает без награды.");
            OffShipMinutes = Server(cfg, "Revenge", "OffShipMinutes", 2f, 0.1f, 60f,
                "Обидчик сошёл с корабля дольше чем на столько минут — дракон улетает.");
            SpawnDistance = Server(cfg, "Revenge", "SpawnDistance", 150f, 40f, 400f,
                "Мстящий дракон появляется в стольких метрах от обидчика, м.");
            LeaveSeconds = Server(cfg, "Revenge", "LeaveSeconds", 60f, 5f, 600f,
                "Улетающий дракон убирается не позже чем через столько секунд.");
            // The range starts at 0, the value that turns the ping off.
            PingSeconds = Server(cfg, "Revenge", "PingSeconds", 10f, 0f, 120f,
                "Пинг мстящего дракона на карте обидчика каждые столько секунд; 0 — без пинга.");
            // Admin-only bool with no range, bound the same way as Drops.
            LoseInventoryOnDeath = cfg.Bind("Revenge", "LoseInventoryOnDeath", true,
                new ConfigDescription("С 0.1.3: цель мести, которую убила мстящая вдова (последний удар — её), теряет всё, что было при ней, включая надетое и награды Event Rewards (даже «не выпадает при смерти»), надгробия нет; остаются только квестовые предметы игры. Смерть от утопления, падения или другого врага после удара вдовы, гибель других членов экипажа — обычные. " +
                    "Баланс: месть становится смертельно опасной — в бой с ней идут без лишнего, проигрыш стоит всего снаряжения. Решает клиент погибшего (приходит с сервера). false — смерть от вдовы обычная, с надгробием.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // No range or attribute. Describe reports how many ids DragonRules.Pool extracts from
            // this string.
            // A string of ids with no range. Empty means no extra reward. Describe counts the
            // entries through DragonRules.Pool.
            RewardPool = cfg.Bind("Rewards", "RewardPool", "",
                "Награды Event Rewards каждому ударившему мстящего дракона (отметки атакующих), id через запятую. Высший пул, как [Tier8] RewardPool «Охоты за головами»: ивент крайне сложный (решение пользователя 2026-11-27). Пусто — без награды Event Rewards.");
            // Int range 0–10 and no admin-only attribute, so 0 is an allowed value.
            // An integer range of 0–10 per participant.
            RewardCount = cfg.Bind("Rewards", "RewardCount", 4,
                new ConfigDescription("Сколько наград из пула получает каждый участник (по умолчанию 4); у одного участника без повторов, пока хватает пула.",
                    new AcceptableValueRange<int>(0, 10)));
            // At the default 3000 health, a share of 0.5 means the server must have seen the
            // dragon at 1500 or below.
            MinDamageShare = Server(cfg, "Rewards", "MinDamageShare", 0.5f, 0f, 1f,
                "Победа над мстящим драконом засчитывается, только если сервер видел, что дракон потерял не меньше такой доли здоровья (по последнему здоровью в объекте; 0 — без этой проверки). " +
                "Кроме неё нужна подтверждённая смерть: отчёт клиента-владельца о гибели или нулевое здоровье. Удаление объекта без смерти (модифицированный клиент) — уборка без награды.");
            CreditDistance = Server(cfg, "Rewards", "CreditDistance", 100f, 0f, 2000f,
                "Награду и запись в летописи получают ударившие, которые в момент смерти дракона в игре, живы и не дальше стольких м по горизонтали от него; 0 — без предела расстояния.");
            // Int range 0–100 with no admin-only attribute, unlike the float reward entries, which
            // are limited by Server.
            // Each new lowest health value counts as one step, so a single jump to 0 counts once
            // against the default of 3.
            MinHealthSteps = cfg.Bind("Rewards", "MinHealthSteps", 3,
                new ConfigDescription("Победа засчитывается, только если сервер в своей копии объекта видел, как здоровье дракона снижалось хотя бы столько раз (каждое новое наименьшее значение; сервер получает данные владельца примерно 20 раз в секунду). " +
                    "Одна запись «0» (killall, подделка) — одно снижение. 0 — без этой проверки.",
                    new AcceptableValueRange<int>(0, 100)));
            MinFightSeconds = Server(cfg, "Rewards", "MinFightSeconds", 10f, 0f, 600f,
                "…и бой длился не меньше стольких секунд от первого урона, который увидел сервер, до смерти. Отряду с луками на 3000 здоровья нужно несколько минут; 0 — без этой проверки.");
            // Admin-only bool. VisitFlight substitutes VisitHeight and VisitRadius for FlyHeight
            // and PassRadius.
            Visits = cfg.Bind("Raft", "Visits", true,
                new ConfigDescription("С 0.1.7 (задача 0164): игрок на освящённом плоту «Пути» (префаб Raft с ключом elralix.Path.ship) в открытом океане — кандидат часовой проверки пролёта; если выбран он, вдова прилетает «в гости»: подлетает к плоту, говорит реплику и улетает. " +
                    "Удары с освящённого плота по мирной вдове (пролёт, визит, улёт; не месть) не наносят урона, не прогоняют её и не дают метку мести. Месть к игроку на плоту не прилетает (плот для неё не корабль). " +
                    "Баланс: ни выгоды, ни риска — шутка. false — поведение 0.1.6. Решают сервер (кандидаты, метки) и владелец вдовы (урон) по значению сервера.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            VisitHeight = Synced(cfg, "Raft", "VisitHeight", 10f, 8f, 60f,
                "Высота визита над плотом, м (у пролёта FlyHeight). Игра сама держит летуна не ниже ~10 м над тем, что под ним.");
            VisitRadius = Synced(cfg, "Raft", "VisitRadius", 6f, 2f, 30f,
                "Визит: на таком расстоянии по горизонтали от плота вдова «подлетела» — реплика и поворот к выходу, м (у пролёта PassRadius).");
        }

        /// <summary>
        /// Built from the current values on each call. While ZoneSystem.instance is not yet set, a
        /// fixed fallback water level replaces the world's.
        /// Reads the current values at each call. A fixed 30 stands in for the water level while
        /// ZoneSystem.instance is null.
        /// </summary>
        internal static FlightNumbers Flight()
        {
            return new FlightNumbers
            {
                Height = FlyHeight.Value,
                PassRadius = PassRadius.Value,
                LeaveDistance = LeaveDistance.Value,
                Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
            };
        }

        // Визит к освящённому плоту — те же FlightNumbers с высотой и
        // радиусом визита (RaftRules.VisitNumbers).
        internal static FlightNumbers VisitFlight()
        {
            return RaftRules.VisitNumbers(Flight(), VisitHeight.Value, VisitRadius.Value);
        }

        // Полёт вдовы: визит (DragonKeys.Visit в её объекте равен 1) —
        // визитный полёт, иначе — обычный.
        internal static FlightNumbers FlightFor(ZDO zdo)
        {
            // A null object, or any Visit value other than 1 (a missing key reads as 0), gives the
            // normal flyby numbers.
            if (zdo == null || zdo.GetInt(DragonKeys.Visit, 0) != 1)
                return Flight();
            return VisitFlight();
        }

        /// <summary>
        /// Copies only the server-side timing and chance values. Flight geometry goes through
        /// Flight instead, and reward entries are not part of this bundle.
        /// Copies the current timing values, so a changed setting reaches only settings built after
        /// the change.
        /// </summary>
        internal static DragonSettings Settings()
        {
            return new DragonSettings
            {
                CheckMinutes = CheckMinutes.Value,
                Chance = Chance.Value,
                FlybySeconds = FlybySeconds.Value,
                DelayMinMinutes = DelayMinMinutes.Value,
                DelayMaxMinutes = DelayMaxMinutes.Value,
                MarkHours = MarkHours.Value,
                CooldownHours = CooldownHours.Value,
                FightMinutes = FightMinutes.Value,
                OffShipMinutes = OffShipMinutes.Value,
                LeaveSeconds = LeaveSeconds.Value,
            };
        }

        /// <summary>
        /// Numbers are formatted in the current culture. "0.#" shows at most one decimal, so 10
        /// prints as 10 and 0.5 as 0.5, and P0 shows the damage share as a whole percent, so 0.5
        /// prints as 50 percent.
        /// </summary>
        internal static string Describe()
        {
            // The numbers use the current culture's formats. "P0" shows 0.5 as 50 percent, with
            // the sign placed by that culture.
            return $"Enabled={Enabled.Value}, проверка каждые {CheckMinutes.Value:0.#} мин, шанс {Chance.Value:0.##}, здоровье {Health.Value:0}, "
                + $"месть через {DelayMinMinutes.Value:0.#}–{DelayMaxMinutes.Value:0.#} мин, потеря инвентаря от мести {LoseInventoryOnDeath.Value}, наград в пуле {DragonRules.Pool(RewardPool.Value).Length}, "
                + $"зачёт: урон ≥ {MinDamageShare.Value:P0}, снижений здоровья ≥ {MinHealthSteps.Value}, бой ≥ {MinFightSeconds.Value:0.#} с, "
                + $"визиты к освящённому плоту {Visits.Value} (высота {VisitHeight.Value:0.#} м, радиус {VisitRadius.Value:0.#} м)";
        }
    }
}
