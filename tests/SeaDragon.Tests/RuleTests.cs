/*
 * Unit tests pin down the pure rule functions of the dragon features: kill and loss verdicts,
 * revenge marks and cooldowns held in DragonState, grave seizure checks, inventory and record
 * serialization, flight geometry, loot specs, hull bounds, admin command parsing, ping channel ids
 * and chronicle statistics. Each test builds plain values, calls one static method and compares
 * the result, so no running game is needed. Several tests pass a mutable argument, such as a
 * DragonState, a ref double or a warnings list, and then check what the call left in it. Many
 * expected numbers come from the default DragonSettings and FlightNumbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Pings;
using SeaDragon.Core;
using Xunit;

public class DragonRulesTests
{
    /// <summary>
    /// Each row passes one more check than the row before, so the verdict names the first failing
    /// check in the order confirmed, not cheated, gradual, damage share, hunters. A share equal to
    /// the minimum passes (0.5 against 0.5) and 0.49 does not. The last row shows that a minimum of
    /// 2.0 still lets a full share of 1.0 win.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, 0.0, 0.5, 0, KillVerdict.NotConfirmed)]
    [InlineData(true, true, false, 0.0, 0.5, 0, KillVerdict.Cheated)]
    [InlineData(true, false, false, 0.0, 0.5, 0, KillVerdict.NotGradual)]
    [InlineData(true, false, true, 0.49, 0.5, 1, KillVerdict.LittleDamage)]
    [InlineData(true, false, true, 0.5, 0.5, 0, KillVerdict.NoHunters)]
    [InlineData(true, false, true, 0.5, 0.5, 1, KillVerdict.Victory)]
    [InlineData(true, false, true, 1.0, 2.0, 1, KillVerdict.Victory)]
    public void JudgeReportsFirstFailingTest(bool confirmed, bool cheated, bool gradual, double share, double min, int hunters, KillVerdict want) =>
        Assert.Equal(want, DragonRules.Judge(confirmed, cheated, gradual, share, min, hunters));

    /// <summary>
    /// Being offline is checked before death and before elapsed time: now 9999 would otherwise be
    /// past any limit. The off-ship value passed by ref stays at 50.
    /// </summary>
    [Theory]
    [InlineData(false, true, RevengeEnd.OffenderGone)]
    [InlineData(true, true, RevengeEnd.OffenderDead)]
    public void VerdictOfflineBeatsDeadAndTime(bool online, bool dead, RevengeEnd want)
    {
        double off = 50;
        Assert.Equal(want, DragonRules.Verdict(9999, 0, online, dead, false, ref off, new DragonSettings()));
        Assert.Equal(50, off);
    }

    /// <summary>
    /// With default settings, staying off board from time 100 gives None at 219 and LeftShip at
    /// 220, 120 seconds after the 100 that the first call wrote into the ref value.
    /// </summary>
    [Fact]
    public void VerdictLeftShipNeedsFullStretchOff()
    {
        var s = new DragonSettings();
        double off = 0;
        Assert.Equal(RevengeEnd.None, DragonRules.Verdict(100, 0, true, false, false, ref off, s));
        Assert.Equal(100, off);
        Assert.Equal(RevengeEnd.None, DragonRules.Verdict(219, 0, true, false, false, ref off, s));
        Assert.Equal(RevengeEnd.LeftShip, DragonRules.Verdict(220, 0, true, false, false, ref off, s));
    }

    /// <summary>
    /// Being on board writes 0 into the ref value, yet the time limit still counts from the start
    /// time 0 passed in: 599 gives None and 600 gives TimeOut under default settings.
    /// </summary>
    [Fact]
    public void VerdictBoardingResetsAndTimeRunsFromStart()
    {
        var s = new DragonSettings();
        double off = 100;
        Assert.Equal(RevengeEnd.None, DragonRules.Verdict(599, 0, true, false, true, ref off, s));
        Assert.Equal(0, off);
        Assert.Equal(RevengeEnd.TimeOut, DragonRules.Verdict(600, 0, true, false, true, ref off, s));
    }

    /// <summary>
    /// Reversed bounds are swapped, the roll is clamped to 0..1 and negative bounds end up at zero.
    /// For 4..10 minutes, roll 0.5 gives 7 minutes, 420 s. Roll 2.0 clamps to the 10-minute
    /// maximum, 600 s. For -5..-1, DueAt equals the offence time. A null name is stored as an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData(10, 4, 0.5, 420)]
    [InlineData(4, 10, 2.0, 600)]
    [InlineData(-5, -1, 0.5, 0)]
    public void OffendMarksWithDelayInOrderedClampedRange(double min, double max, double roll, double delay)
    {
        var st = new DragonState();
        var s = new DragonSettings { DelayMinMinutes = min, DelayMaxMinutes = max };
        Assert.Equal(OffenceResult.Marked, DragonRules.Offend(st, 7, null, 1000, s, roll));
        Assert.Equal(1000 + delay, st.Mark(7).DueAt, 6);
        Assert.Equal("", st.Mark(7).Name);
    }

    /// <summary>
    /// An existing mark is reported before the cooldown is looked at, and it is not changed. The
    /// first call, with roll 0, set DueAt to 1000 + 600; the second call, with roll 1, does not
    /// move it.
    /// </summary>
    [Fact]
    public void OffendSecondTimeKeepsMarkEvenOnCooldown()
    {
        var st = new DragonState();
        var s = new DragonSettings();
        DragonRules.Offend(st, 7, "Ann", 1000, s, 0);
        st.LastRevenge[7] = 1000;
        Assert.Equal(OffenceResult.AlreadyMarked, DragonRules.Offend(st, 7, "Ann", 2000, s, 1));
        Assert.Single(st.Marks);
        Assert.Equal(1600, st.Mark(7).DueAt);
    }

    /// <summary>
    /// Started clears the mark and starts the cooldown at 1000. With the default 24-hour cooldown,
    /// one second before 1000 + 86400 is still refused and the exact end is accepted.
    /// </summary>
    [Fact]
    public void OffendRefusedUntilCooldownEnds()
    {
        var st = new DragonState();
        var s = new DragonSettings();
        DragonRules.Offend(st, 7, "Ann", 0, s, 0);
        DragonRules.Started(st, 7, 1000);
        Assert.Null(st.Mark(7));
        Assert.Equal(OffenceResult.Cooldown, DragonRules.Offend(st, 7, "Ann", 1000 + 24 * 3600 - 1, s, 0));
        Assert.Equal(OffenceResult.Marked, DragonRules.Offend(st, 7, "Ann", 1000 + 24 * 3600, s, 0));
    }

    /// <summary>
    /// With MarkHours 1 and CooldownHours 2 at time 7200, the marks offended at 0 and 1 are over an
    /// hour old, so they are removed whatever their DueAt and returned in list order. The cooldown
    /// stamped at 0 is exactly two hours old and is dropped, while the one at 1 survives. Cooldowns
    /// are removed without being returned. A mark offended at 3601 is 3599 seconds old and stays.
    /// </summary>
    [Fact]
    public void ExpireDropsOldMarksAndCooldownsReturnsOnlyMarks()
    {
        var st = new DragonState();
        var s = new DragonSettings { MarkHours = 1, CooldownHours = 2 };
        st.Marks.Add(new RevengeMark { PlayerId = 1, OffendedAt = 0, DueAt = 99999 });
        st.Marks.Add(new RevengeMark { PlayerId = 2, OffendedAt = 1, DueAt = 0 });
        st.LastRevenge[3] = 0;
        st.LastRevenge[4] = 1;
        st.LastRevenge[5] = 7200;
        List<RevengeMark> dead = DragonRules.Expire(st, 7200, s);
        Assert.Equal(new long[] { 1, 2 }, dead.Select(m => m.PlayerId));
        Assert.Empty(st.Marks);
        st.Marks.Add(new RevengeMark { PlayerId = 6, OffendedAt = 3601 });
        Assert.Empty(DragonRules.Expire(st, 7200, s));
        Assert.Equal(new long[] { 4, 5 }, st.LastRevenge.Keys.OrderBy(k => k));
        Assert.Single(st.Marks);
    }

    /// <summary>
    /// Only marks with DueAt at or below now are returned, ordered by DueAt and then PlayerId: 5 at
    /// 10, then 3 and 9 at 50. Mark 1 at 51 is not yet due.
    /// </summary>
    [Fact]
    public void DueTakesReachedMarksByTimeThenId()
    {
        var st = new DragonState();
        st.Marks.Add(new RevengeMark { PlayerId = 9, DueAt = 50 });
        st.Marks.Add(new RevengeMark { PlayerId = 3, DueAt = 50 });
        st.Marks.Add(new RevengeMark { PlayerId = 5, DueAt = 10 });
        st.Marks.Add(new RevengeMark { PlayerId = 1, DueAt = 51 });
        Assert.Equal(new long[] { 5, 3, 9 }, DragonRules.Due(st, 50).Select(m => m.PlayerId));
    }

    /// <summary>
    /// Credit needs the player online and alive. A maximum of 0 lets any distance through, so 500
    /// passes; otherwise the distance may equal the maximum but not exceed it.
    /// </summary>
    [Theory]
    [InlineData(false, false, 0.0, 10.0, false)]
    [InlineData(true, true, 0.0, 10.0, false)]
    [InlineData(true, false, 500.0, 0.0, true)]
    [InlineData(true, false, 10.0, 10.0, true)]
    [InlineData(true, false, 10.01, 10.0, false)]
    public void CreditedNeedsOnlineAliveNear(bool online, bool dead, double dist, double max, bool want) =>
        Assert.Equal(want, DragonRules.Credited(online, dead, dist, max));

    /// <summary>
    /// The share is the lost fraction, 1 - lowest/max, clamped to 0..1. A lowest of 250 out of 1000
    /// gives 0.75, a negative lowest gives 1 and a lowest above max gives 0. A zero maximum or a
    /// NaN lowest gives 0.
    /// </summary>
    [Theory]
    [InlineData(0.0, 0.0, 0.0)]
    [InlineData(1000.0, double.NaN, 0.0)]
    [InlineData(1000.0, 250.0, 0.75)]
    [InlineData(1000.0, -50.0, 1.0)]
    [InlineData(1000.0, 1200.0, 0.0)]
    public void DamageShareIsClampedLostShare(double max, double lowest, double want) =>
        Assert.Equal(want, DragonRules.DamageShare(max, lowest), 9);
}

public class LossRulesTests
{
    /// <summary>
    /// Rows follow the checks in order: enabled, widow, Revenge mode, a nonzero target equal to the
    /// victim, confirmation, then distance. The first row fails every check but reports only
    /// Disabled. A NaN distance counts as too far, and 100 is accepted while 100.01 is not.
    /// </summary>
    [Theory]
    [InlineData(false, false, DragonMode.Flyby, 0L, 0L, false, double.NaN, LossVerdict.Disabled)]
    [InlineData(true, false, DragonMode.Revenge, 5L, 5L, true, 0.0, LossVerdict.NotWidow)]
    [InlineData(true, true, DragonMode.Leaving, 5L, 5L, true, 0.0, LossVerdict.NotRevenge)]
    [InlineData(true, true, DragonMode.Revenge, 0L, 0L, true, 0.0, LossVerdict.NotTarget)]
    [InlineData(true, true, DragonMode.Revenge, 5L, 6L, true, 0.0, LossVerdict.NotTarget)]
    [InlineData(true, true, DragonMode.Revenge, 5L, 5L, false, 0.0, LossVerdict.NotConfirmed)]
    [InlineData(true, true, DragonMode.Revenge, 5L, 5L, true, double.NaN, LossVerdict.TooFar)]
    [InlineData(true, true, DragonMode.Revenge, 5L, 5L, true, 100.01, LossVerdict.TooFar)]
    [InlineData(true, true, DragonMode.Revenge, 5L, 5L, true, 100.0, LossVerdict.Lose)]
    public void OnDeathFirstFailingTestNamesVerdict(bool on, bool widow, DragonMode mode, long target, long victim, bool confirmed, double dist, LossVerdict want) =>
        Assert.Equal(want, LossRules.OnDeath(on, widow, mode, target, victim, confirmed, dist));
}

public class SeizeRulesTests
{
    /// <summary>
    /// Dragon and Start are the revenge identity and start tick shared by every case. Grace is
    /// sixty seconds in ticks, the slack the checks allow for a death time.
    /// </summary>
    static readonly DragonRef Dragon = new DragonRef(5, 9);
    const long Start = 1_000_000_000L, Grace = 60 * TimeSpan.TicksPerSecond;

    /// <summary>
    /// Builds a log of a revenge on player 42 started at real time 100 and tick Start, with
    /// connection 77 as its peer, and optionally ended at real time 400 and tick Start + 5. It then
    /// applies one change to otherwise valid grave facts and returns the refusal text, or null. The
    /// defaults now 1000 and net Start + 10 act as the server clocks.
    /// </summary>
    static string Refuse(Action<GraveFacts> change = null, long player = 42, bool ended = false, double now = 1000, long net = Start + 10)
    {
        var log = new RevengeLog();
        log.Start(Dragon, player, "Ann", 100, Start);
        log.Peer(Dragon, 77);
        if (ended) log.End(Dragon, 400, Start + 5);
        var f = new GraveFacts { MarkPlayer = 42, MarkDragon = Dragon, Owner = 42, Creator = 77, DeathTicks = Start + 1 };
        change?.Invoke(f);
        return SeizeRules.Refusal(f, log, now, net);
    }

    /// <summary>
    /// A death may lie up to Grace past the server tick, and, once the revenge has ended, up to
    /// Grace past the end tick. An ended revenge is still accepted at exactly KeepSeconds after its
    /// end.
    /// </summary>
    [Fact]
    public void RefusalNullForTargetsOwnGraveInWindow()
    {
        Assert.Null(Refuse());
        Assert.Null(Refuse(f => f.DeathTicks = Start + 10 + Grace));
        Assert.Null(Refuse(f => f.DeathTicks = Start + 5 + Grace, ended: true, now: 400 + RevengeLog.KeepSeconds));
    }

    /// <summary>
    /// Each call breaks one fact and matches a fragment of the message. The first case zeroes Owner
    /// along with MarkPlayer so that only the missing player is reported. The cases in turn are: no
    /// player, another owner, the default dragon, a dragon unknown to the log, a revenge past its
    /// keep time, a revenge on another player, a creator other than the peer, and a death before
    /// the start tick.
    /// </summary>
    [Fact]
    public void RefusalNamesFirstBrokenFact()
    {
        Assert.Contains("нет игрока", Refuse(f => { f.MarkPlayer = 0; f.Owner = 0; }));
        Assert.Contains("надгробие игрока 43", Refuse(f => f.Owner = 43));
        Assert.Contains("нет дракона", Refuse(f => f.MarkDragon = default(DragonRef)));
        Assert.Contains("не знает", Refuse(f => f.MarkDragon = new DragonRef(5, 10)));
        Assert.Contains("окончена", Refuse(ended: true, now: 400 + RevengeLog.KeepSeconds + 1));
        Assert.Contains("была на Ann (43)", Refuse(player: 43));
        Assert.Contains("не соединением", Refuse(f => f.Creator = 78));
        Assert.Contains("раньше начала", Refuse(f => f.DeathTicks = Start - 1));
    }

    /// <summary>
    /// One tick beyond either bound is refused. Start + 11 + Grace is past the net tick plus Grace.
    /// With an ended revenge, Start + 6 + Grace is past the end tick Start + 5 plus Grace.
    /// </summary>
    [Fact]
    public void RefusalBoundsDeathByEndOrServerClock()
    {
        Assert.Contains("впереди часов", Refuse(f => f.DeathTicks = Start + 11 + Grace));
        Assert.Contains("после конца мести", Refuse(f => f.DeathTicks = Start + 6 + Grace, ended: true));
    }

    /// <summary>
    /// The bare name is kept when free, even if suffixed names exist. Otherwise suffixes count up
    /// from -2 and the first unused one wins, so the gap at -3 is taken although -4 exists.
    /// </summary>
    [Fact]
    public void UniqueTakesFirstFreeSuffix()
    {
        Assert.Equal("a", SeizeRules.Unique("a", new List<string> { "a-2" }));
        Assert.Equal("a-3", SeizeRules.Unique("a", new List<string> { "a", "a-2", "a-4" }));
    }

    /// <summary>
    /// The id is the UTC date digits, a dash, the time digits to the second, another dash and the
    /// player id.
    /// </summary>
    [Fact]
    public void FileIdIsTimeThenPlayer() =>
        Assert.Equal("20240501-123005-42", SeizeRules.FileId(new DateTime(2024, 5, 1, 12, 30, 5, DateTimeKind.Utc), 42));
}

public class InventoryPackageTests
{
    /// <summary>
    /// One item sets every optional field, including a reward id; the other is a plain stack with
    /// defaults.
    /// </summary>
    static List<SeizedItem> Two() => new List<SeizedItem>
    {
        new SeizedItem { Prefab = "SwordIron", Stack = 1, X = 2, Y = 0, Equipped = true, Quality = 3, Variant = 1, CrafterId = 77, CrafterName = "Ann", RewardId = "r7" },
        new SeizedItem { Prefab = "Wood", Stack = 50, X = 4, Y = 3 },
    };

    /// <summary>
    /// Writing with format version 106 and parsing again must return both items. The reward id
    /// comes back as one custom-data entry (CustomCount 1), the plain item has none and an empty
    /// RewardId, and PrefabHash is recomputed from the prefab name.
    /// </summary>
    [Fact]
    public void WriteThenParseKeepsItems()
    {
        List<SeizedItem> got = InventoryPackage.Parse(InventoryPackage.Write(Two(), 106), out string defect);
        Assert.Null(defect);
        Assert.Equal(2, got.Count);
        SeizedItem a = got[0], b = got[1];
        Assert.Equal(("SwordIron", 1, 2, 0, true, 3, 1, 77L, "Ann", "r7", 1), (a.Prefab, a.Stack, a.X, a.Y, a.Equipped, a.Quality, a.Variant, a.CrafterId, a.CrafterName, a.RewardId, a.CustomCount));
        Assert.Equal("SwordIron".GetStableHashCode(), a.PrefabHash);
        Assert.Equal(("Wood", 50, 4, 3, false, "", 0), (b.Prefab, b.Stack, b.X, b.Y, b.Equipped, b.RewardId, b.CustomCount));
    }

    /// <summary>
    /// The package is written by hand in the version 106 layout: version, item count, then each
    /// item's fields, including a custom-data count with key/value pairs. Of its two pairs, only
    /// the one under RewardKey sets RewardId, while CustomCount counts both.
    /// </summary>
    [Fact]
    public void OnlyRewardKeyFillsRewardId()
    {
        var p = new ZPackage();
        p.Write(106); p.Write(1);
        p.Write("Coins"); p.Write(9); p.Write(100f); p.Write(0); p.Write(0); p.Write(false);
        p.Write(1); p.Write(0); p.Write(0L); p.Write("");
        p.Write(2); p.Write("other"); p.Write("x"); p.Write(InventoryPackage.RewardKey); p.Write("r1");
        p.Write(0); p.Write(false);
        SeizedItem i = InventoryPackage.Parse(p.GetArray(), out string defect).Single();
        Assert.Null(defect);
        Assert.Equal(("r1", 2), (i.RewardId, i.CustomCount));
    }

    /// <summary>
    /// Bad input yields the items read so far plus a message. The cases are null data, a negative
    /// item count, a buffer that ends before the count, and a package cut three bytes short, which
    /// still yields its first item.
    /// </summary>
    [Fact]
    public void DefectsKeepItemsReadSoFar()
    {
        Assert.Empty(InventoryPackage.Parse(null, out string d));
        Assert.Equal("данных инвентаря нет", d);
        var neg = new ZPackage(); neg.Write(1); neg.Write(-1);
        Assert.Empty(InventoryPackage.Parse(neg.GetArray(), out d));
        Assert.Equal("в данных инвентаря число предметов -1", d);
        Assert.Empty(InventoryPackage.Parse(new byte[] { 1, 0, 0, 0, 2 }, out d));
        Assert.Equal("данные инвентаря оборваны до числа предметов", d);
        byte[] full = InventoryPackage.Write(Two(), 106);
        Assert.Single(InventoryPackage.Parse(full.Take(full.Length - 3).ToArray(), out d));
        Assert.Equal("данные инвентаря оборваны: прочитано предметов 1 из 2", d);
    }
}

public class SeizedRecordTests
{
    /// <summary>
    /// A newline in Player comes back as a space. Floats with fractions or large exponents survive
    /// the text form, and an empty Restored makes IsRestored false.
    /// </summary>
    [Fact]
    public void SerializeParseRoundTrip()
    {
        var r = new SeizedRecord { Id = "20240501-123005-42", Utc = "2024-05-01 12:30:05", Player = "Ann\nB", Grave = "7:3",
            Dragon = "5:9", Doubt = "a=b", Data = "AAE=", Restored = "", RealTime = 1234.5678, PlayerId = 42,
            X = 1.25f, Y = -3.5f, Z = 1e7f, Confirmed = true, Reported = false, Items = 12, Rewards = 2, Width = 8, Height = 4 };
        r.ItemLines.Add("Wood ×50");
        r.ItemLines.Add("Coins ×9");
        var warnings = new List<string>();
        SeizedRecord b = SeizedRecord.Parse(r.Serialize(), warnings);
        Assert.Empty(warnings);
        Assert.Equal((r.Id, r.Utc, "Ann B", r.Grave, r.Dragon, "a=b", r.Data, ""), (b.Id, b.Utc, b.Player, b.Grave, b.Dragon, b.Doubt, b.Data, b.Restored));
        Assert.Equal((r.RealTime, 42L, r.X, r.Y, r.Z, true, false), (b.RealTime, b.PlayerId, b.X, b.Y, b.Z, b.Confirmed, b.Reported));
        Assert.Equal((12, 2, 8, 4), (b.Items, b.Rewards, b.Width, b.Height));
        Assert.Equal(r.ItemLines, b.ItemLines);
        Assert.False(b.IsRestored);
    }

    /// <summary>
    /// Warnings use one-based line numbers that count the blank line and treat "\r\n" as a single
    /// break, so the id reads as x. Skipped lines are: no '=', an empty key, an unknown key, and a
    /// value that fails to parse. Items stays 0 and Confirmed stays false, and the later valid line
    /// still applies.
    /// </summary>
    [Fact]
    public void ParseWarnsOnBadLinesWithFileNumbers()
    {
        var warnings = new List<string>();
        SeizedRecord r = SeizedRecord.Parse("id=x\r\n\nnoequals\n=v\nwhat=1\nitems=many\nconfirmed=yes\nplayerId=7", warnings);
        Assert.Equal(new[] { "строка 3 пропущена: «noequals»", "строка 4 пропущена: «=v»", "строка 5 пропущена: «what=1»",
            "строка 6 пропущена: «items=many»", "строка 7 пропущена: «confirmed=yes»" }, warnings);
        Assert.Equal(("x", 0, false, 7L), (r.Id, r.Items, r.Confirmed, r.PlayerId));
    }
}

public class FlightPlanTests
{
    /// <summary>
    /// The default flight numbers supply every expected distance below.
    /// </summary>
    static readonly FlightNumbers N = new FlightNumbers();

    /// <summary>
    /// The pass check compares horizontal distance with a radius: 12 along X passes even at height
    /// 500, while (12, 0.5), about 12.01 away, does not.
    /// </summary>
    [Fact]
    public void PassedWithinRadiusIgnoringHeight()
    {
        Assert.True(FlightPlan.Passed(new Vec(12, 500, 0), new Vec(0, 0, 0), N));
        Assert.False(FlightPlan.Passed(new Vec(12, 0, 0.5), new Vec(0, 0, 0), N));
    }

    /// <summary>
    /// The exit lies 250 out horizontally from the anchor, at height 58 with an anchor height of 5.
    /// A far start continues through the anchor, so -100 gives +X. A start about 0.71 away uses the
    /// direction to the third point (0, 10) instead. With that point on the anchor as well, +X is
    /// used.
    /// </summary>
    [Theory]
    [InlineData(-100, 0, 7, 7, 250, 0)]
    [InlineData(0.5, 0.5, 0, 10, 0, 250)]
    [InlineData(0, 0, 0, 0, 250, 0)]
    public void ExitOnwardOrTowardsDragonOrPlusX(double sx, double sz, double px, double pz, double ex, double ez)
    {
        Vec anchor = new Vec(0, 5, 0), e = FlightPlan.Exit(new Vec(sx, 0, sz), anchor, new Vec(px, 0, pz), N);
        Assert.Equal(ex, e.X, 6);
        Assert.Equal(58, e.Y, 6);
        Assert.Equal(ez, e.Z, 6);
    }

    /// <summary>
    /// With the anchor at the origin and the exit at x = 200, Flyby in phase 0 and Revenge never
    /// finish, even at 300. Leaving finishes at 235 but not at 234, and a Flyby in phase 1 finishes
    /// at 185.
    /// </summary>
    [Theory]
    [InlineData(DragonMode.Flyby, 0, 300, false)]
    [InlineData(DragonMode.Revenge, 0, 300, false)]
    [InlineData(DragonMode.Leaving, 0, 235, true)]
    [InlineData(DragonMode.Leaving, 0, 234, false)]
    [InlineData(DragonMode.Flyby, 1, 185, true)]
    public void DoneOnlyWhenLeavingNearALimit(DragonMode mode, int phase, double x, bool want) =>
        Assert.Equal(want, FlightPlan.Done(mode, phase, new Vec(x, 0, 0), new Vec(0, 0, 0), new Vec(200, 0, 0), N));

    /// <summary>
    /// The step is speed times dt along the line: 10 × 0.5 = 5 of the 50-long line to (0, 30, 40)
    /// lands at (0, 3, 4). A target exactly one step away is returned exactly, and a negative dt
    /// leaves the position unchanged.
    /// </summary>
    [Fact]
    public void GlideStepsSnapsAndStands()
    {
        Vec p = FlightPlan.Glide(new Vec(0, 0, 0), new Vec(0, 30, 40), 10, 0.5);
        Assert.Equal((0, 3, 4), (p.X, Math.Round(p.Y, 9), Math.Round(p.Z, 9)));
        Vec t = FlightPlan.Glide(new Vec(0, 0, 0), new Vec(3, 0, 4), 10, 0.5);
        Assert.Equal((3, 0, 4), (t.X, t.Y, t.Z));
        Vec s = FlightPlan.Glide(new Vec(1, 2, 3), new Vec(9, 9, 9), 10, -1);
        Assert.Equal((1, 2, 3), (s.X, s.Y, s.Z));
    }
}

public class LootSpecTests
{
    /// <summary>
    /// Entries split on commas and semicolons and are trimmed, and empty ones are skipped. A bare
    /// name means 1..1 at chance 1, one number sets both min and max, and four parts give min, max
    /// and chance. Null gives an empty list, and DefaultDrops must parse to two entries.
    /// </summary>
    [Fact]
    public void ParsesBareCountRangeAndChance()
    {
        var errors = new List<string>();
        List<LootEntry> l = LootSpec.Parse(" A , ;B:3; C:0:2:0.5,", errors);
        Assert.Empty(errors);
        Assert.Equal(new[] { ("A", 1, 1, 1f), ("B", 3, 3, 1f), ("C", 0, 2, 0.5f) }, l.Select(e => (e.Prefab, e.Min, e.Max, e.Chance)));
        Assert.Empty(LootSpec.Parse(null, errors));
        Assert.Equal(2, LootSpec.Parse(DragonRules.DefaultDrops, errors).Count);
        Assert.Empty(errors);
    }

    /// <summary>
    /// Each bad entry adds one error in input order and is left out. The bad entries are an empty
    /// prefab, a non-numeric count, a negative count, E:3:2, a chance above 1 and a five-part
    /// entry. errors[3] is the E:3:2 entry, whose message asks for the full form.
    /// </summary>
    [Fact]
    public void BadEntriesReportedAndLeftOut()
    {
        var errors = new List<string>();
        List<LootEntry> l = LootSpec.Parse(":2, D:x, H:-1, E:3:2, F:1:2:1.5, G:1:1:1:9, Ok", errors);
        Assert.Equal("Ok", l.Single().Prefab);
        Assert.Equal(6, errors.Count);
        Assert.Equal("«E:3:2»: нужно Префаб:мин:макс:шанс", errors[3]);
    }
}

public class HullTests
{
    /// <summary>
    /// The box is centred at x = 1, with half sizes 2 along X and 5 along Z.
    /// </summary>
    static readonly HullBox Box = new HullBox { CenterX = 1, CenterZ = 0, HalfX = 2, HalfZ = 5 };

    /// <summary>
    /// The rows show a margin of 1.5: X runs from -2.5 to 4.5 (1 ± 3.5) and Z up to 6.5, with a
    /// height band from -2 to 8. A further 0.1 past any edge is outside.
    /// </summary>
    [Theory]
    [InlineData(4.5f, 0f, 0f, true)]
    [InlineData(4.6f, 0f, 0f, false)]
    [InlineData(-2.5f, 0f, 0f, true)]
    [InlineData(1f, 0f, 6.6f, false)]
    [InlineData(1f, -2f, 6.5f, true)]
    [InlineData(1f, -2.1f, 0f, false)]
    [InlineData(1f, 8f, 0f, true)]
    [InlineData(1f, 8.1f, 0f, false)]
    public void OnBoardBoxWithMarginAndHeightBand(float dx, float dy, float dz, bool want) =>
        Assert.Equal(want, Hull.OnBoard(Box, dx, dy, dz, 0f));

    [Fact]
    public void OnBoardTurnsOffsetIntoShipFrame()
    {
        // At yaw 90 a world +X offset lies along the ship's Z and a world -Z offset along its X.
        Assert.True(Hull.OnBoard(Box, 6f, 0f, 0f, 90f));
        // At yaw 0 the offset stays on X, past the 4.5 edge.
        Assert.False(Hull.OnBoard(Box, 6f, 0f, 0f, 0f));
        // -4.5 on Z becomes +4.5 on the ship's X, exactly on the edge, so it counts as inside.
        Assert.True(Hull.OnBoard(Box, 0f, 0f, -4.5f, 90f));
        // +4.5 on Z becomes -4.5 on the ship's X, beyond the -2.5 edge.
        Assert.False(Hull.OnBoard(Box, 0f, 0f, 4.5f, 90f));
        Assert.False(Hull.OnBoard(null, 0f, 0f, 0f, 0f));
    }
}

public class DragonStateTests
{
    /// <summary>
    /// Cool lines are sorted by player id. The name's newline becomes a space and its trailing
    /// space is dropped, and 1.23456 is written with three decimals as 1.235. Parsing the text and
    /// serializing it again must give the same text.
    /// </summary>
    [Fact]
    public void SerializeParseRoundTrip()
    {
        var s = new DragonState { NextCheckAt = 100.5 };
        s.Marks.Add(new RevengeMark { PlayerId = 7, OffendedAt = 1, DueAt = 2.5, Name = "Big\nBoss " });
        s.LastRevenge[9] = 1.23456;
        s.LastRevenge[3] = 4;
        string text = s.Serialize();
        Assert.Equal("next 100.5\nmark 7 1 2.5 Big Boss\ncool 3 4\ncool 9 1.235\n", text);
        var warnings = new List<string>();
        DragonState b = DragonState.Parse(text, warnings);
        Assert.Empty(warnings);
        Assert.Equal(text, b.Serialize());
        Assert.Equal("Big Boss", b.Mark(7).Name);
    }

    /// <summary>
    /// A repeated mark id keeps the first line and warns on the later one, whereas a repeated cool
    /// id keeps the last value, 2, with no warning. A bad number, a missing value or an unknown
    /// word draws a warning, and a mark without a name gets an empty name.
    /// </summary>
    [Fact]
    public void ParseWarnsAndKeepsFirstMarkLastCool()
    {
        var warnings = new List<string>();
        DragonState s = DragonState.Parse("mark 1 5 6 Ann\n\nmark 1 7 8 Bob\nmark 2 x 8\nnext\nbogus 1\ncool 4 1\ncool 4 2\ncool 5 z\nmark 3 1 2", warnings);
        Assert.Equal(new[] { "строка 3 пропущена: «mark 1 7 8 Bob»", "строка 4 пропущена: «mark 2 x 8»", "строка 5 пропущена: «next»",
            "строка 6 пропущена: «bogus 1»", "строка 9 пропущена: «cool 5 z»" }, warnings);
        Assert.Equal(new[] { ("Ann", 6.0), ("", 2.0) }, s.Marks.Select(m => (m.Name, m.DueAt)));
        Assert.Equal(2, s.LastRevenge[4]);
        Assert.Single(s.LastRevenge);
    }
}

public class AdminCommandTests
{
    /// <summary>
    /// Spaces and tabs separate pieces and outer blanks are ignored. The verb is lowercased while
    /// arguments keep their case, quotes group words, and an empty pair of quotes yields an empty
    /// argument.
    /// </summary>
    [Fact]
    public void VerbLowercasedArgsKeepCaseAndQuotes()
    {
        AdminCommand c = AdminCommand.Parse("  PING \"Big Boss\" \"\"\tX  ");
        Assert.Equal("ping", c.Verb);
        Assert.Equal(new[] { "Big Boss", "", "X" }, c.Args);
    }

    /// <summary>
    /// A quote switches grouping on or off within a piece and is dropped, so a"b c"d becomes one
    /// argument. An unclosed quote runs to the end and keeps the double space.
    /// </summary>
    [Theory]
    [InlineData("say a\"b c\"d", "ab cd")]
    [InlineData("say \"a  b", "a  b")]
    public void QuoteTogglesInsideAPiece(string text, string arg) =>
        Assert.Equal(arg, AdminCommand.Parse(text).Args.Single());

    /// <summary>
    /// Null and blank input give an empty verb and no arguments.
    /// </summary>
    [Fact]
    public void EmptyGivesNoVerb()
    {
        AdminCommand c = AdminCommand.Parse(null);
        Assert.Equal("", c.Verb);
        Assert.Empty(c.Args);
        Assert.Empty(AdminCommand.Parse("   ").Args);
    }
}

public class PingChannelsTests
{
    [Fact]
    public void KeyIsModDotKindColonId() => Assert.Equal("sd.boss:7", PingChannels.Key("sd", "boss", "7"));

    /// <summary>
    /// The id depends only on the key, so it repeats for the same key and differs for another; a
    /// null predicate acts like one that refuses nothing. When the first id is taken, another
    /// positive id is chosen, the same on each call. When every candidate is rejected, the method
    /// throws InvalidOperationException.
    /// </summary>
    [Fact]
    public void SenderIdStablePositiveAndSkipsTaken()
    {
        long a = PingChannels.SenderId("sd.boss:7", null);
        Assert.True(a > 0);
        Assert.Equal(a, PingChannels.SenderId("sd.boss:7", id => false));
        Assert.NotEqual(a, PingChannels.SenderId("sd.boss:8", null));
        long b = PingChannels.SenderId("sd.boss:7", id => id == a);
        Assert.True(b > 0 && b != a);
        Assert.Equal(b, PingChannels.SenderId("sd.boss:7", id => id == a));
        Assert.Throws<InvalidOperationException>(() => PingChannels.SenderId("sd.boss:7", id => true));
    }

    /// <summary>
    /// Parts are trimmed, null and blank parts are dropped, and the rest are joined with " · ". A
    /// null array gives an empty string.
    /// </summary>
    [Fact]
    public void DetailJoinsTrimmedNonBlankParts()
    {
        Assert.Equal("a · b", PingChannels.Detail(" a ", null, "", "  ", "b"));
        Assert.Equal("", PingChannels.Detail((string[])null));
    }
}

public class ChronicleStatsTests
{
    /// <summary>
    /// Date is "d" plus the time, so an expected date shows which entry was picked.
    /// </summary>
    static ChronicleEntry E(double t, string kind, string id, string result, params (long, string)[] players) =>
        new ChronicleEntry { Time = t, Date = "d" + t, Kind = kind, Id = id, Result = result,
            Players = players.Select(p => new ChroniclePlayer(p.Item1, p.Item2)).ToList() };

    /// <summary>
    /// The found entry at time 1 is chosen as first over the victory at 5, so found counts as a
    /// win. The lost entry and the raid entry are ignored. Count 2 covers the two winning entries,
    /// and the names drop the blank name and the repeat of player 1.
    /// </summary>
    [Fact]
    public void FirstsTakeEarliestWinAndCountAll()
    {
        var all = new[]
        {
            E(5, "hunt", "x", "victory", (2, "Bob")),
            E(1, "hunt", "x", "found", (1, "Ann"), (3, ""), (1, "Ann")),
            E(0, "hunt", "x", "lost", (9, "Zed")),
            E(0, "raid", "x", "victory", (9, "Zed")),
        };
        FirstVictory f = ChronicleStats.Firsts(all, "hunt").Single().Value;
        Assert.Equal(("x", "d1", 2), (f.Id, f.Date, f.Count));
        Assert.Equal(new[] { "Ann" }, f.Names);
    }

    /// <summary>
    /// Only victories count, and each player counts once per entry. Player 1 shows its first name
    /// in its latest victory, at time 2. Player 4 counts b and the time-4 victory but not the lost
    /// one, and takes its name from time 4. A blank name shows as "?". Equal counts are ordered by
    /// ordinal name.
    /// </summary>
    [Fact]
    public void LeadersCountOncePerEntryLastNameTiesOrdinal()
    {
        var all = new[]
        {
            E(2, "hunt", "a", "victory", (1, "Ann2"), (1, "Ann"), (0, "Cyd"), (0, "Cyd")),
            E(1, "hunt", "b", "victory", (1, "Ann"), (5, ""), (0, "Cyd"), (4, "bo")),
            E(3, "hunt", "c", "lost", (4, "bo")),
            E(4, "hunt", "c", "victory", (4, "Bo")),
        };
        Assert.Equal(new[] { ("Ann2", 2), ("Bo", 2), ("Cyd", 2), ("?", 1) },
            ChronicleStats.Leaders(all, "hunt").Select(l => (l.Name, l.Count)));
    }

    /// <summary>
    /// Names are joined with ", " when the whole list fits, and 13 fits exactly. Otherwise the
    /// names that fit are followed by " +n" for the rest. When the suffix does not fit, the first
    /// name alone is kept, cut with an ellipsis to max. At max 1 one letter is still kept, giving
    /// two characters.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 10, "")]
    [InlineData(new[] { "Ann", "Bob", "Cyd" }, 13, "Ann, Bob, Cyd")]
    [InlineData(new[] { "Ann", "Bob", "Cyd" }, 10, "Ann +2")]
    [InlineData(new[] { "Alexandra", "Bo" }, 9, "Alexandra")]
    [InlineData(new[] { "Alexandra", "Bo" }, 5, "Alex…")]
    [InlineData(new[] { "Alexandra" }, 1, "A…")]
    public void NamesFitMax(string[] names, int max, string want) => Assert.Equal(want, ChronicleStats.Names(names, max));
}
