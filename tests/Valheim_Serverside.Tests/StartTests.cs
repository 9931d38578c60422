using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PatchingLib;
using Requirements;
using Steamworks;
using UnityEngine;
using Valheim_Serverside;
using Valheim_Serverside.Features;
using Valheim_Serverside.PluginConfiguration;
using Xunit;

[Collection("Server")]
public class StartTests
{
    [Fact]
    public void PlayerLimitAdmitsTheConfiguredNumberAndListsIt()
    {
        TestServer.LoadPlugin(("PlayerLimit.MaxPlayers", 12));
        TestServer.StartWorld();
        var players = TestServer.JoinMany(13);
        Assert.All(players.Take(12), p => Assert.True(p.Joined));
        Assert.Equal(ZNet.ConnectionStatus.ErrorFull, players[12].m_error);
        Assert.Equal(12, SteamGameServer.MaxPlayerCount);

        Configuration.maxPlayers.Value = 100;
        Assert.Equal(64, PlayerLimit.MaxPlayers());
    }

    [Fact]
    public void WithTheDefaultTheGamesOwnLimitHolds()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        var players = TestServer.JoinMany(11);
        Assert.True(players[9].Joined);
        Assert.Equal(ZNet.ConnectionStatus.ErrorFull, players[10].m_error);
        Assert.Equal(10, SteamGameServer.MaxPlayerCount);
    }

    [Fact]
    public void PublicServerStartsWithoutAPasswordOnlyWhenSwitchedOn()
    {
        TestServer.LoadPlugin();
        FejdStartup.s_password = "";
        Assert.False(FejdStartup.ParseServerArguments());

        TestServer.LoadPlugin(("PublicWithoutPassword.Enabled", true));
        FejdStartup.s_password = "";
        Assert.True(FejdStartup.ParseServerArguments());
        Assert.Contains("Public server without a password", File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log")), StringComparison.OrdinalIgnoreCase);
        // any other password still goes through the game's own check
        Assert.False(FejdStartup.IsPublicPasswordValid("abc", "World"));
        Assert.True(FejdStartup.IsPublicPasswordValid("abcdefg", "World"));
    }

    [Fact]
    public void CentreMessagesRepeatUntilTheirHoldEndsAndBroadcastsReachEveryone()
    {
        TestServer.LoadPlugin(("PlayerMessages.LineLength", 10), ("PlayerMessages.SecondsPerLine", 2));
        TestServer.StartWorld();
        var a = TestServer.Join("a");
        var b = TestServer.Join("b");

        PlayerMessages.Show(a.m_uid, MessageHud.MessageType.Center, "one\ntwo\nthree");
        Assert.Single(a.Messages());
        PlayerLoop.Run(10f);
        Assert.Equal(6, a.Messages().Count);
        Assert.Empty(b.Messages());

        PlayerMessages.Show(b.m_uid, MessageHud.MessageType.TopLeft, "aaaa bbbb cccc dddd eeee");
        Assert.Equal("aaaa bbbb cccc dddd\neeee", b.Messages().Last().text);

        PlayerMessages.Show(0, MessageHud.MessageType.TopLeft, "all");
        Assert.Equal("all", a.Messages().Last().text);
        Assert.Equal("all", b.Messages().Last().text);
    }

    [Fact]
    public void TheConfigFileIsWrittenOnFirstStartAndAnEditTakesEffectAtTheNext()
    {
        TestServer.LoadPlugin();
        var path = Path.Combine(TestServer.Folder, "BepInEx", "config", ServersidePlugin.GUID + ".cfg");
        File.Delete(path);
        TestServer.Reload();
        var text = File.ReadAllText(path);
        foreach (var key in new[] { "MaxPlayers = 10", "[PublicWithoutPassword]", "LineLength = 40", "SecondsPerLine = 2" })
            Assert.Contains(key, text);

        File.WriteAllText(path, text.Replace("MaxPlayers = 10", "MaxPlayers = 20"));
        TestServer.Reload();
        Assert.Equal(20, Configuration.maxPlayers.Value);
        Assert.True(new PlayerLimit().FeatureEnabled());
    }

    static IEnumerable<CodeInstruction> Transpile(Type patch, params CodeInstruction[] code) =>
        (IEnumerable<CodeInstruction>)patch.GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [code.ToList()]);

    [Fact]
    public void TranspilersRefuseAChangedMethod()
    {
        TestServer.LoadPlugin();
        var nr = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
        var once = new[] { new CodeInstruction(OpCodes.Call, nr), new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)10) };
        Assert.Equal(2, Transpile(typeof(PlayerLimit.ZNet_RPC_PeerInfo_Patch), once).Count());
        var ex = Assert.Throws<TargetInvocationException>(() => Transpile(typeof(PlayerLimit.ZNet_RPC_PeerInfo_Patch), new CodeInstruction(OpCodes.Call, nr), new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)12)));
        Assert.IsType<InvalidOperationException>(ex.InnerException);
        Assert.Throws<TargetInvocationException>(() => Transpile(typeof(PlayerLimit.ZNet_RPC_PeerInfo_Patch), [.. once, .. once]));

        var args = AccessTools.Method(typeof(Environment), nameof(Environment.GetCommandLineArgs));
        Assert.Throws<TargetInvocationException>(() => Transpile(typeof(PublicWithoutPassword.FejdStartup_ParseServerArguments_Patch), new CodeInstruction(OpCodes.Nop)));
        Assert.Throws<TargetInvocationException>(() => Transpile(typeof(PublicWithoutPassword.FejdStartup_ParseServerArguments_Patch), new CodeInstruction(OpCodes.Call, args), new CodeInstruction(OpCodes.Call, args)));
    }

    [Theory]
    [InlineData("short", 10, "short")]
    [InlineData("averyverylongword next", 5, "averyverylongword\nnext")]
    [InlineData("one  two\r\nthree four", 9, "one two\nthree\nfour")]
    public void WrapBreaksAtWordsAndKeepsParagraphs(string text, int width, string wrapped) =>
        Assert.Equal(wrapped, PlayerMessages.Wrap(text, width));

    [Theory]
    [InlineData(@"a\nb", "a\nb")]
    [InlineData(@"back\\slash", @"back\slash")]
    [InlineData(@"\u0041\u00e9", "Aé")]
    [InlineData(@"\uZZZZ and \u12", @"\uZZZZ and \u12")]
    [InlineData(@"trailing\", @"trailing\")]
    public void UnescapeResolvesOnlyWellFormedEscapes(string text, string plain) =>
        Assert.Equal(plain, PlayerMessages.Unescape(text));

    [Fact]
    public void ARequirementThatIsNotAllowedKeepsItsPatchOut()
    {
        var requirements = new PatchRequirements().AddRequirement(new PatchRequirement.DebugBuild());
        Assert.Equal(Utilities.IsDebugBuild(), requirements.IsAllowed(PatchRequirement.DebugBuild.name));
        Assert.False(requirements.IsAllowed("NoSuchRequirement"));
        Assert.Throws<ArgumentException>(() => requirements.AddRequirement(new PatchRequirement.DebugBuild()));
    }
}
