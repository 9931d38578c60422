using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Server")]
public class PortalLockTests
{
    const ZDOExtraData.ConnectionType Portal = ZDOExtraData.ConnectionType.Portal;

    /// <summary>The player builds an object at (x, 0, x), named tag, with these people on its list.</summary>
    static ZDOID Place(SimulatedPlayer player, string prefab, float x, string tag = null, bool creator = true, params SimulatedPlayer[] listed)
    {
        var zdo = player.NewZDO(prefab, new Vector3(x, 0, x));
        if (creator) zdo.Set(ZDOVars.s_creator, player.m_playerID);
        if (tag != null) zdo.Set(ZDOVars.s_tag, tag);
        for (int i = 0; i < listed.Length; i++) zdo.Set(("pu_id" + i).GetStableHashCode(), listed[i].m_playerID);
        if (listed.Length > 0) zdo.Set(ZDOVars.s_permitted, listed.Length);
        player.SendZDOs(zdo);
        return zdo.m_uid;
    }

    static ZDOID Seen(SimulatedPlayer player, ZDOID portal) => player.m_zdos[portal].GetConnectionZDOID(Portal);
    static ZDO Stored(ZDOID id) => ZDOMan.instance.GetZDO(id);

    [Fact]
    public void BobOffTheWardIsSentThePortalsUnconnectedAndCannotRenameThemUntilAliceListsHim()
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true));
        TestServer.StartWorld();
        var bob = TestServer.Join("bob", new Vector3(10, 0, 10));
        var alice = TestServer.Join("alice");
        var here = Place(alice, "portal_wood", 10, "home");
        var there = Place(alice, "portal_wood", 300, "home");
        var ward = Place(alice, "guard_stone", 12);
        PlayerLoop.Run(1f);
        Assert.Equal(ZDOID.None, Seen(bob, here));
        // bob is sent first; the server's own object and alice's copy keep the connection
        Assert.Equal(there, Stored(here).GetConnectionZDOID(Portal));
        Assert.Equal(there, Seen(alice, here));

        bob.SendRouted(ZRoutedRpc.Everybody, here, "RPC_SetTag", "mine");
        Assert.Equal("home", Stored(here).GetString(ZDOVars.s_tag));
        Assert.Empty(alice.RoutedCalls("RPC_SetTag"));
        Assert.Contains(bob.Messages(), m => m.text.StartsWith("This portal is private"));

        var list = alice.Edit(ward);
        list.Set(ZDOVars.s_permitted, 1);
        list.Set("pu_id0".GetStableHashCode(), bob.m_playerID);
        alice.SendZDOs(list);
        PlayerLoop.Run(2.1f);
        Assert.Equal(there, Seen(bob, here));
        bob.SendRouted(ZRoutedRpc.Everybody, here, "RPC_SetTag", "ours");
        Assert.Equal("ours", Stored(here).GetString(ZDOVars.s_tag));
    }

    [Theory]
    [InlineData(false, false, false, true)]  // the setting off: the game's own behaviour
    [InlineData(true, true, true, true)]     // an exempt admin
    public void OffOrAnExemptAdminLeavesThePortalsAsTheGameHasThem(bool enabled, bool exemptAdmins, bool admin, bool open)
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", enabled), ("PortalLock.ExemptAdmins", exemptAdmins));
        TestServer.StartWorld();
        if (admin) ZNet.instance.m_adminList.Add("host-bob");
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        var here = Place(alice, "portal_wood", 10, "home");
        var there = Place(alice, "portal_wood", 300, "home");
        PlayerLoop.Run(0.5f);
        bob.SendRouted(ZRoutedRpc.Everybody, here, "RPC_SetTag", "mine");
        Assert.Equal(open ? there : ZDOID.None, Seen(bob, here));
        Assert.Equal(open ? "mine" : "home", Stored(here).GetString(ZDOVars.s_tag));
    }

    // who is sent the connection: the builder only, unless wards over the ends list people; then only
    // those on every list; a pair that no builder claims is open to all
    [Theory]
    [InlineData(true, "", "", false)]
    [InlineData(true, "ab", "", true)]
    [InlineData(true, "ab", "a", false)]
    [InlineData(true, "ab", "ab", true)]
    [InlineData(false, "", "", true)]
    public void BobIsSentTheConnectionWhenHeIsOnEveryWardOverThePair(bool creator, string hereWard, string thereWard, bool shown)
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        SimulatedPlayer[] People(string ward) => ward == "ab" ? [alice, bob] : [];
        if (hereWard != "") Place(alice, "guard_stone", 12, listed: People(hereWard));
        if (thereWard != "") Place(alice, "guard_stone", 302, listed: People(thereWard));
        var here = Place(alice, "portal_wood", 10, "home", creator);
        var there = Place(alice, "portal_wood", 300, "home", creator);
        PlayerLoop.Run(0.5f);
        Assert.Equal(shown ? there : ZDOID.None, Seen(bob, here));
    }

    [Fact]
    public void APublicNameOpensAPairToAnyoneButNotUnderAnothersWardOrNearAKeptClearPlace()
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true), ("PortalLock.PublicPrefix", "pub_"),
            ("PortalLock.KeepClear", "StartTemple"), ("PortalLock.KeepClearRadius", 50f));
        TestServer.StartWorld();
        PlayerLoop.Run(10f, 1f); // the places are read again every ten seconds
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        var open = Place(alice, "portal_wood", 100, "pub_a");
        var openThere = Place(alice, "portal_wood", 300, "pub_a");
        var warded = Place(alice, "portal_wood", 500, "pub_b");
        Place(alice, "portal_wood", 700, "pub_b");
        Place(bob, "guard_stone", 502, listed: [alice]);
        var temple = Place(alice, "portal_wood", 10, "pub_c");
        Place(alice, "portal_wood", 900, "pub_c");
        var carol = TestServer.Join("carol");
        PlayerLoop.Run(0.5f);
        Assert.Equal(openThere, Seen(carol, open));
        Assert.Equal(ZDOID.None, Seen(carol, warded));
        Assert.Equal(ZDOID.None, Seen(carol, temple));

        // alice manages the temple's portal but may not give it a public name there
        alice.SendRouted(ZRoutedRpc.Everybody, temple, "RPC_SetTag", "pub_d");
        Assert.Equal("pub_c", Stored(temple).GetString(ZDOVars.s_tag));
        Assert.Contains(alice.Messages(), m => m.text.Contains("within 50 m"));
    }

    [Fact]
    public void BobCannotTakeAlicesPortalOver()
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        var here = Place(alice, "portal_wood", 10, "home");
        Place(alice, "portal_wood", 300, "home");
        PlayerLoop.Run(0.5f);

        // his game sends the portal as his own, renamed
        var taken = bob.Edit(here);
        taken.SetOwnerInternal(bob.m_uid);
        taken.Set(ZDOVars.s_tag, "mine");
        bob.SendZDOs(taken);
        Assert.Equal(ZNet.GetUID(), Stored(here).GetOwner());
        PlayerLoop.Run(0.5f);
        Assert.Equal("home", bob.m_zdos[here].GetString(ZDOVars.s_tag));

        // the server's own hand-over is refused, and one that slipped past is taken back at the next check
        Stored(here).SetOwner(bob.m_uid);
        Assert.Equal(ZNet.GetUID(), Stored(here).GetOwner());
        Stored(here).SetOwnerInternal(bob.m_uid);
        PlayerLoop.Run(2.1f);
        Assert.Equal(ZNet.GetUID(), Stored(here).GetOwner());
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void BobsPortalPairsWithAlicesOnlyWhenHeIsOnHerWard(bool listed, bool paired)
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice", new Vector3(10, 0, 10));
        var bob = TestServer.Join("bob");
        Place(alice, "guard_stone", 12, listed: listed ? [alice, bob] : []);
        var hers = Place(alice, "portal_wood", 10, "solo");
        var his = Place(bob, "portal_wood", 300, "solo");
        PlayerLoop.Run(2.1f);
        Assert.Equal(paired ? his : ZDOID.None, Stored(hers).GetConnectionZDOID(Portal));
        Assert.Equal(!paired, alice.Messages().Any(m => m.text.StartsWith("No portal of this name")));
    }

    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 0)]
    public void WithProtectBobsHitAndRemovalOfAWardedPortalAreRefused(bool protect, int taken)
    {
        TestServer.LoadPlugin(("PortalLock.Enabled", true), ("PortalLock.Protect", protect));
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        Place(alice, "guard_stone", 12);
        var here = Place(alice, "portal_wood", 10, "home");
        var there = Place(alice, "portal_wood", 300, "home");
        PlayerLoop.Run(0.5f);
        bob.SendRouted(ZRoutedRpc.Everybody, here, "RPC_Damage", new HitData { m_attacker = bob.m_character.m_uid, m_damage = { m_blunt = 500f } });
        bob.SendRouted(ZRoutedRpc.Everybody, there, "RPC_Remove");
        Assert.Equal(taken, new[] { here, there }.Count(id => Stored(id) == null));
        if (protect)
        {
            Assert.Contains(bob.Messages(), m => m.text.StartsWith("The ward over this portal"));
            var log = File.ReadAllText(Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.guard.log"));
            Assert.Contains("bob (" + bob.m_playerID + ") tried to take down portal_wood at 300,300, which the ward over its other end at 10,10 protects", log);
        }
    }
}
