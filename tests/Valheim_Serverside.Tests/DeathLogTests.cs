using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class DeathLogTests
{
    static IDictionary States => (IDictionary)typeof(DeathLog).GetField("s_states", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    static void Start(bool enabled = true)
    {
        TestServer.LoadPlugin(("DeathLog.Enabled", enabled));
        TestServer.StartWorld();
        // the log's path is worked out once for the server's one world; each test has its own
        typeof(DeathLog).GetField("s_path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    static string LogPath => Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.deaths.log");
    static string[] Lines() => File.Exists(LogPath) ? File.ReadAllLines(LogPath) : [];

    static Player OnServer(SimulatedPlayer p) => ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(p.m_character.m_uid)).GetComponent<Player>();

    /// <summary>A hit on the victim: from another player's game, or dealt on the server by a creature, an object or fire.</summary>
    static void Strike(SimulatedPlayer victim, string by)
    {
        var hit = new HitData { m_point = victim.m_character.GetPosition(), m_hitType = HitData.HitType.Impact, m_damage = { m_blunt = 5f } };
        if (by == "player")
        {
            var attacker = TestServer.Join("attacker");
            hit.m_attacker = attacker.m_character.m_uid;
            hit.m_hitType = HitData.HitType.PlayerHit;
            attacker.SendRouted(victim.m_uid, victim.m_character.m_uid, "RPC_Damage", hit);
            return;
        }
        if (by == "creature")
        {
            hit.m_attacker = ZDOMan.instance.CreateNewZDO(victim.m_character.GetPosition(), "Greydwarf".GetStableHashCode()).m_uid;
            PlayerLoop.Step(0.05f);
        }
        if (by == "fire") (hit.m_hitType, hit.m_damage) = (HitData.HitType.Burning, new HitData.DamageTypes { m_fire = 5f });
        OnServer(victim).Damage(hit);
    }

    [Fact]
    public void APlayerKilledByAnotherGetsOneLineNamingTheKiller()
    {
        Start();
        var alice = TestServer.Join("alice", new Vector3(10, 40, 0));
        var bob = TestServer.Join("bob", new Vector3(5, 40, 0));
        var carol = TestServer.Join("carol", new Vector3(0, 40, 5));
        PlayerLoop.Run(1f);
        alice.SendRouted(bob.m_uid, bob.m_character.m_uid, "RPC_Damage",
            new HitData { m_attacker = alice.m_character.m_uid, m_hitType = HitData.HitType.PlayerHit, m_damage = { m_slash = 30f } });
        Assert.Single(bob.RoutedCalls("RPC_Damage"));
        PlayerLoop.Run(0.5f);
        bob.Die();
        PlayerLoop.Run(1f);
        // carol's game only sends the dead flag
        carol.m_character.Set(ZDOVars.s_dead, true);
        carol.SendZDOs(carol.m_character);
        PlayerLoop.Run(1f);

        var lines = Lines();
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"player\":\"bob\",\"id\":\"host-bob\",\"cause\":\"player\",\"by\":\"alice\",\"byId\":\"host-alice\"", lines[0]);
        Assert.Contains("\"hit\":\"PlayerHit\"", lines[0]);
        Assert.Contains("\"health\":25.0", lines[0]);
        Assert.Contains("\"player\":\"carol\",\"id\":\"host-carol\",\"cause\":\"unknown\"", lines[1]);
        var log = File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log"));
        Assert.Contains("bob died: player alice (OnDeath)", log);
        Assert.Contains("carol died: unknown (dead flag)", log);
    }

    [Fact]
    public void WithTheSettingOffNothingIsWritten()
    {
        Start(false);
        var bob = TestServer.Join("bob", new Vector3(5, 40, 0));
        PlayerLoop.Run(1f);
        Strike(bob, "player");
        bob.Die();
        PlayerLoop.Run(1f);
        Assert.False(File.Exists(LogPath));
    }

    // The ground is 40 m high at x >= 0 and 10 m at x <= -300, the water at 30 m; mountains
    // (ground 140) at z >= 2000, ashlands at z <= -6000; the world's edge is 10420 m out.
    [Theory]
    [InlineData("player+creature", 100, 0, 40, 0, "player")]
    [InlineData("creature+object", 100, 0, 40, 0, "creature")]
    [InlineData("object", -11000, 0, 25, 0, "object")]
    [InlineData("", -11000, 0, 25, 0, "edge")]
    [InlineData("", -500, -7000, 25, 0, "boiled")]
    [InlineData("", -500, 0, 25, 10, "drowned")]
    [InlineData("fire", 100, 0, 40, 10, "fall")]
    [InlineData("", 100, 0, 40, 5, "unknown")]
    [InlineData("fire", 100, -7000, 40, 0, "dot")]
    [InlineData("", 100, -7000, 40, 0, "lava")]
    [InlineData("", 100, 3000, 140, 0, "frozen")]
    public void VerdictTakesTheFirstCauseInItsOrder(string hits, float x, float z, float y, float fell, string cause)
    {
        Start();
        var victim = TestServer.Join("victim", new Vector3(x, y + fell, z));
        PlayerLoop.Run(1f);
        foreach (var by in hits.Split('+', System.StringSplitOptions.RemoveEmptyEntries)) Strike(victim, by);
        // a fire hit is no longer a direct blow after three seconds, but burns on for eight
        if (hits == "fire") PlayerLoop.Run(3.5f);
        victim.MoveTo(new Vector3(x, y, z));
        PlayerLoop.Run(0.6f);
        victim.Die();
        Assert.Contains($"\"cause\":\"{cause}\"", Assert.Single(Lines()));
    }

    [Fact]
    public void HitsOlderThanThirtySecondsArePrunedAndALeaversStateIsDropped()
    {
        Start();
        var victim = TestServer.Join("victim", new Vector3(100, 40, 0));
        PlayerLoop.Run(1f);
        int Hits() { var state = States[victim.m_character.m_uid]; return ((IList)state.GetType().GetField("hits").GetValue(state)).Count; }
        Strike(victim, "object");
        PlayerLoop.Run(20f);
        Strike(victim, "fire");
        Assert.Equal(2, Hits());
        PlayerLoop.Run(15f);
        Assert.Equal(1, Hits());

        victim.Leave();
        PlayerLoop.Run(1f);
        Assert.False(States.Contains(victim.m_character.m_uid));
    }
}
