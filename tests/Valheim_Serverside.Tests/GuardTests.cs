using System.IO;
using System.Text.RegularExpressions;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class GuardTests
{
    [Fact]
    public void GuardLogWritesEachLineWithItsUtcTimeBesideTheWorld()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld("Guarded");
        GuardLog.Write("ward guard: one");
        GuardLog.Write("decay: two");
        var lines = File.ReadAllLines(Path.Combine(TestServer.Folder, "saves", "worlds_local", "Guarded.guard.log"));
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC ward guard: one$", lines[0]);
        Assert.EndsWith(" decay: two", lines[1]);
    }

    [Fact]
    public void CharactersSeenOnPeersAreKnownAcrossRestartsAndBrandNewOnlyTheFirstTime()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var id = alice.m_playerID;
        Assert.Equal("host-alice", CharacterGuard.AccountOf(id));
        Assert.True(CharacterGuard.IsBrandNew(alice.m_peer, alice.m_character, id));
        alice.Leave();

        TestServer.Restart();
        Assert.Equal("host-alice", CharacterGuard.AccountOf(id));
        Assert.Equal("alice", CharacterGuard.NameOfCharacter(id));
        // the same character comes back in a new game session
        var again = TestServer.Join("alice");
        Assert.False(CharacterGuard.IsBrandNew(again.m_peer, again.m_character, id));
    }
}
