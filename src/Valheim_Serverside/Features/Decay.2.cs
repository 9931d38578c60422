using BepInEx.Logging;
using HarmonyLib;
using Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    /// <summary>
    /// Taking down what players built once they have stayed away long enough.
    ///
    /// A piece is kept by the claim that holds it longest: a ward (its builder and everyone permitted on it), a
    /// workbench of its builder nearby, or else its builder alone. Once the grace days of that claim have run out
    /// the base starts to decay: its pieces are marked with times spread over the fade days, worn down a day
    /// before their time and taken down when it comes, a few per pass. A piece is spared while a keeper is
    /// online, while a player is near a ship or cart, and while it touches a piece that is still held. A keeper
    /// who is active again holds what is left. The state is kept in a file beside the world.
    /// </summary>
    public class Decay : FeaturesLib.IFeature
    {
        public bool FeatureEnabled() => PluginConfiguration.Configuration.decayMode.Value != Mode.Off;

        public enum Mode { Off, DryRun, On }
        private enum Tier { None = 0, Bench = 1, Ward = 2 }

        private class Person
        {
            public long id;
            public DateTime lastActive;
            public bool admin;
            public string name = "";
        }

        private class Episode
        {
            public string key;
            public Tier tier;
            public DateTime started;
            public double fadeSeconds;
            public long creator;
            public int pieces;
            public HashSet<long> keepers = new HashSet<long>();
            public string owner = "";

            public int Id
            {
                get
                {
                    // The id stored on each piece is a hash of the key and the start second, so a
                    // new episode of the same base gets a new id and old marks no longer match it;
                    // zero is moved to one because zero on a piece means unmarked.
                    int id = (key + "@" + Inv(Unix(started))).GetStableHashCode();
                    return id != 0 ? id : 1;
                }
            }
        }

        private class Session
        {
            public float since;
            public long player;
            public bool told;
        }

        private class Base
        {
            public Candidate candidate;
            public List<Piece> pieces = new List<Piece>();
        }

        private struct Candidate
        {
            public string key;
            public Tier tier;
            public long creator;
            public HashSet<long> keepers;
            public DateTime activity;
            public DateTime start;
            public DateTime end;
            public ZDOID ward;
            public string owner;
        }

        private struct Piece
        {
            public ZDOID id;
            public Vector3 at;
            public long creator;
            public int prefab;
            public long stampAt;
            public int stampEpisode;
            public ZDOID partner;
        }

        private struct Protector
        {
            public ZDOID id;
            public Vector3 at;
            public float radius;
            public Tier tier;
            public long creator;
            public HashSet<long> keepers;
            public DateTime activity;
            public DateTime realActivity;
            public string name;
        }

        private const float TrackSeconds = 20f;
        private const float SaveSeconds = 120f;
        private const float TellAfterSeconds = 25f;
        private const float FreshStatusSeconds = 120f;
        private const double WarnDays = 3d;
        private const double WornHours = 24d;
        private const float WornFraction = 0.2f;
        private const int ShownToAPlayer = 4;
        private const int MaxBeginsPerPass = 5;
        private const float TouchMetres = 3f;
        private const float ShipWatchMetres = 30f;
        private const long WardGraceSeconds = 86400L;

        private static Dictionary<int, float> s_wardRadius;
        private static HashSet<int> s_bench;
        private static HashSet<int> s_holders;
        private static HashSet<int> s_portals;
        private static HashSet<int> s_ships;
        private static HashSet<int> s_containers;
        private static string s_path;
        private static bool s_loaded;
        private static bool s_dirty;
        private static bool s_failed;
        private static bool s_saveFailing;
        private static float s_nextTrack;
        private static float s_nextScan;
        private static float s_nextSave;

        private static readonly int s_keyAt = StringExtensionMethods.GetStableHashCode("sgg_decay_at");
        private static readonly int s_keyEpisode = StringExtensionMethods.GetStableHashCode("sgg_decay_ep");
        private static readonly Dictionary<long, Person> s_people = new Dictionary<long, Person>();
        private static readonly Dictionary<string, Episode> s_episodes = new Dictionary<string, Episode>();
        private static readonly HashSet<long> s_exempt = new HashSet<long>();
        private static readonly Dictionary<ZNetPeer, Session> s_sessions = new Dictionary<ZNetPeer, Session>();
        private static readonly Dictionary<long, List<string>> s_status = new Dictionary<long, List<string>>();
        private static readonly Dictionary<int, float> s_maxHealth = new Dictionary<int, float>();
        private static readonly List<int> s_permittedKeys = new List<int>();
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        private static readonly HashSet<long> s_online = new HashSet<long>();
        private static readonly List<Vector3> s_peerPositions = new List<Vector3>();
        private static readonly Dictionary<ZDOID, Piece> s_pieceById = new Dictionary<ZDOID, Piece>();
        private static List<string> s_report = new List<string>();
        private static float s_lastScan = -1000f;
        private static string s_lastSummary = "";
        private static int s_dryDue = -1;

        // ---------------------------------------------------------------- the clock ---

        // The clock decay runs on: the first run, plus how long the server had run under decay before this load,
        // plus its own stopwatch since. Time the server is down, or decay is off, does not count as a player's
        // absence.
        private static readonly Stopwatch s_watch = new Stopwatch();
        private static Func<DateTime> s_clock = Uptime;
        private static DateTime s_origin;                           // the first run
        private static double s_upBase;                             // how long the server had run before this load
        private static DateTime Uptime() => s_origin.AddSeconds(s_upBase + s_watch.Elapsed.TotalSeconds);
        private static DateTime Now() => s_clock();
        private static long Unix(DateTime time) => new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc))
            .ToUnixTimeSeconds();
        private static DateTime FromUnix(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        private static string Inv(long number) => number.ToString(CultureInfo.InvariantCulture);
        private static double DaysOf(float days) => Math.Max(0, days);
        private static float TierGrace(Tier tier) => tier == Tier.Ward ? PluginConfiguration.Configuration.decayWardGraceDays.Value
            : tier == Tier.Bench ? PluginConfiguration.Configuration.decayWorkbenchGraceDays.Value
            : PluginConfiguration.Configuration.decayNoneGraceDays.Value;
        private static float TierFade(Tier tier) => tier == Tier.Ward ? PluginConfiguration.Configuration.decayWardFadeDays.Value
            : tier == Tier.Bench ? PluginConfiguration.Configuration.decayWorkbenchFadeDays.Value
            : PluginConfiguration.Configuration.decayNoneFadeDays.Value;
        private static string TierName(Tier tier) =>
            tier == Tier.Ward ? "ward base" : tier == Tier.Bench ? "workbench base" : "camp";
        private static string Name(long id)
        {
            Person person;
            return s_people.TryGetValue(id, out person) && !string.IsNullOrEmpty(person.name)
                ? person.name : "#" + Inv(id);
        }
        private static string Clean(string text) => string.IsNullOrEmpty(text) ? "?"
            : new string(text.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());

        private static string KeyOf(Tier tier, long creator, Vector3 at)
        {
            return (tier == Tier.Ward ? "W:" : "B:") + Inv(creator) + ":" + Inv((long)Math.Round((double)at.x)) + "," +
                Inv((long)Math.Round((double)at.z));
        }

        // ---------------------------------------------- what the world knows ---

        private static bool Ready()
        {
            if (s_wardRadius == null && ZNetScene.instance && ZNetScene.instance.m_prefabs != null &&
                ZNetScene.instance.m_prefabs.Count > 0)
            {
                Dictionary<int, float> wardRadius = new Dictionary<int, float>();
                HashSet<int> bench = new HashSet<int>();
                HashSet<int> holders = new HashSet<int>();
                HashSet<int> portals = new HashSet<int>();
                HashSet<int> ships = new HashSet<int>();
                HashSet<int> containers = new HashSet<int>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (!prefab || !prefab.GetComponent<ZNetView>()) continue;
                    int hash = prefab.name.GetStableHashCode();
                    PrivateArea ward = prefab.GetComponent<PrivateArea>();
                    if (ward && ward.m_ownerFaction == Character.Faction.Players) wardRadius[hash] = ward.m_radius;
                    if (prefab.name == "piece_workbench") bench.Add(hash);
                    if (prefab.GetComponent<Container>()) containers.Add(hash);
                    if (prefab.GetComponent<Container>() || prefab.GetComponent<Bed>() || prefab.GetComponent<CraftingStation>())
                        holders.Add(hash);
                    if (prefab.GetComponent<TeleportWorld>()) portals.Add(hash);
                    if (prefab.GetComponent<Ship>() || prefab.GetComponent<Vagon>()) ships.Add(hash);
                }
                s_holders = holders;
                s_bench = bench;
                s_portals = portals;
                s_ships = ships;
                s_containers = containers;
                s_wardRadius = wardRadius;
            }
            return s_wardRadius != null && ZDOMan.instance != null && ZNet.World != null;
        }

        private static long PlayerId(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID.IsNone()) return 0L;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return 0L;
            return zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        private static int PermittedKey(int index)
        {
            // Keys for permitted players are built on demand and kept, index by index.
            while (s_permittedKeys.Count <= index)
                s_permittedKeys.Add(("pu_id" + s_permittedKeys.Count.ToString()).GetStableHashCode());
            return s_permittedKeys[index];
        }

        internal static float MaxHealthOf(int prefab) => MaxHealth(prefab);

        private static float MaxHealth(int prefab)
        {
            float health;
            if (!s_maxHealth.TryGetValue(prefab, out health))
            {
                WearNTear wear = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<WearNTear>();
                health = wear ? wear.m_health : 0f;
                // Max health grows with the world level, the same way for every piece of a prefab,
                // so it is cached per prefab.
                if (health > 0f && Game.m_worldLevel > 0 && Game.instance != null)
                    health += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * health;
                s_maxHealth[prefab] = health;
            }
            return health;
        }

        // ---------------------------------------------- the players ---

        private static Person Known(long id)
        {
            Person person;
            if (!s_people.TryGetValue(id, out person))
            {
                person = new Person { id = id, lastActive = Now() };
                s_people[id] = person;
                s_dirty = true;
            }
            return person;
        }

        private static bool IsExempt(long id)
        {
            Person person;
            return s_exempt.Contains(id) || PluginConfiguration.Configuration.decayExemptAdmins.Value &&
                s_people.TryGetValue(id, out person) && person.admin;
        }

        /// <summary>
        /// An exempt player counts as active a hundred years from now; BuildReport treats more than
        /// 36500 days ahead as never.
        /// </summary>
        private static DateTime Activity(long id) => IsExempt(id) ? Now().AddYears(100) : Known(id).lastActive;
        private static DateTime RealActivity(long id) => Known(id).lastActive;
        private static DateTime KeeperActivity(long creator, long keeper) =>
            keeper != creator ? RealActivity(keeper) : Activity(keeper);

        private static void Track()
        {
            s_nextTrack = Time.time + TrackSeconds;
            double activeSeconds = Math.Max(0f, PluginConfiguration.Configuration.decayActiveMinutes.Value) * 60d;
            DateTime now = Now();
            HashSet<ZNetPeer> present = new HashSet<ZNetPeer>();
            List<KeyValuePair<ZNetPeer, long>> toTell = new List<KeyValuePair<ZNetPeer, long>>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                present.Add(peer);
                long id = PlayerId(peer);
                if (id == 0L) continue;
                Session session;
                // A new session starts when the peer is new or now carries another character, so
                // time in the game is counted per character.
                if (!s_sessions.TryGetValue(peer, out session) || session.player != id)
                {
                    session = new Session { since = Time.time, player = id };
                    s_sessions[peer] = session;
                }
                Person person = Known(id);
                string name = Clean(peer.m_playerName);
                if (!string.IsNullOrEmpty(peer.m_playerName) && person.name != name)
                {
                    person.name = name;
                    s_dirty = true;
                }
                if (!person.admin && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
                {
                    person.admin = true;
                    s_dirty = true;
                }
                // A player counts as active only after staying decayActiveMinutes in one session;
                // the time is written at most once a minute so the file is not marked dirty every
                // pass.
                if (Time.time - session.since >= activeSeconds && person.lastActive < now.AddSeconds(-60d))
                {
                    person.lastActive = now;
                    s_dirty = true;
                }
                if (!session.told && Time.time - session.since >= TellAfterSeconds &&
                    PluginConfiguration.Configuration.decayLoginMessage.Value)
                {
                    session.told = true;
                    toTell.Add(new KeyValuePair<ZNetPeer, long>(peer, id));
                }
            }
            foreach (ZNetPeer gone in s_sessions.Keys.Where(p => !present.Contains(p)).ToList())
                s_sessions.Remove(gone);
            if (toTell.Count > 0)
            {
                // A player about to be told gets a fresh scan if the last one is older than
                // FreshStatusSeconds, so the message is not stale.
                if (PluginConfiguration.Configuration.decayMode.Value != Mode.Off && Time.time - s_lastScan > FreshStatusSeconds)
                    Scan();
                foreach (KeyValuePair<ZNetPeer, long> tell in toTell)
                    Tell(tell.Key, tell.Value);
            }
        }

        private static void Tell(ZNetPeer peer, long id)
        {
            List<string> lines;
            if (!s_status.TryGetValue(id, out lines) || lines.Count == 0) return;
            // At most ShownToAPlayer lines: with 6 lines the first 3 are shown and a fourth says 3
            // more are affected.
            IEnumerable<string> shown = lines.Count > ShownToAPlayer
                ? lines.Take(ShownToAPlayer - 1).Concat(new[]
                {
                    string.Format("... and {0} more of your bases are affected.", lines.Count - (ShownToAPlayer - 1))
                })
                : lines;
            foreach (string line in shown)
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.TopLeft, line);
        }

        // ---------------------------------------------- the scan ---

        private static bool Covers(Vector3 at, Vector3 centre, float radius)
        {
            float dx = centre.x - at.x;
            float dz = centre.z - at.z;
            // Only the ground plane counts: height is ignored, so a claim covers a column, not a
            // sphere.
            return dx * dx + dz * dz < radius * radius;
        }

        private static long CellOf(Vector3 position)
        {
            // Cells are TouchMetres wide; the x cell is multiplied by a large prime so x and z
            // cells combine into one key. Spared builds the same key for the eight neighbouring
            // cells, so the two formulas must stay alike.
            return (long)Math.Floor(position.x / TouchMetres) * 1000003L + (long)Math.Floor(position.z / TouchMetres);
        }

        // A marked piece waits while a keeper or its builder is online, while a player is near a ship or cart,
        // and while it touches a piece that is still held.
        private static bool Spared(Piece piece, Dictionary<int, Episode> byId, Dictionary<long, List<Vector3>> shelter)
        {
            // Throws if the episode id is missing from byId; this is only called on marked pieces,
            // which were sorted as marked only after their episode was found there.
            if (byId[piece.stampEpisode].keepers.Any(k => s_online.Contains(k)) || s_online.Contains(piece.creator))
                return true;
            if (s_ships.Contains(piece.prefab) && s_peerPositions.Any(p =>
                (p.x - piece.at.x) * (p.x - piece.at.x) + (p.z - piece.at.z) * (p.z - piece.at.z) < ShipWatchMetres * ShipWatchMetres))
                return true;
            long cellX = (long)Math.Floor(piece.at.x / TouchMetres);
            long cellZ = (long)Math.Floor(piece.at.z / TouchMetres);
            for (long dx = -1L; dx <= 1L; dx++)
            {
                for (long dz = -1L; dz <= 1L; dz++)
                {
                    List<Vector3> near;
                    if (shelter.TryGetValue((cellX + dx) * 1000003L + (cellZ + dz), out near) &&
                        near.Any(q => (q - piece.at).sqrMagnitude < TouchMetres * TouchMetres))
                        return true;
                }
            }
            return false;
        }

        private static string Scan()
        {
            if (s_failed || !s_loaded || s_wardRadius == null) return "";
            s_lastScan = Time.time;
            s_nextScan = Time.time + Math.Max(1f, PluginConfiguration.Configuration.decayScanMinutes.Value) * 60f;
            Mode mode = PluginConfiguration.Configuration.decayMode.Value;
            DateTime now = Now();
            long nowUnix = Unix(now);
            Stopwatch watch = Stopwatch.StartNew();

            s_online.Clear();
            s_peerPositions.Clear();
            bool unknownPeer = false;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                long peerId = PlayerId(peer);
                Session session;
                if (peerId == 0L && s_sessions.TryGetValue(peer, out session)) peerId = session.player;
                if (peerId != 0L) s_online.Add(peerId);
                else unknownPeer = true;
                s_peerPositions.Add(peer.GetRefPos());
            }
            bool on = mode == Mode.On;
            // Nothing is taken down while a connecting player cannot be named, since their pieces
            // could be counted as unkept, nor while the file cannot be written, since marks on
            // pieces would then outrun the saved episodes.
            bool act = on && !unknownPeer && !s_saveFailing;
            // Logged at most once in each ten-minute slot of game time.
            if (on && !act && s_logged.Add("defer/" + Inv((long)(Time.time / 600f))))
                ServersidePlugin.logger.LogInfo(s_saveFailing
                    ? "Decay: " + s_path + " cannot be written, so nothing is taken down until it can"
                    : "Decay: a player is connecting; nothing is taken down in this pass");
            // The once-only log keys grow with time; clearing them lets some notices be written
            // again.
            if (s_logged.Count > 5000) s_logged.Clear();

            List<Protector> protectors = new List<Protector>();
            List<Piece> pieces = new List<Piece>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creator == 0L) continue;
                int prefab = zdo.GetPrefab();
                Vector3 at = zdo.GetPosition();
                pieces.Add(new Piece
                {
                    id = zdo.m_uid,
                    at = at,
                    creator = creator,
                    prefab = prefab,
                    stampAt = zdo.GetLong(s_keyAt, 0L),
                    stampEpisode = zdo.GetInt(s_keyEpisode, 0),
                    partner = s_portals.Contains(prefab) ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None
                });
                float radius;
                if (s_wardRadius.TryGetValue(prefab, out radius) && zdo.GetBool(ZDOVars.s_enabled, false))
                {
                    HashSet<long> keepers = new HashSet<long> { creator };
                    // The count of permitted players comes from the world data and is capped at
                    // 512 so a bad value cannot run the loop long.
                    int permitted = Mathf.Min(zdo.GetInt(ZDOVars.s_permitted, 0), 512);
                    for (int index = 0; index < permitted; index++)
                    {
                        long keeper = zdo.GetLong(PermittedKey(index), 0L);
                        if (keeper != 0L) keepers.Add(keeper);
                    }
                    Person person = Known(creator);
                    string creatorName = zdo.GetString(ZDOVars.s_creatorName, "");
                    if (string.IsNullOrEmpty(person.name) && !string.IsNullOrEmpty(creatorName))
                    {
                        person.name = Clean(creatorName);
                        s_dirty = true;
                    }
                    protectors.Add(new Protector
                    {
                        id = zdo.m_uid,
                        at = at,
                        radius = radius,
                        tier = Tier.Ward,
                        creator = creator,
                        keepers = keepers,
                        name = Name(creator),
                        activity = keepers.Max(k => KeeperActivity(creator, k)),
                        realActivity = keepers.Max(k => RealActivity(k))
                    });
                }
                else if (s_bench.Contains(prefab))
                {
                    protectors.Add(new Protector
                    {
                        id = zdo.m_uid,
                        at = at,
                        radius = Math.Max(1f, PluginConfiguration.Configuration.decayWorkbenchRadius.Value),
                        tier = Tier.Bench,
                        creator = creator,
                        keepers = new HashSet<long> { creator },
                        name = Name(creator),
                        activity = Activity(creator),
                        realActivity = RealActivity(creator)
                    });
                }
            }
            s_pieceById.Clear();
            foreach (Piece piece in pieces) s_pieceById[piece.id] = piece;
            LearnAdmins();

            List<string> did = new List<string>();
            Dictionary<int, Episode> byId = new Dictionary<int, Episode>();
            foreach (Episode episode in s_episodes.Values) byId[episode.Id] = episode;

            List<Piece> free = new List<Piece>();
            List<Piece> marked = new List<Piece>();
            Dictionary<int, int> markedCount = new Dictionary<int, int>();
            Dictionary<int, int> heldCount = new Dictionary<int, int>();
            Dictionary<ZDOID, Candidate> candidates = new Dictionary<ZDOID, Candidate>();
            foreach (Piece piece in pieces)
            {
                Episode episode;
                int count;
                if (piece.stampEpisode == 0 || piece.stampAt == 0L)
                {
                    if (piece.stampEpisode != 0 && on) Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    free.Add(piece);
                }
                else if (!byId.TryGetValue(piece.stampEpisode, out episode) || !s_episodes.ContainsKey(episode.key))
                {
                    if (on) Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    free.Add(piece);
                }
                else if (Best(piece, protectors).start > now)
                {
                    if (on) Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    heldCount[piece.stampEpisode] = (heldCount.TryGetValue(piece.stampEpisode, out count) ? count : 0) + 1;
                    free.Add(piece);
                }
                else
                {
                    markedCount[piece.stampEpisode] = (markedCount.TryGetValue(piece.stampEpisode, out count) ? count : 0) + 1;
                    marked.Add(piece);
                }
            }

            foreach (KeyValuePair<int, int> held in heldCount)
            {
                Episode episode;
                if (!byId.TryGetValue(held.Key, out episode)) continue;
                string line = string.Format(
                    "{0} piece(s) of the {1} of {2} ({3}) are no longer marked: their builder, or another claim on them, is active again",
                    held.Value, TierName(episode.tier), Clean(episode.owner), episode.key);
                if (on) Say(did, line);
                else if (s_logged.Add(string.Format("dryheld/{0}/{1}", episode.key, nowUnix / WardGraceSeconds)))
                    Say(did, "(dry run) " + line.Replace("are no longer", "would no longer be"));
            }

            Dictionary<long, List<Vector3>> shelter = new Dictionary<long, List<Vector3>>();
            foreach (Piece piece in free)
            {
                Candidate candidate = Best(piece, protectors);
                candidates[piece.id] = candidate;
                // Only pieces still held give shelter; a piece within TouchMetres of one of them
                // is spared in Spared.
                if (candidate.start > now)
                {
                    long cell = CellOf(piece.at);
                    List<Vector3> cellPieces;
                    if (!shelter.TryGetValue(cell, out cellPieces))
                        shelter[cell] = cellPieces = new List<Vector3>();
                    cellPieces.Add(piece.at);
                }
            }

            List<Piece> due = new List<Piece>();
            List<Piece> soon = new List<Piece>();
            foreach (Piece piece in marked)
            {
                if (Spared(piece, byId, shelter)) continue;
                if (piece.stampAt <= nowUnix) due.Add(piece);
                else if (piece.stampAt - nowUnix <= WornHours * 3600d) soon.Add(piece);
            }

            int removed = 0;
            Dictionary<string, int> removedFrom = new Dictionary<string, int>();
            if (act)
            {
                foreach (Piece piece in due.OrderBy(p => p.stampAt)
                    .Take(Math.Max(1, PluginConfiguration.Configuration.decayMaxRemovals.Value)))
                {
                    if (!Remove(piece.id)) continue;
                    removed++;
                    // The count is lowered so an episode emptied in this pass ends below.
                    markedCount[piece.stampEpisode] = markedCount[piece.stampEpisode] - 1;
                    Episode episode;
                    int count;
                    string of = byId.TryGetValue(piece.stampEpisode, out episode)
                        ? TierName(episode.tier) + " of " + Clean(episode.owner) : "?";
                    removedFrom[of] = removedFrom.TryGetValue(of, out count) ? count + 1 : 1;
                }
                foreach (Piece piece in soon) Wear(piece);
                if (removed > 0)
                    Say(did, string.Format("{0} piece(s) taken down ({1}), {2} more due and waiting for the next pass",
                        removed, string.Join(", ", removedFrom.Select(kv => kv.Key + " x" + kv.Value.ToString())),
                        due.Count - removed));
            }
            else if (mode == Mode.DryRun && due.Count != s_dryDue)
            {
                s_dryDue = due.Count;
                if (due.Count > 0)
                    Say(did, string.Format("(dry run) {0} piece(s) marked by an earlier run would be taken down now", due.Count));
            }

            if (on)
            {
                foreach (Episode episode in s_episodes.Values.ToList())
                {
                    int left;
                    episode.pieces = markedCount.TryGetValue(episode.Id, out left) ? left : 0;
                    // An episode with no marked pieces left is ended, but not in its first minute
                    // (or its whole fade, if shorter), so one just begun and not yet seen by a
                    // scan is kept.
                    if (episode.pieces <= 0 && now - episode.started > TimeSpan.FromSeconds(Math.Min(60d, episode.fadeSeconds)))
                    {
                        s_episodes.Remove(episode.key);
                        s_dirty = true;
                        Say(did, "the decay of the " + TierName(episode.tier) + " of " + Clean(episode.owner) + " (" + episode.key +
                            ") is over: " + (heldCount.ContainsKey(episode.Id) ? "what was left of it is held again" : "nothing of it is left"));
                    }
                }
            }

            Dictionary<string, Base> bases = new Dictionary<string, Base>();
            foreach (Piece piece in free)
            {
                Candidate candidate = candidates[piece.id];
                Base site;
                if (!bases.TryGetValue(candidate.key, out site))
                {
                    site = new Base { candidate = candidate };
                    bases[candidate.key] = site;
                }
                site.pieces.Add(piece);
            }

            Dictionary<long, List<string>> urgent = new Dictionary<long, List<string>>();
            Dictionary<long, List<string>> warned = new Dictionary<long, List<string>>();
            int begun = 0;
            int waiting = 0;
            foreach (Base site in bases.Values.OrderBy(x => x.candidate.start).ThenBy(x => x.candidate.key, StringComparer.Ordinal))
            {
                Candidate candidate = site.candidate;
                double days = (candidate.start - now).TotalDays;
                if (now >= candidate.start)
                {
                    // A base due to start is held while any keeper is online; they are told to
                    // stay long enough to count as active.
                    if (candidate.keepers.Any(k => s_online.Contains(k)))
                    {
                        if (on)
                            foreach (long keeper in candidate.keepers)
                                AddStatus(urgent, keeper, string.Format(
                                    "Your {0} is about to start to decay: stay in the game {1:0} minutes and it will not.",
                                    TierName(candidate.tier), PluginConfiguration.Configuration.decayActiveMinutes.Value));
                    }
                    else if (act)
                    {
                        // At most MaxBeginsPerPass bases start per pass; the rest wait, and since
                        // bases are taken in order of start the earliest go first.
                        if (begun >= MaxBeginsPerPass) waiting++;
                        else
                        {
                            Begin(site, now, did);
                            begun++;
                        }
                    }
                    else if (mode == Mode.DryRun && s_logged.Add(string.Format("dry/{0}/{1}", candidate.key, nowUnix / WardGraceSeconds)))
                    {
                        Say(did, string.Format("(dry run) the {0} of {1} would start to decay now: {2} piece(s){3}: {4}, gone in {5:0.#} days",
                            TierName(candidate.tier), Clean(candidate.owner), site.pieces.Count, Kinds(site.pieces), Spread(site),
                            TierFade(candidate.tier)));
                    }
                }
                else if (days <= Math.Min(WarnDays, TierGrace(candidate.tier) / 2d) && on)
                {
                    foreach (long keeper in candidate.keepers)
                        AddStatus(warned, keeper, string.Format("Your {0} ({1}) starts to decay in {2:0.#} days: log in and stay {3:0} minutes.",
                            TierName(candidate.tier), Place(site), Math.Max(0.1, days), PluginConfiguration.Configuration.decayActiveMinutes.Value));
                }
            }
            if (waiting > 0)
                Say(did, string.Format("{0} more base(s) are due to start; at most {1} start in a pass, the rest in the next ones",
                    waiting, MaxBeginsPerPass));

            if (on)
            {
                foreach (Episode episode in s_episodes.Values)
                {
                    double daysLeft = Math.Max(0d, (episode.started + TimeSpan.FromSeconds(episode.fadeSeconds) - now).TotalDays);
                    foreach (long keeper in episode.keepers)
                    {
                        // Keepers who were active after the episode began hold what is left, so
                        // they are not told it is decaying.
                        if (!(KeeperActivity(episode.creator, keeper) > episode.started))
                            AddStatus(urgent, keeper, string.Format(
                                "Your {0} is decaying: it is gone in {1:0.#} days. Stay in the game {2:0} minutes to stop it.",
                                TierName(episode.tier), daysLeft, PluginConfiguration.Configuration.decayActiveMinutes.Value));
                    }
                }
            }

            s_status.Clear();
            foreach (long keeper in urgent.Keys.Union(warned.Keys))
            {
                List<string> lines = new List<string>();
                List<string> some;
                if (urgent.TryGetValue(keeper, out some)) lines.AddRange(some);
                if (warned.TryGetValue(keeper, out some)) lines.AddRange(some);
                s_status[keeper] = lines;
            }

            HashSet<long> referenced = new HashSet<long>(pieces.Select(p => p.creator));
            foreach (Protector protector in protectors) referenced.UnionWith(protector.keepers);
            foreach (Episode episode in s_episodes.Values) referenced.UnionWith(episode.keepers);
            // People no piece, claim or episode refers to, not admin, exempt or online, and away
            // more than thirty days, are forgotten.
            foreach (long forgotten in s_people.Values
                .Where(p => !referenced.Contains(p.id) && !p.admin && !s_exempt.Contains(p.id) && !s_online.Contains(p.id) &&
                    p.lastActive < now.AddDays(-30d))
                .Select(p => p.id).ToList())
            {
                s_people.Remove(forgotten);
                s_dirty = true;
            }

            s_report = BuildReport(bases.Values.ToList(), now);
            string summary = string.Format("{0} base(s) not decaying, {1} decaying, {2} piece(s) of players in the world",
                bases.Count, s_episodes.Count, pieces.Count);
            if (summary != s_lastSummary)
            {
                s_lastSummary = summary;
                ServersidePlugin.logger.LogInfo(string.Format("Decay ({0}): {1}; scan took {2:0.0} ms",
                    mode, summary, watch.Elapsed.TotalMilliseconds));
            }
            if (s_dirty) Save();
            return string.Join("\n", did);
        }

        private static void LearnAdmins()
        {
            foreach (Person person in s_people.Values)
            {
                if (person.admin) continue;
                string account = CharacterGuard.AccountOf(person.id);
                if (account != null && ZNet.instance.IsAdmin(account))
                {
                    person.admin = true;
                    s_dirty = true;
                }
            }
        }

        // ---------------------------------------------- describing a base ---

        private static string Place(Base site)
        {
            if (site.candidate.tier == Tier.None)
                return string.Format("{0} loose piece(s)", site.pieces.Count);
            float sumX = 0f;
            float sumZ = 0f;
            foreach (Piece piece in site.pieces)
            {
                sumX += piece.at.x;
                sumZ += piece.at.z;
            }
            return string.Format("{0} piece(s) around {1:0},{2:0}", site.pieces.Count,
                sumX / site.pieces.Count, sumZ / site.pieces.Count);
        }

        private static string Spread(Base site)
        {
            List<IGrouping<long, Piece>> groups = site.pieces
                .GroupBy(p => (long)Math.Floor(p.at.x / 100f) * 100000L + (long)Math.Floor(p.at.z / 100f))
                .OrderByDescending(g => g.Count())
                .ToList();
            string text = string.Join("; ", groups.Take(3).Select(g => string.Format("{0} around {1:0},{2:0}",
                g.Count(), g.Average(p => p.at.x), g.Average(p => p.at.z))));
            if (groups.Count <= 3) return text;
            return text + string.Format("; and {0} more place(s)", groups.Count - 3);
        }

        private static string Kinds(IEnumerable<Piece> pieces)
        {
            int portals = 0;
            int ships = 0;
            int chests = 0;
            foreach (Piece piece in pieces)
            {
                if (s_portals.Contains(piece.prefab)) portals++;
                else if (s_ships.Contains(piece.prefab)) ships++;
                else if (s_containers.Contains(piece.prefab)) chests++;
            }
            List<string> kinds = new List<string>();
            if (portals > 0) kinds.Add(portals.ToString() + " portal(s)");
            if (ships > 0) kinds.Add(ships.ToString() + " ship(s) or cart(s)");
            if (chests > 0) kinds.Add(chests.ToString() + " chest(s)");
            return kinds.Count != 0 ? " [" + string.Join(", ", kinds) + "]" : "";
        }

        private static void AddStatus(Dictionary<long, List<string>> status, long keeper, string line)
        {
            List<string> lines;
            if (!status.TryGetValue(keeper, out lines))
                status[keeper] = lines = new List<string>();
            if (!lines.Contains(line)) lines.Add(line);
        }

        // ---------------------------------------------- which claim holds a piece ---

        private static bool Better(Candidate candidate, Candidate best)
        {
            int order = candidate.start.CompareTo(best.start);
            if (order != 0) return order > 0;
            order = candidate.end.CompareTo(best.end);
            if (order != 0) return order > 0;
            if (candidate.tier != best.tier) return candidate.tier > best.tier;
            return string.CompareOrdinal(candidate.key, best.key) < 0;
        }

        private static Candidate Best(Piece piece, List<Protector> protectors)
        {
            Candidate best = BestOne(piece, protectors);
            Piece partner;
            // A portal is held as long as the better of its own claim and that of the portal it is
            // linked to, so linked pairs go together.
            if (!piece.partner.IsNone() && s_pieceById.TryGetValue(piece.partner, out partner))
            {
                Candidate other = BestOne(partner, protectors);
                if (Better(other, best)) return other;
            }
            return best;
        }

        private static Candidate BestOne(Piece piece, List<Protector> protectors)
        {
            Candidate best = default(Candidate);
            bool found = false;
            foreach (Protector protector in protectors)
            {
                if (!Covers(piece.at, protector.at, protector.radius)) continue;
                // A ward or bench holds its creator's own pieces by the claim's activity, but
                // pieces of others only by the real activity, without the creator's exemption.
                DateTime activity = piece.creator == protector.creator ? protector.activity : protector.realActivity;
                DateTime start = activity.AddDays(DaysOf(TierGrace(protector.tier)));
                Candidate candidate = new Candidate
                {
                    key = KeyOf(protector.tier, protector.creator, protector.at),
                    tier = protector.tier,
                    creator = protector.creator,
                    keepers = protector.keepers,
                    activity = activity,
                    start = start,
                    end = start.AddDays(DaysOf(TierFade(protector.tier))),
                    ward = protector.tier == Tier.Ward ? protector.id : ZDOID.None,
                    owner = protector.name
                };
                if (!found || Better(candidate, best))
                {
                    best = candidate;
                    found = true;
                }
            }
            DateTime own = Activity(piece.creator);
            DateTime ownStart = own.AddDays(DaysOf(TierGrace(Tier.None)));
            Candidate alone = new Candidate
            {
                key = "N:" + Inv(piece.creator),
                tier = Tier.None,
                creator = piece.creator,
                keepers = new HashSet<long> { piece.creator },
                activity = own,
                start = ownStart,
                end = ownStart.AddDays(DaysOf(TierFade(Tier.None))),
                ward = ZDOID.None,
                owner = Name(piece.creator)
            };
            // A piece always has the claim of its builder alone; a ward or bench is used only when
            // it holds at least as long.
            return found && !Better(alone, best) ? best : alone;
        }

        // ---------------------------------------------- marking and taking down ---

        private static void Stamp(ZDOID id, long at, int episodeId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set("sgg_decay_at", at);
            zdo.Set(s_keyEpisode, episodeId, false);
        }

        private static void Begin(Base site, DateTime now, List<string> did)
        {
            Candidate candidate = site.candidate;
            double fadeSeconds = DaysOf(TierFade(candidate.tier)) * 86400d;
            Episode episode;
            bool goesOn = s_episodes.TryGetValue(candidate.key, out episode);
            if (!goesOn)
            {
                episode = new Episode
                {
                    key = candidate.key,
                    tier = candidate.tier,
                    started = now,
                    fadeSeconds = fadeSeconds,
                    creator = candidate.creator,
                    keepers = new HashSet<long>(candidate.keepers),
                    owner = Clean(candidate.owner)
                };
                s_episodes[candidate.key] = episode;
            }
            s_dirty = true;
            int episodeId = episode.Id;
            long start = Unix(now);
            // The end is fixed by when the episode started, not by now, so a base that goes on
            // decaying in a later pass still ends with its first fade; Math.Max keeps the end from
            // falling before now once the fade has run out.
            long end = Math.Max(start, Unix(episode.started) + (long)episode.fadeSeconds);
            // The ward is marked a tenth of the way into what is left, but never more than a day
            // in: with ten fade days left it goes after one day, with five hours left after thirty
            // minutes.
            long wardAt = start + Math.Min(WardGraceSeconds, (end - start) / 10L);
            bool wardFirst = false;
            List<Piece> rest = new List<Piece>();
            foreach (Piece piece in site.pieces)
            {
                if (candidate.tier == Tier.Ward && piece.id == candidate.ward)
                {
                    wardFirst = true;
                    Stamp(piece.id, wardAt, episodeId);
                }
                else rest.Add(piece);
            }
            // Plain pieces go first, then beds, chests and crafting stations, and workbenches
            // last; within a kind the ones highest above the ground go first, so a base is taken
            // down roofs before floors.
            List<Piece> order = rest
                .OrderBy(p => s_bench.Contains(p.prefab) ? 2 : s_holders.Contains(p.prefab) ? 1 : 0)
                .ThenByDescending(p => p.at.y - WorldGenerator.instance.GetHeight(p.at.x, p.at.z))
                .ToList();
            long from = wardFirst ? wardAt : start;
            // Pieces are spread evenly from the ward's time (or now) to the end; the last one
            // lands exactly on the end. With 4 pieces over 100 seconds they are due at 25, 50, 75
            // and 100.
            for (int index = 0; index < order.Count; index++)
                Stamp(order[index].id, from + (long)(Math.Max(0L, end - from) * (index + 1d) / order.Count), episodeId);
            int count = order.Count + (wardFirst ? 1 : 0);
            episode.pieces += count;
            Say(did, string.Format("the {0} of {1} ({2}) {3}: {4} last active {5:yyyy-MM-dd}; {6} piece(s){7} ({8}) go {9}{10}",
                TierName(candidate.tier), episode.owner, candidate.key, goesOn ? "goes on decaying" : "starts to decay",
                string.Join(", ", candidate.keepers.Select(k => Name(k))), candidate.activity, count, Kinds(site.pieces), Spread(site),
                goesOn ? "before the end of its fade" : string.Format("over the next {0:0.#} days", fadeSeconds / 86400d),
                wardFirst ? "; its ward is the first to go" : ""));
        }

        private static void Unstamp(ZDO zdo, int prefab)
        {
            if (zdo == null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(s_keyAt, 0L);
            zdo.Set(s_keyEpisode, 0, false);
            float health = MaxHealth(prefab);
            // Health is restored only if it is still at the worn level (within half a point), so
            // damage done by players since is kept.
            if (health > 0f && Math.Abs(zdo.GetFloat(ZDOVars.s_health, health) - health * WornFraction) < 0.5f)
            {
                zdo.Set(ZDOVars.s_health, health);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, zdo.m_uid, "RPC_HealthChanged", health);
            }
        }

        private static bool Remove(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
            return true;
        }

        private static bool Wear(Piece piece)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(piece.id);
            float health = MaxHealth(piece.prefab);
            if (zdo == null || health <= 0f) return false;
            float worn = health * WornFraction;
            // A piece already at or below the worn level is left alone, so wearing again each pass
            // changes nothing.
            if (zdo.GetFloat(ZDOVars.s_health, health) <= worn) return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ZDOVars.s_health, worn);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, zdo.m_uid, "RPC_HealthChanged", worn);
            return true;
        }

        private static void Say(List<string> did, string line)
        {
            did.Add(line);
            Log(line);
        }

        private static void Log(string line)
        {
            ServersidePlugin.logger.LogInfo("Decay: " + line);
            GuardLog.Write("decay: " + line);
        }

        private static string Clear()
        {
            int unmarked = 0;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
            {
                if (zdo.GetLong(s_keyAt, 0L) != 0L || zdo.GetInt(s_keyEpisode, 0) != 0)
                {
                    Unstamp(zdo, zdo.GetPrefab());
                    unmarked++;
                }
            }
            int forgotten = s_episodes.Count;
            s_episodes.Clear();
            s_dirty = true;
            Save();
            Log(string.Format("cleared (console): {0} piece(s) unmarked, {1} episode(s) forgotten", unmarked, forgotten));
            return string.Format("{0} piece(s) unmarked, {1} episode(s) forgotten", unmarked, forgotten);
        }

        // ---------------------------------------------- the file ---

        private static void Load()
        {
            s_loaded = true;
            s_people.Clear();
            s_episodes.Clear();
            s_exempt.Clear();
            World world = ZNet.World;
            s_path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".decay.txt");
            // A leftover temporary file is read if the main one is missing, as Save deletes the
            // main file before moving the new one in.
            string source = File.Exists(s_path) ? s_path : File.Exists(s_path + ".tmp") ? s_path + ".tmp" : null;
            bool hasOrigin = false;
            long worldId = 0L;
            if (source != null)
            {
                try
                {
                    foreach (string line in File.ReadAllLines(source))
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        string[] fields = line.Split('\t');
                        switch (fields[0])
                        {
                            case "firstrun":
                                s_origin = FromUnix(long.Parse(fields[1], CultureInfo.InvariantCulture));
                                hasOrigin = true;
                                break;
                            case "uptime":
                                s_upBase = double.Parse(fields[1], CultureInfo.InvariantCulture);
                                break;
                            case "world":
                                worldId = long.Parse(fields[1], CultureInfo.InvariantCulture);
                                break;
                            case "person":
                                {
                                    long id = long.Parse(fields[1], CultureInfo.InvariantCulture);
                                    s_people[id] = new Person
                                    {
                                        id = id,
                                        lastActive = FromUnix(long.Parse(fields[2], CultureInfo.InvariantCulture)),
                                        name = fields.Length > 3 ? fields[3] : "",
                                        admin = fields.Length > 4 && fields[4] == "1"
                                    };
                                    break;
                                }
                            case "exempt":
                                s_exempt.Add(long.Parse(fields[1], CultureInfo.InvariantCulture));
                                break;
                            case "episode":
                                s_episodes[fields[1]] = new Episode
                                {
                                    key = fields[1],
                                    tier = (Tier)int.Parse(fields[2], CultureInfo.InvariantCulture),
                                    started = FromUnix(long.Parse(fields[3], CultureInfo.InvariantCulture)),
                                    fadeSeconds = double.Parse(fields[4], CultureInfo.InvariantCulture),
                                    creator = long.Parse(fields[5], CultureInfo.InvariantCulture),
                                    keepers = new HashSet<long>(fields[6].Split(',').Where(x => x.Length > 0)
                                        .Select(x => long.Parse(x, CultureInfo.InvariantCulture))),
                                    owner = fields.Length > 7 ? fields[7] : ""
                                };
                                break;
                        }
                    }
                    // Times in the file are on the decay clock, which means nothing without its
                    // first run.
                    if (!hasOrigin && (s_people.Count > 0 || s_episodes.Count > 0))
                        throw new InvalidDataException("the first line ('firstrun') is missing, so the times in it mean nothing");
                }
                catch (Exception error)
                {
                    s_failed = true;
                    ServersidePlugin.logger.LogError("Decay: cannot read " + s_path + " (" + error.Message +
                        "); decay stays off until it is fixed or removed and the server restarted");
                    return;
                }
                // A file left by another world of the same name is copied aside and ignored.
                if (worldId != 0L && worldId != world.m_uid)
                {
                    string copy = s_path + ".other-world";
                    try
                    {
                        File.Copy(source, copy, true);
                    }
                    catch (Exception error)
                    {
                        ServersidePlugin.logger.LogWarning("Decay: could not keep a copy of the file of another world: " + error.Message);
                    }
                    ServersidePlugin.logger.LogWarning("Decay: " + Path.GetFileName(source) + " belongs to another world of the name " +
                        world.m_name + " (a copy is kept as " + Path.GetFileName(copy) + "); decay starts from nothing");
                    s_people.Clear();
                    s_episodes.Clear();
                    s_exempt.Clear();
                    hasOrigin = false;
                }
            }
            if (!hasOrigin)
            {
                s_origin = DateTime.UtcNow;
                s_upBase = 0d;
                s_dirty = true;
            }
            // The stopwatch counts from here; uptime read before adds to it.
            s_watch.Restart();
            ServersidePlugin.logger.LogInfo(string.Format(
                "Decay: {0} player(s) and {1} base(s) decaying in {2}; the server has run {3:0.#} days under decay",
                s_people.Count, s_episodes.Count, Path.GetFileName(s_path), TimeSpan.FromSeconds(s_upBase).TotalDays));
        }

        private static void Save()
        {
            if (s_path == null || s_failed || !s_loaded) return;
            // Cleared before writing so a failure below can set it again.
            s_dirty = false;
            try
            {
                List<string> lines = new List<string>
                {
                    "# Cyvevex Dedicated Simulation: base decay. Tab separated (firstrun, uptime, world / person id lastActive name admin / exempt id / episode key tier started fadeSeconds creator keepers owner). Times are Unix seconds on the server's own clock: the first run plus the time the server has run under decay. Edit only while the server is stopped.",
                    "firstrun\t" + Inv(Unix(s_origin)),
                    "uptime\t" + Inv((long)Math.Max(0d, (Now() - s_origin).TotalSeconds)),
                    "world\t" + Inv(ZNet.World.m_uid)
                };
                lines.AddRange(s_people.Values.OrderBy(p => p.id).Select(p =>
                    string.Join("\t", new[] { "person", Inv(p.id), Inv(Unix(p.lastActive)), p.name, p.admin ? "1" : "0" })));
                lines.AddRange(s_exempt.OrderBy(id => id).Select(id => "exempt\t" + Inv(id)));
                lines.AddRange(s_episodes.Values.OrderBy(e => e.key, StringComparer.Ordinal).Select(e =>
                    string.Join("\t", new[]
                    {
                        "episode", e.key, Inv((int)e.tier), Inv(Unix(e.started)), Inv((long)e.fadeSeconds), Inv(e.creator),
                        string.Join(",", e.keepers.Select(k => Inv(k))), e.owner
                    })));
                string temporary = s_path + ".tmp";
                File.WriteAllLines(temporary, lines);
                if (File.Exists(s_path)) File.Delete(s_path);
                File.Move(temporary, s_path);
                if (s_saveFailing)
                {
                    s_saveFailing = false;
                    ServersidePlugin.logger.LogInfo("Decay: " + Path.GetFileName(s_path) + " can be written again");
                }
            }
            catch (Exception error)
            {
                s_dirty = true;
                s_saveFailing = true;
                ServersidePlugin.logger.LogWarning("Decay: could not save " + s_path + ": " + error.Message);
            }
        }

        // ---------------------------------------------- the server's loop ---

        public static void Tick()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // The stopwatch stops while decay is off, so that time does not count as absence.
            if (PluginConfiguration.Configuration.decayMode.Value == Mode.Off)
            {
                if (s_watch.IsRunning) s_watch.Stop();
                return;
            }
            if (s_failed || !Ready()) return;
            if (!s_loaded)
            {
                Load();
                if (s_failed) return;
                ServersidePlugin.logger.LogInfo(string.Format(
                    "Decay: {0}. Wards {1:0.#} + {2:0.#} days, workbench (within {3:0.#} m) {4:0.#} + {5:0.#}, nothing {6:0.#} + {7:0.#}; ",
                    PluginConfiguration.Configuration.decayMode.Value,
                    PluginConfiguration.Configuration.decayWardGraceDays.Value,
                    PluginConfiguration.Configuration.decayWardFadeDays.Value,
                    PluginConfiguration.Configuration.decayWorkbenchRadius.Value,
                    PluginConfiguration.Configuration.decayWorkbenchGraceDays.Value,
                    PluginConfiguration.Configuration.decayWorkbenchFadeDays.Value,
                    PluginConfiguration.Configuration.decayNoneGraceDays.Value,
                    PluginConfiguration.Configuration.decayNoneFadeDays.Value) +
                    string.Format("a player is active after {0:0.#} minutes in the game; {1} player(s) exempt",
                        PluginConfiguration.Configuration.decayActiveMinutes.Value, s_exempt.Count));
                // The first scan waits a minute, giving players time to connect.
                s_nextScan = Time.time + 60f;
            }
            else if (!s_watch.IsRunning)
            {
                s_watch.Start();
            }
            if (Time.time >= s_nextTrack) Track();
            if (Time.time >= s_nextScan) Scan();
            if (Time.time >= s_nextSave)
            {
                s_nextSave = Time.time + SaveSeconds;
                Save();
            }
        }

        // ---------------------------------------------- the console ---

        private static List<string> BuildReport(List<Base> bases, DateTime now)
        {
            List<string> lines = new List<string>();
            foreach (Base site in bases.OrderBy(x => x.candidate.start))
            {
                Candidate candidate = site.candidate;
                double days = (candidate.start - now).TotalDays;
                string when = days > 36500d ? "never (a keeper is exempt)"
                    : days <= 0d ? "starts to decay at the next pass"
                    : string.Format("starts to decay in {0:0.#} days, gone {1:0.#} days from now", days, days + TierFade(candidate.tier));
                string active = days > 36500d ? "" : string.Format(" (last active {0:yyyy-MM-dd})", candidate.activity);
                lines.Add(string.Format("  {0} of {1}, {2} piece(s){3}: {4}, kept by {5}{6}: {7}",
                    TierName(candidate.tier), Clean(candidate.owner), site.pieces.Count, Kinds(site.pieces), Spread(site),
                    string.Join(", ", candidate.keepers.Select(k => Name(k))), active, when));
            }
            foreach (Episode episode in s_episodes.Values.OrderBy(x => x.started))
            {
                lines.Add(string.Format(
                    "  {0} of {1}: DECAYING since {2:yyyy-MM-dd HH:mm}, gone {3:0.#} days from now, {4} piece(s) left; held again if its builder, or another claim on a piece, is active",
                    TierName(episode.tier), Clean(episode.owner), episode.started,
                    (episode.started + TimeSpan.FromSeconds(episode.fadeSeconds) - now).TotalDays, episode.pieces));
            }
            return lines;
        }

        private static string Find(string who, out long id)
        {
            id = 0L;
            long number;
            if (long.TryParse(who, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                id = number;
                return null;
            }
            List<Person> matches = s_people.Values
                .Where(p => string.Equals(p.name, who, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                id = matches[0].id;
                return null;
            }
            if (matches.Count != 0) return "'" + who + "' is more than one player: use the id";
            return "no player called '" + who + "' is known (a player id works too)";
        }

        public static string Console(string[] words)
        {
            if (PluginConfiguration.Configuration.decayMode.Value == Mode.Off) return "decay is off ([Decay] Mode)";
            if (s_failed) return "decay is stopped: its file could not be read (see the log)";
            if (!s_loaded) return "decay has not started yet";
            string verb = words.Length > 1 ? words[1].ToLowerInvariant() : "";
            if (verb == "away" || verb == "exempt" || verb == "unexempt")
            {
                bool away = verb == "away";
                if (words.Length < (away ? 4 : 3))
                    return away ? "usage: decay away <player|all> <days>" : "usage: decay " + verb + " <player>";
                string who = string.Join(" ", words, 2, words.Length - (away ? 3 : 2));
                double days = 0d;
                // Away days are limited to 0 through 365.
                if (away && (!double.TryParse(words[words.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out days) ||
                    double.IsNaN(days) || days < 0d || days > 365d))
                    return "days must be a number between 0 and 365";
                if (away && who.ToLowerInvariant() == "all")
                {
                    DateTime until = Now().AddDays(days);
                    foreach (Person person in s_people.Values)
                        if (person.lastActive < until) person.lastActive = until;
                    s_dirty = true;
                    Save();
                    Log(string.Format("everybody known ({0}) is away for {1:0.#} days (console)", s_people.Count, days));
                    return string.Format("{0} player(s) count as active until {1:yyyy-MM-dd HH:mm} at least; a player the server meets later is not covered",
                        s_people.Count, until);
                }
                long id;
                string error = Find(who, out id);
                if (error != null) return error;
                if (away)
                {
                    Person person = Known(id);
                    person.lastActive = Now().AddDays(days);
                    s_dirty = true;
                    Save();
                    Log(string.Format("{0} is away for {1:0.#} days (console)", Name(id), days));
                    return string.Format("{0} counts as active until {1:yyyy-MM-dd HH:mm}", Name(id), person.lastActive);
                }
                if (verb == "exempt")
                {
                    s_exempt.Add(id);
                }
                else
                {
                    s_exempt.Remove(id);
                    Person person;
                    // The admin flag is dropped too, or an admin would stay exempt; it is set
                    // again when they are seen online as admin.
                    if (s_people.TryGetValue(id, out person)) person.admin = false;
                }
                s_dirty = true;
                Save();
                Log(Name(id) + " is " + (verb == "exempt" ? "left out of" : "put back under") + " decay (console)");
                return Name(id) + " is " + (verb == "exempt" ? "exempt from" : "under") + " decay" +
                    (verb == "unexempt" && PluginConfiguration.Configuration.decayExemptAdmins.Value
                        ? " (until the server sees them online as an admin again)" : "");
            }
            if (verb == "clear") return Clear();
            if (verb == "scan")
            {
                string did = Scan();
                return (did.Length > 0 ? did + "\n" : "") + Describe();
            }
            return Describe();
        }

        public static string Describe()
        {
            DateTime now = Now();
            List<string> lines = new List<string>
            {
                string.Format("decay {0}: {1} player(s) known, {2} exempt, {3} base(s) decaying; the decay clock reads {4:yyyy-MM-dd HH:mm} (it counts only the time the server runs under decay, so dates here and in the log are on it, not on the calendar)",
                    PluginConfiguration.Configuration.decayMode.Value, s_people.Count, s_exempt.Count, s_episodes.Count, now)
            };
            foreach (Person person in s_people.Values.OrderBy(x => x.lastActive))
            {
                double days = (now - person.lastActive).TotalDays;
                lines.Add(string.Format("  {0} ({1}): ", Name(person.id), person.id) +
                    (days < 0d ? string.Format("away for {0:0.#} more days", -days) : string.Format("{0:0.#} days since last active", days)) +
                    (IsExempt(person.id) ? s_exempt.Contains(person.id) ? ", exempt" : ", exempt (admin)" : ""));
            }
            lines.AddRange(s_report);
            return string.Join("\n", lines);
        }
    }
}
