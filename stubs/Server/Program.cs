/*
 * The stand-in dedicated server. Its working folder stands for the game's folder (BepInEx/config
 * and BepInEx/LogOutput.log are under it). It loads the plugin through the stand-in loader, parses
 * the game's own arguments (-name, -world, -password, -public, -savedir), starts or loads the
 * world, steps frames at real pace and runs console lines from standard input: `save` saves the
 * world, `quit` or the end of input saves and shuts down, a registered command runs and shows its
 * answer. `join NAME [HOST]` and `leave NAME` bring simulated players in and out; `move NAME X Y Z`,
 * `hit NAME TARGET` (NAME's attack on TARGET) and `die NAME` play what their games send. `hit NAME
 * PREFAB [DAMAGE]` has a player hit the world's first object of that prefab (making one when there
 * is none), `stall NAME` backs up (or frees) a player's connection, and the calls a player's game is
 * sent on objects are shown by their registered name (else their hash); the Steam listing's player
 * maximum is shown at the start. `place` (a piece with its builder, a ward switched on), `remove` and
 * `sneak` make and take away objects, `open NAME PREFAB` asks to open a chest, `index` and
 * `whois` show what the plugin's world index and character guard hold, `guardlog TEXT` writes a
 * line to its guard log; `hide NAME` has a player hide (or show) its position on the map.
 * `camp X Z [LOCATION]` places a dwarf camp; `open NAME` and `close NAME [ITEM:COUNT ...]` have a
 * player open the nearest trade chest and close it with those items put in; `messages NAME` prints
 * what the player was shown. `equip NAME ITEM` puts an item in a player's right hand, and `attack NAME
 * PREFAB DAMAGE` has a player slash the world's first creature of that prefab (the server making one
 * near the player when there is none).
 * `rpc NAME METHOD [char] [TEXT]` has NAME send a routed call to
 * everybody, on its character when `char` is given, with TEXT as its one parameter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using Valheim_Serverside.Features;

Chainloader.Load(Assembly.Load("Valheim_Serverside"));
if (!FejdStartup.ParseServerArguments())
{
    ZLog.LogError(FejdStartup.s_error);
    return 1;
}
DedicatedServer.Start(FejdStartup.s_worldName, FejdStartup.s_saveDir ?? "saves");
Console.WriteLine($"Steam listing: {Steamworks.SteamGameServer.MaxPlayerCount} players at most");

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var players = new Dictionary<string, SimulatedPlayer>(StringComparer.OrdinalIgnoreCase);
var shown = new Dictionary<SimulatedPlayer, int>();
var console = new Terminal();
const float Frame = 0.05f;
var clock = Stopwatch.StartNew();
double stepped = 0;
while (true)
{
    while (stepped < clock.Elapsed.TotalSeconds)
    {
        PlayerLoop.Step(Frame);
        stepped += Frame;
    }
    foreach (var p in players.Values)
        for (int n = shown.GetValueOrDefault(p); n < p.m_routed.Count; shown[p] = ++n)
            if (p.m_routed[n] is { m_targetZDO: var on } call && !on.IsNone())
                Console.WriteLine($"{p.m_name}'s game was sent {ZRoutedRpc.s_names.GetValueOrDefault(call.m_methodHash, call.m_methodHash.ToString())} on {on} by {(call.m_senderPeerID == ZNet.GetUID() ? "the server" : call.m_senderPeerID)}");
            else if (p.m_routed[n].m_methodHash == "ShowMessage".GetStableHashCode())
            {
                var message = p.m_routed[n].m_parameters;
                message.SetPos(4);
                Console.WriteLine($"{p.m_name} is shown: {message.ReadString().Replace('\n', ' ')}");
            }
    if (!lines.TryTake(out var line, (int)Math.Max(1, (stepped - clock.Elapsed.TotalSeconds) * 1000)))
    {
        if (lines.IsCompleted) break;
        continue;
    }
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0].ToLowerInvariant())
    {
        case "quit": goto end;
        case "save": ZNet.instance.SaveWorld(true); break;
        case "join" when words.Length > 1:
            var player = SimulatedPlayer.Join(words[1], words.Length > 2 ? words[2] : "host-" + words[1], Vector3.zero, FejdStartup.s_password);
            if (player.Joined) players[words[1]] = player;
            else Console.WriteLine($"{words[1]} was refused: {player.m_error}");
            break;
        case "camp" when words.Length > 2:
            var camp = ZoneSystem.instance.PlaceLocation(words.Length > 3 ? words[3] : "Mistlands_DvergrCamp", new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture)));
            Console.WriteLine($"camp placed at {camp}");
            break;
        case "open" when words.Length == 2 && players.TryGetValue(words[1], out var opener):
            var chest = opener.Nearest("TreasureChest_dvergrtown");
            Console.WriteLine(chest != null && opener.OpenContainer(chest.m_uid) ? $"{words[1]} opened the chest at {chest.GetPosition()}" : $"{words[1]} cannot open a chest");
            break;
        case "close" when words.Length > 1 && players.TryGetValue(words[1], out var closer) && closer.Nearest("TreasureChest_dvergrtown") is { } closed:
            closer.CloseContainer(closed.m_uid, words[2..].Select(w => (w.Split(':')[0], int.Parse(w.Split(':')[1]))).ToArray());
            Console.WriteLine($"{words[1]} closed the chest with {string.Join(" ", words[2..])}");
            break;
        case "messages" when words.Length > 1 && players.TryGetValue(words[1], out var reader):
            foreach (var (type, text) in reader.Messages()) Console.WriteLine($"{words[1]} was shown ({type}): {text.Replace("\n", " ")}");
            break;
        case "rpc" when words.Length > 2 && players.TryGetValue(words[1], out var sender):
            bool onCharacter = words.Length > 3 && words[3] == "char";
            var payload = string.Join(' ', words.Skip(onCharacter ? 4 : 3));
            sender.SendRouted(ZRoutedRpc.Everybody, onCharacter ? sender.m_character.m_uid : ZDOID.None, words[2], payload.Length > 0 ? [payload] : []);
            break;
        case "leave" when words.Length > 1 && players.Remove(words[1], out var leaving): leaving.Leave(); break;
        case "move" when words.Length > 4 && players.TryGetValue(words[1], out var mover):
            mover.MoveTo(new Vector3(float.Parse(words[2]), float.Parse(words[3]), float.Parse(words[4])));
            break;
        case "hit" when words.Length > 2 && players.TryGetValue(words[1], out var by) && players.TryGetValue(words[2], out var victim):
            by.SendRouted(victim.m_uid, victim.m_character.m_uid, "RPC_Damage", new HitData { m_attacker = by.m_character.m_uid, m_hitType = HitData.HitType.PlayerHit, m_damage = { m_slash = 30f } });
            break;
        case "hit" when words.Length > 2 && players.TryGetValue(words[1], out var attacker):
            int hash = words[2].GetStableHashCode();
            var target = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == hash) ?? ZDOMan.instance.CreateNewZDO(attacker.m_character.GetPosition(), hash);
            ZNetScene.instance.CreateDestroyObjects();
            var view = ZNetScene.instance.FindInstance(target);
            float damage = words.Length > 3 ? float.Parse(words[3]) : 10f;
            var hit = new HitData { m_damage = { m_chop = damage, m_pickaxe = damage }, m_attacker = attacker.m_character.m_uid };
            if (!view) Console.WriteLine("no such prefab: " + words[2]);
            else if (view.GetComponent<MineRock>()) attacker.SendRouted(ZRoutedRpc.Everybody, target.m_uid, "Hit", hit, 0);
            else attacker.SendRouted(ZRoutedRpc.Everybody, target.m_uid, "RPC_Damage", view.GetComponent<MineRock5>() ? [hit, 0] : [hit]);
            break;
        case "stall" when players.TryGetValue(words.ElementAtOrDefault(1) ?? "", out var stalled):
            stalled.m_sendQueueSize = stalled.m_sendQueueSize == 0 ? 1 << 20 : 0;
            Console.WriteLine($"{stalled.m_name}'s connection is {(stalled.m_sendQueueSize == 0 ? "free" : "backed up")}");
            break;
        case "die" when words.Length > 1 && players.TryGetValue(words[1], out var dying): dying.Die(); break;
        case "hide" when words.Length > 1 && players.TryGetValue(words[1], out var hider):
            hider.ShowPosition(!hider.m_publicPosition);
            Console.WriteLine($"{hider.m_name} {(hider.m_publicPosition ? "shows" : "hides")} its position");
            break;
        // place NAME PREFAB X Z [TAG]: the player builds an object (TAG: a portal's name); remove NAME USER:ID: the player asks for one to be destroyed
        case "place" when words.Length > 4 && players.TryGetValue(words[1], out var builder):
            var placed = builder.NewZDO(words[2], new Vector3(float.Parse(words[3]), 0, float.Parse(words[4])));
            if (ZNetScene.instance.GetPrefab(words[2])?.GetComponent<Piece>() != null) placed.Set(ZDOVars.s_creator, builder.m_playerID);
            if (ZNetScene.instance.GetPrefab(words[2])?.GetComponent<PrivateArea>() != null) { placed.Set(ZDOVars.s_creatorName, builder.m_name); placed.Set(ZDOVars.s_enabled, true); }
            if (words.Length > 5) placed.Set(ZDOVars.s_tag, words[5]);
            builder.SendZDOs(placed);
            Console.WriteLine($"placed {words[2]} {placed.m_uid}");
            break;
        // open NAME PREFAB: the player asks to open the world's first object of that prefab
        case "open" when words.Length > 2 && players.TryGetValue(words[1], out var opener) && ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == words[2].GetStableHashCode()) is { } box:
            opener.SendRouted(ZRoutedRpc.Everybody, box.m_uid, "RPC_RequestOpen", opener.m_playerID);
            break;
        case "remove" when words.Length > 2 && players.TryGetValue(words[1], out var remover):
            var ids = new ZPackage();
            ids.Write(1);
            ids.Write(new ZDOID(long.Parse(words[2].Split(':')[0]), uint.Parse(words[2].Split(':')[1])));
            remover.SendRouted(ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", ids);
            break;
        // rename NAME USER:ID TAG, unbuild NAME USER:ID: the player renames a portal, takes a piece down (routed calls on it)
        case "rename" when words.Length > 3 && players.TryGetValue(words[1], out var renamer):
            renamer.SendRouted(ZRoutedRpc.Everybody, Id(words[2]), "RPC_SetTag", words[3]);
            break;
        case "unbuild" when words.Length > 2 && players.TryGetValue(words[1], out var unbuilder):
            unbuilder.SendRouted(ZRoutedRpc.Everybody, Id(words[2]), "RPC_Remove");
            break;
        // permit NAME USER:ID OTHER: the player's game puts OTHER on its ward's list; seen NAME USER:ID: the object as NAME's game was last sent it
        case "permit" when words.Length > 3 && players.TryGetValue(words[1], out var warder) && players.TryGetValue(words[3], out var other):
            var ward = warder.Edit(Id(words[2]));
            int slots = ward.GetInt(ZDOVars.s_permitted);
            ward.Set(("pu_id" + slots).GetStableHashCode(), other.m_playerID);
            ward.Set(ZDOVars.s_permitted, slots + 1);
            warder.SendZDOs(ward);
            break;
        case "seen" when words.Length > 2 && players.TryGetValue(words[1], out var seer):
            var copy = seer.m_zdos.GetValueOrDefault(Id(words[2]));
            Console.WriteLine(copy == null ? $"{seer.m_name}'s game has no {words[2]}" : $"{seer.m_name}'s game has {words[2]} named '{copy.GetString(ZDOVars.s_tag)}', connected to {copy.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)}"
                + $"; last message: {seer.Messages().LastOrDefault().text ?? "none"}");
            break;
        // drop NAME ITEM X Z QUALITY: the player's game drops an item of that quality
        case "drop" when words.Length > 5 && players.TryGetValue(words[1], out var dropper):
            var dropped = dropper.NewZDO(words[2], new Vector3(float.Parse(words[3]), 0, float.Parse(words[4])));
            dropped.Set(ZDOVars.s_quality, int.Parse(words[5]));
            dropper.SendZDOs(dropped);
            Console.WriteLine($"dropped {words[2]} {dropped.m_uid}");
            break;
        // sneak PREFAB X Z: an object put into the store past the methods that report new objects
        case "sneak" when words.Length > 3:
            var sneaked = ZDOMan.instance.CreateNewZDO(new Vector3(float.Parse(words[2]), 0, float.Parse(words[3])), 0);
            sneaked.SetPrefab(words[1].GetStableHashCode());
            Console.WriteLine($"sneaked {words[1]} {sneaked.m_uid}");
            break;
        // index: the plugin's world index; whois ID: what its character guard knows of a player id
        case "index":
            Console.WriteLine($"wards: {string.Join(" ", WorldIndex.Wards)}; portals: {string.Join(" ", WorldIndex.Portals)}; boss stones: {string.Join(" ", WorldIndex.BossStones)}; built: {string.Join(" ", WorldIndex.Built)}");
            break;
        case "guardlog" when words.Length > 1: GuardLog.Write(line.Substring(line.IndexOf(' ') + 1)); break;
        case "whois" when words.Length > 1 && long.TryParse(words[1], out var playerId):
            var online = ZNet.instance.GetConnectedPeers().FirstOrDefault(p => ZDOMan.instance.GetZDO(p.m_characterID)?.GetLong(ZDOVars.s_playerID) == playerId);
            Console.WriteLine($"{playerId}: account {CharacterGuard.AccountOf(playerId) ?? "unknown"}, name {CharacterGuard.NameOfCharacter(playerId) ?? "unknown"}"
                + (online != null ? $", online, brand new: {CharacterGuard.IsBrandNew(online, ZDOMan.instance.GetZDO(online.m_characterID), playerId)}" : ""));
            break;
        case "equip" when words.Length > 2 && players.TryGetValue(words[1], out var equipper):
            equipper.m_character.Set(ZDOVars.s_rightItem, words[2].GetStableHashCode());
            equipper.SendZDOs(equipper.m_character);
            break;
        case "attack" when words.Length > 3 && players.TryGetValue(words[1], out var slasher):
            int kind = words[2].GetStableHashCode();
            var creature = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == kind) ?? ZDOMan.instance.CreateNewZDO(slasher.m_character.GetPosition() + new Vector3(3, 0, 3), kind);
            ZNetScene.instance.CreateDestroyObjects();
            slasher.Hit(creature.m_uid, float.Parse(words[3]));
            break;
        default:
            if (!console.TryRunCommand(line)) Console.WriteLine("unknown command: " + words[0]);
            break;
    }
}
end:
DedicatedServer.Stop();
Application.Quit();
return 0;

static ZDOID Id(string word) => new(long.Parse(word.Split(':')[0]), uint.Parse(word.Split(':')[1]));
