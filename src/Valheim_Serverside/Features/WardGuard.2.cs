using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FeaturesLib;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    /// <summary>Holds the players to the list of a ward, on the server.
    ///
    /// A ward is an object with a <see cref="PrivateArea"/> of the players' faction on it. Someone who is
    /// neither its creator nor on its list may not hit, take down or repair a piece inside it, and may not
    /// use the gated interactions (containers, doors, crops, stations, stands, beds, map tables) there.
    /// Besides that, RPCs sent under another sender's id are dropped, requests to destroy objects owned by
    /// somebody else are cut down, and the number of wards a player may have switched on can be limited.
    /// Each of these can be off, only logged, or on.
    /// </summary>
    public class WardGuard : IFeature
    {
        public bool FeatureEnabled() => PluginConfiguration.Configuration.wardGuardEnabled.Value;

        public enum Mode
        {
            Off = 0,
            LogOnly = 1,
            On = 2
        }

        // --- Gating -------------------------------------------------------------------------------

        private static readonly int s_damage = "RPC_Damage".GetStableHashCode();
        private static readonly int s_remove = "RPC_Remove".GetStableHashCode();
        private static readonly int s_repair = "RPC_Repair".GetStableHashCode();
        private static readonly int s_toggleEnabled = "ToggleEnabled".GetStableHashCode();
        private static readonly int s_togglePermitted = "TogglePermitted".GetStableHashCode();
        private static readonly int s_destroy = "DestroyZDO".GetStableHashCode();
        private static readonly int s_player = "Player".GetStableHashCode();

        private static readonly Dictionary<int, HashSet<int>> s_gate = new Dictionary<int, HashSet<int>>();
        private static readonly Dictionary<int, string> s_answer = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        /// <summary>Records that a request with one of these methods is held to the ward's list on an
        /// object of that prefab.</summary>
        private static void Gate(int prefab, params string[] methods)
        {
            foreach (string method in methods)
            {
                int hash = method.GetStableHashCode();
                if (!s_gate.TryGetValue(hash, out HashSet<int> prefabs)) s_gate[hash] = prefabs = new HashSet<int>();
                prefabs.Add(prefab);
                s_names[hash] = method;
            }
        }

        /// <summary>The prefabs that count as a ward, with their radius; null until the prefab list has
        /// been read.</summary>
        private static Dictionary<int, float> s_wardRadius;

        /// <summary>Every placed ward, read from the object table every five seconds.</summary>
        private static List<ZDOID> s_wardIds;
        private static float s_nextScan;

        /// <summary>Whether the lookups can be made: the ward prefabs are read once the scene has its
        /// prefabs, and the placed wards are looked for again when that is due.</summary>
        private static bool Ready()
        {
            if (s_wardRadius == null && ZNetScene.instance && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0) Build();
            if (s_wardRadius == null || ZDOMan.instance == null) return false;
            if (s_wardIds == null || Time.time >= s_nextScan) Scan();
            return true;
        }

        private static void Build()
        {
            Dictionary<int, float> wards = new Dictionary<int, float>();
            int gated = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab || !prefab.GetComponent<ZNetView>()) continue;
                int hash = prefab.name.GetStableHashCode();
                PrivateArea area = prefab.GetComponent<PrivateArea>();
                if (area && area.m_ownerFaction == Character.Faction.Players) wards[hash] = area.m_radius;

                Container container = prefab.GetComponent<Container>();
                if (container && container.m_checkGuardStone) { Gate(hash, "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll"); gated++; }
                Door door = prefab.GetComponent<Door>();
                if (door && door.m_checkGuardStone) { Gate(hash, "UseDoor"); gated++; }
                Plant plant = prefab.GetComponent<Plant>();
                if (plant && plant.m_grownPrefabs != null)
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown && grown.GetComponent<Pickable>()) Gate(grown.name.GetStableHashCode(), "RPC_Pick");
                if (prefab.GetComponent<Piece>())
                {
                    if (prefab.GetComponent<Smelter>()) { Gate(hash, "RPC_EmptyProcessed"); gated++; }
                    if (prefab.GetComponent<CookingStation>()) { Gate(hash, "RPC_RemoveDoneItem"); gated++; }
                    if (prefab.GetComponent<Fireplace>()) { Gate(hash, "RPC_ToggleOn"); gated++; }
                    if (prefab.GetComponent<Fermenter>()) { Gate(hash, "RPC_Tap"); gated++; }
                    if (prefab.GetComponent<Beehive>() || prefab.GetComponent<SapCollector>()) { Gate(hash, "RPC_Extract"); gated++; }
                    if (prefab.GetComponent<Incinerator>()) { Gate(hash, "RPC_RequestIncinerate"); gated++; }
                    if (prefab.GetComponent<ItemStand>()) { Gate(hash, "RPC_DropItem", "RPC_DestroyAttachment", "RPC_RequestOwn"); gated++; }
                    if (prefab.GetComponent<ArmorStand>()) { Gate(hash, "RPC_DropItem", "RPC_DropItemByName", "RPC_DestroyAttachment", "RPC_SetPose", "RPC_RequestOwn"); gated++; }
                    if (prefab.GetComponent<Bed>()) { Gate(hash, "SetOwner"); gated++; }
                    if (prefab.GetComponent<MapTable>()) { Gate(hash, "MapData"); gated++; }
                }
            }
            // What a refused container request is answered with, so the client is not left waiting.
            s_answer["RPC_RequestOpen".GetStableHashCode()] = "RPC_OpenResponse";
            s_answer["RPC_RequestStack".GetStableHashCode()] = "RPC_StackResponse";
            s_answer["RPC_RequestTakeAll".GetStableHashCode()] = "RPC_TakeAllResponse";
            s_wardRadius = wards;

            ServersidePlugin.logger.LogInfo(
                $"Ward guard: structures {PluginConfiguration.Configuration.wardGuardStructures.Value}, interactions {PluginConfiguration.Configuration.wardGuardInteractions.Value}, " +
                $"spoofing {PluginConfiguration.Configuration.wardGuardSpoofing.Value}, destroy requests {PluginConfiguration.Configuration.wardGuardDestroyRequests.Value}. " +
                $"Wards: {string.Join(", ", wards.Select(kv => $"{ZNetScene.instance.GetPrefab(kv.Key).name} {kv.Value:0.#} m"))}; " +
                $"{s_gate.Count} kinds of request on {s_gate.Values.SelectMany(s => s).Distinct().Count()} prefab(s) ({gated} component(s)) are held to the ward's list.");
        }

        private static void Scan()
        {
            s_nextScan = Time.time + 5f;
            Stopwatch scanClock = Stopwatch.StartNew();
            List<ZDOID> ids = new List<ZDOID>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                if (s_wardRadius.ContainsKey(zdo.GetPrefab())) ids.Add(zdo.m_uid);
            s_wardIds = ids;
            if (!s_scanLogged || scanClock.ElapsedMilliseconds > 40 && Rate("slowscan", 600f))
            {
                s_scanLogged = true;
                ServersidePlugin.logger.LogInfo(
                    $"Ward guard: {ids.Count} ward(s) among {ZDOMan.instance.m_objectsByID.Count} objects, found in {scanClock.Elapsed.TotalMilliseconds:0.0} ms (looked for every 5 s)");
            }
        }

        private static bool s_scanLogged;

        // --- Who somebody is, and whether they can touch something ---------------------------------

        private static int s_errors;
        private static float s_errorsSince;

        /// <summary>The id of the player sitting at this connection, read from their character's object.</summary>
        private static long PlayerId(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID.IsNone()) return 0;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null ? 0 : character.GetLong(ZDOVars.s_playerID, 0);
        }

        private static bool IsAdmin(ZNetPeer peer) =>
            PluginConfiguration.Configuration.wardGuardExemptAdmins.Value && peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());

        /// <summary>The keys a ward keeps its permitted list under; they are made as they are asked for,
        /// and at most 512 are read per ward.</summary>
        private static readonly List<int> s_permittedKeys = new List<int>();

        private static int PermittedKey(int i)
        {
            while (s_permittedKeys.Count <= i) s_permittedKeys.Add(("pu_id" + s_permittedKeys.Count).GetStableHashCode());
            return s_permittedKeys[i];
        }

        private static bool OnList(ZDO ward, long player)
        {
            if (ward.GetLong(ZDOVars.s_creator, 0) == player) return true;
            int count = Mathf.Min(ward.GetInt(ZDOVars.s_permitted, 0), 512);
            for (int i = 0; i < count; i++) if (ward.GetLong(PermittedKey(i), 0) == player) return true;
            return false;
        }

        /// <summary>Whether the player may act at this point: yes if no enabled ward covers it, or if one
        /// of the wards covering it has them as its creator or on its list. Otherwise
        /// <paramref name="denying"/> is the first ward found covering it, so that a message and a line in
        /// the log can name it.</summary>
        private static bool Allowed(Vector3 at, long player, out ZDO denying)
        {
            denying = null;
            foreach (ZDOID id in s_wardIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !s_wardRadius.TryGetValue(zdo.GetPrefab(), out float radius) || !zdo.GetBool(ZDOVars.s_enabled))
                    continue;
                Vector3 p = zdo.GetPosition();
                float dx = p.x - at.x, dz = p.z - at.z;
                if (dx * dx + dz * dz >= radius * radius) continue;
                if (player != 0 && OnList(zdo, player)) { denying = null; return true; }
                if (denying == null) denying = zdo;
            }
            return denying == null;
        }

        /// <summary>Whether somebody may build here; allowed while the wards cannot be looked up yet.</summary>
        internal static bool MayBuildAt(Vector3 at, long player, out ZDO denying)
        {
            denying = null;
            return !Ready() || Allowed(at, player, out denying);
        }

        // --- Logging, and not logging the same thing a thousand times -----------------------------

        private static readonly Dictionary<string, float> s_rate = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>();

        private static string NameOf(ZDO zdo)
        {
            return zdo == null ? "?" : ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? "#" + zdo.GetPrefab();
        }

        private static string Where(ZDO zdo)
        {
            Vector3 p = zdo.GetPosition();
            return $"{p.x:0},{p.z:0}";
        }

        private static bool Rate(string key, float seconds)
        {
            if (s_rate.Count > 4000) s_rate.Clear();
            if (s_rate.TryGetValue(key, out float last) && Time.time - last < seconds) return false;
            s_rate[key] = Time.time;
            return true;
        }

        private static void Fault(Exception e)
        {
            if (Time.realtimeSinceStartup - s_errorsSince > 900f) { s_errorsSince = Time.realtimeSinceStartup; s_errors = 0; }
            if (s_errors++ < 20) ServersidePlugin.logger.LogWarning($"Ward guard: {e}");
        }

        /// <summary>A player's name with every control character turned into a space.</summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsControl(chars[i])) chars[i] = ' ';
            return new string(chars);
        }

        // --- The RPC ------------------------------------------------------------------------------

        private struct Header
        {
            public long msg, sender, target;
            public ZDOID zdo;
            public int method;
        }

        // --- A request to destroy something ----------------------------------------------------------

        /// <summary>What a player's destroy requests asked for that they do not own, tallied for a while and
        /// written as one line per player.</summary>
        private class DestroyTally
        {
            public string name;
            public float since;
            public int requests;
            public int foreign;
            public readonly Dictionary<string, int> prefabs = new Dictionary<string, int>();
        }

        private static readonly Dictionary<long, DestroyTally> s_destroyTally = new Dictionary<long, DestroyTally>();

        /// <summary>Counts the objects a destroy request names that are owned by somebody else. With the
        /// setting on, they are taken out of the request: a request left with nothing is dropped, any other
        /// is handed on as <paramref name="replacement"/>, a new package that names only the rest.</summary>
        private static bool DestroyRequest(ZNetPeer peer, Header h, ZPackage pkg, out ZPackage replacement)
        {
            replacement = null;
            Mode mode = PluginConfiguration.Configuration.wardGuardDestroyRequests.Value;
            if (mode == Mode.Off) return true;
            ZPackage args = pkg.ReadPackage().ReadPackage();
            int count = args.ReadInt();
            if (count < 0 || count > 50000 || count * 12L > args.m_stream.Length - args.GetPos()) return true;
            List<ZDOID> keeping = new List<ZDOID>(count);
            List<ZDO> dropping = new List<ZDO>();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = args.ReadZDOID();
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                long owner = zdo == null ? 0 : zdo.GetOwner();
                if (zdo != null && owner != 0 && owner != peer.m_uid) dropping.Add(zdo);
                else keeping.Add(id);
            }
            if (!s_destroyTally.TryGetValue(peer.m_uid, out DestroyTally tally))
                s_destroyTally[peer.m_uid] = tally = new DestroyTally { since = Time.time, name = Clean(peer.m_playerName) };
            tally.requests++;
            tally.foreign += dropping.Count;
            foreach (ZDO zdo in dropping)
            {
                string prefab = NameOf(zdo);
                tally.prefabs[prefab] = tally.prefabs.TryGetValue(prefab, out int seen) ? seen + 1 : 1;
            }
            FlushTallies(mode);
            if (mode != Mode.On || dropping.Count == 0) return true;
            if (keeping.Count == 0) return false;
            // The whole request is written anew with only the objects that may go; the package it came in
            // is left as it is.
            ZPackage inner = new ZPackage();
            inner.Write(keeping.Count);
            foreach (ZDOID id in keeping) inner.Write(id);
            ZPackage outer = new ZPackage();
            outer.Write(inner);
            outer.SetPos(0);
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            data.m_msgID = h.msg; data.m_senderPeerID = h.sender; data.m_targetPeerID = h.target;
            data.m_targetZDO = h.zdo; data.m_methodHash = h.method; data.m_parameters = outer;
            ZPackage whole = new ZPackage();
            data.Serialize(whole);
            whole.SetPos(0);
            replacement = whole;
            return true;
        }

        /// <summary>The tallies of <see cref="DestroyRequest"/> whose player has left, or that are more than
        /// five minutes old, are written out once each and forgotten.</summary>
        private static void FlushTallies(Mode mode)
        {
            foreach (long id in s_destroyTally.Keys.ToList())
            {
                DestroyTally tally = s_destroyTally[id];
                if (ZNet.instance.GetPeer(id) != null && Time.time - tally.since <= 300f) continue;
                s_destroyTally.Remove(id);
                if (tally.foreign == 0) continue;
                string line = $"{tally.name} asked in {tally.requests} request(s) for {tally.foreign} object(s) that it does not own to be destroyed: " +
                    string.Join(", ", tally.prefabs.OrderByDescending(kv => kv.Value).Take(8).Select(kv => $"{kv.Key} x{kv.Value}")) +
                    (mode == Mode.On ? " -- taken out" : " -- LogOnly: left in");
                ServersidePlugin.logger.LogInfo($"Ward guard: {line}");
                GuardLog.Write($"ward guard: {line}");
            }
        }

        private static void Report(ZNetPeer peer, ZDO target, ZDO ward, string kind, string what, bool enforced)
        {
            string key = $"{peer.m_uid}/{kind}/{(ward != null ? ward.m_uid.ToString() : target != null ? target.m_uid.ToString() : "-")}";
            if (s_counts.Count > 4000) s_counts.Clear();
            int burst = s_counts.TryGetValue(key, out int seen) ? seen + 1 : 1; s_counts[key] = burst;
            if (Rate("log/" + key, 60f))
            {
                s_counts[key] = 0;
                string doing = $"{Clean(peer.m_playerName)} ({PlayerId(peer)})";
                string inside = ward == null ? "" : $"; ward of {Clean(ward.GetString(ZDOVars.s_creatorName, "?"))} at {Where(ward)}";
                string verdict = enforced ? (kind == "spoofing" ? "dropped" : "refused") : "LogOnly: let through";
                string line = target == null ? $"{doing} {what} [{burst}x since the last line] -- {verdict}"
                    : kind == "spoofing" ? $"{doing} {what}: {NameOf(target)} at {Where(target)} [{burst}x since the last line] -- {verdict}"
                    : $"{doing} tried to {what} {NameOf(target)} at {Where(target)}{inside} [{burst}x since the last line] -- {verdict}";
                ServersidePlugin.logger.LogInfo($"Ward guard: {line}");
                GuardLog.Write($"ward guard: {line}");
            }
            if (!enforced || kind == "spoofing") return;
            if (PluginConfiguration.Configuration.wardGuardFlash.Value && ward != null && Rate("flash/" + ward.m_uid, 3f))
                ZRoutedRpc.instance.InvokeRoutedRPC(0, ward.m_uid, "FlashShield");
            string message = PluginConfiguration.Configuration.wardGuardMessage.Value;
            if (!string.IsNullOrEmpty(message) && Rate("say/" + peer.m_uid, 15f))
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, message);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        public static class ZRoutedRpc_RPC_RoutedRPC_Patch
        {
            private static bool Prefix(ZRpc rpc, ref ZPackage pkg)
            {
                if (!PluginConfiguration.Configuration.wardGuardEnabled.Value || !ZNet.instance || !ZNet.instance.IsServer()) return true;
                int start = pkg.GetPos();
                ZPackage replacement = null;
                bool allowed = true;
                try
                {
                    Header h = new Header { msg = pkg.ReadLong(), sender = pkg.ReadLong(), target = pkg.ReadLong(), zdo = pkg.ReadZDOID(), method = pkg.ReadInt() };
                    ZNetPeer from = ZNet.instance.GetPeer(rpc);
                    if (from != null && Ready()) allowed = Decide(from, h, pkg, out replacement);
                }
                catch (Exception e) { Fault(e); allowed = true; replacement = null; }
                // What goes through is read by the game either from the replacement or from where it started.
                if (allowed)
                {
                    if (replacement != null) pkg = replacement;
                    else pkg.SetPos(start);
                }
                return allowed;
            }
        }

        /// <summary>Whether the RPC may go through; <paramref name="replacement"/> is a package for the game
        /// to read instead, or null.</summary>
        private static bool Decide(ZNetPeer peer, Header h, ZPackage pkg, out ZPackage replacement)
        {
            replacement = null;
            Mode spoofing = PluginConfiguration.Configuration.wardGuardSpoofing.Value;
            if (spoofing != Mode.Off && h.sender != peer.m_uid)
            {
                Report(peer, null, null, "spoofing", $"sent an RPC as {h.sender} on the connection of {peer.m_uid}", spoofing == Mode.On);
                if (spoofing == Mode.On) return false;
            }
            if (h.method == s_destroy) return DestroyRequest(peer, h, pkg, out replacement);
            if (h.zdo.IsNone()) return true;
            ZDO target = ZDOMan.instance.GetZDO(h.zdo);
            if (target == null) return true;
            int prefab = target.GetPrefab();

            if (h.method == s_toggleEnabled || h.method == s_togglePermitted)
            {
                int limit = h.method == s_toggleEnabled ? PluginConfiguration.Configuration.wardGuardMaxActiveWards.Value : 0;
                if (!s_wardRadius.ContainsKey(prefab) || (spoofing == Mode.Off && limit <= 0)) return true;
                // The first parameter is the id of the player asking.
                long asked = pkg.ReadPackage().ReadLong();
                long own = PlayerId(peer);
                if (own == 0 || asked != own)
                {
                    if (spoofing == Mode.Off) return true;
                    Report(peer, target, null, "spoofing", $"asked a ward to {(h.method == s_toggleEnabled ? "switch itself" : "change its list")} as player {asked}, theirs is {own}", spoofing == Mode.On);
                    return spoofing != Mode.On;
                }
                return limit <= 0 || IsAdmin(peer) || WithinWardLimit(peer, target, own, limit);
            }

            if (h.method == s_damage || h.method == s_remove || h.method == s_repair)
            {
                Mode structures = PluginConfiguration.Configuration.wardGuardStructures.Value;
                if (structures == Mode.Off || (target.GetLong(ZDOVars.s_creator, 0) == 0 && !s_wardRadius.ContainsKey(prefab)) || IsAdmin(peer)) return true;
                if (Allowed(target.GetPosition(), PlayerId(peer), out ZDO taken)) return true;
                bool hit = h.method == s_damage;
                if (hit && NotAPlayersHit(peer, pkg)) return true;
                string doing = hit ? "hit" : h.method == s_remove ? "take down" : "repair";
                Report(peer, target, taken, "structure", doing, structures == Mode.On);
                return structures != Mode.On;
            }

            Mode interactions = PluginConfiguration.Configuration.wardGuardInteractions.Value;
            if (interactions == Mode.Off || !s_gate.TryGetValue(h.method, out HashSet<int> prefabs) || !prefabs.Contains(prefab) || IsAdmin(peer)) return true;
            if (Allowed(target.GetPosition(), PlayerId(peer), out ZDO denying)) return true;
            Report(peer, target, denying, "interaction", s_names[h.method], interactions == Mode.On);
            if (interactions != Mode.On) return true;
            // A refused request that the client waits on is answered with a refusal.
            if (s_answer.TryGetValue(h.method, out string answer)) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, h.zdo, answer, false);
            return false;
        }

        /// <summary>A hit is let through if it has no attacker, or if its attacker is not a player and is
        /// owned by the connection that sent it.</summary>
        private static bool NotAPlayersHit(ZNetPeer peer, ZPackage pkg)
        {
            try
            {
                ZPackage part = pkg.ReadPackage();
                HitData hit = new HitData();
                hit.Deserialize(ref part);
                if (hit.m_attacker.IsNone()) return true;
                ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
                return attacker != null && attacker.GetPrefab() != s_player && attacker.GetOwner() == peer.m_uid;
            }
            catch (Exception e) { Fault(e); return false; }
        }

        // --- How many wards a player may have switched on -----------------------------------------

        private static bool s_limitSeeded;
        private static float s_nextLimit;

        /// <summary>Checks the ward limit every five seconds.</summary>
        public static void Tick()
        {
            if (!PluginConfiguration.Configuration.wardGuardEnabled.Value || Time.time < s_nextLimit || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            s_nextLimit = Time.time + 5f;
            if (!Ready()) return;
            EnforceWardLimit();
        }

        /// <summary>When each ward that is on was first seen switched on.</summary>
        private static readonly Dictionary<ZDOID, float> s_firstOn = new Dictionary<ZDOID, float>();

        /// <summary>The wards that were on when the limit was first read or last changed; they stay on.</summary>
        private static readonly HashSet<ZDOID> s_standing = new HashSet<ZDOID>();
        private static int s_lastLimit = -1;

        /// <summary>Wards a player was just allowed to switch on, with the time; they count against the
        /// limit for ten seconds.</summary>
        private static readonly Dictionary<ZDOID, float> s_switchedOn = new Dictionary<ZDOID, float>();

        /// <summary>Switches off the wards above the limit of every player who is online and not an exempt
        /// admin, keeping the ones switched on first, and tells the player why.</summary>
        private static void EnforceWardLimit()
        {
            int limit = PluginConfiguration.Configuration.wardGuardMaxActiveWards.Value;
            Dictionary<long, List<ZDO>> byPlayer = new Dictionary<long, List<ZDO>>();
            foreach (ZDOID id in s_wardIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.GetBool(ZDOVars.s_enabled)) { s_firstOn.Remove(id); continue; }
                if (!s_firstOn.ContainsKey(id)) s_firstOn[id] = Time.time;
                long creator = zdo.GetLong(ZDOVars.s_creator);
                if (!byPlayer.TryGetValue(creator, out List<ZDO> mine)) byPlayer[creator] = mine = new List<ZDO>();
                mine.Add(zdo);
            }
            if (!s_limitSeeded || limit != s_lastLimit)
            {
                bool firstTime = !s_limitSeeded;
                s_limitSeeded = true;
                s_lastLimit = limit;
                foreach (List<ZDO> one in byPlayer.Values) foreach (ZDO zdo in one) s_standing.Add(zdo.m_uid);
                if (firstTime)
                {
                    // The wards that are on when the server starts stay on whatever the setting is.
                    string standing = string.Join(", ", byPlayer.Where(kv => limit > 0 && kv.Value.Count > limit).Select(kv => $"{kv.Key} has {kv.Value.Count}"));
                    ServersidePlugin.logger.LogInfo(
                        $"Ward guard: {s_standing.Count} ward(s) are switched on at the start; they stay on whatever MaxActiveWards is" + (standing.Length > 0 ? $" (above the limit of {limit}: {standing})" : ""));
                }
                else ServersidePlugin.logger.LogInfo($"Ward guard: MaxActiveWards is {limit} now; the {s_standing.Count} ward(s) that are on stay on");
                return;
            }
            if (limit <= 0) return;   // Zero is no limit.
            Dictionary<long, ZNetPeer> playing = new Dictionary<long, ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                long id = peer.IsReady() ? PlayerId(peer) : 0;
                if (id != 0) playing[id] = peer;
            }
            foreach (var pair in byPlayer)
            {
                if (pair.Key == 0 || !playing.TryGetValue(pair.Key, out ZNetPeer peer) || IsAdmin(peer)) continue;
                int extra = limit - pair.Value.Count(w => s_standing.Contains(w.m_uid));
                foreach (ZDO zdo in pair.Value.Where(w => !s_standing.Contains(w.m_uid)).OrderBy(w => s_firstOn[w.m_uid]).ThenBy(w => w.m_uid).Skip(Math.Max(0, extra)))
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ZDOVars.s_enabled, false);
                    s_firstOn.Remove(zdo.m_uid); s_switchedOn.Remove(zdo.m_uid);
                    if (Rate($"log/limit/{pair.Key}/{zdo.m_uid}", 60f))
                    {
                        string line = $"{Clean(peer.m_playerName)} ({pair.Key}) has more than {limit} ward(s) switched on: the ward at {Where(zdo)} was switched off";
                        ServersidePlugin.logger.LogInfo($"Ward guard: {line}"); GuardLog.Write($"ward guard: {line}");
                    }
                    string message = PluginConfiguration.Configuration.wardGuardMaxActiveWardsMessage.Value;
                    if (!string.IsNullOrEmpty(message) && Rate($"say/limit/{peer.m_uid}", 3f))
                    {
                        string text; try { text = string.Format(message, limit); } catch (FormatException) { text = message; }
                        PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, text);
                    }
                }
            }
        }

        private static bool WithinWardLimit(ZNetPeer peer, ZDO ward, long player, int limit)
        {
            if (s_switchedOn.Remove(ward.m_uid) || ward.GetLong(ZDOVars.s_creator, 0) != player || ward.GetBool(ZDOVars.s_enabled)) return true;
            foreach (ZDOID id in s_switchedOn.Where(kv => Time.time - kv.Value > 10f).Select(kv => kv.Key).ToList()) s_switchedOn.Remove(id);
            HashSet<ZDOID> others = new HashSet<ZDOID>();
            foreach (ZDOID id in s_wardIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && id != ward.m_uid && zdo.GetLong(ZDOVars.s_creator, 0) == player && zdo.GetBool(ZDOVars.s_enabled)) others.Add(id);
            }
            foreach (ZDOID id in s_switchedOn.Keys)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (id != ward.m_uid && zdo != null && zdo.GetLong(ZDOVars.s_creator, 0) == player) others.Add(id);
            }
            if (others.Count < limit) { s_switchedOn[ward.m_uid] = Time.time; return true; }
            if (Rate($"log/limit/{peer.m_uid}", 60f))
            {
                string line = $"{Clean(peer.m_playerName)} ({player}) tried to switch on a ward at {Where(ward)} with {others.Count} of {limit} already on -- refused";
                ServersidePlugin.logger.LogInfo($"Ward guard: {line}");
                GuardLog.Write($"ward guard: {line}");
            }
            string message = PluginConfiguration.Configuration.wardGuardMaxActiveWardsMessage.Value;
            if (!string.IsNullOrEmpty(message) && Rate($"say/limit/{peer.m_uid}", 3f))
            {
                string text;
                try { text = string.Format(message, limit); } catch (FormatException) { text = message; }
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, text);
            }
            return false;
        }
    }
}
