using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class DecayTests
{
    static readonly int StampAt = "sgg_decay_at".GetStableHashCode();
    static DateTime s_now;

    /// <summary>
    /// Decay's state is static and loaded once a process, as a server hosts one world: put it back as
    /// a fresh start finds it, on a clock the test moves (or on its own clock), then start the plugin.
    /// </summary>
    static void Start(bool testClock, params (string setting, object value)[] settings) => Start(testClock, null, settings);

    static void Start(bool testClock, string[] file, params (string setting, object value)[] settings)
    {
        foreach (var f in typeof(Decay).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
        {
            var value = f.GetValue(null);
            if (f.IsInitOnly) { if (value is Stopwatch watch) watch.Reset(); else value.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null); }
            else if (f.Name == "s_clock") f.SetValue(null, testClock ? () => s_now : Delegate.CreateDelegate(typeof(Func<DateTime>), typeof(Decay), "Uptime"));
            else if (f.Name != "s_sliceMs") f.SetValue(null, f.FieldType == typeof(string) ? "" : f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
        typeof(Decay).GetField("s_lastScan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1000f);
        typeof(Decay).GetField("s_dryDue", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
        typeof(Decay).GetField("s_report", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<string>());
        s_now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        (string setting, object value)[] defaults = [("Decay.Mode", "On"), ("Decay.ActiveMinutes", 0), ("Decay.ScanMinutes", 1)];
        TestServer.LoadPlugin([.. defaults.Where(d => !settings.Any(s => s.setting == d.setting)), .. settings]);
        if (file != null)
        {
            Directory.CreateDirectory(Path.Combine(TestServer.Folder, "saves", "worlds_local"));
            File.WriteAllLines(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.decay.txt"), file);
        }
        TestServer.StartWorld();
    }

    static string Run(params string[] words)
    {
        var console = new Terminal();
        Assert.True(console.TryRunCommand(string.Join(" ", words)));
        return string.Join("\n", console.m_output);
    }

    /// <summary>Time for the players online to be seen and a pass (the first a minute after the start) to run.</summary>
    static void Pass() => PlayerLoop.Run(61f, 1f);

    static ZDO Get(ZDO piece) => ZDOMan.instance.GetZDO(piece.m_uid);

    [Fact]
    public void AnAwayPlayersPiecesAreStampedWornAndTakenDownAFewAPassWhileAnActiveWardedBaseIsHeld()
    {
        Start(true, ("Decay.NoneGraceDays", 2), ("Decay.NoneFadeDays", 1), ("Decay.MaxRemovals", 2));
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        var baseOfAlice = new[] { alice.Build("guard_stone", new Vector3(0, 0, 0)), alice.Build("wood_wall", new Vector3(4, 0, 0)) };
        var camp = Enumerable.Range(0, 4).Select(i => bob.Build("wood_wall", new Vector3(200 + 4 * i, 0, 200))).ToList();
        Pass();
        Assert.Contains("camp of bob, 4 piece(s)", Run("decay"));
        bob.Leave();

        s_now = s_now.AddDays(3);
        Pass();
        Assert.All(camp, p => Assert.NotEqual(0L, Get(p).GetLong(StampAt)));
        Pass();
        Assert.All(camp, p => Assert.Equal(20f, Get(p).GetFloat(ZDOVars.s_health)));

        s_now = s_now.AddDays(1);
        Pass();
        Assert.Equal(2, camp.Count(p => Get(p) == null));
        Pass();
        Assert.All(camp, p => Assert.Null(Get(p)));
        Assert.All(baseOfAlice, p => Assert.Equal(0L, Get(p).GetLong(StampAt)));
    }

    [Fact]
    public void EachPieceTakesTheClaimThatKeepsItLongestWithItsGraceAndFadeDays()
    {
        Start(true, ("Decay.WardGraceDays", 30), ("Decay.WorkbenchGraceDays", 14), ("Decay.NoneGraceDays", 7),
            ("Decay.WardFadeDays", 1), ("Decay.WorkbenchFadeDays", 2), ("Decay.NoneFadeDays", 3));
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        alice.Build("guard_stone", new Vector3(0, 0, 0));
        var underWard = bob.Build("wood_wall", new Vector3(5, 0, 0));
        var bench = bob.Build("piece_workbench", new Vector3(200, 0, 0));
        var byBench = bob.Build("wood_wall", new Vector3(210, 0, 0));
        var loose = bob.Build("wood_wall", new Vector3(400, 0, 0));
        Pass();
        bob.Leave();

        s_now = s_now.AddDays(8);
        Pass();
        long at = (long)(s_now - DateTime.UnixEpoch).TotalSeconds;
        Assert.Equal(at + 3 * 86400, Get(loose).GetLong(StampAt));
        Assert.Equal(0L, Get(byBench).GetLong(StampAt));

        s_now = s_now.AddDays(7);
        Pass();
        at = (long)(s_now - DateTime.UnixEpoch).TotalSeconds;
        // the workbench goes last, at the end of its two fade days
        Assert.Equal(at + 2 * 86400, Get(bench).GetLong(StampAt));
        Assert.InRange(Get(byBench).GetLong(StampAt), at + 1, at + 2 * 86400 - 1);
        // alice's ward holds bob's piece under it while she is active
        Assert.Equal(0L, Get(underWard).GetLong(StampAt));
    }

    [Theory]
    [InlineData(true, true, false, false)]
    [InlineData(true, false, false, true)]
    [InlineData(false, true, true, false)]
    public void AdminsAreExemptWhileTheSettingSaysSoAndOthersWhenTheConsoleSaysSo(bool admin, bool exemptAdmins, bool exempted, bool decays)
    {
        Start(true, ("Decay.ExemptAdmins", exemptAdmins));
        if (admin) ZNet.instance.m_adminList.Add("host-bob");
        var bob = TestServer.Join("bob");
        var wall = bob.Build("wood_wall", new Vector3(100, 0, 0));
        Pass();
        bob.Leave();
        if (exempted) Assert.Equal("bob is exempt from decay", Run("decay", "exempt", "bob"));
        s_now = s_now.AddDays(100);
        Pass();
        Assert.Equal(decays, Get(wall).GetLong(StampAt) != 0);
    }

    [Fact]
    public void ADryRunOnlyLogsWhatItWouldTakeDown()
    {
        Start(true, ("Decay.Mode", "DryRun"));
        var bob = TestServer.Join("bob");
        var wall = bob.Build("wood_wall", new Vector3(100, 0, 0));
        Pass();
        bob.Leave();
        s_now = s_now.AddDays(100);
        Pass();
        Assert.Equal(0L, Get(wall).GetLong(StampAt));
        Assert.Contains("(dry run) the camp of bob would start to decay now: 1 piece(s)", File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log")));
    }

    [Fact]
    public void AKeeperJoiningIsToldThatTheirBaseDecays()
    {
        Start(true, ("Decay.ActiveMinutes", 10));
        var bob = TestServer.Join("bob");
        bob.Build("wood_wall", new Vector3(100, 0, 0));
        Pass();
        bob.Leave();
        s_now = s_now.AddDays(8);
        Pass();
        bob = TestServer.Join("bob");
        PlayerLoop.Run(65f, 1f);
        Assert.Contains(bob.Messages(), m => m.text.StartsWith("Your camp is decaying: it is gone in"));
    }

    [Fact]
    public void TheDecayClockComesFromTheFileAndCountsOnlyTimeUnderDecay()
    {
        Start(false, ["firstrun\t1893456000", "uptime\t864000", "person\t7\t1893456000\tcarol\t0"], ("Decay.Mode", "Off"));
        PlayerLoop.Step(0.05f);
        Thread.Sleep(2000);
        Valheim_Serverside.PluginConfiguration.Configuration.decayMode.Value = Decay.Mode.On;
        PlayerLoop.Step(0.05f);
        Assert.Contains("the decay clock reads 2030-01-11 00:00", Run("decay"));
        Assert.Contains("carol (7): 10 days since last active", Run("decay"));
        Run("decay", "exempt", "carol");
        var file = Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.decay.txt");
        Assert.Equal("uptime\t864000", File.ReadAllLines(file).Single(l => l.StartsWith("uptime")));
    }

    [Theory]
    [InlineData("decay away bob x", "days must be a number between 0 and 365")]
    [InlineData("decay away bob", "usage: decay away <player|all> <days>")]
    [InlineData("decay exempt", "usage: decay exempt <player>")]
    [InlineData("decay unexempt nobody", "no player called 'nobody' is known (a player id works too)")]
    [InlineData("decay away bob 2", "bob counts as active until 2030-01-03 00:00")]
    [InlineData("decay clear", "0 piece(s) unmarked, 0 episode(s) forgotten")]
    public void TheConsoleAnswersEachVerbAndItsErrors(string line, string answer)
    {
        Start(true);
        TestServer.Join("bob");
        PlayerLoop.Run(21f, 1f);
        Assert.Equal(answer, Run(line.Split(' ')));
    }

    [Fact]
    public void TheConsoleSaysWhenDecayIsOff()
    {
        Start(true, ("Decay.Mode", "Off"));
        Assert.Equal("decay is off ([Decay] Mode)", Run("decay"));
    }
}
