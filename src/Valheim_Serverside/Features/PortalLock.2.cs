using BepInEx.Configuration;
using FeaturesLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Valheim_Serverside.FeatureConfig;

namespace Valheim_Serverside.Features
{
    // Portals may only be managed and used by their builder and the people on the lists of the
    // wards in reach of them; a name in the public prefix makes a portal usable by anyone.
    public partial class PortalLock : IFeature
    {
        // What a peer was last sent for a portal: whether its connection was hidden, and at which data revision.
        struct Sent
        {
            public bool hidden;
            public uint revision;
        }

        /// <summary>
        /// Keyed by peer uid and portal id. Entries for peers that have left are dropped in Tick,
        /// and entries for portals that no longer exist are dropped there too.
        /// </summary>
        static readonly Dictionary<KeyValuePair<long, ZDOID>, Sent> s_sent = new Dictionary<KeyValuePair<long, ZDOID>, Sent>();
        /// <summary>
        /// Keys are "peer/portal/kind", and the time is when the player was last told. Tick parses
        /// the part before the first '/' as the peer uid, so every key must start with a number.
        /// </summary>
        static readonly Dictionary<string, float> s_told = new Dictionary<string, float>();             // who was already told, about which portal, for which reason
        /// <summary>
        /// Every key must start with "pair/" or have a peer uid as its second '/'-separated part,
        /// because Tick parses that part with long.Parse and would throw otherwise.
        /// </summary>
        static readonly HashSet<string> s_logged = new HashSet<string>();
        static readonly Dictionary<ZDOID, float> s_unlinked = new Dictionary<ZDOID, float>(); // portals whose pairing was last refused, and when
        /// <summary>
        /// The routed-RPC hash that RouteRPC compares with a routed call to recognise a rename.
        /// </summary>
        static readonly int s_setTag = "RPC_SetTag".GetStableHashCode();
        /// <summary>
        /// May be null if the game has no such method, and the matching patch then skips this
        /// check.
        /// </summary>
        static readonly MethodInfo s_isConnecting = AccessTools.Method(typeof(Game), "IsCurrentlyConnectingPortal");
        /// <summary>
        /// Cache of the stable hashes of "pu_id0", "pu_id1" and so on, grown on demand by
        /// PermittedKey.
        /// </summary>
        static readonly List<int> s_permittedKeys = new List<int>();
        static List<KeyValuePair<string, Vector3>> s_keepClear = new List<KeyValuePair<string, Vector3>>();
        static HashSet<int> s_portalPrefabs;
        /// <summary>
        /// Set only while SendZDOs runs, so that Serialize knows which peer the data is for.
        /// </summary>
        static ZNetPeer s_sendingTo;
        /// <summary>
        /// Set only while RPC_ZDOData runs on the server, so that Deserialize knows which peer sent
        /// the data.
        /// </summary>
        static ZNetPeer s_receivingFrom;

        public bool FeatureEnabled() =>
            PluginConfiguration.Configuration.portalLockEnabled.Value;

        /// <summary>
        /// Builds the prefab tables once, as soon as the scene has prefabs loaded, then runs the
        /// first scan. It returns false until both the tables and ZDOMan exist, and every check
        /// waits for it.
        /// </summary>
        static bool Ready()
        {
            if (s_portalPrefabs == null && ZNetScene.instance && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0)
            {
                var portals = new HashSet<int>();
                var wards = new Dictionary<int, float>();
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (!go || !go.GetComponent<ZNetView>())
                        continue;
                    int hash = go.name.GetStableHashCode();
                    if (go.GetComponent<TeleportWorld>())
                        portals.Add(hash);
                    var area = go.GetComponent<PrivateArea>();
                    if (area && area.m_ownerFaction == Character.Faction.Players)
                        wards[hash] = area.m_radius; // only real player wards; a monument's own (unbuildable) circle is not one
                }
                s_wardRadius = wards;
                s_portalPrefabs = portals;
                ServersidePlugin.logger.LogInfo($"Portal lock: {portals.Count} kind(s) of portal; the lists of these wards decide who may use them: " +
                    string.Join(", ", wards.Select(kv => ZNetScene.instance.GetPrefab(kv.Key).name + " " + kv.Value.ToString("0.#") + " m")));
            }
            // A game without any portal prefab leaves the feature idle.
            if (s_portalPrefabs == null || s_portalPrefabs.Count == 0 || ZDOMan.instance == null)
                return false;
            if (s_wardIds == null)
                Scan();
            return true;
        }
        static List<ZDOID> s_portalIds, s_wardIds;            // the scanned ids, so that the scan goes through the table of ZDOs only once every ten seconds
        static Dictionary<int, float> s_wardRadius;           // real player wards by prefab: a monument's circle is no building reach (see Ready)
        static float s_nextScan;
        static int s_errors;

