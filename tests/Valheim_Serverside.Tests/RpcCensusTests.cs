using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class RpcCensusTests
{
    /// <summary>The census keeps its table for the whole process: start it as a new server process would.</summary>
    static void Fresh()
    {
        foreach (var f in typeof(RpcCensus).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
            if (f.IsInitOnly) f.FieldType.GetMethod("Clear").Invoke(f.GetValue(null), null);
            else f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
    }

    static SimulatedPlayer Start(string name = "alice")
    {
        Fresh();
        TestServer.LoadPlugin(("RpcCensus.Enabled", true));
        TestServer.StartWorld();
        var player = TestServer.Join(name);
        PlayerLoop.Step(0.05f);
        return player;
    }

    static string[][] Rows() =>
        File.ReadAllLines(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.rpcs.txt"))
            .Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToArray();

    static string Log() => File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log"));

    [Fact]
    public void UnknownRoutedCallsAreCountedPerPlayerAndTheTableSurvivesARestart()
    {
        var alice = Start();
        alice.SendRouted(0, ZDOID.None, "ShowMessage", 1, "hi");
        alice.SendRouted(0, alice.m_character.m_uid, "RPC_Damage", new HitData { m_damage = { m_slash = 1f } });
        alice.SendRouted(0, ZDOID.None, "Mod_Sync", "first call");
        alice.SendRouted(0, alice.m_character.m_uid, "Mod_Sync", "second");
        alice.SendRouted(0, alice.m_character.m_uid, "Mod_Sync", "third");
        alice.Leave();
        Assert.Contains($"alice (host-alice) left; this visit 1 RPC(s) the game does not have: hash {"Mod_Sync".GetStableHashCode()} x3 to everybody.", Log());
        ZNet.instance.SaveWorld(true);
        var row = Assert.Single(Rows());
        Assert.Equal(["host-alice", "alice", "Mod_Sync".GetStableHashCode().ToString(), "-", "everybody", "Player", "3", "24"], row.Take(8));
        Assert.Equal("third", row[10]);

        DedicatedServer.Stop(true);
        Fresh();
        TestServer.StartWorld();
        Assert.Contains("1 line(s) so far in TestWorld.rpcs.txt", Log());
        TestServer.Join("alice").SendRouted(0, ZDOID.None, "Mod_Sync", "again");
        ZNet.instance.SaveWorld(true);
        Assert.Equal(["4", "30"], Assert.Single(Rows())[6..8]);
    }

    [Theory]
    [InlineData("ShowMessage", "none", null, null)]
    [InlineData("Mod_Routed", "none", null, null)]
    [InlineData("Mod_Routed", "object", "everybody", "Player")]
    [InlineData("Mod_View", "object", null, null)]
    [InlineData("Mod_View", "none", "everybody", "-")]
    [InlineData("Mod_Other", "gone", "everybody", "(gone)")]
    [InlineData("Mod_Other", "server", "server", "-")]
    [InlineData("Mod_Other", "player", "player", "-")]
    [InlineData("CharacterID", "connection", null, null)]
    [InlineData("Mod_Other", "connection", "connection", "-")]
    public void ACallIsKnownByTheGamesNamesOrWhatIsRegisteredWhereItIsSent(string method, string how, string kind, string target)
    {
        var alice = Start();
        var bob = TestServer.Join("bob");
        ZRoutedRpc.instance.Register("Mod_Routed", (long sender) => { });
        ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(alice.m_character.m_uid)).Register("Mod_View", (long sender) => { });
        if (how == "connection") alice.Send(method, alice.m_character.m_uid);
        else alice.SendRouted(how == "server" ? ZNet.GetUID() : how == "player" ? bob.m_uid : 0,
            how == "object" ? alice.m_character.m_uid : how == "gone" ? new ZDOID(alice.m_uid, 999) : ZDOID.None, method);
        alice.Leave();
        var rows = File.Exists(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.rpcs.txt")) ? Rows() : [];
        if (kind == null) Assert.Empty(rows);
        else Assert.Equal([method.GetStableHashCode().ToString(), "-", kind, target, "1"], Assert.Single(rows)[2..7]);
    }

    [Fact]
    public void AVisitNotesAtMost64KindsAndKeepsCountingThose()
    {
        var alice = Start();
        for (int i = 0; i < 66; i++) alice.SendRouted(0, ZDOID.None, "Mod_" + i);
        alice.SendRouted(0, ZDOID.None, "Mod_0");
        alice.Leave();
        Assert.Contains("this visit 64 RPC(s)", Log());
        Assert.Contains(", ...; 2 more of more kinds not noted.", Log());
        var rows = Rows();
        Assert.Equal(64, rows.Length);
        Assert.Equal("2", rows.Single(r => r[2] == "Mod_0".GetStableHashCode().ToString())[6]);
        Assert.DoesNotContain(rows, r => r[2] == "Mod_65".GetStableHashCode().ToString());
    }

    [Fact]
    public void VisitsFoldAtSavesDisconnectsAndShutdownWithoutCountingTwice()
    {
        var alice = Start();
        var bob = TestServer.Join("bob");
        alice.SendRouted(0, ZDOID.None, "Mod_Sync");
        alice.SendRouted(0, ZDOID.None, "Mod_Sync");
        ZNet.instance.SaveWorld(true);
        Assert.Equal("2", Assert.Single(Rows())[6]);

        alice.SendRouted(0, ZDOID.None, "Mod_Sync");
        ZNet.instance.SaveWorld(true);
        Assert.Equal("3", Assert.Single(Rows())[6]);
        alice.Leave();
        Assert.Contains("x3 to everybody.", Log());
        Assert.Equal("3", Assert.Single(Rows())[6]);

        bob.SendRouted(0, ZDOID.None, "Mod_Sync");
        DedicatedServer.Stop(true);
        var row = Rows().Single(r => r[0] == "host-bob");
        Assert.Equal(["bob", "1"], [row[1], row[6]]);
    }
}
