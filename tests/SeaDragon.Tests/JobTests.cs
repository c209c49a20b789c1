// One test a job, run on the example's stand-in world as the host drives the plug-in: Awake once,
// then Update every frame, admin commands over the Elralix_Admin RPC or the command file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Elralix.Admin;
using SeaDragon;
using SeaDragon.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All tests share one server World in a temp Folder, with Ragnar and Bjorn joined once and a reply
/// handler registered in the static constructor before the world steps one second. Ask sends an
/// Elralix_Admin request and returns whatever the handler stored, so the reply has to arrive during
/// Invoke. Dragon wraps Ask for Ragnar and then steps the world one more second. Fresh revives
/// Ragnar's character and clears marks, since dragons, marks and files otherwise carry over between
/// tests. Assertions read admin replies, ZDOs, routed ShowMessage calls and files written under the
/// config path.
/// </summary>
public class JobTests
{
    /// <summary>
    /// A fresh Guid in the name keeps each run's config and state files apart.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "seadragon-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly World Host = World.Start(Folder);
    private static readonly ZNetPeer Ragnar = Host.Join("Ragnar", 7L, new Vector3(500f, 30f, 500f));
    /// <summary>
    /// Bjorn joins far from Ragnar, at (3000, 3000) against (500, 500), and his admin requests are
    /// refused in AdminChannelChecksRightsAndVerbs.
    /// </summary>
    private static readonly ZNetPeer Bjorn = Host.Join("Bjorn", 8L, new Vector3(3000f, 30f, 3000f), null);
    /// <summary>
    /// Last admin reply seen by either peer's handler; Ask clears it first, so null means no reply
    /// came.
    /// </summary>
    private static AdminReply _reply;

    static JobTests()
    {
        foreach (ZNetPeer peer in new[] { Ragnar, Bjorn })
            peer.m_rpc.Remote.Register<ZPackage>("Elralix_AdminReply", (rpc, pkg) =>
            {
                // The reply starts with two ints that these tests ignore, followed by the result
                // code and the text.
                pkg.ReadInt(); pkg.ReadInt();
                _reply = new AdminReply(pkg.ReadInt(), pkg.ReadString());
            });
        Host.Step(1.0);
    }

    // A player's admin client sends one request and reads the reply.
    private static AdminReply Ask(ZNetPeer peer, string module, string line)
    {
        _reply = null;
        ZPackage pkg = new ZPackage();
        // Request layout: protocol version, the int 1, module name, command line.
        pkg.Write(AdminProtocol.Version); pkg.Write(1); pkg.Write(module); pkg.Write(line);
        peer.m_rpc.Remote.Invoke("Elralix_Admin", pkg);
        return _reply;
    }

    /// <summary>
    /// Ragnar issues every dragon command, and the extra second lets the world act on it before the
    /// test looks. A missing reply ends in a NullReferenceException on Text.
    /// </summary>
    private static string Dragon(string line) { string text = Ask(Ragnar, "dragon", line).Text; Host.Step(1.0); return text; }

    private static List<ZDO> Dragons() => World.Dragons();

    // Centre and corner messages sent to the players, as the game's HUD would show them.
    private static List<string> Messages() => ZRoutedRpc.instance.Sent.Where(c => c.Method == "ShowMessage")
        .Select(c => { ZPackage p = new ZPackage(c.m_parameters.GetArray()); p.ReadInt(); return p.ReadString(); }).ToList();

    private static ZDO Character(ZNetPeer peer) => ZDOMan.instance.GetZDO(peer.m_characterID);

    /// <summary>
    /// Undoes state that other tests may leave behind: Ragnar's character marked dead, and revenge
    /// marks.
    /// </summary>
    private static void Fresh()
    {
        Character(Ragnar).Set(ZDOVars.s_dead, false);
        Dragon("clear marks");
    }