        static void Scan()
        {
            // The next scan is due ten seconds from now; Tick triggers it.
            s_nextScan = Time.time + 10f;
            var portals = new List<ZDOID>();
            var wards = new List<ZDOID>();
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int prefab = zdo.GetPrefab();
                if (s_portalPrefabs.Contains(prefab))
                    portals.Add(zdo.m_uid);
                else if (s_wardRadius.ContainsKey(prefab))
                    wards.Add(zdo.m_uid);
            }
            s_portalIds = portals;
            s_wardIds = wards;
            // Kept-clear places are refreshed together with the ids, so that a location generated
            // later is picked up.
            ScanKeepClear();
        }

        /// <summary>
        /// Negative settings are treated as zero, which turns kept-clear off.
        /// </summary>
        static float KeepClearRadius { get => Mathf.Max(0f, PluginConfiguration.Configuration.portalLockKeepClearRadius.Value); }

        // Re-reads PortalLockKeepClear against the world's places on every scan, so that
        // a changed list and a location that generates only later both count, and
        // reports the places.
        static void ScanKeepClear()
        {
            var names = new HashSet<string>(PluginConfiguration.Configuration.portalLockKeepClear.Value.Split(',')
                .Select(n => n.Trim()).Where(n => n.Length > 0));
            var places = new List<KeyValuePair<string, Vector3>>();
            // Nothing is collected unless there are names and a positive radius. An empty list
            // still replaces the old one below.
            if (names.Count > 0 && KeepClearRadius > 0f && ZoneSystem.instance != null)
                foreach (var location in ZoneSystem.instance.GetLocationList())
                    if (location.m_location != null && names.Contains(location.m_location.m_prefabName))
                        places.Add(new KeyValuePair<string, Vector3>(location.m_location.m_prefabName, location.m_position));
            // A missing name is only reported once locations are generated; before that, an absent
            // place may simply not exist yet.
            if (KeepClearRadius > 0f && ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated)
                foreach (var name in names.Where(n => !places.Any(p => p.Key == n)).OrderBy(n => n, StringComparer.Ordinal))
                    if (s_logged.Add("pair/keepclear/missing/" + name))
                        ServersidePlugin.logger.LogWarning("Portal lock: KeepClear names " + name + ", but the world has no such location; nothing is kept clear of it");
            // Logged when the count changes, and once per distinct count.
            if (places.Count != s_keepClear.Count && s_logged.Add($"pair/keepclear/{places.Count}"))
                ServersidePlugin.logger.LogInfo($"Portal lock: a public portal may not stand within {KeepClearRadius:0.#} m of {places.Count} place(s): " +
                    string.Join(", ", places.GroupBy(k => k.Key).OrderBy(g => g.Key).Select(g => g.Key + " x" + g.Count())));
            s_keepClear = places;
        }

        // The name of a kept-clear place within KeepClearRadius of the given point, or null.
        static string KeepClearNear(Vector3 at)
        {
            float r = KeepClearRadius;
            // A radius of zero or less turns this off.
            if (r <= 0f)
                return null;
            foreach (var place in s_keepClear)
            {
                float dx = place.Value.x - at.x, dz = place.Value.z - at.z;
                // Horizontal distance only; height is ignored. The boundary is exclusive, so at r
                // = 20 a point 20 m away is not near.
                if (dx * dx + dz * dz < r * r)
                    return place.Key;
            }
            return null;
        }

        static bool IsPublicName(string tag) =>
            !string.IsNullOrEmpty(PluginConfiguration.Configuration.portalLockPublicPrefix.Value)
            && !string.IsNullOrEmpty(tag)
            && tag.StartsWith(PluginConfiguration.Configuration.portalLockPublicPrefix.Value, StringComparison.Ordinal);

        struct End
        {
            public long creator;
            public HashSet<long> list;  // who may manage this end by the wards in reach that list its builder, null if there is no such ward
            public bool publicTag;      // a public name makes its own end usable by anyone, but not its partner
            public bool ownerless;      // builder unknown; no ward's building rights prove it's ours
        }

        /// <summary>
        /// Collects the people who may manage this end from every ward whose field, extended by
        /// ExtraReach, covers it. The list is the intersection of the lists of those wards that
        /// name the builder. For example, wards {A,B,C} and {A,B} give {A,B}.
        /// </summary>
        static End Describe(ZDO portal)
        {
            var end = new End { creator = portal.GetLong(ZDOVars.s_creator, 0) };
            string prefix = PluginConfiguration.Configuration.portalLockPublicPrefix.Value;
            // An empty prefix means no portal is public by name.
            bool tag = !string.IsNullOrEmpty(prefix) && portal.GetString(ZDOVars.s_tag, "").StartsWith(prefix, StringComparison.Ordinal);
            float reach = Mathf.Max(0f, PluginConfiguration.Configuration.portalLockExtraReach.Value);
            var at = portal.GetPosition();
            bool wholeSet = true;   // every ward in reach that lists the builder was built by the builder
            foreach (var id in s_wardIds)
            {
                var ward = ZDOMan.instance.GetZDO(id);
                if (ward == null || !s_wardRadius.TryGetValue(ward.GetPrefab(), out float radius))
                    continue;
                var pos = ward.GetPosition();
                float all = radius + reach;
                float dx = pos.x - at.x, dz = pos.z - at.z;
                // Squared distance is compared against (radius + reach) squared. Height is
                // ignored.
                if (dx * dx + dz * dz >= all * all)
                    continue; // beyond the ward's own field plus the pieces' reach
                var wardList = ListOf(ward);
                if (end.creator == 0 || !wardList.Contains(end.creator))
                    continue; // a ward that does not even list the builder is no proof at all: it may be another house's, or bare
                if (end.list == null)
                    end.list = wardList;
                else
                    end.list.IntersectWith(wardList);
                if (ward.GetLong(ZDOVars.s_creator, 0) != end.creator)
                    wholeSet = false; // a ward built by someone else
            }
            // A public name counts only where no ward names the builder, or where every such ward
            // was built by the builder. Someone else's ward can therefore not be opened by a name.
            end.publicTag = tag && (end.list == null || wholeSet);
            // Portals without a builder are exempt from the kept-clear rule.
            if (end.publicTag && end.creator != 0 && KeepClearNear(at) is string place)
            {
                end.publicTag = false;
                if (s_logged.Add($"pair/keepclear/portal/{portal.m_uid}"))
                    ServersidePlugin.logger.LogInfo($"Portal lock: the portal named '{portal.GetString(ZDOVars.s_tag, "")}' at {Where(portal)} (built by {end.creator}) stands within {KeepClearRadius:0.#} m of {place}; it does not count as public");
            }
            // Ownerless only when there is neither a builder nor a listing ward. A ward that names
            // a builder of 0 never fills the list, so a builder of 0 always gives ownerless.
            end.ownerless = end.creator == 0 && end.list == null;
            return end;
        }

        static ZDO Partner(ZDO portal)
        {
            var id = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            return id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// A player id of 0 never manages. Where neither end has a ward list, being the builder of
        /// either end is enough. Otherwise the player must be on every list that exists, one end's
        /// and the other's.
        /// </summary>
        static bool Manages(ZDO portal, long who)
        {
            if (who == 0)
                return false;
            var end = Describe(portal);
            var partner = Partner(portal);
            var endPartner = partner == null ? default(End) : Describe(partner);
            bool endListed = end.list != null, partnerListed = partner != null && endPartner.list != null;
            if (!endListed && !partnerListed)
                return end.creator == who || (partner != null && endPartner.creator == who);
            return (!endListed || end.list.Contains(who)) && (!partnerListed || endPartner.list.Contains(who));
        }

        static bool MayManage(ZDO portal, ZNetPeer peer)
        {
            if (IsAdmin(peer))
                return true;
            var end = Describe(portal);
            var partner = Partner(portal);
            // Claimless only when this end is ownerless and the partner is either absent or
            // ownerless too.
            if (end.ownerless && (partner == null || Describe(partner).ownerless))
                return true; // a pair that no builder or ward list claims
            return Manages(portal, PlayerId(peer));
        }

        static bool MayUse(ZDO portal, ZNetPeer peer)
        {
            if (IsAdmin(peer))
                return true;
            var end = Describe(portal);
            var partner = Partner(portal);
            if (partner == null)
            {
                if (end.ownerless || end.publicTag)
                    return true; // an unconnected end that nobody owns, or a portal public by its name
            }
            else
            {
                var endPartner = Describe(partner);
                // A public pair needs both ends public, so a public name never opens a private
                // partner.
                if ((end.ownerless && endPartner.ownerless) || (end.publicTag && endPartner.publicTag))
                    return true; // both ends ownerless, or both public by their names
            }
            return Manages(portal, PlayerId(peer));
        }

        // Two ends may be linked if both are public by name, if either has no known builder,
        // or if each one's builder is on the other's list (the same builder where neither has one).
        static bool Compatible(ZDO a, ZDO b)
        {
            var endA = Describe(a);
            var endB = Describe(b);
            // An unknown builder on either side allows the link.
            if ((endA.publicTag && endB.publicTag) || endA.creator == 0 || endB.creator == 0)
                return true;
            if (endA.list == null && endB.list == null)
                return endA.creator == endB.creator;
            return (endA.list == null || endA.list.Contains(endB.creator)) && (endB.list == null || endB.list.Contains(endA.creator));
        }

        static HashSet<long> ListOf(ZDO ward)
        {
            var list = new HashSet<long>();
            long creator = ward.GetLong(ZDOVars.s_creator, 0);
            if (creator != 0)
                list.Add(creator);
            // At most 512 entries are read, whatever count the ward claims. Ids of 0 are skipped,
            // so duplicates and blanks do not enlarge the set.
            for (int count = Mathf.Min(ward.GetInt(ZDOVars.s_permitted, 0), 512), i = 0; i < count; i++)
            {
                long who = ward.GetLong(PermittedKey(i), 0);
                if (who != 0)
                    list.Add(who);
            }
            return list;
        }

        static int PermittedKey(int i)
        {
            // Grows the cache up to index i. For example, PermittedKey(2) fills indices 0, 1 and
            // 2.
            while (s_permittedKeys.Count <= i)
                s_permittedKeys.Add(("pu_id" + s_permittedKeys.Count).GetStableHashCode());
            return s_permittedKeys[i];
        }

        static long PlayerId(ZNetPeer peer)
        {
            // 0 means no known player, and Manages refuses it.
            if (peer == null || peer.m_characterID.IsNone())
                return 0;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID, 0);
        }

        /// <summary>
        /// Admins are exempt only when the setting is on and the peer has a socket.
        /// </summary>
        static bool IsAdmin(ZNetPeer peer) =>
            PluginConfiguration.Configuration.portalLockExemptAdmins.Value && peer != null && peer.m_socket != null
            && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());

        static bool IsPortal(ZDO zdo) => zdo != null && s_portalPrefabs != null && s_portalPrefabs.Contains(zdo.GetPrefab());

        // Runs on the server at most once every two seconds.
        public static void Tick()
        {
            if (!PluginConfiguration.Configuration.portalLockEnabled.Value || Time.time < s_nextTick || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            // Scheduled before Ready, so that a tick which is not ready still waits two seconds.
            s_nextTick = Time.time + 2f;
            if (!Ready())
                return;
            if (Time.time >= s_nextScan)
                Scan();
            var peers = new Dictionary<long, ZNetPeer>();
            foreach (var peer in ZNet.instance.GetPeers())
                peers[peer.m_uid] = peer;

            foreach (var key in s_sent.Keys.Where(k => !peers.ContainsKey(k.Key)).ToList())
                s_sent.Remove(key);

            // Whom the portals have been told about is forgotten when the peer goes:
            // a peer that connects anew must be told again.
            foreach (var key in s_told.Keys.Where(k => !peers.ContainsKey(long.Parse(k.Substring(0, k.IndexOf('/'))))).ToList())
                s_told.Remove(key);

            // What was logged about a peer is forgotten when the peer goes, so that it is logged
            // again when the peer comes back; what was logged about pairs is kept.
            s_logged.RemoveWhere(k => !k.StartsWith("pair/") && !peers.ContainsKey(long.Parse(k.Split('/')[1])));

            long session = ZDOMan.GetSessionID();

            // A portal whose connection, as sent, no longer matches what the peer may use is sent again.
            foreach (var sent in s_sent.ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(sent.Key.Value);
                if (zdo == null || !peers.TryGetValue(sent.Key.Key, out var peer))
                {
                    s_sent.Remove(sent.Key);
                    continue;
                }
                // A newer revision is re-serialized anyway, and Serialize then records the new
                // hidden state.
                if (!peer.IsReady() || zdo.DataRevision > sent.Value.revision) // changed since it was sent: it is sent anew anyway
                    continue;
                var id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                // Only a connected portal can be hidden.
                bool hidden = !id.IsNone() && !MayUse(zdo, peer);
                if (hidden == sent.Value.hidden)
                    continue;
                // Taking ownership and bumping the revision makes the data look changed, so
                // SendZDOs sends it again. The new owner is the server's own session, which the
                // SetOwner patch lets through.
                if (zdo.HasOwner() && zdo.GetOwner() != session)
                    zdo.SetOwner(session);
                zdo.IncreaseDataRevision();
                if (s_logged.Add($"resend/{sent.Key.Key}/{zdo.m_uid}/{hidden}"))
                    ServersidePlugin.logger.LogInfo("Portal lock: the portal at " + Where(zdo) + " is sent again to " + peer.m_playerName + ": now " + (hidden ? "unconnected" : "connected"));
            }

            // A portal owned by a peer that may not manage it is taken back by the server.
            foreach (var id in s_portalIds)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.HasOwner() && zdo.GetOwner() != session
                    && peers.TryGetValue(zdo.GetOwner(), out var owner) && owner.IsReady() && !MayManage(zdo, owner))
                {
                    zdo.SetOwner(session);
                    zdo.IncreaseDataRevision();
                    ServersidePlugin.logger.LogInfo("Portal lock: the portal at " + Where(zdo) + " is the server's again (" + owner.m_playerName + " may not manage it)");
                }
            }

            // A player standing at a portal that is hidden from them is told why; one standing at a
            // portal they manage whose pairing was just refused is told that too.
            foreach (var peer in peers.Values)
            {
                var player = peer.IsReady() && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (player == null)
                    continue;
                var at = player.GetPosition();
                foreach (var sent in s_sent.Where(s => s.Key.Key == peer.m_uid && s.Value.hidden).ToList())
                {
                    var zdo = ZDOMan.instance.GetZDO(sent.Key.Value);
                    if (zdo != null && Near(zdo, at))
                        Say(peer, zdo, "private", PluginConfiguration.Configuration.portalLockMessage.Value);
                }
                // A refused pairing is announced for 20 seconds and forgotten after 60.
                foreach (var id in s_unlinked.Where(u => Time.time - u.Value < 20).Select(u => u.Key).ToList())
                {
                    var zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo != null && Near(zdo, at) && Manages(zdo, PlayerId(peer)))
                        Say(peer, zdo, "unlinked", PluginConfiguration.Configuration.portalLockPairingMessage.Value);
                }
            }
            foreach (var id in s_unlinked.Where(u => Time.time - u.Value > 60).Select(u => u.Key).ToList())
                s_unlinked.Remove(id);
        }
        static float s_nextTick;

        static bool Near(ZDO portal, Vector3 at)
        {
            var pos = portal.GetPosition();
            float dx = pos.x - at.x, dz = pos.z - at.z;
            // The player must be within 4 m horizontally and within 8 m vertically.
            return dx * dx + dz * dz <= 4f * 4f && Mathf.Abs(pos.y - at.y) < 8f;
        }

        // Tells one player about one portal, at most once every quarter hour for each reason.
        static void Say(ZNetPeer peer, ZDO portal, string kind, string message)
        {
            string key = $"{peer.m_uid}/{portal.m_uid}/{kind}";
            // An empty message turns telling off for that reason. Otherwise a repeat within 900 s
            // is dropped.
            if (string.IsNullOrEmpty(message) || (s_told.TryGetValue(key, out float t) && Time.time - t < 900f))
                return;
            s_told[key] = Time.time;
            PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, message);
            if (s_logged.Add("told/" + key))
                ServersidePlugin.logger.LogInfo("Portal lock: " + peer.m_playerName + " is told at the portal at " + Where(portal) + " (" + kind + ")");
        }

        // A public name is refused for a portal that stands within KeepClearRadius of a kept-clear place, for administrators as well.
        static bool RefuseKeepClear(ZNetPeer peer, ZDO portal, string tag)
        {
            if (!IsPublicName(tag) || portal.GetLong(ZDOVars.s_creator, 0) == 0)
                return false;
            // Applies to admins as well, since IsAdmin is not consulted here.
            if (KeepClearNear(portal.GetPosition()) is not string place)
                return false;
            if (s_logged.Add($"rpc/{peer.m_uid}/{portal.m_uid}/keepclear"))
                ServersidePlugin.logger.LogInfo($"Portal lock: {peer.m_playerName} may not give the portal at {Where(portal)} a public name ('{tag}'): it stands within {KeepClearRadius:0.#} m of {place}; not passed on");
            string message = PluginConfiguration.Configuration.portalLockKeepClearMessage.Value ?? "";
            // {0} in the message becomes the radius, for example "20".
            try { message = string.Format(message, KeepClearRadius.ToString("0.#")); }
            catch (FormatException) { } // A server's own typo: the message still goes, just unformatted.
            Say(peer, portal, "keepclear", message);
            return true;
        }

        static void Refuse(ZNetPeer peer, ZDO portal, string what)
        {
            if (s_logged.Add($"rpc/{peer.m_uid}/{portal.m_uid}"))
                ServersidePlugin.logger.LogInfo("Portal lock: " + peer.m_playerName + " may not " + what + " of the portal at " + Where(portal) + "; not passed on");
            // The player is told too: a refusal that only the log knows looks like a fault in the mod.
            Say(peer, portal, "private", PluginConfiguration.Configuration.portalLockMessage.Value);
        }

        static string Where(ZDO zdo)
        {
            var pos = zdo.GetPosition();
            return $"{pos.x:0},{pos.z:0}";
        }

        static void Fault(Exception e)
        {
            // Only the first 20 faults are logged, so a repeating error cannot flood the log.
            if (s_errors++ < 20)
                ServersidePlugin.logger.LogWarning($"Portal lock: {e}");
        }
    }
}
