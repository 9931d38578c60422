using System.IO;
using System.Linq;
using UnityEngine;
using Valheim_Serverside.Features;
using Xunit;

[Collection("Server")]
public class WorldIndexTests
{
    static ZDO Place(SimulatedPlayer player, string prefab, float x)
    {
        var zdo = player.NewZDO(prefab, new Vector3(x, 0, x));
        player.SendZDOs(zdo);
        return zdo;
    }

    [Fact]
    public void ListsEachKindAndFollowsMadeAndDestroyedObjectsAtOnce()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var wards = new[] { Place(alice, "guard_stone", 10), Place(alice, "guard_stone", 900) }.Select(z => z.m_uid).ToList();
        var portal = Place(alice, "portal_wood", 20).m_uid;
        var stone = Place(alice, "BossStone_Eikthyr", 30).m_uid;
        var wall = Place(alice, "wood_wall", 11).m_uid;
        var bench = Place(alice, "piece_workbench", 12).m_uid;

        Assert.Equal(wards.OrderBy(i => i), WorldIndex.Wards.OrderBy(i => i));
        Assert.Equal([portal], WorldIndex.Portals);
        Assert.Equal([stone], WorldIndex.BossStones);
        Assert.Equal(wards.Concat([portal, wall, bench]).OrderBy(i => i), WorldIndex.Built.OrderBy(i => i));

        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(wards[0]);
        alice.SendRouted(ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", pkg);
        var third = Place(alice, "guard_stone", 40).m_uid;
        Assert.Equal(new[] { wards[1], third }.OrderBy(i => i), WorldIndex.Wards.OrderBy(i => i));
        Assert.DoesNotContain(wards[0], WorldIndex.Built);
    }

    [Fact]
    public void TheAuditAddsWhatWasMissedAndRemovesWhatIsGone()
    {
        TestServer.LoadPlugin();
        TestServer.StartWorld();
        var alice = TestServer.Join("alice");
        var wall = ZDOMan.instance.GetZDO(Place(alice, "wood_wall", 10).m_uid);
        Assert.Equal([wall.m_uid], WorldIndex.Built);

        // past the hook and the destroy event: one ward made with no prefab yet, the wall taken out quietly
        var ward = ZDOMan.instance.CreateNewZDO(new Vector3(50, 0, 50), 0);
        ward.SetPrefab("guard_stone".GetStableHashCode());
        ZDOMan.instance.m_objectsByID.Remove(wall.m_uid);
        ZDOMan.instance.m_objectsBySector.First(s => s != null && s.Contains(wall)).Remove(wall);
        PlayerLoop.Run(590f, 1f);
        Assert.Empty(WorldIndex.Wards);
        Assert.Equal([wall.m_uid], WorldIndex.Built);

        PlayerLoop.Run(15f, 1f);
        Assert.Equal([ward.m_uid], WorldIndex.Wards);
        Assert.Equal([ward.m_uid], WorldIndex.Built);
        var log = File.ReadAllText(Path.Combine(TestServer.Folder, "BepInEx", "LogOutput.log"));
        Assert.Contains("ward(s): 1 not in the index, 0 in it of no such object", log);
        Assert.Contains("object(s) that can have a builder: 1 not in the index, 1 in it of no such object", log);
    }
}
