using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Server")]
public class WardGuardTests
{
    const string Told = "This place is warded";

    /// <summary>The player's game builds the piece (a ward switched on); unless kept by its game, the server takes it over, as when its builder leaves.</summary>
    static ZDO Build(SimulatedPlayer by, string prefab, float x, float z, bool serverOwned = true, params SimulatedPlayer[] permitted)
    {
        var zdo = by.NewZDO(prefab, new Vector3(x, 0, z));
        zdo.Set(ZDOVars.s_creator, by.m_playerID);
        if (prefab == "guard_stone")
        {
            zdo.Set(ZDOVars.s_creatorName, by.m_name);
            zdo.Set(ZDOVars.s_enabled, true);
            zdo.Set(ZDOVars.s_permitted, permitted.Length);
            for (int i = 0; i < permitted.Length; i++) zdo.Set(("pu_id" + i).GetStableHashCode(), permitted[i].m_playerID);
        }
        by.SendZDOs(zdo);
        var held = ZDOMan.instance.GetZDO(zdo.m_uid);
        if (serverOwned) held.SetOwner(ZDOMan.GetSessionID());
        PlayerLoop.Step(0.05f);
        return held;
    }

    static void Hit(SimulatedPlayer by, ZDO target, bool attacker = true) =>
        by.SendRouted(ZRoutedRpc.Everybody, target.m_uid, "RPC_Damage", new HitData { m_damage = { m_chop = 30 }, m_attacker = attacker ? by.m_character.m_uid : ZDOID.None });

    static float Health(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, 100f);

