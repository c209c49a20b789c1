// One test a job on a player's own machine, as the example's client role joins the plug-in: Ragnar's
// client connected to a stand-in server, with what the server and the game hand over. It runs in a
// process of its own, apart from the server's tests, since the plug-in's statics are per process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeaDragon;
using SeaDragon.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test works on one World held in a static field, so dragons, graves, confirmations and
/// shown lines left by one test stay visible to the next. For that reason tests clear state or
/// snapshot counts before acting. Hand re-arms the world and returns the handed-over dragon's ZDO.
/// Assertions then read the text that reached the server end, the lines in Shown, or the world's
/// ZDOs.
/// </summary>
public class ClientJobTests
{
    /// <summary>
    /// The folder name carries a fresh Guid, so each run starts from an empty folder; the static
    /// initializer starts the world once, before any test uses it.
    /// </summary>
    private static readonly World Client = World.Start(Path.Combine(Path.GetTempPath(), "seadragon-client-" + Guid.NewGuid().ToString("N")), false);

    // What reached the server from this client.
    private static List<string> Sent() => World.Calls(Client.ServerEnd);

    /// <summary>
    /// Arm comes before every HandOver, so each test gets a newly handed-over dragon at the given
    /// distance in metres.
    /// </summary>
    private static ZDO Hand(DragonMode mode, float metres)
    {
        Client.Arm();
        return Client.HandOver(mode, metres);
    }

    /// <summary>
    /// The tombstone with the highest ZDO ID counts as the newest. Last throws when no tombstone
    /// exists, so a test that relies on this fails if the death left no grave.
    /// </summary>
    private static ZDO NewestGrave() =>
        ZDOMan.instance.All.Where(z => z.GetPrefab() == DragonKeys.TombstoneHash).OrderBy(z => z.m_uid.ID).Last();

    private static CharacterDrop Drops(ZDO dragon) => ZNetScene.instance.FindInstance(dragon).GetComponent<CharacterDrop>();

    [Fact]
    public void ServerRevengeConfirmationIsAccepted()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 120f);
        Client.Confirm();
        Assert.True(Loss.Confirmation.Holds(Loss.Ref(dragon.m_uid), World.LocalId, Time.realtimeSinceStartup));
    }

    [Fact]
    public void ConfirmationOfAnotherVersionOrForAnotherPlayerIsRefused()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 120f);
        Loss.Confirmation.Clear();
        // Each forged confirmation is laid out as int version, the dragon's ZDOID (a long, then a
        // uint) and the target player's long id. One has version 2 for the local player, the other
        // version 1 for player 8, and neither may be stored.
        foreach ((int version, long target) in new[] { (2, World.LocalId), (1, 8L) })
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(dragon.m_uid);
            pkg.Write(target);
            Client.ServerEnd.Invoke(DragonKeys.RevengeRpc, pkg);
        }
        Assert.True(Loss.Confirmation.Dragon.IsNone);
    }

    [Fact]
    public void DeathToTheConfirmedRevengeDragonSeizesTheItemsForTheServer()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 60f);
        Client.Confirm();
        // Only lines shown after this count are checked, since Shown still holds lines from
        // earlier tests.
        int shown = Shown.Lines.Count;
        Client.Bite(1000f);
        ZDO grave = NewestGrave();
        Assert.Equal(World.LocalId, grave.GetLong(DragonKeys.SeizedPlayer));
        Assert.Equal((int)dragon.m_uid.ID, grave.GetInt(DragonKeys.SeizedDragonId));
        Assert.NotEqual(0L, grave.GetLong(DragonKeys.Seized));
        List<string> seen = Shown.Lines.Skip(shown).ToList();
        Assert.Contains("[карта] метка Death Ragnar снята", seen);
        Assert.Equal("[Center] " + LossRules.PlayerMessage, seen.Last());
        Assert.Equal($"ElralixSeaDragon_Loss: версия 2, дракон {dragon.m_uid}, предметов 2, наград 1, надгробие {grave.m_uid}", Sent().Last());
    }

    [Fact]
    public void DeathToAnUnconfirmedRevengeDragonLeavesAnOrdinaryTombstone()
    {
        Hand(DragonMode.Revenge, 60f);
        Loss.Confirmation.Clear();
        // An unchanged count afterwards proves that no loss report went to the server.
        int sent = Sent().Count;
        Client.Bite(1000f);
        ZDO grave = NewestGrave();
        Assert.Equal(0L, grave.GetLong(DragonKeys.Seized));
        Assert.Equal(2, InventoryPackage.Parse(grave.GetByteArray(ZDOVars.s_items), out _).Count);
        Assert.Equal(sent, Sent().Count);
    }

    [Fact]
    public void OwnedRevengeDragonFliesToItsTarget()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 120f);
        Client.Frames(3);
        // Handed over 120 m away, the dragon must be 60 m away (within 0.5) in the XZ plane after
        // three frames.
        Assert.Equal(60.0, Utils.DistanceXZ(dragon.GetPosition(), Client.Local.transform.position), 0.5);
    }

    [Fact]
    public void OwnedRaftVisitTurnsOnlyWithinTheVisitRadius()
    {
        ZDO dragon = Hand(DragonMode.Flyby, 10f);
        dragon.Set(DragonKeys.Visit, 1);
        Client.Frames(1);
        Assert.Equal(0, dragon.GetInt(DragonKeys.Phase));
    }

    [Fact]
    public void KilledRevengeDragonIsReportedToTheServerAndDropsItsLoot()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 60f);
        CharacterDrop drop = Drops(dragon);
        Client.Strike(5000f);
        Assert.Equal($"ElralixSeaDragon_Death: версия 1, дракон {dragon.m_uid}, здоровье 0, читы False, ударивших 1", Sent().Last());
        Assert.Equal(new[] { "TrophySeaDragon x1", "DragonTear x3" }, drop.Dropped.Select(d => d.Key + " x" + d.Value));
    }

    [Fact]
    public void StruckFlybyTurnsAwayAndDropsNothing()
    {
        ZDO dragon = Hand(DragonMode.Flyby, 100f);
        Client.Strike(100f);
        Assert.Equal(DragonMode.Leaving, DragonKeys.ModeOf(dragon));
        // Loot is fetched after the flyby turned to Leaving, so the strike of 5000 must add
        // nothing to it.
        CharacterDrop drop = Drops(dragon);
        Client.Strike(5000f);
        Assert.Empty(drop.Dropped);
    }

    [Fact]
    public void ServerLeaveOrderTurnsTheOwnedDragonAway()
    {
        ZDO dragon = Hand(DragonMode.Revenge, 120f);
        Client.Leave();
        Assert.Equal(DragonMode.Leaving, DragonKeys.ModeOf(dragon));
        Client.Frames(2);
        Assert.True(Utils.DistanceXZ(dragon.GetPosition(), Client.Local.transform.position) > 120f);
    }

    [Fact]
    public void PingOfTheServersChannelShowsItsDistanceInChat()
    {
        Client.Ping(250f, "{dist} · месть");
        // The {dist} placeholder in the channel text is replaced by the distance 250, followed by
        // the metre sign.
        Assert.Equal("[чат Ping] Ледяная вдова: 250 м · месть", Shown.Lines.Last());
    }
}
