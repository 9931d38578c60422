using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valheim_Serverside.PluginConfiguration;
using Xunit;

[Collection("Server")]
public class DvergrTradeTests
{
    const string Chest = "TreasureChest_dvergrtown";

    /// <summary>A fresh world with a dwarf camp, and a player beside it once the camp's stand is up (a ward scan starts every 30 s and takes 2).</summary>
    static (SimulatedPlayer player, Vector3 ward, ZDOID chest) Camp(params (string, object)[] settings)
    {
        TestServer.LoadPlugin([("DvergrTrade.Enabled", true), .. settings]);
        TestServer.StartWorld();
        var ward = ZoneSystem.instance.PlaceLocation("Mistlands_DvergrCamp", new Vector3(100f, 0f, 100f));
        var player = TestServer.Join("alice", ward + new Vector3(10f, 0f, 0f));
        for (int frames = 0; frames < 1400 && (player.Nearest(Chest) == null || player.Nearest("sign") == null); frames++) PlayerLoop.Step(0.05f);
        return (player, ward, player.Nearest(Chest)?.m_uid ?? ZDOID.None);
    }

    /// <summary>Opens the chest, puts the items in, closes it, and waits until the server has weighed it.</summary>
    static void Put(SimulatedPlayer player, ZDOID chest, params (string, int)[] items)
    {
        Assert.True(player.OpenContainer(chest));
        PlayerLoop.Step(0.05f);
        player.CloseContainer(chest, items);
        PlayerLoop.Run(11f);
    }

    [Fact]
    public void AStandAppearsByTheWardAndThePriceInItsChestIsSwappedForTheReward()
    {
        var (alice, ward, chest) = Camp();
        var sign = alice.Nearest("sign");
        Assert.True((alice.m_zdos[chest].GetPosition() - ward).magnitude < 6f);
        Assert.True((sign.GetPosition() - ward).magnitude < 6f);
        Assert.Contains("5×\u00A0Stone + 2×\u00A0Wood: 10×\u00A0Coins", sign.GetString(ZDOVars.s_text));

        Put(alice, chest, ("Stone", 8), ("Wood", 2));
        Assert.Equal(new Dictionary<string, int> { ["Stone"] = 3, ["Coins"] = 10 }, alice.ContainerItems(chest));
        Assert.Contains("You paid 5×\u00A0$item_stone, 2×\u00A0$item_wood and got 10×\u00A0$item_coins", Said(alice));
    }

    /// <summary>Everything the player was shown, lines joined by spaces.</summary>
    static string Said(SimulatedPlayer player) => string.Join(" | ", player.Messages().Select(m => m.text.Replace("\n", " ")));

    static (string, int)[] Items(string list) =>
        list.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(i => (i.Split(':')[0], int.Parse(i.Split(':')[1]))).ToArray();

    [Theory]
    [InlineData("Stone:2+Stone:3>Coins, Coins:100>Ward:1.5", "", "5× Stone: 1× Coins|100× Coins: ward off for 1.5 h")]
    [InlineData("Stone:5>Coins:1, Stone:2+Wood>Coins:3, Wood:2>Coins:4", "German", "5× Stein: 1× Münzen|2× Holz: 4× Münzen")]
    [InlineData("Stone:0>Coins, Gold:1>Coins, Stone>Gold, Stone>Ward, Stone>Ward:-2, Stone:5 Coins:1, Stone:x>Coins", "", "")]
    public void OffersAreParsedAndListedOnTheSign(string offers, string language, string lines)
    {
        var (alice, _, _) = Camp(("DvergrTrade.Offers", offers), ("DvergrTrade.SignLanguage", language));
        var text = alice.Nearest("sign").GetString(ZDOVars.s_text).RemoveRichTextTags().Replace('\u00A0', ' ');
        Assert.Equal(("Dvergr trade|" + lines).TrimEnd('|'), text.Replace('\n', '|'));
    }

    [Theory]
    [InlineData("Stone:12 Wood:4", "Stone:2 Coins:20", "You paid 10× $item_stone, 4× $item_wood and got 20× $item_coins")]
    [InlineData("Stone:3", "Stone:3", "Still missing: 2× $item_stone, 2× $item_wood")]
    [InlineData("Stone:350 Wood:50", "Stone:350 Wood:50", "No room in the chest for 10× $item_coins")]
    public void AChestIsWeighedAgainstTheOffers(string put, string left, string said)
    {
        var (alice, _, chest) = Camp();
        Put(alice, chest, Items(put));
        Assert.Equal(Items(left).ToDictionary(i => i.Item1, i => i.Item2), alice.ContainerItems(chest));
        Assert.Contains(said, Said(alice).Replace('\u00A0', ' '));
    }

    [Fact]
    public void AWardOffOfferSwitchesTheWardOffUpToTheCapWhileItNeitherProtectsNorTakesDamageNorAngersItsDvergrs()
    {
        var (alice, ward, chest) = Camp();
        var wardId = alice.Nearest("dverger_guardstone").m_uid;
        var dvergr = ZDOMan.instance.GetZDO(alice.Nearest("Dverger").m_uid);
        void Hit() => alice.SendRouted(ZNet.GetUID(), wardId, "RPC_Damage", new HitData { m_damage = { m_blunt = 50f } });
        void Anger() => alice.SendRouted(ZNet.GetUID(), dvergr.m_uid, "SetAggravated", true, 2);
        Anger();
        Assert.True(dvergr.GetBool(ZDOVars.s_aggravated));

        Put(alice, chest, ("Coins", 100));
        Assert.Contains("The ward is off for 24 h", Said(alice));
        Assert.False(dvergr.GetBool(ZDOVars.s_aggravated));
        Assert.False(PrivateArea.CheckInPrivateArea(ward));
        Hit();
        Anger();
        Assert.Equal(1000f, ZDOMan.instance.GetZDO(wardId).GetFloat(ZDOVars.s_health, 1000f));
        Assert.False(dvergr.GetBool(ZDOVars.s_aggravated));

        Put(alice, chest, ("Coins", 800));
        Assert.Equal(new Dictionary<string, int> { ["Coins"] = 200 }, alice.ContainerItems(chest));
        Assert.Contains("at most 168 h", Said(alice));

        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 169 * 3600);
        PlayerLoop.Run(3f);
        Assert.Contains("The ward is on again", Said(alice));
        Assert.True(PrivateArea.CheckInPrivateArea(ward));
        Hit();
        Anger();
        Assert.Equal(950f, ZDOMan.instance.GetZDO(wardId).GetFloat(ZDOVars.s_health, 1000f));
        Assert.True(dvergr.GetBool(ZDOVars.s_aggravated));
    }

    [Fact]
    public void TheChestCannotBeOpenedJustAfterTheServerWroteIt()
    {
        var (alice, _, chest) = Camp();
        Assert.True(alice.OpenContainer(chest));
        PlayerLoop.Step(0.05f);
        alice.CloseContainer(chest, ("Stone", 5), ("Wood", 2));
        for (int frames = 0; frames < 200 && !alice.ContainerItems(chest).ContainsKey("Coins"); frames++) PlayerLoop.Step(0.05f);
        Assert.False(alice.OpenContainer(chest));
        PlayerLoop.Run(2.5f);
        Assert.True(alice.OpenContainer(chest));
    }
}