    [Fact]
    public void StartRegistersPrefabTrophyAndAdminModule()
    {
        GameObject dragon = ZNetScene.instance.GetPrefab(Prefab.Name);
        Assert.Equal(Prefab.Group, dragon.GetComponent<Humanoid>().m_group);
        Assert.NotNull(dragon.GetComponent<DragonTag>());
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Trophy.Prefab));
        Assert.Contains("dragon", AdminRegistry.Shared.Modules());
    }

    [Fact]
    public void AdminChannelChecksRightsAndVerbs()
    {
        // Bjorn is denied. An unknown verb still returns Done, with help text that names flyby. An
        // unknown module gives NoModule. An empty module and line give text starting with
        // "dragon".
        Assert.Equal(AdminProtocol.Denied, Ask(Bjorn, "dragon", "status").Code);
        AdminReply unknown = Ask(Ragnar, "dragon", "fly");
        Assert.Equal(AdminProtocol.Done, unknown.Code);
        Assert.Contains("flyby", unknown.Text);
        Assert.Equal(AdminProtocol.NoModule, Ask(Ragnar, "kraken", "status").Code);
        Assert.StartsWith("dragon", Ask(Ragnar, "", "").Text);
    }

    [Fact]
    public void CommandFileRunsOnceThroughTheHandler()
    {
        Fresh();
        // The command file is named after the plugin guid in the config folder. The world steps
        // for up to six seconds until the file is gone; then exactly one dragon shows that the
        // command ran once.
        string file = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".command");
        File.WriteAllText(file, "test 0 0");
        for (int i = 0; i < 6 && File.Exists(file); i++) Host.Step(1.0);
        Assert.False(File.Exists(file));
        Assert.Single(Dragons());
    }

    [Fact]
    public void StatusReportsSettingsDragonAndMarks()
    {
        Fresh();
        string status = Dragon("status");
        Assert.Contains("Enabled = True", status);
        Assert.Contains("дракона в мире нет", status);
        Assert.Contains("меток мести нет", status);
    }

    [Fact]
    public void FlybyFliesOverTheShipAndTestNeedsAPoint()
    {
        Fresh();
        Assert.StartsWith("пролёт", Dragon("flyby"));
        // While the flyby dragon exists, test is refused.
        Assert.Contains("уже есть дракон", Dragon("test 0 0"));
        ZDO dragon = Dragons().Single();
        float before = Utils.DistanceXZ(dragon.GetPosition(), Character(Ragnar).GetPosition());
        for (int i = 0; i < 5; i++) Host.Step(1.0);
        Assert.True(Utils.DistanceXZ(dragon.GetPosition(), Character(Ragnar).GetPosition()) < before);
        // Up to 60 more seconds for the dragon to fly off and be removed.
        for (int i = 0; i < 60 && Dragons().Any(); i++) Host.Step(1.0);
        Assert.Empty(Dragons());
        Fresh();
        Assert.Equal("нужно: dragon test <x> <z>", Dragon("test 5"));
        Assert.Contains("«Bjorn» не в игре или не на", Dragon("flyby Bjorn"));
    }

    [Fact]
    public void LeaveSendsTheDragonAwayAndClearRemovesItSilently()
    {
        Fresh();
        Assert.Equal("дракона сейчас нет", Dragon("leave"));
        Dragon("flyby");
        ZDO dragon = Dragons().Single();
        Assert.Contains("приказ улетать", Dragon("leave"));
        Assert.Equal(DragonMode.Leaving, DragonKeys.ModeOf(dragon));
        Assert.Equal("убрано драконов: 1", Dragon("clear"));
        Assert.Empty(Dragons());
        // ZDOMan's private m_deadZDOs field is read by reflection; finding the dragon's id there
        // shows that clear removed it through the ZDO manager.
        var dead = (Dictionary<ZDOID, long>)typeof(ZDOMan).GetField("m_deadZDOs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZDOMan.instance);
        Assert.True(dead.ContainsKey(dragon.m_uid));
        Assert.Contains("меток мести нет", Dragon("status"));
    }

    [Fact]
    public void RevengeDragonKilledStepByStepIsAVictoryInTheChronicle()
    {
        Fresh();
        // Rewards queued by earlier tests are cleared, so the list below holds only this kill's
        // cards.
        EventRewards.ExternalRewards.Queued.Clear();
        Assert.StartsWith("месть revenge:", Dragon("revenge Ragnar now"));
        // Thirty seconds for the dragon to reach Ragnar, then three hits of 1000, with a second
        // stepped after each.
        for (int i = 0; i < 30; i++) Host.Step(1.0);
        for (int i = 0; i < 3; i++) { Host.Hit(Ragnar, 1000f); Host.Step(1.0); }
        Assert.Empty(Dragons());
        Assert.Contains(Messages(), m => m.StartsWith("Месть отражена"));
        string chronicle = Elralix.Chronicle.ChronicleFile.PathFor(BepInEx.Paths.ConfigPath, "Example");
        Assert.Contains(Elralix.Chronicle.ChronicleFile.Read(chronicle, out _), e => e.Result == "victory" && e.Players.Any(p => p.Name == "Ragnar"));
        List<string> cards = EventRewards.ExternalRewards.Queued[7L];
        Assert.Equal(DragonConfig.RewardCount.Value, cards.Count);
        // The card count must equal RewardCount, and every distinct card must come from the
        // configured reward pool.
        Assert.Subset(DragonRules.Pool(DragonConfig.RewardPool.Value).ToHashSet(), cards.ToHashSet());
    }

    [Fact]
    public void StrikingAFlybyMarksTheOffenderAndTheMarkIsSaved()
    {
        Fresh();
        Dragon("flyby");
        Host.Hit(Ragnar, 100f);
        Host.Step(1.0);
        Assert.Contains("метки мести: Ragnar (7)", Dragon("status"));
        // The mark must also be in the saved state file under the config folder, parsed back
        // through DragonState.Parse.
        var state = DragonState.Parse(File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "elralix.SeaDragon", "Example.state.txt")), new List<string>());
        Assert.Contains(state.Marks, m => m.PlayerId == 7L);
    }

    [Fact]
    public void RevengeEndsWhenTheOffenderDies()
    {
        Fresh();
        Dragon("revenge Ragnar now");
        // Host.Loss makes Ragnar die during revenge; within three steps the dragon must be
        // leaving, with a matching message.
        Host.Loss(Ragnar);
        for (int i = 0; i < 3; i++) Host.Step(1.0);
        Assert.Equal(DragonMode.Leaving, DragonKeys.ModeOf(Dragons().Single()));
        Assert.Contains(Messages(), m => m.StartsWith("Ледяная вдова улетает: "));
    }

    [Fact]
    public void SeizedGraveIsListedAndRestored()
    {
        Fresh();
        Assert.Equal("нужно: dragon testgrave <x> <z> [revenge]", Dragon("testgrave"));
        Dragon("testgrave 500 500 revenge");
        for (int i = 0; i < 6; i++) Host.Step(1.0);
        string seized = Dragon("seized");
        Assert.True(seized.Contains("не возвращено"), seized);
        // Restoring index 9, which does not exist, must leave the entry not returned; restoring 1
        // twice reports it already returned the second time.
        Dragon("restore 9");
        Assert.Contains("не возвращено", Dragon("seized"));
        Assert.Contains(": надгробие test (2 предмета)", Dragon("restore 1"));
        Assert.Contains("уже возвращено", Dragon("restore 1"));
    }

    [Fact]
    public void LossReportFromThePlayersMachineGetsItsGraveSeized()
    {
        Fresh();
        Dragon("revenge Ragnar now");
        ZDO grave = Host.Loss(Ragnar);
        Host.Step(1.0);
        // After one step the reported grave is gone from the ZDO manager, and the seized list
        // shows its two items, one of them an Event Rewards reward.
        Assert.Null(ZDOMan.instance.GetZDO(grave.m_uid));
        Assert.Contains("Ragnar (7), 2 предмета, из них наград Event Rewards 1; не возвращено", Dragon("seized"));
        Assert.Contains("[чат Ping] Ледяная вдова: {dist} · месть", World.Calls(Ragnar.m_rpc.Remote));
    }

    [Fact]
    public void ConsecratedRaftGetsAVisitWithOneLineAndItsStrikesCountForNothing()
    {
        Fresh();
        // Olaf joins 60 m from Ragnar, with "Raft" as the last argument.
        ZNetPeer olaf = Host.Join("Olaf", 9L, new Vector3(560f, 30f, 500f), "Raft");
        try
        {
            Assert.StartsWith("визит", Dragon("flyby Olaf"));
            Func<string, bool> spoken = c => c.StartsWith("[Center] Ледяная вдова: «");
            // Steps until Olaf's centre line appears, at most 30 seconds; Single then requires
            // that it was sent exactly once.
            for (int i = 0; i < 30 && !World.Calls(olaf.m_rpc.Remote).Any(spoken); i++) Host.Step(1.0);
            Assert.Single(World.Calls(olaf.m_rpc.Remote), c => spoken(c));
            Assert.Contains(World.Calls(Ragnar.m_rpc.Remote), c => c.StartsWith("[чат Normal] Ледяная вдова: "));
            Assert.Single(Dragons());
            // Olaf's strike must neither switch the flyby mode nor create a revenge mark.
            Host.Hit(olaf, 100f);
            Host.Step(1.0);
            Assert.Equal(DragonMode.Flyby, DragonKeys.ModeOf(Dragons().Single()));
            Assert.Contains("меток мести нет", Dragon("status"));
        }
        finally { ZNet.instance.Disconnect(olaf); }
    }
}
