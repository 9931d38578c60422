using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Server")]
public class AntiCheatTests
{
    const string NoTool = "piece_workbench_ext_cheat";

    static SimulatedPlayer Start(params (string, object)[] settings)
    {
        TestServer.LoadPlugin([("AntiCheat.Enabled", true), ("AntiCheat.Action", "Revert"), .. settings]);
        TestServer.StartWorld();
        return TestServer.Join("alice", new Vector3(100, 0, 0));
    }

    /// <summary>An item the player's game drops, of that quality.</summary>
    static ZDO Drop(SimulatedPlayer by, string item, int quality, float x)
    {
        var zdo = by.NewZDO(item, new Vector3(100 + x, 0, 2));
        zdo.Set(ZDOVars.s_quality, quality);
        by.SendZDOs(zdo);
        return zdo;
    }

    static bool Stands(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) != null;

    static string GuardLog() => File.ReadAllText(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.guard.log"));

    static string Run(string line)
    {
        var console = new Terminal();
        Assert.True(console.TryRunCommand(line));
        return string.Join("\n", console.m_output);
    }

    static ZDO Greydwarf()
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(103, 0, 3), "Greydwarf".GetStableHashCode());
        ZNetScene.instance.CreateDestroyObjects();
        return zdo;
    }

    [Fact]
    public void APieceNoToolBuildsAnItemAboveItsQualityAndAHitAboveAnyWeaponAreFoundLoggedAndTakenAwayWhileOrdinaryOnesStand()
    {
        var alice = Start(("AntiCheat.NotBuildable", "On"), ("AntiCheat.Items", "On"), ("AntiCheat.Damage", "On"));
        var cheat = alice.Build(NoTool, new Vector3(102, 0, 0));
        var wall = alice.Build("wood_wall", new Vector3(98, 0, 0));
        var club = Drop(alice, "Club", 9, 1);
        var fair = Drop(alice, "Club", 4, -1);
        var greydwarf = Greydwarf();
        alice.Hit(greydwarf.m_uid, 1000f);
        alice.Hit(greydwarf.m_uid, 10f);
        PlayerLoop.Run(2f, 0.1f);

        Assert.False(Stands(cheat));
        Assert.False(Stands(club));
        Assert.True(Stands(wall));
        Assert.True(Stands(fair));
        Assert.Equal(30f, greydwarf.GetFloat(ZDOVars.s_health, 40f));
        var log = GuardLog();
        Assert.Contains("alice", log);
        Assert.Contains("an object no tool of the game places: " + NoTool, log);
        Assert.Contains("an item above the game's maximum: Club", log);
        Assert.Contains("a hit stronger than anything in the game deals: Greydwarf", log);
        Assert.DoesNotContain("wood_wall", log);
    }

    [Theory]
    [InlineData("Off", true, false)]
    [InlineData("LogOnly", true, true)]
    [InlineData("On", false, true)]
    public void EachRulesModeSaysWhetherItsFindingIsLoggedAndTakenAway(string mode, bool stands, bool logged)
    {
        var alice = Start(("AntiCheat.NotBuildable", mode));
        var cheat = alice.Build(NoTool, new Vector3(102, 0, 0));
        PlayerLoop.Run(2f, 0.1f);
        Assert.Equal(stands, Stands(cheat));
        Assert.Equal(logged, File.Exists(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.guard.log")) && GuardLog().Contains(NoTool));
    }

    [Fact]
    public void RepeatsAreFoldedIntoOneTallyLine()
    {
        var alice = Start(("AntiCheat.NotBuildable", "On"));
        for (int i = 0; i < 3; i++) alice.Build(NoTool, new Vector3(100 + i, 0, 0));
        PlayerLoop.Run(20f, 0.5f);
        var lines = GuardLog().Split('\n').Where(l => l.Contains("an object no tool of the game places")).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains("and 2 more in the last", lines[1]);

        for (int i = 0; i < 2; i++) alice.Build(NoTool, new Vector3(100 + i, 0, 4));
        PlayerLoop.Run(3f, 0.5f);
        TestServer.Restart();
        Assert.Contains("and 1 more in the last", GuardLog().Split('\n').Last(l => l.Length > 0));
    }

    [Fact]
    public void WithKickThePlayerIsToldAndKickedAfterTheDelay()
    {
        var alice = Start(("AntiCheat.NotBuildable", "On"), ("AntiCheat.Action", "Kick"));
        alice.Build(NoTool, new Vector3(102, 0, 0));
        PlayerLoop.Run(3f, 0.1f);
        Assert.True(alice.Joined);
        Assert.Contains(alice.Messages(), m => m.text.StartsWith("You were kicked by the anti-cheat"));
        PlayerLoop.Run(6f, 0.1f);
        Assert.False(alice.Joined);
        Assert.Equal(ZNet.ConnectionStatus.ErrorBanned, alice.m_error);
    }

    [Fact]
    public void AnAdminIsExemptWhenTheSettingSaysSo()
    {
        TestServer.LoadPlugin(("AntiCheat.Enabled", true), ("AntiCheat.Action", "Revert"), ("AntiCheat.NotBuildable", "On"), ("AntiCheat.ExemptAdmins", true));
        TestServer.StartWorld();
        ZNet.instance.m_adminList.Add("host-alice");
        var alice = TestServer.Join("alice", new Vector3(100, 0, 0));
        var cheat = alice.Build(NoTool, new Vector3(102, 0, 0));
        PlayerLoop.Run(2f, 0.1f);
        Assert.True(Stands(cheat));
    }

    [Fact]
    public void APlayerFasterThanTheLimitIsFound()
    {
        var alice = Start(("AntiCheat.Speed", "LogOnly"), ("AntiCheat.SpeedLimit", 20f));
        alice.Build("wood_wall", new Vector3(98, 0, 0));
        for (int i = 1; i <= 10; i++)
        {
            alice.m_character.InternalSetPosition(new Vector3(100 + i * 25f, 40f, 0));
            alice.m_character.IncreaseDataRevision();
            alice.SendZDOs(alice.m_character);
            PlayerLoop.Run(1f, 0.1f);
        }
        Assert.Contains("alice", GuardLog());
        Assert.Contains("moved faster than anything in the game", GuardLog());
    }

    [Fact]
    public void TheConsoleCountsScansAndRevertsAPlantedObject()
    {
        var alice = Start(("AntiCheat.NotBuildable", "On"));
        alice.Build(NoTool, new Vector3(102, 0, 0));
        PlayerLoop.Run(2f, 0.1f);
        Assert.Matches(@"NotBuildable +On +[1-9]\d* finding", Run("anticheat status"));
        Assert.Matches(@"[1-9]\d* taken away", Run("anticheat"));

        var planted = ZDOMan.instance.CreateNewZDO(new Vector3(105, 0, 5), NoTool.GetStableHashCode());
        planted.Set(ZDOVars.s_creator, alice.m_playerID);
        var chest = ZDOMan.instance.CreateNewZDO(new Vector3(108, 0, 8), "piece_chest_wood".GetStableHashCode());
        chest.Set(ZDOVars.s_creator, alice.m_playerID);
        var inventory = new Inventory("", null, 3, 2);
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
        inventory.GetAllItems()[0].m_quality = 9;
        var items = new ZPackage();
        inventory.Save(items);
        chest.Set(ZDOVars.s_items, items.GetArray());
        var scan = Run("anticheat scan");
        Assert.Contains(NoTool + " at 105,5 by alice: in no build table (revert takes it away)", scan);
        Assert.Matches("piece_chest_wood at 108,8.*holds Club", scan);
        Assert.Contains("taken away: 1", Run("anticheat revert"));
        Assert.False(Stands(planted));
    }

    [Fact]
    public void OffNoPatchIsAppliedAndTheConsoleSaysSo()
    {
        TestServer.LoadPlugin(("AntiCheat.Enabled", false));
        TestServer.StartWorld();
        Assert.Equal("the anti-cheat is off ([AntiCheat] Enabled)", Run("anticheat status"));
        var patches = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo);
        Assert.DoesNotContain(patches.SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers)), p => p.PatchMethod.DeclaringType.DeclaringType == typeof(Valheim_Serverside.Features.AntiCheat));
    }

    /// <summary>Forgets the loaded ledger, as a new server process starts without it.</summary>
    static void NewProcess()
    {
        var type = typeof(Valheim_Serverside.Features.AntiCheat);
        type.GetField("s_skillsLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        ((System.Collections.IDictionary)type.GetField("s_skillAccounts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
    }

    static double Experience(long id)
    {
        var line = File.ReadAllLines(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.skills.txt")).Single(l => l.StartsWith(id + "\t"));
        return double.Parse(line.Split("Swords=")[1].Split(':')[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void TheSkillsLedgerKeepsCountedExperienceAcrossARestart()
    {
        NewProcess();
        var alice = Start(("AntiCheat.Skills", "LogOnly"));
        var greydwarf = Greydwarf();
        alice.Hit(greydwarf.m_uid, 1f);
        PlayerLoop.Run(16f, 0.5f);
        alice.Hit(greydwarf.m_uid, 1f);
        PlayerLoop.Run(1f, 0.5f);
        TestServer.Restart();
        long id = alice.m_playerID;
        double first = Experience(id);
        Assert.True(first > 0);

        NewProcess();
        alice = TestServer.Join("alice", new Vector3(100, 0, 0));
        greydwarf = Greydwarf();
        alice.Hit(greydwarf.m_uid, 1f);
        PlayerLoop.Run(1f, 0.5f);
        TestServer.Restart();
        Assert.True(Experience(id) > first);
    }
}
