using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class ActivityLogTests
{
    static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");
    static string Dir => Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.activity");

    /// <summary>Loads the plugin with the log on and forgets the log's state from the earlier tests' worlds (a real server has one world a process).</summary>
    static void Start(params (string setting, object value)[] settings)
    {
        TestServer.LoadPlugin([("ActivityLog.Enabled", true), .. settings]);
        foreach (var field in typeof(ActivityLog).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
            if (field.IsInitOnly) field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(null), null);
            else field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
    }

    /// <summary>Today's lines, each parsed (a line that is not one JSON object fails the test).</summary>
    static List<JsonElement> Lines() =>
        File.ReadAllLines(Path.Combine(Dir, Today + ".jsonl")).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    static List<string> Events(List<JsonElement> lines) => lines.Select(l => l.GetProperty("ev").GetString()).ToList();

    static void Set(SimulatedPlayer player, int field, int value)
    {
        player.m_character.Set(field, value);
        player.SendZDOs(player.m_character);
    }

    [Fact]
    public void PlayersAndACreatureAreRecordedInTodaysFile()
    {
        Start(("ActivityLog.PositionSeconds", 2));
        TestServer.StartWorld();
        var a = TestServer.Join("alice");
        var b = TestServer.Join("bob", new Vector3(3, 0, 0));
        PlayerLoop.Run(1.5f);
        a.MoveTo(new Vector3(4, 0, 0));
        Set(a, ZDOVars.s_rightItem, "Club".GetStableHashCode());
        var boar = ZDOMan.instance.CreateNewZDO(new Vector3(6, 0, 0), "Boar".GetStableHashCode());
        boar.Set(ZDOVars.s_health, 10f);
        PlayerLoop.Run(1f);
        a.Hit(boar.m_uid, 4);
        a.Hit(boar.m_uid, 7);
        var wall = b.NewZDO("wood_wall", new Vector3(3, 0, 2));
        wall.Set(ZDOVars.s_creator, b.m_playerID);
        b.SendZDOs(wall);
        b.Destroy(wall);
        a.MoveTo(new Vector3(100, 0, 0));
        PlayerLoop.Run(3f);
        a.Die();
        PlayerLoop.Run(1f);
        Assert.Null(ZDOMan.instance.GetZDO(boar.m_uid));
        a.Leave();
        b.Leave();
        DedicatedServer.Stop();

        var lines = Lines();
        var events = Events(lines);
        foreach (var ev in new[] { "start", "equip", "hit", "jump", "died", "build", "unbuild" }) Assert.Contains(ev, events);
        Assert.Equal(2, events.Count(e => e == "join"));
        Assert.Equal(2, events.Count(e => e == "spawn"));
        Assert.Equal(2, events.Count(e => e == "leave"));
        Assert.Contains(lines, l => l.GetProperty("ev").GetString() == "pos" && l.GetProperty("p").GetString() == "bob");
        Assert.Equal("Club", lines.First(l => l.GetProperty("ev").GetString() == "equip").GetProperty("r").GetString());
        Assert.Equal(new[] { 4.0, 6.0 }, lines.Where(l => l.GetProperty("ev").GetString() == "mobhp").Select(l => l.GetProperty("drop").GetDouble()));
        var end = lines.Single(l => l.GetProperty("ev").GetString() == "mobend");
        Assert.True(end.GetProperty("died").GetBoolean());
        Assert.Equal(10.0, end.GetProperty("total").GetDouble());
        Assert.Equal(1, lines.Single(l => l.GetProperty("ev").GetString() == "unbuild").GetProperty("own").GetInt32());
    }

    [Fact]
    public void WithTheSwitchOffNothingIsWritten()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        TestServer.Join("alice").MoveTo(new Vector3(50, 0, 0));
        PlayerLoop.Run(2f);
        DedicatedServer.Stop();
        Assert.False(Directory.Exists(Dir));
    }

    public static TheoryData<string, string> Texts => new()
    {
        { "say \"hi\"", "say \\\"hi\\\"" },
        { "back\\slash", "back\\\\slash" },
        { "a\nb\r\tc", "a\\nb\\r\\tc" },
        { "bell\u0001 del\u007f c1\u0085", "bell\\u0001 del\\u007f c1\\u0085" },
        { "ls\u2028ps\u2029", "ls\\u2028ps\\u2029" },
        { "lone\ud800 pair\ud83d\ude00 é", "lone\\ud800 pair\ud83d\ude00 é" },
    };

    [Theory]
    [MemberData(nameof(Texts), DisableDiscoveryEnumeration = true)]
    public void TextIsEscapedSoEachLineStaysOneJsonObject(string text, string escaped)
    {
        Start();
        TestServer.StartWorld();
        GuardLog.Write(text);
        DedicatedServer.Stop();
        var raw = File.ReadAllText(Path.Combine(Dir, Today + ".jsonl"), Encoding.UTF8);
        Assert.Contains("\"line\":\"" + escaped + "\"}\n", raw);
        Assert.Equal(2, Lines().Count);
    }

    [Fact]
    public void TheDailyCapCountsTheFileOnDiskStopsWritingAndSaysSoOnce()
    {
        Start(("ActivityLog.MaxMegabytes", 0.001), ("ActivityLog.PositionSeconds", 1));
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, Today + ".jsonl"), "{\"ev\":\"earlier\",\"pad\":\"" + new string('x', 1000) + "\"}\n");
        TestServer.StartWorld();
        var a = TestServer.Join("alice");
        for (int i = 1; i <= 5; i++)
        {
            a.MoveTo(new Vector3(i * 3, 0, 0));
            PlayerLoop.Run(1f);
        }
        a.Die();
        PlayerLoop.Run(1f);
        DedicatedServer.Stop();

        Assert.Equal(new[] { "earlier", "start", "cap", "join", "spawn", "died", "leave" }, Events(Lines()));
    }

    [Fact]
    public void SessionsCloseWhenPeersLeaveAndAtShutdownOnce()
    {
        Start();
        TestServer.StartWorld();
        var a = TestServer.Join("alice");
        var b = TestServer.Join("bob");
        PlayerLoop.Run(2f);
        a.Leave();
        ZNet.instance.SaveWorld(true);
        var atLeave = Lines().Count;
        Assert.Equal(("leave", "alice"), (Events(Lines()).Last(), Lines().Last().GetProperty("p").GetString()));
        PlayerLoop.Run(3f);
        DedicatedServer.Stop();

        var lines = Lines();
        Assert.DoesNotContain(lines.Skip(atLeave), l => l.GetProperty("p").GetString() == "alice");
        Assert.Equal(("leave", "bob"), (Events(lines).Last(), lines.Last().GetProperty("p").GetString()));
        Assert.Equal(2, Events(lines).Count(e => e == "leave"));
    }

    [Theory]
    [InlineData(3, new[] { "keep-2", "today" })]
    [InlineData(0, new[] { "keep-2", "old-3", "old-9000", "today" })]
    public void DayFilesOlderThanTheSettingAreRemovedAndNothingElse(int days, string[] keptDays)
    {
        Start(("ActivityLog.Days", days));
        Directory.CreateDirectory(Dir);
        var files = new Dictionary<string, string>
        {
            ["today"] = Today, ["keep-2"] = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd"),
            ["old-3"] = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd"), ["old-9000"] = DateTime.UtcNow.AddDays(-9000).ToString("yyyy-MM-dd"),
        };
        foreach (var day in files.Values) File.WriteAllText(Path.Combine(Dir, day + ".jsonl"), "{}\n");
        File.WriteAllText(Path.Combine(Dir, "2000-01-01.jsonl.bak"), "");
        File.WriteAllText(Path.Combine(Dir, "notes.txt"), "");
        TestServer.StartWorld();
        DedicatedServer.Stop();

        var left = Directory.GetFiles(Dir).Select(Path.GetFileName).ToHashSet();
        Assert.Equal(keptDays.Select(k => files[k] + ".jsonl").Concat(["2000-01-01.jsonl.bak", "notes.txt"]).ToHashSet(), left);
    }
}
