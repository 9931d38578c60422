using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Server")]
public class StatCreditTests
{
    static ZDO Spawn(string prefab)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5, 0, 5), prefab.GetStableHashCode());
        PlayerLoop.Step(0.05f);
        return zdo;
    }

    static void Hit(SimulatedPlayer player, ZDO target, string rpc, float damage, params object[] more) =>
        player.SendRouted(ZRoutedRpc.Everybody, target.m_uid, rpc, [new HitData { m_damage = { m_chop = damage, m_pickaxe = damage }, m_attacker = player.m_character.m_uid }, .. more]);

    /// <summary>The hits the server passed on to this player's game, in order: object, method, damage and hit area (or -1).</summary>
    static List<(ZDOID, int, float, int)> Forwarded(SimulatedPlayer player) => player.m_routed.Where(r => !r.m_targetZDO.IsNone()).Select(r =>
    {
        r.m_parameters.SetPos(0);
        var hit = (HitData)ZRpc.ReadParameter(r.m_parameters, typeof(HitData));
        return (r.m_targetZDO, r.m_methodHash, hit.m_damage.m_chop, r.m_parameters.GetPos() < r.m_parameters.Size() ? r.m_parameters.ReadInt() : -1);
    }).ToList();

    static float Health(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, 100f);
    static readonly int Damage = "RPC_Damage".GetStableHashCode();

    [Fact]
    public void AHitOnAServerOwnedTreeIsPassedToTheAttackersGame()
    {
        TestServer.LoadPlugin(("StatCredit.Fix", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var tree = Spawn("Beech1");
        Hit(alice, tree, "RPC_Damage", 30);
        PlayerLoop.Step(0.05f);
        Assert.Equal(alice.m_uid, tree.GetOwner());
        Assert.Equal(alice.m_uid, alice.m_zdos[tree.m_uid].GetOwner());
        Assert.Equal([(tree.m_uid, Damage, 30f, -1)], Forwarded(alice));
        Assert.Equal(100f, Health(tree));
    }

    [Fact]
    public void WithTheSettingOffTheServerAppliesTheHit()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var tree = Spawn("Beech1");
        Hit(alice, tree, "RPC_Damage", 30);
        PlayerLoop.Step(0.05f);
        Assert.Equal(70f, Health(tree));
        Assert.Equal(ZNet.GetUID(), tree.GetOwner());
        Assert.Empty(Forwarded(alice));
    }

    [Fact]
    public void TheHitWaitsUntilThePlayerHasBeenSentItsOwnership()
    {
        TestServer.LoadPlugin(("StatCredit.Fix", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var tree = Spawn("Beech1");
        alice.m_sendQueueSize = 1 << 20;
        Hit(alice, tree, "RPC_Damage", 30);
        PlayerLoop.Run(5f);
        Assert.Equal(alice.m_uid, tree.GetOwner());
        Assert.Empty(Forwarded(alice));

        alice.m_sendQueueSize = 0;
        PlayerLoop.Step(0.05f);
        Assert.Equal([(tree.m_uid, Damage, 30f, -1)], Forwarded(alice));
        Assert.Equal(100f, Health(tree));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheServerTakesTheHitWhenThePlayerLeavesOrIsNotSentItsOwnershipInTime(bool leaves)
    {
        TestServer.LoadPlugin(("StatCredit.Fix", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var tree = Spawn("Beech1");
        alice.m_sendQueueSize = leaves ? 0 : 1 << 20;
        Hit(alice, tree, "RPC_Damage", 30);
        if (leaves) alice.Leave();
        else
        {
            PlayerLoop.Run(9.5f);
            Assert.Equal(100f, Health(tree));
        }
        PlayerLoop.Run(1f);
        Assert.Equal(70f, Health(tree));
        Assert.Equal(ZNet.GetUID(), tree.GetOwner());
        Assert.Empty(Forwarded(alice));
    }

    [Fact]
    public void HitsOnTreesLogsAndRocksArePassedOnInTheOrderTheyCame()
    {
        TestServer.LoadPlugin(("StatCredit.Fix", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var (tree, log, rock, vein) = (Spawn("Beech1"), Spawn("Beech_log"), Spawn("MineRock_Tin"), Spawn("rock4_copper"));
        alice.m_sendQueueSize = 1 << 20;
        Hit(alice, tree, "RPC_Damage", 10);
        Hit(alice, rock, "Hit", 20, 1);
        Hit(alice, tree, "RPC_Damage", 30);
        Hit(alice, log, "RPC_Damage", 40);
        Hit(alice, vein, "RPC_Damage", 50, 2);
        Hit(alice, rock, "Hit", 60, 0);
        PlayerLoop.Run(1f);
        alice.m_sendQueueSize = 0;
        PlayerLoop.Step(0.05f);
        int hit = "Hit".GetStableHashCode();
        Assert.Equal([(tree.m_uid, Damage, 10f, -1), (rock.m_uid, hit, 20f, 1), (tree.m_uid, Damage, 30f, -1), (log.m_uid, Damage, 40f, -1), (vein.m_uid, Damage, 50f, 2), (rock.m_uid, hit, 60f, 0)], Forwarded(alice));
        Assert.All(new[] { tree, log, rock, vein }, z => Assert.Equal(alice.m_uid, z.GetOwner()));
    }
}
