using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class WebMapTests
{
    static string Dir => Path.Combine(TestServer.Folder, "saves", "worlds_local", "TestWorld.webmap");

    /// <summary>The feature's state lives as long as the process, as on a server; a new start here is a new process there.</summary>
    static void Fresh()
    {
        foreach (var f in typeof(WebMap).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            if (f.IsInitOnly) (f.GetValue(null) as System.Collections.IDictionary)?.Clear();
            else if (!f.IsLiteral && f.Name != "s_jobs") f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
    }

    static void Start(params (string, object)[] settings)
    {
        TestServer.LoadPlugin([("WebMap.Enabled", true), .. settings]);
        Fresh();
        TestServer.StartWorld();
    }

    static void Restart()
    {
        DedicatedServer.Stop(true);
        Fresh();
        TestServer.StartWorld();
    }

    /// <summary>Waits until the writer has done every job queued so far.</summary>
    static void Written() => typeof(WebMap).GetMethod("Drain", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [10f]);

    static JsonElement Json(string path) { Written(); return JsonDocument.Parse(File.ReadAllText(path)).RootElement; }

    static string[] Index(string account) =>
        File.ReadAllLines(Path.Combine(Dir, "explored", "index.tsv")).Single(l => l.StartsWith(account + "\t")).Split('\t');

    static byte[] Mask(string account)
    {
        using var gz = new GZipStream(File.OpenRead(Path.Combine(Dir, "explored", account + ".bin")), CompressionMode.Decompress);
        using var bytes = new MemoryStream();
        gz.CopyTo(bytes);
        return bytes.ToArray();
    }

    static bool Explored(byte[] mask, int x, int z) => (mask[(z * 2048 + x) >> 3] & (1 << ((z * 2048 + x) & 7))) != 0;

    static ZDO Build(SimulatedPlayer player, string prefab, float x, float z, string tag = null)
    {
        var zdo = player.NewZDO(prefab, new Vector3(x, 0, z));
        zdo.Set(ZDOVars.s_creator, player.m_playerID);
        if (tag != null) zdo.Set(ZDOVars.s_tag, tag);
        player.SendZDOs(zdo);
        return zdo;
    }

    [Fact]
    public void PublishesPlayersPortalsBasesAndPlacesAndKeepsEachAccountsExploredCellsAcrossRestarts()
    {
        Start(("WebMap.Interval", 5), ("WebMap.PortalPrefix", "pub"), ("WebMap.BaseMinPieces", 3));
        var alice = TestServer.Join("alice");
        var bob = TestServer.Join("bob");
        Build(alice, "portal_wood", 100, 100, "pub_home");
        Build(bob, "portal_wood", -200, 50, "secret");
        foreach (var x in new[] { 10, 20, 30 }) Build(alice, "wood_wall", x, 10);
        Build(bob, "wood_wall", 500, 500);
        bob.ShowPosition(false);
        ZoneSystem.instance.PlaceLocation("Mistlands_DvergrCamp", new Vector3(-640, 0, 900));
        for (var i = 1; i <= 3; i++)
        {
            alice.MoveTo(new Vector3(i * 120, 40, 0));
            bob.MoveTo(new Vector3(0, 40, -i * 120));
            PlayerLoop.Run(2.5f);
        }
        PlayerLoop.Run(300f, 1f);

        var live = Json(Path.Combine(Dir, "public", "live.json"));
        Assert.Equal(2, live.GetProperty("online").GetInt32());
        var player = Assert.Single(live.GetProperty("players").EnumerateArray());
        Assert.Equal("alice", player.GetProperty("n").GetString());
        Assert.Equal(360, player.GetProperty("x").GetSingle());
        Assert.Equal("pub_home", Assert.Single(live.GetProperty("portals").EnumerateArray()).GetProperty("t").GetString());
        var @base = Assert.Single(live.GetProperty("bases").GetProperty("cells").EnumerateArray());
        Assert.Equal((0, 0, 3), (@base.GetProperty("i").GetInt32(), @base.GetProperty("j").GetInt32(), @base.GetProperty("n").GetInt32()));
        var place = Json(Path.Combine(Dir, "places.json")).GetProperty("places").EnumerateArray().Single(p => p.GetProperty("n").GetString() != "StartTemple");
        Assert.Equal(("Mistlands_DvergrCamp", -640, 900), (place.GetProperty("n").GetString(), place.GetProperty("x").GetInt32(), place.GetProperty("z").GetInt32()));

        ZNet.instance.SaveWorld(true);
        var aliceCells = int.Parse(Index("host-alice")[2]);
        Assert.Equal("bob", Index("host-bob")[1]);
        Assert.True(Explored(Mask("host-alice"), 1024 + 30, 1024));
        Assert.False(Explored(Mask("host-alice"), 1024, 1024 - 30));
        Assert.True(Explored(Mask("host-bob"), 1024, 1024 - 30));

        Restart();
        alice = TestServer.Join("alice", new Vector3(-600, 40, 0));
        PlayerLoop.Run(3f);
        DedicatedServer.Stop(true);
        var mask = Mask("host-alice");
        Assert.True(Explored(mask, 1024 + 30, 1024) && Explored(mask, 1024 - 50, 1024));
        Assert.True(int.Parse(Index("host-alice")[2]) > aliceCells);
        Assert.Contains("Web map: written before the world is saved or the server stops: 1 explored map(s)", File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log")));
    }

    static int Disc(int r) => Enumerable.Range(-r, 2 * r + 1).Sum(dz => Enumerable.Range(-r, 2 * r + 1).Count(dx => dx * dx + dz * dz <= r * r));

    [Theory]
    [InlineData(100f, 600f, 0f, 9)]     // ceil(100 / 12) cells round the cell (1074, 1024)
    [InlineData(0f, 0f, 0f, 1)]         // at least one cell
    public void MarksTheCellsWithinTheExploreRadius(float radius, float x, float z, int cells)
    {
        Start(("WebMap.ExploreRadius", radius));
        TestServer.Join("alice", new Vector3(x, 40, z));
        PlayerLoop.Run(2.5f);
        ZNet.instance.SaveWorld(true);

        var mask = Mask("host-alice");
        int cx = 1024 + (int)(x / 12), cz = 1024 + (int)(z / 12);
        Assert.Equal(Disc(cells), mask.Sum(b => System.Numerics.BitOperations.PopCount(b)));
        Assert.Equal(Disc(cells).ToString(), Index("host-alice")[2]);
        Assert.True(Explored(mask, cx + cells, cz) && Explored(mask, cx, cz - cells));
        Assert.False(Explored(mask, cx + cells + 1, cz) || Explored(mask, cx + cells, cz + 1));
    }

    [Fact]
    public void AnUnreadableMaskStartsAgainAMaskWithoutAnIndexLineIsCountedAndAnUnusableFolderIsReported()
    {
        Start();
        TestServer.Join("alice");
        TestServer.Join("bob");
        PlayerLoop.Run(2.5f);
        DedicatedServer.Stop(true);
        var explored = Path.Combine(Dir, "explored");
        File.WriteAllText(Path.Combine(explored, "host-alice.bin"), "not a mask");
        File.WriteAllLines(Path.Combine(explored, "index.tsv"), File.ReadAllLines(Path.Combine(explored, "index.tsv")).Where(l => !l.StartsWith("host-bob")));

        Fresh();
        TestServer.StartWorld();
        TestServer.Join("alice", new Vector3(1200, 40, 0));
        PlayerLoop.Run(2.5f);
        DedicatedServer.Stop(true);
        Assert.True(File.Exists(Path.Combine(explored, "host-alice.bin.bad")));
        Assert.Equal(Disc(9).ToString(), Index("host-alice")[2]);
        Assert.False(Explored(Mask("host-alice"), 1024, 1024));
        Assert.Equal(Disc(9).ToString(), Index("host-bob")[2]);
        var log = File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log"));
        Assert.Contains("host-alice.bin cannot be read", log);

        var file = Path.Combine(TestServer.Folder, "a-file");
        File.WriteAllText(file, "");
        Start(("WebMap.Directory", Path.Combine(file, "webmap")));
        var carol = TestServer.Join("carol");
        PlayerLoop.Run(3f);
        Assert.True(carol.Joined);
        Assert.Contains("Web map: the folders cannot be used", File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log")));
    }

    [Theory]
    [InlineData(64, 2, "0,0 10,50 -10,-10 -1,-60 100,0", "-1,-1,2 0,0,2")]
    [InlineData(64, 3, "0,0 10,50", "")]
    public void BasesAreSquaresOfTheCellSizeWithAtLeastTheMinimumPiecesThatHaveABuilder(int cell, int min, string pieces, string bases)
    {
        Start(("WebMap.BaseCell", cell), ("WebMap.BaseMinPieces", min));
        var alice = TestServer.Join("alice");
        foreach (var p in pieces.Split(' ').Select(p => p.Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray()))
            Build(alice, "wood_wall", p[0], p[1]);
        alice.SendZDOs(alice.NewZDO("wood_wall", Vector3.zero));   // no builder: not counted
        PlayerLoop.Run(300f, 1f);

        var cells = Json(Path.Combine(Dir, "public", "live.json")).GetProperty("bases").GetProperty("cells").EnumerateArray()
            .Select(c => $"{c.GetProperty("i")},{c.GetProperty("j")},{c.GetProperty("n")}");
        Assert.Equal(bases, string.Join(" ", cells));
    }
}