    static string GuardLog() => File.ReadAllText(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.guard.log"));

    static (SimulatedPlayer alice, SimulatedPlayer bob) Start(params (string, object)[] settings)
    {
        TestServer.LoadPlugin([("WardGuard.Enabled", true), .. settings]);
        TestServer.StartWorld();
        return (TestServer.Join("alice"), TestServer.Join("bob"));
    }

    [Fact]
    public void InsideAWardAnotherPlayersHitAndOpeningAreDroppedAndTheyAreToldWhileTheBuildersGoThrough()
    {
        var (alice, bob) = Start(("WardGuard.Structures", "On"), ("WardGuard.Interactions", "On"));
        Build(alice, "guard_stone", 0, 0);
        var wall = Build(alice, "wood_wall", 3, 0);
        var chest = Build(alice, "piece_chest_wood", -3, 0);

        Hit(bob, wall);
        bob.SendRouted(ZRoutedRpc.Everybody, chest.m_uid, "RPC_RequestOpen", bob.m_uid);
        PlayerLoop.Step(0.05f);
        Assert.Equal(100f, Health(wall));
        Assert.False(bob.RoutedCalls("RPC_OpenResponse").Single().ReadBool());
        Assert.Contains(bob.Messages(), m => m.text.StartsWith(Told));

        Hit(alice, wall);
        alice.SendRouted(ZRoutedRpc.Everybody, chest.m_uid, "RPC_RequestOpen", alice.m_uid);
        PlayerLoop.Step(0.05f);
        Assert.Equal(70f, Health(wall));
        Assert.True(alice.RoutedCalls("RPC_OpenResponse").Single().ReadBool());
        Assert.Empty(alice.Messages());
    }

    [Fact]
    public void APlayerOnTheWardsListMayHitInsideIt()
    {
        var (alice, bob) = Start(("WardGuard.Structures", "On"));
        Build(alice, "guard_stone", 0, 0, true, [bob]);
        var wall = Build(alice, "wood_wall", 3, 0);
        Hit(bob, wall);
        PlayerLoop.Step(0.05f);
        Assert.Equal(70f, Health(wall));
    }

    [Theory]
    [InlineData(true, "LogOnly", 70f, "LogOnly: let through")]
    [InlineData(true, "Off", 70f, null)]
    [InlineData(false, "On", 70f, null)]
    public void EachModeDropsLogsOrLeavesTheHitAlone(bool enabled, string mode, float health, string logged)
    {
        var (alice, bob) = Start(("WardGuard.Enabled", enabled), ("WardGuard.Structures", mode));
        Build(alice, "guard_stone", 0, 0);
        var wall = Build(alice, "wood_wall", 3, 0);
        Hit(bob, wall);
        PlayerLoop.Step(0.05f);
        Assert.Equal(health, Health(wall));
        if (logged == null) Assert.False(File.Exists(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.guard.log")));
        else Assert.Contains("bob (" + bob.m_playerID + ") tried to hit wood_wall at 3,0; ward of alice at 0,0 [1x since the last line] -- " + logged, GuardLog());
        Assert.Equal(mode == "On" && enabled, bob.Messages().Any(m => m.text.StartsWith(Told)));
    }

    [Theory]
    [InlineData("Off", 70f)]
    [InlineData("LogOnly", 70f)]
    [InlineData("On", 100f)]
    public void AHitWithNoAttackerFollowsTheIndirectHitsMode(string mode, float health)
    {
        var (alice, bob) = Start(("WardGuard.Structures", "On"), ("WardGuard.IndirectHits", mode));
        Build(alice, "guard_stone", 0, 0);
        var wall = Build(alice, "wood_wall", 3, 0);
        Hit(bob, wall, attacker: false);
        PlayerLoop.Step(0.05f);
        Assert.Equal(health, Health(wall));
    }

    [Fact]
    public void WithOwnPiecesABuilderMayHitTheirPieceInsideAnothersWard()
    {
        var (alice, bob) = Start(("WardGuard.Structures", "On"), ("WardGuard.OwnPieces", true));
        Build(bob, "guard_stone", 0, 0);
        var wall = Build(alice, "wood_wall", 3, 0);
        Hit(alice, wall);
        PlayerLoop.Step(0.05f);
        Assert.Equal(70f, Health(wall));
    }

    [Fact]
    public void ARoutedCallSentUnderAnotherPlayersIdIsDropped()
    {
        var (alice, bob) = Start(("WardGuard.Spoofing", "On"));
        var wall = Build(alice, "wood_wall", 3, 0);
        var data = new ZRoutedRpc.RoutedRPCData { m_msgID = 1, m_senderPeerID = alice.m_uid, m_targetPeerID = ZRoutedRpc.Everybody, m_targetZDO = wall.m_uid, m_methodHash = "RPC_Damage".GetStableHashCode() };
        ZRpc.WriteParameter(data.m_parameters, new HitData { m_damage = { m_chop = 30 }, m_attacker = alice.m_character.m_uid });
        var pkg = new ZPackage();
        data.Serialize(pkg);
        bob.Send("RoutedRPC", pkg);
        PlayerLoop.Step(0.05f);
        Assert.Equal(100f, Health(wall));
        Assert.Contains("sent an RPC as " + alice.m_uid + " on the connection of " + bob.m_uid, GuardLog());
    }

    [Fact]
    public void ARequestToDestroyObjectsAnotherGameOwnsIsCutDownToTheSendersOwn()
    {
        var (alice, bob) = Start(("WardGuard.DestroyRequests", "On"));
        var alices = Build(alice, "wood_wall", 3, 0, serverOwned: false);
        var bobs = Build(bob, "wood_wall", 6, 0, serverOwned: false);
        var ids = new ZPackage();
        ids.Write(2);
        ids.Write(alices.m_uid);
        ids.Write(bobs.m_uid);
        bob.SendRouted(ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", ids);
        PlayerLoop.Step(0.05f);
        Assert.NotNull(ZDOMan.instance.GetZDO(alices.m_uid));
        Assert.Null(ZDOMan.instance.GetZDO(bobs.m_uid));
    }

    [Fact]
    public void AGroundChangeMadeInsideAnothersWardIsUndone()
    {
        var (alice, bob) = Start(("WardGuard.Structures", "On"), ("WardGuard.Terrain", "On"));
        Build(alice, "guard_stone", 0, 0);
        var data = new ZPackage();
        data.Write(1);
        data.Write(1);
        data.Write(new Vector3(2, 0, 2));
        data.Write(3f);
        var compiler = bob.NewZDO("_TerrainCompiler", new Vector3(2, 0, 2));
        compiler.Set(ZDOVars.s_TCData, Utils.Compress(data.GetArray()));
        bob.SendZDOs(compiler);
        PlayerLoop.Step(0.05f);
        Assert.Null(ZDOMan.instance.GetZDO(compiler.m_uid));
        Assert.Contains("made a new terrain compiler (1 operation(s)) with an operation at 2,2 (radius 3 m), within reach of the ward of alice", GuardLog());
    }

    [Fact]
    public void WithALimitOfOneActiveWardTheSecondIsSwitchedOffAndCannotBeSwitchedOnAgain()
    {
        var (alice, _) = Start(("WardGuard.MaxActiveWards", 1));
        PlayerLoop.Run(6f);
        var first = Build(alice, "guard_stone", 0, 0);
        var second = Build(alice, "guard_stone", 100, 0);
        PlayerLoop.Run(6f);
        Assert.True(first.GetBool(ZDOVars.s_enabled));
        Assert.False(second.GetBool(ZDOVars.s_enabled));
        Assert.Contains(alice.Messages(), m => m.text.StartsWith("You may have at most 1 ward"));

        alice.SendRouted(ZRoutedRpc.Everybody, second.m_uid, "ToggleEnabled", alice.m_playerID);
        PlayerLoop.Step(0.05f);
        Assert.False(second.GetBool(ZDOVars.s_enabled));
    }

    [Fact]
    public void AnotherPlayersTombstoneStaysShutToThoseNotOnTheListsOfItsOwnersWards()
    {
        var (alice, bob) = Start(("WardGuard.Tombstones", "On"));
        var carol = TestServer.Join("carol");
        Build(alice, "guard_stone", 100, 100, true, bob);
        var tomb = ZDOMan.instance.CreateNewZDO(new Vector3(3, 0, 0), "Player_tombstone".GetStableHashCode());
        tomb.Set(ZDOVars.s_owner, alice.m_playerID);
        PlayerLoop.Step(0.05f);
        foreach (var p in new[] { bob, carol }) p.SendRouted(ZRoutedRpc.Everybody, tomb.m_uid, "RPC_RequestOpen", p.m_playerID);
        PlayerLoop.Step(0.05f);
        Assert.True(bob.RoutedCalls("RPC_OpenResponse").Single().ReadBool());
        Assert.False(carol.RoutedCalls("RPC_OpenResponse").Single().ReadBool());
        Assert.Contains(carol.Messages(), m => m.text.StartsWith("This tombstone is not yours"));
    }

    [Fact]
    public void ACartIsNotHandedToAPlayerOffItsBuildersSide()
    {
        var (alice, bob) = Start(("WardGuard.Vehicles", "On"));
        var cart = Build(alice, "Cart", 3, 0);
        bob.SendRouted(ZRoutedRpc.Everybody, cart.m_uid, "RPC_RequestOwn");
        PlayerLoop.Step(0.05f);
        Assert.Equal(ZDOMan.GetSessionID(), cart.GetOwner());
        Assert.Single(bob.RoutedCalls("RPC_RequestDenied"));
        alice.SendRouted(ZRoutedRpc.Everybody, cart.m_uid, "RPC_RequestOwn");
        PlayerLoop.Step(0.05f);
        Assert.Equal(alice.m_uid, cart.GetOwner());
    }

    [Fact]
    public void ATamedAnimalInsideAWardIsNotHitByAPlayerOffItsList()
    {
        var (alice, bob) = Start(("WardGuard.TamedAnimals", "On"));
        Build(alice, "guard_stone", 0, 0);
        var boar = ZDOMan.instance.CreateNewZDO(new Vector3(3, 0, 0), "Boar".GetStableHashCode());
        boar.Set(ZDOVars.s_tamed, true);
        PlayerLoop.Step(0.05f);
        foreach (var p in new[] { bob, alice })
            p.SendRouted(ZRoutedRpc.Everybody, boar.m_uid, "RPC_Damage", new HitData { m_damage = { m_slash = 10 }, m_attacker = p.m_character.m_uid });
        PlayerLoop.Step(0.05f);
        Assert.Equal(30f, boar.GetFloat(ZDOVars.s_health, 40f));
    }
}
