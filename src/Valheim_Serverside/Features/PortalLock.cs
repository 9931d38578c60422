/*
 * Enforces portal ownership on the server by patching the game's networking, pairing and piece
 * code. Ready builds the prefab tables once. Describe works out, for each portal end, its builder,
 * the shared list of the player wards reaching it, and whether its name makes it public; Manages,
 * MayUse, MayManage, Compatible and MayTakeDown turn that into yes or no. The SendZDOs and
 * Serialize patches strip the connection from copies sent to peers who may not use a portal, and
 * record each copy in s_sent. Tick, every two seconds, resends copies whose answer changed,
 * reclaims portals from peers who may not manage them, and tells players why; the RPC,
 * Deserialize, SetOwner and pairing patches drop what the same rules refuse.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using FeaturesLib;

namespace Valheim_Serverside.Features
{
    /// <summary>
    /// A portal may speak for only some of the people on a server. The server keeps track of
    /// each portal's state per connection, so the people not spoken for are shown a portal with
    /// no connection at all, and what they do to it is dropped where it arrives.
    /// </summary>
    public class PortalLock : IFeature
    {
        /// <summary>
        /// The prefabs of portals, keyed by stable hash of the prefab name.
        /// </summary>
        private static HashSet<int> s_portalPrefabs;
        /// <summary>
        /// Filled once by Ready; Describe counts a ward over a portal when the portal lies within
        /// this radius plus the configured extra reach, measured on the ground plane.
        /// </summary>
        private static Dictionary<int, float> s_wardRadius; // prefab -> radius, for the wards anyone may raise over their own ground
        /// <summary>
        /// Prefabs with a Character but no Player component; a hit whose attacker is one of these,
        /// and whose object the hitting peer owns, is let through.
        /// </summary>
        private static HashSet<int> s_creatures;
        /// <summary>
        /// Set by the first Scan, so Ready scans only once; later scans come from Tick when
        /// s_nextScan has passed.
        /// </summary>
        private static bool s_scanned;
        /// <summary>
        /// Game time of the next keep-clear rescan, ten seconds after the last one.
        /// </summary>
        private static float s_nextScan;
        /// <summary>
        /// Tick does its work at most once every two seconds of game time.
        /// </summary>
        private static float s_nextTick;
        /// <summary>
        /// Counts every fault; only the first twenty are written to the log.
        /// </summary>
        private static int s_errors;

        /// <summary>
        /// Every portal the server has sent, to whom, at what revision, and whether the
        /// copy then went out unconnected.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<long, ZDOID>, Sent> s_sent =
            new Dictionary<KeyValuePair<long, ZDOID>, Sent>();
        /// <summary>
        /// Null outside a send, so serializations made for any other purpose are left untouched.
        /// </summary>
        private static ZNetPeer s_sendingTo; // read by a patch on ZDO.Serialize
        private static ZNetPeer s_receivingFrom; // read by a patch on ZDO.Deserialize

        /// <summary>
        /// Last time each message was shown, keyed "peer/portal/kind"; Say waits fifteen minutes
        /// before repeating one, and Tick parses the peer uid before the first slash to drop the
        /// keys of departed peers.
        /// </summary>
        private static readonly Dictionary<string, float> s_told = new Dictionary<string, float>();
        /// <summary>
        /// Keys of log lines already written once. Keys starting "pair/" last the whole session;
        /// every other key carries a peer uid as its second slash-separated part, which Tick parses
        /// to forget departed peers.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        /// <summary>
        /// Portals a search left unconnected because none of its candidates shared a person
        /// with them, and when.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_unlinked = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Cache of the hashed ward-list slot keys, grown on demand by PermittedKey.
        /// </summary>
        private static readonly List<int> s_permittedKeys = new List<int>();

        /// <summary>
        /// Name and position of every location instance whose prefab name the keep-clear setting
        /// lists; each scan replaces the whole list.
        /// </summary>
        private static List<KeyValuePair<string, Vector3>> s_keepClear = new List<KeyValuePair<string, Vector3>>();

        /// <summary>
        /// Hashes of the routed RPC names the RouteRPC patch examines; any other routed call passes
        /// untouched.
        /// </summary>
        private static readonly int s_setTag = StringExtensionMethods.GetStableHashCode("RPC_SetTag");
        private static readonly int s_damage = StringExtensionMethods.GetStableHashCode("RPC_Damage");
        private static readonly int s_remove = StringExtensionMethods.GetStableHashCode("RPC_Remove");

        /// <summary>
        /// Pending refusal counts keyed "peer/portal/verb"; written at most once a minute by
        /// RefuseTakeDown, and once more by Tick when the peer leaves.
        /// </summary>
        private static readonly Dictionary<string, Refusals> s_refusals = new Dictionary<string, Refusals>();

        /// <summary>
        /// Found by reflection; when the game has no such method, the pairing patch skips that
        /// check instead of failing.
        /// </summary>
        private static readonly MethodInfo s_isConnecting =
            AccessTools.Method(typeof(Game), "IsCurrentlyConnectingPortal");

        public bool FeatureEnabled()
        {
            return PluginConfiguration.Configuration.portalLockEnabled.Value;
        }

        /// <summary>
        /// True once the prefab tables exist, at least one portal prefab is known, and the object
        /// manager and world index are up; while it is false, every patch and Tick leave the game's
        /// own behaviour in place.
        /// </summary>
        private static bool Ready()
        {
            // The tables are built on the first call after the scene's prefab list is filled;
            // s_portalPrefabs being non-null marks them built, so it is set after the other two.
            if (s_portalPrefabs == null && ZNetScene.instance != null
                && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0)
            {
                var portals = new HashSet<int>();
                var creatures = new HashSet<int>();
                var wards = new Dictionary<int, float>();
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    // Only networked prefabs are counted, since everything later is matched
                    // through object data.
                    if (p == null || p.GetComponent<ZNetView>() == null) continue;
                    // Keys are compared against ZDO.GetPrefab throughout.
                    var id = StringExtensionMethods.GetStableHashCode(p.name);
                    if (p.GetComponent<TeleportWorld>() != null) portals.Add(id);
                    // Players are left out, so a player's own hit never passes as a creature's.
                    if (p.GetComponent<Character>() != null && p.GetComponent<Player>() == null) creatures.Add(id);
                    var ward = p.GetComponent<PrivateArea>();
                    if (ward != null && ward.m_ownerFaction == Character.Faction.Players)
                    {
                        // Exactly the wards a player may set.
                        wards[id] = ward.m_radius;
                    }
                }
                s_creatures = creatures;
                s_wardRadius = wards;
                s_portalPrefabs = portals;
                // Written once: the portal kinds, each counted ward with its radius, and whether
                // Protect is on.
                ServersidePlugin.logger.LogInfo($"Portal lock: {portals.Count} kind(s) of portal; the lists of these wards decide who may use them: "
                    + String.Join(", ", wards.Select(kv => ZNetScene.instance.GetPrefab(kv.Key).name + " " + kv.Value.ToString("0.#") + " m"))
                    + (PluginConfiguration.Configuration.portalLockProtect.Value
                        ? $"; and who may hit one or take it down, the far end of a pair included (Protect; {creatures.Count} kinds of creature whose hits are the game's)"
                        : "; who may hit one or take it down is left to the game (Protect off)"));
            }
            // With no portal prefab found, the feature stays inert for the session, because the
            // tables are never rebuilt once set.
            if (s_portalPrefabs == null || s_portalPrefabs.Count == 0 || ZDOMan.instance == null || !WorldIndex.Ready()) return false;
            // The first successful call scans keep-clear places at once instead of waiting for
            // Tick.
            if (!s_scanned) Scan();
            return true;
        }

        private static void Scan()
        {
            s_nextScan = Time.time + 10f;
            s_scanned = true;
            ScanKeepClear();
        }

        /// <summary>
        /// A negative setting counts as zero, which turns the keep-clear rule off everywhere.
        /// </summary>
        private static float KeepClearRadius
            => Mathf.Max(0f, PluginConfiguration.Configuration.portalLockKeepClearRadius.Value);

        private static void ScanKeepClear()
        {
            // Names are trimmed, blanks are dropped and duplicates merge; matching against
            // location prefab names is exact and case-sensitive.
            var kept = new HashSet<string>(
                PluginConfiguration.Configuration.portalLockKeepClear.Value.Split(',')
                    .Select(n => n.Trim()).Where(n => n.Length > 0));
            var found = new List<KeyValuePair<string, Vector3>>();
            // Every placed instance of a listed location is kept, so one name can give many
            // positions.
            if (kept.Count > 0 && KeepClearRadius > 0f && ZoneSystem.instance != null)
            {
                foreach (var location in ZoneSystem.instance.GetLocationList())
                {
                    if (location.m_location != null && kept.Contains(location.m_location.m_prefabName))
                    {
                        found.Add(new KeyValuePair<string, Vector3>(
                            location.m_location.m_prefabName, location.m_position));
                    }
                }
            }
            // Once only: Scan runs every ten seconds for the whole session, and a name that the
            // world has no place of would otherwise be repeated into every log of it.
            if (KeepClearRadius > 0f && ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated)
            {
                // Names are only judged missing once the world's locations are generated, so none
                // is reported absent before the list is filled.
                foreach (var place in kept.Where(name => !found.Any(p => p.Key == name))
                                          .OrderBy(n => n, StringComparer.Ordinal))
                {
                    if (s_logged.Add("pair/keepclear/missing/" + place))
                    {
                        ServersidePlugin.logger.LogWarning($"Portal lock: KeepClear names {place}, but the world has no such location; nothing is kept clear of it");
                    }
                }
            }
            // Logged when the number of places changes, and at most once per distinct count: going
            // from 0 to 3 logs once, and coming back to 3 later stays silent.
            if (found.Count != s_keepClear.Count && s_logged.Add($"pair/keepclear/{found.Count}"))
            {
                ServersidePlugin.logger.LogInfo($"Portal lock: a public portal may not stand within {KeepClearRadius:0.#} m of {found.Count} place(s): "
                    + String.Join(", ", found.GroupBy(k => k.Key).OrderBy(g => g.Key).Select(g => g.Key + " x" + g.Count())));
            }
            s_keepClear = found;
        }

        /// <summary>
        /// The name of a named place a portal stands within reach of, or null if it stands in
        /// the open.
        /// </summary>
        private static string KeepClearNear(Vector3 at)
        {
            // Distance is horizontal and strict. With radius 50, a place at x 100, z 100 and a
            // portal at x 130, z 140 give 30² + 40² = 2500, which is not below 2500, so the result
            // is null. The first place in scan order within reach is the one named.
            var radius = KeepClearRadius;
            if (radius <= 0f) return null;
            foreach (var place in s_keepClear)
            {
                var dx = place.Value.x - at.x;
                var dz = place.Value.z - at.z;
                if (dx * dx + dz * dz < radius * radius) return place.Key;
            }
            return null;
        }

        private static bool IsPublicName(string tag)
        {
            // An empty prefix turns public names off; the match is ordinal, so case counts.
            var prefix = PluginConfiguration.Configuration.portalLockPublicPrefix.Value;
            return !string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(tag)
                && tag.StartsWith(prefix, StringComparison.Ordinal);
        }

        private static bool IsPortal(ZDO zdo)
        {
            return zdo != null && s_portalPrefabs != null && s_portalPrefabs.Contains(zdo.GetPrefab());
        }

        /// <summary>
        /// The player id of a peer's character. Zero is nobody.
        /// </summary>
        private static long PlayerId(ZNetPeer peer)
        {
            // A peer with no character yet, or with a character object not known here, yields
            // zero, and Manages never treats zero as a person.
            if (peer == null || peer.m_characterID.IsNone()) return 0L;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        private static bool IsAdmin(ZNetPeer peer)
        {
            // Admins are exempt only while the setting is on; the check looks up the socket's host
            // name in the server's admin list.
            return PluginConfiguration.Configuration.portalLockExemptAdmins.Value && peer != null
                && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// The key of the i-th name in a ward's list: the stable hashes of pu_id0, pu_id1, ...
        /// </summary>
        private static int PermittedKey(int i)
        {
            // Keys are hashed lazily and kept, so each slot key is hashed once per session.
            while (s_permittedKeys.Count <= i)
            {
                s_permittedKeys.Add(StringExtensionMethods.GetStableHashCode("pu_id" + s_permittedKeys.Count));
            }
            return s_permittedKeys[i];
        }

        /// <summary>
        /// Everyone a ward speaks for: its creator and everyone on its list.
        /// </summary>
        private static HashSet<long> ListOf(ZDO ward)
        {
            var list = new HashSet<long>();
            // The ward's builder always counts, even when absent from its own list.
            var creator = ward.GetLong(ZDOVars.s_creator, 0L);
            if (creator != 0L) list.Add(creator);
            // The stored count is capped at 512 slots; an empty slot reads as zero and is skipped.
            var count = Mathf.Min(ward.GetInt(ZDOVars.s_permitted, 0), 512);
            for (var i = 0; i < count; i++)
            {
                var id = ward.GetLong(PermittedKey(i), 0L);
                if (id != 0L) list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// creator is the builder id (0 when unknown); list is the intersection of the counting
        /// ward lists (null when no ward counts); publicTag says whether the end counts as public;
        /// ownerless says it has neither builder nor list.
        /// </summary>
        private struct End { public long creator; public HashSet<long> list; public bool publicTag; public bool ownerless; }

        private static End Describe(ZDO portal)
        {
            // Only wards whose list holds the portal's builder count, and their lists are
            // intersected. Example: builder A; ward W1 built by A listing B gives {A,B}; ward W2
            // built by C listing A gives {C,A}. The list is {A}, and because W2 has another
            // builder, a prefixed name does not make this end public.
            var end = new End { creator = portal.GetLong(ZDOVars.s_creator, 0L) };
            var prefix = PluginConfiguration.Configuration.portalLockPublicPrefix.Value;
            var named = !string.IsNullOrEmpty(prefix)
                && portal.GetString(ZDOVars.s_tag, "").StartsWith(prefix, StringComparison.Ordinal);
            // Extra reach widens every ward's radius alike; a negative setting counts as zero.
            var extra = Mathf.Max(0f, PluginConfiguration.Configuration.portalLockExtraReach.Value);
            var at = portal.GetPosition();
            var creatorsOnly = true;
            foreach (var id in WorldIndex.Wards)
            {
                var ward = ZDOMan.instance.GetZDO(id);
                if (ward == null || !s_wardRadius.TryGetValue(ward.GetPrefab(), out var radius)) continue;
                var pos = ward.GetPosition();
                var reach = radius + extra;
                var dx = pos.x - at.x;
                var dz = pos.z - at.z;
                // Wards are matched on the ground plane, strictly inside radius plus extra reach.
                if (dx * dx + dz * dz >= reach * reach) continue;
                var list = ListOf(ward);
                if (end.creator != 0L && list.Contains(end.creator))
                {
                    // ListOf returns a fresh set, so intersecting into it changes no ward's data.
                    if (end.list == null) end.list = list;
                    else end.list.IntersectWith(list);
                    if (ward.GetLong(ZDOVars.s_creator, 0L) != end.creator) creatorsOnly = false;
                }
            }
            // A prefixed name makes an end public only when no ward counts or every counting ward
            // is the builder's own, so a ward placed by another player keeps the end private.
            end.publicTag = named && (end.list == null || creatorsOnly);
            // Keep-clear never applies to a portal with no known builder; the note is logged once
            // per portal.
            if (end.publicTag && end.creator != 0L && KeepClearNear(at) != null)
            {
                end.publicTag = false;
                if (s_logged.Add($"pair/keepclear/portal/{portal.m_uid}"))
                {
                    ServersidePlugin.logger.LogInfo($"Portal lock: the portal named '{portal.GetString(ZDOVars.s_tag, "")}' at {Where(portal)} (built by {end.creator}) stands within {KeepClearRadius:0.#} m of {KeepClearNear(at)}; it does not count as public");
                }
            }
            // The list is only filled when the builder is known, so ownerless in effect means the
            // builder is unknown.
            end.ownerless = end.creator == 0L && end.list == null;
            return end;
        }

        private static ZDO Partner(ZDO portal)
        {
            var target = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            // Null when unconnected or when the object manager has no object for the far end.
            return target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
        }

        private static bool Manages(ZDO portal, long who)
        {
            // With no wards at either end, either end's builder manages the pair. Once any end has
            // a list, the person must be on every list that exists. Example: here {A,B}, far end
            // unwarded with builder C: B manages and C does not.
            if (who == 0L) return false;
            var here = Describe(portal);
            var partner = Partner(portal);
            var there = partner == null ? default(End) : Describe(partner);
            var hereListed = here.list != null;
            var thereListed = partner != null && there.list != null;
            if (!hereListed && !thereListed)
            {
                return here.creator == who || (partner != null && there.creator == who);
            }
            return (!hereListed || here.list.Contains(who)) && (!thereListed || there.list.Contains(who));
        }

        private static bool MayManage(ZDO portal, ZNetPeer peer)
        {
            // Admins may always manage; otherwise a pair with no known builder on any loaded end
            // is open to all, and anything else goes through Manages with the peer's player id.
            if (IsAdmin(peer)) return true;
            var here = Describe(portal);
            var there = Partner(portal);
            if (here.ownerless && (there == null || Describe(there).ownerless)) return true;
            return Manages(portal, PlayerId(peer));
        }

        private static bool MayUse(ZDO portal, ZNetPeer peer)
        {
            if (IsAdmin(peer)) return true;
            var here = Describe(portal);
            var there = Partner(portal);
            // A single end with no loaded partner is open to all when it is ownerless or public. A
            // pair needs both ends ownerless or both public, so a public name on one end alone
            // opens nothing; otherwise the peer must pass Manages.
            if (there == null)
            {
                if (here.ownerless || here.publicTag) return true;
            }
            else
            {
                var end = Describe(there);
                if ((here.ownerless && end.ownerless) || (here.publicTag && end.publicTag)) return true;
            }
            return Manages(portal, PlayerId(peer));
        }

        /// <summary>
        /// Decides whether two same-named portals may pair. Two public ends, or any end with no
        /// known builder, always pair; two unwarded ends need the same builder; otherwise each
        /// warded end's list must hold the other's builder. Example: A's end warded {A,B} and B's
        /// end unwarded: B is on A's list, so they pair.
        /// </summary>
        private static bool Compatible(ZDO a, ZDO b)
        {
            var one = Describe(a);
            var two = Describe(b);
            var publicly = one.publicTag && two.publicTag;
            if (publicly || one.creator == 0 || two.creator == 0) return true;
            if (one.list == null && two.list == null) return one.creator == two.creator;
            return (one.list == null || one.list.Contains(two.creator))
                && (two.list == null || two.list.Contains(one.creator));
        }

        /// <summary>
        /// The list of the wards over this end, or, failing that, over the pair's other end,
        /// together with the portal whose wards they are.
        /// </summary>
        private static HashSet<long> Protectors(ZDO portal, out ZDO holder)
        {
            // holder starts as this portal and moves to the partner only when this end has no
            // list, so callers can tell which end's ward protects it.
            holder = portal;
            var list = Describe(portal).list;
            if (list != null) return list;
            var partner = Partner(portal);
            if (partner == null) return null;
            holder = partner;
            return Describe(partner).list;
        }

        /// <summary>
        /// A hit made by a creature the peer owns is let through.
        /// </summary>
        private static bool CreatureHit(ZNetPeer peer, HitData hit)
        {
            // A hit with no attacker never counts here; the attacker must be a non-player creature
            // whose object this peer owns.
            if (hit.m_attacker.IsNone()) return false;
            var attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            return attacker != null && s_creatures.Contains(attacker.GetPrefab())
                && attacker.GetOwner() == peer.m_uid;
        }

        private static bool MayTakeDown(ZDO portal, ZNetPeer peer, HitData hit)
        {
            // Admins and creature hits pass first. A portal with no ward list at either end is
            // left to the game; otherwise the sender's player id must be on the list. A null hit
            // stands for a removal and picks the verb of the refusal line.
            if ((hit != null && CreatureHit(peer, hit)) || IsAdmin(peer))
            {
                return true;
            }
            var list = Protectors(portal, out var holder);
            var who = PlayerId(peer);
            if (list == null || (who != 0 && list.Contains(who)))
            {
                return true;
            }
            RefuseTakeDown(peer, portal, holder, hit != null ? "hit" : "take down");
            return false;
        }

        private static bool ServerOwnedTakeDown(WearNTear piece, long sender, HitData hit)
        {
            // Judges hits and removals delivered to the server's own instance; calls the server
            // makes itself, and all calls while Protect is off, pass untouched.
            if (!PluginConfiguration.Configuration.portalLockEnabled.Value || !PluginConfiguration.Configuration.portalLockProtect.Value
                || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || sender == ZDOMan.GetSessionID())
            {
                return true;
            }
            try
            {
                var view = piece.m_nview;
                // Only pieces whose object the server owns are judged here; for any other piece
                // zdo stays null and the call passes.
                var zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                var peer = zdo != null ? ZNet.instance.GetPeer(sender) : null;
                if (peer == null || !Ready() || !IsPortal(zdo)) return true;
                return MayTakeDown(zdo, peer, hit);
            }
            catch (Exception e)
            {
                Fault(e);
                // A fault lets the call through instead of blocking it, here as in every patch.
                return true;
            }
        }

        public static void Tick()
        {
            // Runs only on the server with the feature on, at most every two seconds and only once
            // Ready; the keep-clear rescan rides on it every ten seconds.
            if (!PluginConfiguration.Configuration.portalLockEnabled.Value || Time.time < s_nextTick
                || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }
            s_nextTick = Time.time + 2f;
            if (!Ready()) return;
            if (Time.time >= s_nextScan) Scan();

            // Connected peers by uid; state kept for any peer no longer here is dropped below.
            var peers = new Dictionary<long, ZNetPeer>();
            foreach (var p in ZNet.instance.GetPeers())
            {
                peers[p.m_uid] = p;
            }

            foreach (var key in s_sent.Keys.Where(k => !peers.ContainsKey(k.Key)).ToList())
            {
                s_sent.Remove(key);
            }
            foreach (var key in s_told.Keys.Where(k => !peers.ContainsKey(long.Parse(k.Substring(0, k.IndexOf('/'))))).ToList())
            {
                s_told.Remove(key);
            }
            // Counts still pending for a departed peer are written before the entry goes, so no
            // refusal is left out of the log.
            foreach (var key in s_refusals.Keys.Where(k => !peers.ContainsKey(long.Parse(k.Substring(0, k.IndexOf('/'))))).ToList())
            {
                if (s_refusals[key].count > 0) WriteRefusals(s_refusals[key]);
                s_refusals.Remove(key);
            }
            // Once-only notes about departed peers are forgotten, so they are written again if the
            // peer returns.
            s_logged.RemoveWhere(k => !k.StartsWith("pair/") && !peers.ContainsKey(long.Parse(k.Split('/')[1])));

            var server = ZDOMan.GetSessionID();
            // For each copy already sent: when the portal's revision has passed the recorded one,
            // a new send is due anyway. Otherwise, if the hidden state for that peer has changed,
            // the server takes ownership and bumps the revision, so the next send writes the
            // portal with the new answer.
            foreach (var sent in s_sent.ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(sent.Key.Value);
                if (zdo == null || !peers.TryGetValue(sent.Key.Key, out var peer))
                {
                    s_sent.Remove(sent.Key);
                    continue;
                }
                // Peers that are not ready yet are left for a later tick.
                if (!peer.IsReady() || zdo.DataRevision > sent.Value.revision) continue;
                var hidden = !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && !MayUse(zdo, peer);
                if (hidden == sent.Value.hidden) continue;
                if (zdo.HasOwner() && zdo.GetOwner() != server) zdo.SetOwner(server);
                zdo.IncreaseDataRevision();
                // Logged once per peer, portal and direction.
                if (s_logged.Add($"resend/{sent.Key.Key}/{zdo.m_uid}/{hidden}"))
                {
                    ServersidePlugin.logger.LogInfo("Portal lock: the portal at " + Where(zdo) + " is sent again to " + peer.m_playerName
                        + ": now " + (hidden ? "unconnected" : "connected"));
                }
            }

            // A portal owned by a connected, ready peer who may not manage it is taken back by the
            // server, and its revision is bumped.
            foreach (var id in WorldIndex.Portals)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.HasOwner() && zdo.GetOwner() != server
                    && peers.TryGetValue(zdo.GetOwner(), out var owner) && owner.IsReady() && !MayManage(zdo, owner))
                {
                    zdo.SetOwner(server);
                    zdo.IncreaseDataRevision();
                    ServersidePlugin.logger.LogInfo("Portal lock: the portal at " + Where(zdo) + " is the server's again ("
                        + owner.m_playerName + " may not manage it)");
                }
            }

            // Each ready player within reach of a portal sent to them unconnected gets the private
            // message. Each manager near a portal that failed to pair in the last 20 seconds gets
            // the pairing message; Say throttles both.
            foreach (var peer in peers.Values)
            {
                var character = peer.IsReady() && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (character == null) continue;
                var at = character.GetPosition();
                foreach (var sent in s_sent.Where(s => s.Key.Key == peer.m_uid && s.Value.hidden).ToList())
                {
                    var zdo = ZDOMan.instance.GetZDO(sent.Key.Value);
                    if (zdo != null && Near(zdo, at))
                    {
                        Say(peer, zdo, "private", PluginConfiguration.Configuration.portalLockMessage.Value);
                    }
                }
                foreach (var unlinked in s_unlinked.Where(u => Time.time - u.Value < 20f).ToList())
                {
                    var zdo = ZDOMan.instance.GetZDO(unlinked.Key);
                    if (zdo != null && Near(zdo, at) && Manages(zdo, PlayerId(peer)))
                    {
                        Say(peer, zdo, "unlinked", PluginConfiguration.Configuration.portalLockPairingMessage.Value);
                    }
                }
            }

            // Unlinked notes are kept for a minute; between 20 and 60 seconds they stay but are no
            // longer announced.
            foreach (var id in s_unlinked.Where(u => Time.time - u.Value > 60f).Select(u => u.Key).ToList())
            {
                s_unlinked.Remove(id);
            }
        }

        private static bool Near(ZDO portal, Vector3 at)
        {
            // Within 4 m on the ground (16 is 4 squared) and less than 8 m apart in height.
            var pos = portal.GetPosition();
            var dx = pos.x - at.x;
            var dz = pos.z - at.z;
            return dx * dx + dz * dz <= 16f && Mathf.Abs(pos.y - at.y) < 8f;
        }

        private static void Say(ZNetPeer peer, ZDO portal, string kind, string message)
        {
            // One message per peer, portal and kind every 900 seconds; an empty message setting
            // silences that kind. Only the first telling is logged.
            var key = $"{peer.m_uid}/{portal.m_uid}/{kind}";
            if (string.IsNullOrEmpty(message) || (s_told.TryGetValue(key, out var last) && Time.time - last < 900f)) return;
            s_told[key] = Time.time;
            PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, message);
            if (s_logged.Add("told/" + key))
            {
                ServersidePlugin.logger.LogInfo("Portal lock: " + peer.m_playerName + " is told at the portal at " + Where(portal) + " (" + kind + ")");
            }
        }

        /// <summary>
        /// A public portal may not be named near a place the world is set to keep clear.
        /// </summary>
        private static bool RefuseKeepClear(ZNetPeer peer, ZDO portal, string tag)
        {
            // Only public names on portals with a known builder are refused, and only near a
            // kept-clear place; returning true drops the rename.
            if (!IsPublicName(tag)) return false;
            if (portal.GetLong(ZDOVars.s_creator, 0L) == 0L) return false;
            var near = KeepClearNear(portal.GetPosition());
            if (near == null) return false;

            if (s_logged.Add($"rpc/{peer.m_uid}/{portal.m_uid}/keepclear"))
            {
                ServersidePlugin.logger.LogInfo($"Portal lock: {peer.m_playerName} may not give the portal at {Where(portal)} a public name ('{tag}'): it stands within {KeepClearRadius:0.#} m of {near}; not passed on");
            }
            var message = PluginConfiguration.Configuration.portalLockKeepClearMessage.Value ?? "";
            // The setting may use {0} for the radius, so "{0} m" becomes "50 m" at radius 50; a
            // malformed pattern is shown as written.
            try { message = String.Format(message, KeepClearRadius.ToString("0.#")); }
            catch (FormatException) { }
            Say(peer, portal, "keepclear", message);
            return true;
        }

        private static void Refuse(ZNetPeer peer, ZDO portal, string what)
        {
            // Logged once per peer and portal, whatever the verb; the player still gets the
            // throttled private message.
            if (s_logged.Add($"rpc/{peer.m_uid}/{portal.m_uid}"))
            {
                ServersidePlugin.logger.LogInfo($"Portal lock: {peer.m_playerName} may not {what} of the portal at {Where(portal)}; not passed on");
            }
            Say(peer, portal, "private", PluginConfiguration.Configuration.portalLockMessage.Value);
        }

        /// <summary>
        /// Each recurring (peer, portal, verb) triple is written once, and then once a minute
        /// with a count while it is still being tried.
        /// </summary>
        private static void RefuseTakeDown(ZNetPeer peer, ZDO portal, ZDO holder, string what)
        {
            // The first refusal of a triple is written at once, because last starts at
            // float.MinValue. Later refusals only add to the count until a minute has passed since
            // the last line; the next refusal then writes the total and resets the count.
            var key = $"{peer.m_uid}/{portal.m_uid}/{what}";
            if (!s_refusals.TryGetValue(key, out var refusals))
            {
                // When the ward list came from the partner, the line gives the far end's position
                // instead.
                var ward = ReferenceEquals(holder, portal) ? "the ward over it" : "the ward over its other end at " + Where(holder);
                refusals = new Refusals
                {
                    line = $"{Clean(peer.m_playerName)} ({PlayerId(peer)}) tried to {what} {NameOf(portal)} at {Where(portal)}, which {ward} protects",
                };
                s_refusals[key] = refusals;
            }
            refusals.count++;
            if (Time.time - refusals.last >= 60f) WriteRefusals(refusals);
            Say(peer, portal, "protected", PluginConfiguration.Configuration.portalLockProtectMessage.Value);
        }

        private static void WriteRefusals(Refusals r)
        {
            // Writes to both the plugin log and the guard log, then starts a new count and a new
            // minute.
            var line = $"{r.line} [{r.count}x since the last line] -- refused";
            r.count = 0;
            r.last = Time.time;
            ServersidePlugin.logger.LogInfo("Portal lock: " + line);
            GuardLog.Write("portal lock: " + line);
        }

        /// <summary>
        /// A name with its control characters turned into spaces, so it stays on one log line.
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = ' ';
            }
            return new string(chars);
        }

        private static string NameOf(ZDO zdo)
        {
            // Falls back to "#" and the prefab hash when the scene has no prefab for it.
            return ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? "#" + zdo.GetPrefab();
        }

        private static string Where(ZDO zdo)
        {
            var pos = zdo.GetPosition();
            // Ground-plane position rounded to whole metres, x before z.
            return $"{pos.x:0},{pos.z:0}";
        }

        private static void Fault(Exception e)
        {
            if (s_errors++ < 20)
            {
                ServersidePlugin.logger.LogWarning($"Portal lock: {e}");
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        public static class ZDOMan_SendZDOs_Patch
        {
            private static void Prefix(ZDOMan.ZDOPeer peer)
            {
                // The peer being sent to is held for the length of this call; the Serialize patch
                // reads it to decide for each recipient.
                s_sendingTo = peer != null ? peer.m_peer : null;
            }
            private static void Finalizer()
            {
                // Runs even when the send throws, so the peer is never carried into later
                // serializations.
                s_sendingTo = null;
            }
        }

        /// <summary>
        /// The portal is written out the way it stands now, but with its connection left out
        /// for anyone who may not use it.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Serialize", new Type[] { typeof(ZPackage) })]
        public static class ZDO_Serialize_Patch
        {
            private static void Prefix(ZDO __instance, out Swapped __state)
            {
                // The answer and the revision being written go into s_sent, for Tick to compare
                // later; the connection is removed just for this write when the recipient may not
                // use the portal.
                __state = default;
                var peer = s_sendingTo;
                if (peer == null || !PluginConfiguration.Configuration.portalLockEnabled.Value) return;
                try
                {
                    if (!Ready() || !s_portalPrefabs.Contains(__instance.GetPrefab())) return;
                    var target = __instance.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    var hidden = !target.IsNone() && !MayUse(__instance, peer);
                    s_sent[new KeyValuePair<long, ZDOID>(peer.m_uid, __instance.m_uid)] = new Sent
                    {
                        hidden = hidden,
                        revision = __instance.DataRevision,
                    };
                    if (hidden)
                    {
                        // The real target is held in __state, and the finalizer puts it back.
                        ZDOExtraData.SetConnection(__instance.m_uid, ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                        __state = new Swapped { swapped = true, target = target };
                    }
                }
                catch (Exception e) { Fault(e); }
            }
            private static void Finalizer(ZDO __instance, Swapped __state)
            {
                // Finalizers run even if serialization throws, so the live object always gets its
                // connection back.
                if (__state.swapped)
                {
                    ZDOExtraData.SetConnection(__instance.m_uid, ZDOExtraData.ConnectionType.Portal, __state.target);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        public static class Game_FindRandomUnconnectedPortal_Patch
        {
            private static bool Prefix(Game __instance, List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
            {
                // Replaces the game's choice of partner: the same filters on tag, skip and
                // existing connection, plus Compatible. With no candidate the result is null and
                // the portal stays unconnected; when refusals caused that, skip goes into
                // s_unlinked for Tick to announce.
                if (!PluginConfiguration.Configuration.portalLockEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return true;
                }
                try
                {
                    if (!Ready()) return true;
                    var candidates = new List<ZDO>();
                    var refused = false;
                    foreach (var portal in portals)
                    {
                        if (ReferenceEquals(portal, skip) || portal.GetString(ZDOVars.s_tag, "") != tag
                            || portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
                        {
                            continue;
                        }
                        // Portals the game is already connecting are passed over.
                        if (s_isConnecting != null && (bool)s_isConnecting.Invoke(__instance, new object[] { portal })) continue;
                        if (!Compatible(skip, portal))
                        {
                            refused = true;
                            // Logged once per ordered pair of portals.
                            if (s_logged.Add($"pair/{skip.m_uid}/{portal.m_uid}"))
                            {
                                ServersidePlugin.logger.LogInfo("Portal lock: the portals named '" + tag + "' at " + Where(skip) + " and " + Where(portal)
                                    + " have no person in common (builder or ward list); not connected");
                            }
                        }
                        else
                        {
                            candidates.Add(portal);
                        }
                    }
                    if (refused && candidates.Count == 0) s_unlinked[skip.m_uid] = Time.time;
                    // The partner is drawn uniformly at random from the compatible candidates.
                    __result = candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    // Returning false keeps the game's own search from running.
                    return false;
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
        public static class TeleportWorld_RPC_SetTag_Patch
        {
            private static bool Prefix(TeleportWorld __instance, long sender, string tag)
            {
                // Judges a rename delivered to the server's own instance. A peer who may not
                // manage the portal is refused; a manager still may not give it a public name near
                // a kept-clear place.
                if (!PluginConfiguration.Configuration.portalLockEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return true;
                }
                try
                {
                    var view = __instance.m_nview;
                    var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    var peer = ZNet.instance.GetPeer(sender);
                    if (!Ready() || zdo == null || peer == null) return true;
                    if (!MayManage(zdo, peer))
                    {
                        Refuse(peer, zdo, "change its name");
                        return false;
                    }
                    return !RefuseKeepClear(peer, zdo, tag);
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        /// <summary>
        /// Renames, hits and removals of a portal are refused where the server routes them.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        public static class ZRoutedRpc_RouteRPC_Patch
        {
            private static bool Prefix(ZRoutedRpc.RoutedRPCData rpcData)
            {
                var hash = rpcData.m_methodHash;
                // Only renames, hits and removals aimed at an object are examined, and hits and
                // removals only while Protect is on.
                if ((hash != s_setTag && hash != s_damage && hash != s_remove)
                    || rpcData.m_targetZDO.IsNone() || ZDOMan.instance == null
                    || ZNet.instance == null || !ZNet.instance.IsServer()
                    || !PluginConfiguration.Configuration.portalLockEnabled.Value
                    || (hash != s_setTag && !PluginConfiguration.Configuration.portalLockProtect.Value))
                {
                    return true;
                }
                try
                {
                    var portal = ZDOMan.instance.GetZDO(rpcData.m_targetZDO);
                    var peer = ZNet.instance.GetPeer(rpcData.m_senderPeerID);
                    if (!Ready() || !IsPortal(portal) || peer == null) return true;
                    if (hash != s_setTag)
                    {
                        HitData hit = null;
                        if (hash == s_damage)
                        {
                            // The parameters are read from a copy, so the original package stays
                            // intact for delivery.
                            var package = new ZPackage(rpcData.m_parameters.GetArray());
                            hit = new HitData();
                            hit.Deserialize(ref package);
                        }
                        // A null hit marks a removal.
                        return MayTakeDown(portal, peer, hit);
                    }
                    if (!MayManage(portal, peer))
                    {
                        Refuse(peer, portal, "change its name");
                        return false;
                    }
                    // A rename's first parameter is the new name, read from a copy.
                    return !RefuseKeepClear(peer, portal, new ZPackage(rpcData.m_parameters.GetArray()).ReadString());
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WearNTear_RPC_Damage_Patch
        {
            private static bool Prefix(WearNTear __instance, long sender, HitData hit)
            {
                // A missing HitData is replaced, so a damage call is still judged and logged as a
                // hit, not a removal.
                return ServerOwnedTakeDown(__instance, sender, hit ?? new HitData());
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        public static class WearNTear_RPC_Remove_Patch
        {
            private static bool Prefix(WearNTear __instance, long sender)
            {
                // A null hit marks a removal.
                return ServerOwnedTakeDown(__instance, sender, null);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class ZDOMan_RPC_ZDOData_Patch
        {
            private static void Prefix(ZDOMan __instance, ZRpc rpc)
            {
                // The sending peer is kept only on the server with the feature on; FindPeer may
                // find none, which leaves it null.
                s_receivingFrom = ZNet.instance != null && ZNet.instance.IsServer() && PluginConfiguration.Configuration.portalLockEnabled.Value
                    ? __instance.FindPeer(rpc)?.m_peer
                    : null;
            }
            private static void Finalizer()
            {
                // Cleared even when the handler throws.
                s_receivingFrom = null;
            }
        }

        /// <summary>
        /// Data for a portal from a peer who may not manage it is not taken; the server takes
        /// the portal back and sends its own copy again.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        public static class ZDO_Deserialize_Patch
        {
            private static bool Prefix(ZDO __instance)
            {
                var peer = s_receivingFrom;
                // Only data that arrives through RPC_ZDOData for a portal is checked.
                if (peer == null || !IsPortal(__instance)) return true;
                try
                {
                    if (MayManage(__instance, peer)) return true;
                    // The server takes ownership and bumps the revision, so its own copy, not the
                    // refused data, is the newest and goes out again.
                    __instance.SetOwner(ZDOMan.GetSessionID());
                    __instance.IncreaseDataRevision();
                    if (s_logged.Add($"data/{peer.m_uid}/{__instance.m_uid}"))
                    {
                        ServersidePlugin.logger.LogWarning("Portal lock: " + peer.m_playerName + " sent data for the portal at " + Where(__instance)
                            + ", which they may not manage; not taken");
                    }
                    // Returning false leaves the incoming data unapplied.
                    return false;
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwner")]
        public static class ZDO_SetOwner_Patch
        {
            private static bool Prefix(ZDO __instance, long uid)
            {
                // Releasing ownership, handing it to the server, or any object that is not a
                // portal passes unchecked.
                if (uid == 0L || s_portalPrefabs == null || !PluginConfiguration.Configuration.portalLockEnabled.Value
                    || ZNet.instance == null || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID()
                    || !s_portalPrefabs.Contains(__instance.GetPrefab()))
                {
                    return true;
                }
                try
                {
                    var peer = ZNet.instance.GetPeer(uid);
                    // A peer who may not manage the portal is refused ownership; a uid with no
                    // connected peer, or a world not yet Ready, lets the change through.
                    return peer == null || !Ready() || MayManage(__instance, peer);
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        /// <summary>
        /// count holds refusals since the last written line and is reset by each write; last holds
        /// the game time of that line.
        /// </summary>
        private class Refusals { public string line; public int count; public float last = float.MinValue; }

        /// <summary>
        /// A revision sent out, remembered together with whether that copy went out unconnected.
        /// </summary>
        private struct Sent { public bool hidden; public uint revision; }

        /// <summary>
        /// Carried from the Serialize prefix to its finalizer; swapped defaults to false, so a
        /// portal that was not stripped is never rewired.
        /// </summary>
        public struct Swapped { public bool swapped; public ZDOID target; }
    }
}
