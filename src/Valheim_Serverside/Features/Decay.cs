/*
 * Takes down, over time, the buildings of players who have stopped playing, and warns them when
 * they join. Tick runs every frame on the server. Once the prefabs are known, it loads the state
 * file. After that it calls Track about every 20 seconds to follow who is playing and to send
 * login messages, and calls Step to move a sliced pass (ScanSteps) forward. A pass reads the
 * world's objects and finds each piece's strongest claim among enabled player wards, workbenches
 * and its builder alone. It then unmarks pieces that are held again, removes or wears pieces that
 * are due, and starts new decay episodes by stamping each piece with its removal time. All state
 * is static and shared. Times run on a clock that counts only the time the server runs with decay
 * on, and Save writes that clock and the state to the world's file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FeaturesLib;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    /// <summary>
    /// Takes down the bases of players who have not played for a number of days, and says when it will.
    /// A ward or a workbench makes a base of what stands around it; each kind has its own grace and fade days.
    /// A base that is due gets its pieces stamped with the time each one goes, and later passes take them down
    /// while its keepers stay away. The state lives in a file beside the world, on a clock that counts only
    /// the time the server runs under decay. Turning it off leaves every marked piece where it is.
    /// </summary>
    public class Decay : IFeature
    {
        /// <summary>
        /// True for both DryRun and On, so a dry run counts as enabled even though it never removes
        /// anything.
        /// </summary>
        public bool FeatureEnabled() =>
            PluginConfiguration.Configuration.decayMode.Value != Mode.Off;

        // --- prefab kinds, learnt once the scene has its prefabs ---------------------

        private static HashSet<int> s_notPieces;
        /// <summary>
        /// Set after the first pass that checked whether objects of non-piece prefabs carry a
        /// builder; until then every pass reads every object.
        /// </summary>
        private static bool s_notPiecesChecked;
        /// <summary>
        /// Stays null until Ready has learnt the prefabs. Ready assigns it last, so a non-null
        /// value means every set below is filled.
        /// </summary>
        private static Dictionary<int, float> s_wardRadius;
        private static HashSet<int> s_bench;
        /// <summary>
        /// Containers, beds and crafting stations: Begin schedules these after plain pieces and
        /// before workbenches.
        /// </summary>
        private static HashSet<int> s_holders;
        private static HashSet<int> s_portals;
        /// <summary>
        /// Holds ships and carts (Vagon). Either kind is held while any player stands within
        /// ShipWatchMetres.
        /// </summary>
        private static HashSet<int> s_ships;
        private static HashSet<int> s_containers;

        // --- state -------------------------------------------------------------------

        private static readonly Dictionary<long, Person> s_people = new Dictionary<long, Person>();
        /// <summary>
        /// Keyed by the candidate key (see KeyOf). Pieces carry an episode's Id, not its key, so
        /// byId in ScanSteps maps them back.
        /// </summary>
        private static readonly Dictionary<string, Episode> s_episodes = new Dictionary<string, Episode>();
        /// <summary>
        /// Players exempted from the console; admins are exempt through Person.admin instead, and
        /// only while decayExemptAdmins is set.
        /// </summary>
        private static readonly HashSet<long> s_exempt = new HashSet<long>();
        /// <summary>
        /// One session per connected peer; Track drops a session once its peer is no longer among
        /// the ready peers.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, Session> s_sessions = new Dictionary<ZNetPeer, Session>();
        // what each keeper is told on joining
        private static readonly Dictionary<long, List<string>> s_status = new Dictionary<long, List<string>>();
        /// <summary>
        /// Cached per prefab hash for the life of the process, including the world-level bonus
        /// computed on first use.
        /// </summary>
        private static readonly Dictionary<int, float> s_maxHealth = new Dictionary<int, float>();
        /// <summary>
        /// Hashed field names of a ward's permitted-player slots, grown on demand by PermittedKey.
        /// </summary>
        private static readonly List<int> s_permittedKeys = new List<int>();
        /// <summary>
        /// Keys of log lines already written, so repeating dry-run and deferral messages appear
        /// once per time bucket.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        /// <summary>
        /// Filled by CollectOnline at the start of a pass and again after yields; isHeld reads
        /// both.
        /// </summary>
        private static readonly HashSet<long> s_online = new HashSet<long>();
        private static readonly List<Vector3> s_peerPositions = new List<Vector3>();
        /// <summary>
        /// Rebuilt every pass before any claim is chosen, so Best can find a portal's linked
        /// partner.
        /// </summary>
        private static readonly Dictionary<ZDOID, Piece> s_pieceById = new Dictionary<ZDOID, Piece>();
        /// <summary>
        /// Hashed ZDO field names: the Unix second on the decay clock at which a piece goes, and
        /// the Id of the episode that marked it.
        /// </summary>
        private static readonly int s_keyAt = "sgg_decay_at".GetStableHashCode();
        private static readonly int s_keyEpisode = "sgg_decay_ep".GetStableHashCode();
        /// <summary>
        /// Lines from the last finished pass, appended by Describe.
        /// </summary>
        private static List<string> s_report = new List<string>();
        /// <summary>
        /// Runs only while decay is on: Tick stops it under Off and starts it again afterwards,
        /// which pauses the decay clock.
        /// </summary>
        private static readonly Stopwatch s_watch = new Stopwatch();
        /// <summary>
        /// Indirection so Now can come from somewhere other than Uptime; every time in this feature
        /// goes through it.
        /// </summary>
        private static Func<DateTime> s_clock = Uptime;
        /// <summary>
        /// First-run moment (UTC) from the file; s_upBase is the seconds already run under decay
        /// before this load.
        /// </summary>
        private static DateTime s_origin;
        private static double s_upBase;
        private static string s_path;
        /// <summary>
        /// s_loaded is set when Load begins, even if it fails. s_failed halts decay and saving
        /// until restart. s_dirty asks the next Save to write.
        /// </summary>
        private static bool s_loaded, s_dirty, s_failed;
        private static readonly Dictionary<long, Candidate> s_alone = new Dictionary<long, Candidate>(); // what each player's building alone would be
        /// <summary>
        /// TellAfterSeconds delays the login message after joining. FreshStatusSeconds is the
        /// oldest a pass may be before Track runs a fresh one ahead of a message.
        /// </summary>
        private const float TrackSeconds = 20f, SaveSeconds = 120f, TellAfterSeconds = 25f, FreshStatusSeconds = 120f;
        /// <summary>
        /// WarnDays caps how early a not-yet-decaying base is warned about. WornHours is how close
        /// to removal a piece drops to WornFraction of its health.
        /// </summary>
        private const double WarnDays = 3.0, WornHours = 24.0;
        private const float WornFraction = 0.2f;
        /// <summary>
        /// MaxBeginsPerPass limits how many bases start an episode in one pass; the others are
        /// counted as waiting and start in later passes.
        /// </summary>
        private const int ShownToAPlayer = 4, MaxBeginsPerPass = 5;
        /// <summary>
        /// TouchMetres is both the distance within which a held piece shelters a decaying one and
        /// the cell size used to find such neighbours.
        /// </summary>
        private const float TouchMetres = 3f, ShipWatchMetres = 30f;
        /// <summary>
        /// Caps the ward's head start in Begin at one day. It also serves as the one-day bucket for
        /// deduplicating dry-run log lines.
        /// </summary>
        private const long WardGraceSeconds = 24L * 60 * 60;
        /// <summary>
        /// s_lastScan starts far in the past, so the first login message after startup always
        /// triggers a fresh pass.
        /// </summary>
        private static float s_nextTrack, s_lastScan = -1000f;
        private static string s_lastSummary = "";
        private static string s_scanDid = "";
        /// <summary>
        /// Starts at -1 so that the first dry run always reports its count, even when that count is
        /// zero.
        /// </summary>
        private static int s_dryDue = -1;                           // the pieces a dry run last said it would take down
        // A pass reads every object in the world, so it runs in slices, each holding the frame for at most s_sliceMs.
        private static float s_sliceMs = 4f, s_nextScan, s_nextSave;
        private static readonly Stopwatch s_slice = new Stopwatch();                // the time this slice has held the frame
        private static double s_workMs, s_longestMs;                                 // and the whole pass's: what the log reports
        private static int s_slices;
        private static IEnumerator<bool> s_run;                                      // an unfinished pass
        /// <summary>
        /// s_sliced is true only while Step drives the pass, so Spent lets a Scan run to the end in
        /// one go. s_saveFailing blocks removals while the file cannot be written.
        /// </summary>
        private static bool s_sliced, s_saveFailing;

        // --- time ----------------------------------------------------------------------

        private static DateTime Uptime()
        {
            // Decay clock = first run + earlier uptime + time since load. For example, s_upBase
            // 86400 and 3600 s on the watch read as 25 hours after the first run. Time while the
            // server is down or decay is off does not count.
            return s_origin.AddSeconds(s_upBase + s_watch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Every time comparison in this feature uses this clock, not the calendar.
        /// </summary>
        private static DateTime Now()
        {
            return s_clock();
        }

        private static long Unix(DateTime time)
        {
            // Treats any DateTime as UTC whatever its Kind. That matches the clock, which is built
            // on a UTC origin.
            return new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToUnixTimeSeconds();
        }

        private static DateTime FromUnix(long seconds)
        {
            // The result has Kind Utc, so it compares directly with the clock's values.
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }

        /// <summary>
        /// Invariant formatting keeps the file, keys and logs the same under any server culture.
        /// </summary>
        private static string Inv(long number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamps a negative configured day count to zero and widens it to double for AddDays.
        /// </summary>
        private static double DaysOf(float days)
        {
            return Math.Max(0f, days);
        }

        // --- tiers ---------------------------------------------------------------------

        private static float TierGrace(Tier tier)
        {
            // Tier.None, a builder's pieces with no ward or bench over them, takes the default
            // branch.
            switch (tier)
            {
                case Tier.Ward: return PluginConfiguration.Configuration.decayWardGraceDays.Value;
                case Tier.Bench: return PluginConfiguration.Configuration.decayWorkbenchGraceDays.Value;
                default: return PluginConfiguration.Configuration.decayNoneGraceDays.Value;
            }
        }

        private static float TierFade(Tier tier)
        {
            switch (tier)
            {
                case Tier.Ward: return PluginConfiguration.Configuration.decayWardFadeDays.Value;
                case Tier.Bench: return PluginConfiguration.Configuration.decayWorkbenchFadeDays.Value;
                default: return PluginConfiguration.Configuration.decayNoneFadeDays.Value;
            }
        }

        private static string TierName(Tier tier)
        {
            switch (tier)
            {
                case Tier.Ward: return "ward base";
                case Tier.Bench: return "workbench base";
                default: return "camp";
            }
        }

        private static string Name(long id)
        {
            // A player with no known name shows as '#' plus the id.
            if (!s_people.TryGetValue(id, out Person person) || string.IsNullOrEmpty(person.name))
                return "#" + Inv(id);
            return person.name;
        }

        /// <summary>
        /// Control characters such as tab and newline become spaces, so a name cannot split a field
        /// of the tab-separated file or a log line. Null or empty becomes '?'.
        /// </summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "?";
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i]))
                    chars[i] = ' ';
            }
            return new string(chars);
        }

        private static string KeyOf(Tier tier, long creator, Vector3 at)
        {
            // Identifies a protector by tier letter, builder and rounded x,z. For example, a ward
            // by 42 at x 10.4, z -3.6 gives "W:42:10,-4". Moving a protector a metre or more
            // changes its key, so it becomes a different base.
            return (tier == Tier.Ward ? "W:" : "B:") + Inv(creator) + ":" + Inv((long)Math.Round(at.x)) + "," + Inv((long)Math.Round(at.z));
        }

        private static bool Ready()
        {
            // Builds the prefab tables once, the first time the scene has prefabs. Prefabs without
            // a ZNetView are skipped because they never exist as world objects.
            if (s_wardRadius == null && ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0)
            {
                var wardRadius = new Dictionary<int, float>();
                var bench = new HashSet<int>();
                var holders = new HashSet<int>();
                var portals = new HashSet<int>();
                var ships = new HashSet<int>();
                var containers = new HashSet<int>();
                var notPieces = new HashSet<int>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                        continue;
                    int hash = prefab.name.GetStableHashCode();
                    // A prefab with no Piece on itself or any child, including inactive children,
                    // is recorded so a pass can skip its objects.
                    if (prefab.GetComponentInChildren<global::Piece>(true) == null)
                        notPieces.Add(hash);
                    PrivateArea area = prefab.GetComponent<PrivateArea>();
                    // Only player-faction private areas count as wards, with the radius their
                    // prefab sets.
                    if (area != null && area.m_ownerFaction == Character.Faction.Players)
                        wardRadius[hash] = area.m_radius;
                    if (prefab.name == "piece_workbench")
                        bench.Add(hash);
                    if (prefab.GetComponent<Container>() != null)
                        containers.Add(hash);
                    if (prefab.GetComponent<Container>() != null || prefab.GetComponent<Bed>() != null || prefab.GetComponent<CraftingStation>() != null)
                        holders.Add(hash);
                    if (prefab.GetComponent<TeleportWorld>() != null)
                        portals.Add(hash);
                    if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
                        ships.Add(hash);
                }
                s_holders = holders;
                s_bench = bench;
                s_portals = portals;
                s_ships = ships;
                s_containers = containers;
                s_notPieces = notPieces;
                s_wardRadius = wardRadius;
            }
            // True once the tables exist and the object manager and the world are up; Tick does
            // nothing else until then.
            return s_wardRadius != null && ZDOMan.instance != null && ZNet.World != null;
        }

        private static long PlayerId(ZNetPeer peer)
        {
            // Returns 0 while the peer has no character yet; otherwise it reads the player id from
            // the character's object.
            if (peer == null || peer.m_characterID.IsNone())
                return 0L;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null)
                return 0L;
            return zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        private static int PermittedKey(int i)
        {
            // Slot i's field name is the prefix with the index appended; hashes are computed once
            // and kept in order, so index i always maps to slot i.
            while (s_permittedKeys.Count <= i)
                s_permittedKeys.Add(("pu_id" + s_permittedKeys.Count.ToString()).GetStableHashCode());
            return s_permittedKeys[i];
        }

        /// <summary>
        /// Lets other classes share the same cached, world-level-adjusted health.
        /// </summary>
        internal static float MaxHealthOf(int prefab)
        {
            return MaxHealth(prefab);
        }

        private static float MaxHealth(int prefab)
        {
            // Health is the prefab's WearNTear health, raised by world level: health + level ×
            // multiplier × health. For example, 1000 with level 2 and multiplier 0.5 gives 2000. A
            // prefab without WearNTear gets 0, which makes Wear and Unstamp leave its health
            // alone.
            if (!s_maxHealth.TryGetValue(prefab, out float health))
            {
                WearNTear wear = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<WearNTear>();
                health = wear != null ? wear.m_health : 0f;
                if (health > 0f && Game.m_worldLevel > 0 && Game.instance != null)
                    health += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * health;
                s_maxHealth[prefab] = health;
            }
            return health;
        }

        // --- players -------------------------------------------------------------------

        private static Person Known(long id)
        {
            // A player first met here counts as active now, so pieces of an unknown builder get a
            // full grace from the moment the server first sees them.
            if (!s_people.TryGetValue(id, out Person person))
            {
                s_people[id] = person = new Person { id = id, lastActive = Now() };
                s_dirty = true;
            }
            return person;
        }

        private static bool IsExempt(long id)
        {
            // Admin exemption depends on both the stored admin flag and the current
            // decayExemptAdmins setting.
            return s_exempt.Contains(id) || PluginConfiguration.Configuration.decayExemptAdmins.Value && s_people.TryGetValue(id, out Person person) && person.admin;
        }

        private static DateTime Activity(long id)
        {
            // An exempt player counts as active 100 years ahead. That pushes any start past the
            // 36500-day mark BuildReport shows as never.
            if (!IsExempt(id))
                return Known(id).lastActive;
            return Now().AddYears(100);
        }

        private static DateTime RealActivity(long id)
        {
            // Ignores exemption; used where another player's claim must not carry their exemption
            // over.
            return Known(id).lastActive;
        }

        private static DateTime KeeperActivity(long creator, long keeper)
        {
            // A protector's builder brings their exemption to it, while permitted players on it
            // count only by real activity.
            if (keeper != creator)
                return RealActivity(keeper);
            return Activity(keeper);
        }

        private static void Track()
        {
            // Reschedules first, so the next run is TrackSeconds after this one.
            s_nextTrack = Time.time + TrackSeconds;
            // Minutes in one session before a player counts as active; a negative setting is
            // treated as zero.
            double activeSeconds = Math.Max(0f, PluginConfiguration.Configuration.decayActiveMinutes.Value) * 60d;
            DateTime now = Now();
            var present = new HashSet<ZNetPeer>();
            var tell = new List<KeyValuePair<ZNetPeer, long>>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady())
                    continue;
                present.Add(peer);
                long id = PlayerId(peer);
                if (id == 0L)
                    continue;
                // A new session starts when the peer is new or its character belongs to a
                // different player id, which restarts the active timer.
                if (!s_sessions.TryGetValue(peer, out Session session) || session.player != id)
                    s_sessions[peer] = session = new Session { since = Time.time, player = id };
                Person person = Known(id);
                string name = Clean(peer.m_playerName);
                // A name is updated only from a non-empty peer name, and is cleaned before
                // comparison so an unchanged name does not mark the file dirty.
                if (!string.IsNullOrEmpty(peer.m_playerName) && person.name != name)
                {
                    person.name = name;
                    s_dirty = true;
                }
                // The admin flag only ever turns on here; only the unexempt command clears it.
                if (!person.admin && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
                {
                    person.admin = true;
                    s_dirty = true;
                }
                // Once a session has lasted activeSeconds, lastActive moves to now, at most once a
                // minute. With 10 minutes, a player becomes active after 10 minutes and is then
                // refreshed about every minute while they stay.
                if (Time.time - session.since >= activeSeconds && person.lastActive < now.AddSeconds(-60d))
                {
                    person.lastActive = now;
                    s_dirty = true;
                }
                // Each session is told at most once, TellAfterSeconds after it began, and only if
                // login messages are on.
                if (!session.told && Time.time - session.since >= TellAfterSeconds && PluginConfiguration.Configuration.decayLoginMessage.Value)
                {
                    session.told = true;
                    tell.Add(new KeyValuePair<ZNetPeer, long>(peer, id));
                }
            }
            // Copied to a list first because removing from the dictionary while enumerating it
            // would throw.
            foreach (ZNetPeer gone in s_sessions.Keys.Where(p => !present.Contains(p)).ToList())
                s_sessions.Remove(gone);
            if (tell.Count > 0)
            {
                // If the last pass is older than FreshStatusSeconds, a full pass runs right here
                // in one go, so the message reflects current state. This discards any sliced pass
                // in progress.
                if (PluginConfiguration.Configuration.decayMode.Value != Mode.Off && Time.time - s_lastScan > FreshStatusSeconds)
                    Scan();
                foreach (KeyValuePair<ZNetPeer, long> pair in tell)
                    Tell(pair.Key, pair.Value);
            }
        }

        private static void Tell(ZNetPeer peer, long id)
        {
            // Status comes from the last pass; a player without lines is told nothing.
            if (!s_status.TryGetValue(id, out List<string> lines) || lines.Count == 0)
                return;
            // More than ShownToAPlayer lines are cut to three plus a summary. Six lines, for
            // example, show three and "... and 3 more".
            IEnumerable<string> shown = lines.Count > ShownToAPlayer
                ? lines.Take(ShownToAPlayer - 1).Concat(new[] { string.Format("... and {0} more of your bases are affected.", lines.Count - (ShownToAPlayer - 1)) })
                : lines;
            foreach (string line in shown)
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.TopLeft, line);
        }

        // --- geometry ------------------------------------------------------------------

        private static bool Covers(Vector3 at, Vector3 centre, float radius)
        {
            // Compares horizontal distance only, so height never matters. A point exactly on the
            // radius is outside.
            float dx = centre.x - at.x;
            float dz = centre.z - at.z;
            return dx * dx + dz * dz < radius * radius;
        }

        private static long CellOf(Vector3 p)
        {
            // 3 m grid cell key; isHeld computes the same formula for the nine cells around a
            // piece.
            return (long)Math.Floor(p.x / TouchMetres) * 1000003L + (long)Math.Floor(p.z / TouchMetres);
        }

        // --- passes --------------------------------------------------------------------

        private static string Scan()
        {
            // Drops any sliced pass in progress and runs a new one to the end. With s_sliced
            // false, Spent never yields, so the loop finishes in this call.
            s_run = null;
            s_sliced = false;
            s_workMs = s_longestMs = 0d;
            s_slices = 0;
            s_slice.Restart();
            IEnumerator<bool> steps = ScanSteps();
            while (steps.MoveNext())
            {
            }
            return s_scanDid;
        }

        private static void Step()
        {
            // Starts a sliced pass when none is running. Each call then advances it by one slice.
            if (s_run == null)
            {
                s_run = ScanSteps();
                s_sliced = true;
                s_workMs = s_longestMs = 0d;
                s_slices = 0;
            }
            s_slice.Restart();
            bool more = false;
            try
            {
                // If the pass throws, more stays false, so the finally block drops the run and the
                // next Step starts a new one.
                more = s_run.MoveNext();
            }
            finally
            {
                // Slice times are added up here and reported in the pass summary.
                double ms = s_slice.Elapsed.TotalMilliseconds;
                s_workMs += ms;
                s_longestMs = Math.Max(s_longestMs, ms);
                s_slices++;
                if (!more)
                {
                    s_run = null;
                    s_sliced = false;
                }
            }
        }

        private static bool Spent()
        {
            // Only sliced passes yield; true once this slice has held the frame for s_sliceMs.
            if (s_sliced)
                return s_slice.Elapsed.TotalMilliseconds >= s_sliceMs;
            return false;
        }

        // fills s_online and s_peerPositions; true while a peer has no character yet
        private static bool CollectOnline()
        {
            s_online.Clear();
            s_peerPositions.Clear();
            bool connecting = false;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady())
                    continue;
                long id = PlayerId(peer);
                // A ready peer whose character object cannot be read yet keeps its session's
                // player, so it still counts as online.
                if (id == 0L && s_sessions.TryGetValue(peer, out Session session))
                    id = session.player;
                if (id != 0L)
                    s_online.Add(id);
                else
                    connecting = true;
                // Every ready peer's position is kept, including connecting ones, for the ship and
                // cart check in isHeld.
                s_peerPositions.Add(peer.GetRefPos());
            }
            return connecting;
        }

        /// <summary>
        /// Catches admins who are offline: each stored player not yet flagged is checked through
        /// the account CharacterGuard.AccountOf gives for their id.
        /// </summary>
        private static void LearnAdmins()
        {
            foreach (Person person in s_people.Values)
            {
                if (person.admin)
                    continue;
                string account = CharacterGuard.AccountOf(person.id);
                if (account != null && ZNet.instance.IsAdmin(account))
                {
                    person.admin = true;
                    s_dirty = true;
                }
            }
        }

        /// <summary>
        /// Loose pieces are only counted. A base is placed at the mean x,z of its pieces, so pieces
        /// at 0,0 and 10,20 read "2 piece(s) around 5,10".
        /// </summary>
        private static string Place(Base b)
        {
            if (b.candidate.tier == Tier.None)
                return string.Format("{0} loose piece(s)", b.pieces.Count);
            float x = 0f;
            float z = 0f;
            foreach (Piece piece in b.pieces)
            {
                x += piece.at.x;
                z += piece.at.z;
            }
            return string.Format("{0} piece(s) around {1:0},{2:0}", b.pieces.Count, x / b.pieces.Count, z / b.pieces.Count);
        }

        /// <summary>
        /// Groups pieces into 100 m squares, largest first. It lists the top three with their mean
        /// positions and counts the remaining squares.
        /// </summary>
        private static string Spread(Base b)
        {
            List<IGrouping<long, Piece>> places = b.pieces
                .GroupBy(p => (long)Math.Floor(p.at.x / 100f) * 100000L + (long)Math.Floor(p.at.z / 100f))
                .OrderByDescending(g => g.Count())
                .ToList();
            string text = string.Join("; ", places.Take(3).Select(g => string.Format("{0} around {1:0},{2:0}", g.Count(), g.Average(p => p.at.x), g.Average(p => p.at.z))));
            if (places.Count <= 3)
                return text;
            return text + string.Format("; and {0} more place(s)", places.Count - 3);
        }

        /// <summary>
        /// Each piece counts in one kind only, checked as portal, then ship or cart, then chest. An
        /// empty result adds nothing to the line.
        /// </summary>
        private static string Kinds(IEnumerable<Piece> pieces)
        {
            int portals = 0;
            int ships = 0;
            int chests = 0;
            foreach (Piece piece in pieces)
            {
                if (s_portals.Contains(piece.prefab))
                    portals++;
                else if (s_ships.Contains(piece.prefab))
                    ships++;
                else if (s_containers.Contains(piece.prefab))
                    chests++;
            }
            var parts = new List<string>();
            if (portals > 0)
                parts.Add(portals.ToString() + " portal(s)");
            if (ships > 0)
                parts.Add(ships.ToString() + " ship(s) or cart(s)");
            if (chests > 0)
                parts.Add(chests.ToString() + " chest(s)");
            if (parts.Count != 0)
                return " [" + string.Join(", ", parts) + "]";
            return "";
        }

        /// <summary>
        /// Identical lines for the same keeper are kept once, so two bases with the same wording
        /// produce one message.
        /// </summary>
        private static void AddStatus(Dictionary<long, List<string>> status, long keeper, string line)
        {
            if (!status.TryGetValue(keeper, out List<string> lines))
                status[keeper] = lines = new List<string>();
            if (!lines.Contains(line))
                lines.Add(line);
        }

        /// <summary>
        /// Prefers the claim that starts decay latest, then the one that ends latest, then the
        /// higher tier, then the ordinally smaller key. For example, a ward starting on day 40
        /// beats a bench starting on day 30. A piece is therefore protected by whichever claim
        /// keeps it longest.
        /// </summary>
        private static bool Better(Candidate c, Candidate best)
        {
            int order = c.start.CompareTo(best.start);
            if (order != 0)
                return order > 0;
            order = c.end.CompareTo(best.end);
            if (order != 0)
                return order > 0;
            if (c.tier != best.tier)
                return c.tier > best.tier;
            return string.CompareOrdinal(c.key, best.key) < 0;
        }

        /// <summary>
        /// A linked portal takes its partner's claim when that claim is better, so both ends of a
        /// pair last as long as the better-protected end.
        /// </summary>
        private static Candidate Best(Piece piece, List<Protector> protectors, ProtectorGrid grid)
        {
            Candidate best = BestOne(piece, protectors, grid);
            if (!piece.partner.IsNone() && s_pieceById.TryGetValue(piece.partner, out Piece partner))
            {
                Candidate other = BestOne(partner, protectors, grid);
                if (Better(other, best))
                    return other;
            }
            return best;
        }

        /// <summary>
        /// Returns the best covering protector or the builder's own claim, whichever is better.
        /// </summary>
        private static Candidate BestOne(Piece piece, List<Protector> protectors, ProtectorGrid grid)
        {
            Candidate best = default(Candidate);
            bool found = false;
            foreach (int index in grid.Near(piece.at))
            {
                Protector protector = protectors[index];
                if (!Covers(piece.at, protector.at, protector.radius))
                    continue;
                // A piece by the protector's own builder uses the protector's activity, which
                // includes that builder's exemption. A piece by anyone else uses only real
                // activity.
                DateTime activity = piece.creator == protector.creator ? protector.activity : protector.realActivity;
                // Start = activity + grace days of the tier, end = start + fade days. A ward with
                // 10 + 5 days over a keeper last active on day 0 starts on day 10 and ends on day
                // 15.
                DateTime start = activity.AddDays(DaysOf(TierGrace(protector.tier)));
                var candidate = new Candidate
                {
                    key = protector.key,
                    tier = protector.tier,
                    creator = protector.creator,
                    keepers = protector.keepers,
                    activity = activity,
                    start = start,
                    end = start.AddDays(DaysOf(TierFade(protector.tier))),
                    ward = protector.tier == Tier.Ward ? protector.id : ZDOID.None,
                    owner = protector.name,
                };
                if (!found || Better(candidate, best))
                {
                    best = candidate;
                    found = true;
                }
            }
            // The builder's own claim is computed once per builder in a pass and shared by all of
            // their pieces.
            if (!s_alone.TryGetValue(piece.creator, out Candidate alone))
            {
                DateTime activity = Activity(piece.creator);
                DateTime start = activity.AddDays(DaysOf(TierGrace(Tier.None)));
                s_alone[piece.creator] = alone = new Candidate
                {
                    key = "N:" + Inv(piece.creator),
                    tier = Tier.None,
                    creator = piece.creator,
                    keepers = new HashSet<long> { piece.creator },
                    activity = activity,
                    start = start,
                    end = start.AddDays(DaysOf(TierFade(Tier.None))),
                    ward = ZDOID.None,
                    owner = Name(piece.creator),
                };
            }
            // When times are equal, a protector wins over the builder alone, because Better ranks
            // Tier.None lowest.
            if (found && !Better(alone, best))
                return best;
            return alone;
        }

        // --- marking and taking down ---------------------------------------------------

        private static void Stamp(ZDOID id, long at, int episodeId)
        {
            // Takes ownership first, so the server's write is the one that stays. An object that
            // no longer exists is skipped.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(s_keyAt, at);
            zdo.Set(s_keyEpisode, episodeId, false);
        }

        /// <summary>
        /// Starts an episode for a base, or continues the one it already has, and stamps each piece
        /// with the time it goes.
        /// </summary>
        private static void Begin(Base group, DateTime now, List<string> did)
        {
            Candidate candidate = group.candidate;
            // Fade time is fixed when an episode is created; a continued episode keeps its stored
            // fadeSeconds.
            double fadeSeconds = DaysOf(TierFade(candidate.tier)) * 86400d;
            bool known = s_episodes.TryGetValue(candidate.key, out Episode episode);
            if (!known)
            {
                episode = new Episode
                {
                    key = candidate.key,
                    tier = candidate.tier,
                    started = now,
                    fadeSeconds = fadeSeconds,
                    creator = candidate.creator,
                    keepers = new HashSet<long>(candidate.keepers),
                    owner = Clean(candidate.owner),
                };
                s_episodes[candidate.key] = episode;
            }
            // The episode list or its counts change, so the file must be written again.
            s_dirty = true;
            // The Id depends on the key and the start time, so re-creating an episode under the
            // same key produces a new Id.
            int episodeId = episode.Id;
            long nowUnix = Unix(now);
            // A continued episode keeps its original end. If that end has passed, it clamps to now
            // and every piece becomes due at once.
            long end = Math.Max(nowUnix, Unix(episode.started) + (long)episode.fadeSeconds);
            // The ward goes after a tenth of the remaining time, and never more than a day after
            // now. With 10 days left it goes in 1 day; with 5 days left, in 12 hours.
            long wardAt = nowUnix + Math.Min(WardGraceSeconds, (end - nowUnix) / 10L);
            bool ward = false;
            var rest = new List<Piece>();
            foreach (Piece piece in group.pieces)
            {
                if (candidate.tier == Tier.Ward && piece.id == candidate.ward)
                {
                    ward = true;
                    Stamp(piece.id, wardAt, episodeId);
                }
                else
                {
                    rest.Add(piece);
                }
            }
            // workbenches last, then beds, chests and stations; higher pieces before lower ones
            List<Piece> order = rest
                .OrderBy(p => s_bench.Contains(p.prefab) ? 2 : s_holders.Contains(p.prefab) ? 1 : 0)
                .ThenByDescending(p => p.at.y - WorldGenerator.instance.GetHeight(p.at.x, p.at.z))
                .ToList();
            long from = ward ? wardAt : nowUnix;
            // Stamps spread evenly after the ward, the last landing on the end. For a span of 100
            // s and 4 pieces, they go at 25, 50, 75 and 100 s.
            for (int i = 0; i < order.Count; i++)
                Stamp(order[i].id, from + (long)(Math.Max(0L, end - from) * (i + 1d) / order.Count), episodeId);
            int count = order.Count + (ward ? 1 : 0);
            // A provisional count; the next pass recounts it from the stamps it finds.
            episode.pieces += count;
            Say(did, string.Format("the {0} of {1} ({2}) {3}: {4} last active {5:yyyy-MM-dd}; {6} piece(s){7} ({8}) go {9}{10}",
                TierName(candidate.tier),
                episode.owner,
                candidate.key,
                known ? "goes on decaying" : "starts to decay",
                string.Join(", ", candidate.keepers.Select(k => Name(k))),
                candidate.activity,
                count,
                Kinds(group.pieces),
                Spread(group),
                known ? "before the end of its fade" : string.Format("over the next {0:0.#} days", fadeSeconds / 86400d),
                ward ? "; its ward is the first to go" : ""));
        }

        /// <summary>
        /// Removes both marks. If health sits within 0.5 of the worn level Wear sets, it is raised
        /// back to full and clients are told through the RPC.
        /// </summary>
        private static void Unstamp(ZDO zdo, int prefab)
        {
            if (zdo == null)
                return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(s_keyAt, 0L);
            zdo.Set(s_keyEpisode, 0, false);
            float max = MaxHealth(prefab);
            if (max > 0f && Math.Abs(zdo.GetFloat(ZDOVars.s_health, max) - max * WornFraction) < 0.5f)
            {
                zdo.Set(ZDOVars.s_health, max);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, zdo.m_uid, "RPC_HealthChanged", max);
            }
        }

        /// <summary>
        /// Destroys through the scene when the object is loaded here, otherwise drops its data
        /// directly. Returns false for an object already gone, so it is not counted.
        /// </summary>
        private static bool Remove(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
                ZNetScene.instance.Destroy(view.gameObject);
            else
                ZDOMan.instance.DestroyZDO(zdo);
            return true;
        }

        /// <summary>
        /// Drops health to WornFraction of its maximum and tells clients. It does nothing when the
        /// piece has no health or is already at or below that level.
        /// </summary>
        private static bool Wear(Piece piece)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(piece.id);
            float max = MaxHealth(piece.prefab);
            if (zdo == null || max <= 0f)
                return false;
            float worn = max * WornFraction;
            if (zdo.GetFloat(ZDOVars.s_health, max) <= worn)
                return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ZDOVars.s_health, worn);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, zdo.m_uid, "RPC_HealthChanged", worn);
            return true;
        }

        /// <summary>
        /// Lines go both to the pass result, which the scan command prints, and to the logs.
        /// </summary>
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

        /// <summary>
        /// Unmarks every object that carries either mark, restoring worn health. It then forgets
        /// all episodes and saves at once, so nothing stays marked.
        /// </summary>
        private static string Clear()
        {
            int unmarked = 0;
            // Iterates over a snapshot of the objects because Unstamp writes to them.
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

        // --- file ----------------------------------------------------------------------

        private static void Load()
        {
            // s_loaded is set first, so a failed read is not retried on every tick.
            s_loaded = true;
            s_people.Clear();
            s_episodes.Clear();
            s_exempt.Clear();
            World world = ZNet.World;
            s_path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".decay.txt");
            // Falls back to the temporary file when the main one is missing. Save deletes the main
            // file before moving the temporary one into place, so only the temporary file may
            // exist between the two steps.
            string file = File.Exists(s_path) ? s_path : File.Exists(s_path + ".tmp") ? s_path + ".tmp" : null;
            bool hasOrigin = false;
            long worldId = 0L;
            if (file != null)
            {
                try
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        // Blank lines and lines starting with '#' are skipped; unknown record
                        // kinds fall through the switch and are ignored.
                        if (line.Length == 0 || line[0] == '#')
                            continue;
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
                                long personId = long.Parse(fields[1], CultureInfo.InvariantCulture);
                                s_people[personId] = new Person
                                {
                                    id = personId,
                                    lastActive = FromUnix(long.Parse(fields[2], CultureInfo.InvariantCulture)),
                                    name = fields.Length > 3 ? fields[3] : "",
                                    admin = fields.Length > 4 && fields[4] == "1",
                                };
                                break;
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
                                    keepers = new HashSet<long>(fields[6].Split(',').Where(x => x.Length > 0).Select(x => long.Parse(x, CultureInfo.InvariantCulture))),
                                    owner = fields.Length > 7 ? fields[7] : "",
                                };
                                break;
                        }
                    }
                    // Without the first-run line, the stored times cannot be placed on the decay
                    // clock.
                    if (!hasOrigin && (s_people.Count > 0 || s_episodes.Count > 0))
                        throw new InvalidDataException("the first line ('firstrun') is missing, so the times in it mean nothing");
                }
                catch (Exception e)
                {
                    s_failed = true;
                    ServersidePlugin.logger.LogError("Decay: cannot read " + s_path + " (" + e.Message + "); decay stays off until it is fixed or removed and the server restarted");
                    return;
                }
                // A file naming another world's id is copied aside and ignored. A file with no
                // world line (id 0) is accepted as this world's.
                if (worldId != 0L && worldId != world.m_uid)
                {
                    string copy = s_path + ".other-world";
                    try
                    {
                        File.Copy(file, copy, true);
                    }
                    catch (Exception e)
                    {
                        ServersidePlugin.logger.LogWarning("Decay: could not keep a copy of the file of another world: " + e.Message);
                    }
                    ServersidePlugin.logger.LogWarning("Decay: " + Path.GetFileName(file) + " belongs to another world of the name " + world.m_name + " (a copy is kept as " + Path.GetFileName(copy) + "); decay starts from nothing");
                    s_people.Clear();
                    s_episodes.Clear();
                    s_exempt.Clear();
                    hasOrigin = false;
                    file = null;
                }
            }
            // With no usable origin, the clock starts now with no prior uptime, and the file is
            // written at the next Save.
            if (!hasOrigin)
            {
                s_origin = DateTime.UtcNow;
                s_upBase = 0d;
                s_dirty = true;
            }
            // Uptime from here on is s_upBase plus the watch, so the watch must be restarted at
            // load.
            s_watch.Restart();
            ServersidePlugin.logger.LogInfo(string.Format("Decay: {0} player(s) and {1} base(s) decaying in {2}; the server has run {3:0.#} days under decay",
                s_people.Count, s_episodes.Count, Path.GetFileName(s_path), TimeSpan.FromSeconds(s_upBase).TotalDays));
        }

        private static void Save()
        {
            // Writes nothing before a load, or after a failed one, so an unreadable file stays as
            // it was.
            if (s_path == null || s_failed || !s_loaded)
                return;
            // Cleared before writing; a failure below sets it again, so the next interval retries.
            s_dirty = false;
            try
            {
                var lines = new List<string>
                {
                    "# Garsavia.gg Dedicated Simulation: base decay. Tab separated (firstrun, uptime, world / person id lastActive name admin / exempt id / episode key tier started fadeSeconds creator keepers owner). Times are Unix seconds on the server's own clock: the first run plus the time the server has run under decay. Edit only while the server is stopped.",
                    "firstrun\t" + Inv(Unix(s_origin)),
                    "uptime\t" + Inv((long)Math.Max(0d, (Now() - s_origin).TotalSeconds)),
                    "world\t" + Inv(ZNet.World.m_uid),
                };
                // Records are sorted by id or key, so the same state always writes the same file.
                lines.AddRange(s_people.Values.OrderBy(p => p.id).Select(p =>
                    string.Join("\t", new[] { "person", Inv(p.id), Inv(Unix(p.lastActive)), p.name, p.admin ? "1" : "0" })));
                lines.AddRange(s_exempt.OrderBy(i => i).Select(i => "exempt\t" + Inv(i)));
                lines.AddRange(s_episodes.Values.OrderBy(e => e.key, StringComparer.Ordinal).Select(e =>
                    string.Join("\t", new[]
                    {
                        "episode", e.key, Inv((int)e.tier), Inv(Unix(e.started)), Inv((long)e.fadeSeconds), Inv(e.creator),
                        string.Join(",", e.keepers.Select(k => Inv(k))), e.owner,
                    })));
                // Writing to the temporary file first means a failed write never truncates the
                // main file.
                string temp = s_path + ".tmp";
                File.WriteAllLines(temp, lines);
                if (File.Exists(s_path))
                    File.Delete(s_path);
                File.Move(temp, s_path);
                if (s_saveFailing)
                {
                    s_saveFailing = false;
                    ServersidePlugin.logger.LogInfo("Decay: " + Path.GetFileName(s_path) + " can be written again");
                }
            }
            catch (Exception e)
            {
                s_dirty = true;
                // While saving fails, passes take nothing down (see act in ScanSteps).
                s_saveFailing = true;
                ServersidePlugin.logger.LogWarning("Decay: could not save " + s_path + ": " + e.Message);
            }
        }

        // --- entry points --------------------------------------------------------------

        public static void Tick()
        {
            // Only the server runs decay.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // Off drops any pass in progress and pauses the decay clock, so time spent off does
            // not count against absent players.
            if (PluginConfiguration.Configuration.decayMode.Value == Mode.Off)
            {
                s_run = null;
                s_sliced = false;
                if (s_watch.IsRunning)
                    s_watch.Stop();
                return;
            }
            // A failed load, or prefabs not yet known, leaves everything idle.
            if (s_failed || !Ready())
                return;
            if (!s_loaded)
            {
                Load();
                if (s_failed)
                    return;
                ServersidePlugin.logger.LogInfo(string.Format("Decay: {0}. Wards {1:0.#} + {2:0.#} days, workbench (within {3:0.#} m) {4:0.#} + {5:0.#}, nothing {6:0.#} + {7:0.#}; ",
                        PluginConfiguration.Configuration.decayMode.Value,
                        PluginConfiguration.Configuration.decayWardGraceDays.Value,
                        PluginConfiguration.Configuration.decayWardFadeDays.Value,
                        PluginConfiguration.Configuration.decayWorkbenchRadius.Value,
                        PluginConfiguration.Configuration.decayWorkbenchGraceDays.Value,
                        PluginConfiguration.Configuration.decayWorkbenchFadeDays.Value,
                        PluginConfiguration.Configuration.decayNoneGraceDays.Value,
                        PluginConfiguration.Configuration.decayNoneFadeDays.Value)
                    + string.Format("a player is active after {0:0.#} minutes in the game; {1} player(s) exempt",
                        PluginConfiguration.Configuration.decayActiveMinutes.Value, s_exempt.Count));
                // The first pass after loading runs a minute later.
                s_nextScan = Time.time + 60f;
            }
            else if (!s_watch.IsRunning)
            {
                s_watch.Start();
            }
            if (Time.time >= s_nextTrack)
                Track();
            // An unfinished pass is continued every frame until it ends; otherwise a new one
            // starts when it is due.
            if (s_run != null || Time.time >= s_nextScan)
                Step();
            // Saves every SaveSeconds whether or not anything changed.
            if (Time.time >= s_nextSave)
            {
                s_nextSave = Time.time + SaveSeconds;
                Save();
            }
        }

        /// <summary>
        /// Lists bases not yet decaying by start, then episodes by start.
        /// </summary>
        private static List<string> BuildReport(List<Base> bases, DateTime now)
        {
            var lines = new List<string>();
            foreach (Base group in bases.OrderBy(x => x.candidate.start))
            {
                Candidate candidate = group.candidate;
                double days = (candidate.start - now).TotalDays;
                // More than 36500 days means an exempt claim. With a start 2.5 days away and a
                // fade of 7, the line reads "in 2.5 days, gone 9.5 days from now".
                string when = days > 36500d
                    ? "never (a keeper is exempt)"
                    : days <= 0d
                        ? "starts to decay at the next pass"
                        : string.Format("starts to decay in {0:0.#} days, gone {1:0.#} days from now", days, days + TierFade(candidate.tier));
                string last = days > 36500d ? "" : string.Format(" (last active {0:yyyy-MM-dd})", candidate.activity);
                lines.Add(string.Format("  {0} of {1}, {2} piece(s){3}: {4}, kept by {5}{6}: {7}",
                    TierName(candidate.tier), Clean(candidate.owner), group.pieces.Count, Kinds(group.pieces), Spread(group),
                    string.Join(", ", candidate.keepers.Select(k => Name(k))), last, when));
            }
            foreach (Episode episode in s_episodes.Values.OrderBy(x => x.started))
            {
                lines.Add(string.Format("  {0} of {1}: DECAYING since {2:yyyy-MM-dd HH:mm}, gone {3:0.#} days from now, {4} piece(s) left; held again if its builder, or another claim on a piece, is active",
                    TierName(episode.tier), Clean(episode.owner), episode.started,
                    (episode.started + TimeSpan.FromSeconds(episode.fadeSeconds) - now).TotalDays, episode.pieces));
            }
            return lines;
        }

        /// <summary>
        /// Returns null on success, else an error message. Any integer is taken as an id, even an
        /// unknown one. A name must match exactly one stored player, ignoring case.
        /// </summary>
        private static string Find(string who, out long id)
        {
            id = 0L;
            if (long.TryParse(who, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
            {
                id = number;
                return null;
            }
            List<Person> matches = s_people.Values.Where(p => string.Equals(p.name, who, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                id = matches[0].id;
                return null;
            }
            if (matches.Count != 0)
                return "'" + who + "' is more than one player: use the id";
            return "no player called '" + who + "' is known (a player id works too)";
        }

        /// <summary>
        /// words[1] is the verb; with none, the status is shown.
        /// </summary>
        public static string Console(string[] words)
        {
            if (PluginConfiguration.Configuration.decayMode.Value == Mode.Off)
                return "decay is off ([Decay] Mode)";
            if (s_failed)
                return "decay is stopped: its file could not be read (see the log)";
            if (!s_loaded)
                return "decay has not started yet";
            string verb = words.Length > 1 ? words[1].ToLowerInvariant() : "";
            if (verb == "away" || verb == "exempt" || verb == "unexempt")
            {
                // "away" needs a name and a day count. The name is every word between the verb and
                // the last word. For example, decay away Big Bob 3 sets who to "Big Bob" and days
                // to 3.
                int needed = verb == "away" ? 4 : 3;
                if (words.Length < needed)
                    return verb == "away" ? "usage: decay away <player|all> <days>" : "usage: decay " + verb + " <player>";
                string who = string.Join(" ", words, 2, words.Length - (verb == "away" ? 3 : 2));
                double days = 0d;
                if (verb == "away")
                {
                    // Rejects NaN, negatives and values over 365.
                    if (!double.TryParse(words[words.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out days) || double.IsNaN(days) || days < 0d || days > 365d)
                        return "days must be a number between 0 and 365";
                }
                if (verb == "away" && who.ToLowerInvariant() == "all")
                {
                    DateTime until = Now().AddDays(days);
                    foreach (Person everyone in s_people.Values)
                    {
                        // For everyone, lastActive only moves forward, so a player already marked
                        // away for longer keeps their later time.
                        if (everyone.lastActive < until)
                            everyone.lastActive = until;
                    }
                    s_dirty = true;
                    Save();
                    Log(string.Format("everybody known ({0}) is away for {1:0.#} days (console)", s_people.Count, days));
                    return string.Format("{0} player(s) count as active until {1:yyyy-MM-dd HH:mm} at least; a player the server meets later is not covered", s_people.Count, until);
                }
                string error = Find(who, out long id);
                if (error != null)
                    return error;
                if (verb == "away")
                {
                    // Known creates the player when the id is new, so an id can be marked away
                    // before the server meets it.
                    Person person = Known(id);
                    // For one player, lastActive is set outright, even if that is earlier than
                    // their current time.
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
                    // The admin flag is cleared as well, but Track or LearnAdmins set it again
                    // when they see the player as an admin.
                    if (s_people.TryGetValue(id, out Person known))
                        known.admin = false;
                }
                s_dirty = true;
                Save();
                Log(Name(id) + " is " + (verb == "exempt" ? "left out of" : "put back under") + " decay (console)");
                return Name(id) + " is " + (verb == "exempt" ? "exempt from" : "under") + " decay"
                    + (verb == "unexempt" && PluginConfiguration.Configuration.decayExemptAdmins.Value ? " (until the server sees them online as an admin again)" : "");
            }
            if (verb == "clear")
                return Clear();
            // Runs a complete pass synchronously, then shows what it did followed by the full
            // status.
            if (verb == "scan")
            {
                string did = Scan();
                return (did.Length > 0 ? did + "\n" : "") + Describe();
            }
            return Describe();
        }

        /// <summary>
        /// Lists players from longest absent down. A negative absence means lastActive is in the
        /// future, set by the away command.
        /// </summary>
        public static string Describe()
        {
            DateTime now = Now();
            var lines = new List<string>
            {
                string.Format("decay {0}: {1} player(s) known, {2} exempt, {3} base(s) decaying; the decay clock reads {4:yyyy-MM-dd HH:mm} (it counts only the time the server runs under decay, so dates here and in the log are on it, not on the calendar)",
                    PluginConfiguration.Configuration.decayMode.Value, s_people.Count, s_exempt.Count, s_episodes.Count, now),
            };
            foreach (Person person in s_people.Values.OrderBy(x => x.lastActive))
            {
                double days = (now - person.lastActive).TotalDays;
                lines.Add(string.Format("  {0} ({1}): ", Name(person.id), person.id)
                    + (days < 0d ? string.Format("away for {0:0.#} more days", -days) : string.Format("{0:0.#} days since last active", days))
                    + (IsExempt(person.id) ? (s_exempt.Contains(person.id) ? ", exempt" : ", exempt (admin)") : ""));
            }
            lines.AddRange(s_report);
            return string.Join("\n", lines);
        }

        // --- the pass ------------------------------------------------------------------

        private static IEnumerator<bool> ScanSteps()
        {
            s_scanDid = "";
            // Nothing runs until the file is loaded and the prefabs are known.
            if (s_failed || !s_loaded || s_wardRadius == null)
                yield break;
            s_lastScan = Time.time;
            // The next pass is scheduled at the start, at least one minute ahead, so a long sliced
            // pass does not shorten the interval.
            s_nextScan = Time.time + Math.Max(1f, PluginConfiguration.Configuration.decayScanMinutes.Value) * 60f;
            Mode mode = PluginConfiguration.Configuration.decayMode.Value;
            DateTime now = Now();
            long nowUnix = Unix(now);
            bool connecting = CollectOnline();
            bool live = mode == Mode.On;
            // Removals and new episodes happen only when decay is On, no peer is still connecting,
            // and the file can be written.
            bool act = live && !connecting && !s_saveFailing;
            // The deferral message is logged at most once per 600-second bucket of game time.
            if (live && !act && s_logged.Add("defer/" + Inv((long)(Time.time / 600f))))
            {
                ServersidePlugin.logger.LogInfo(s_saveFailing
                    ? "Decay: " + s_path + " cannot be written, so nothing is taken down until it can"
                    : "Decay: a player is connecting; nothing is taken down in this pass");
            }
            // Bounds the set of logged keys; after clearing, those messages may appear again.
            if (s_logged.Count > 5000)
                s_logged.Clear();

            var protectors = new List<Protector>();
            var pieces = new List<Piece>();
            HashSet<int> notPieces = s_notPieces;
            // Non-null only until the check has been made: that pass counts objects of non-piece
            // prefabs that carry a builder.
            Dictionary<int, int> stray = s_notPiecesChecked ? null : new Dictionary<int, int>();
            List<ZDO> zdos;
            // Once checked, and with WorldIndex ready, only the objects WorldIndex.Built lists are
            // read. Otherwise every object is read. Both are copied first, so changes made between
            // slices cannot disturb the loop.
            if (notPieces != null && stray == null && WorldIndex.Ready())
            {
                ZDOID[] built = WorldIndex.Built.ToArray();
                zdos = new List<ZDO>(built.Length);
                for (int i = 0; i < built.Length; i++)
                {
                    ZDO found = ZDOMan.instance.GetZDO(built[i]);
                    if (found != null)
                        zdos.Add(found);
                    // The clock is checked once every 256 objects, so the check adds little cost.
                    if ((i & 255) == 255 && Spent())
                        yield return true;
                }
            }
            else
            {
                zdos = new List<ZDO>(ZDOMan.instance.m_objectsByID.Values);
            }

            for (int i = 0; i < zdos.Count; i++)
            {
                if ((i & 255) == 255 && Spent())
                    yield return true;
                ZDO zdo = zdos[i];
                int prefab = zdo.GetPrefab();
                if (notPieces != null && notPieces.Contains(prefab))
                {
                    // Outside the check, objects of non-piece prefabs are skipped. During it,
                    // those with a builder are counted and then handled like pieces.
                    if (stray == null || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                        continue;
                    stray[prefab] = (stray.TryGetValue(prefab, out int seen) ? seen : 0) + 1;
                }
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                // An object without a builder is not a player's building and is ignored.
                if (creator == 0L)
                    continue;
                Vector3 at = zdo.GetPosition();
                pieces.Add(new Piece
                {
                    id = zdo.m_uid,
                    at = at,
                    creator = creator,
                    prefab = prefab,
                    stampAt = zdo.GetLong(s_keyAt, 0L),
                    stampEpisode = zdo.GetInt(s_keyEpisode, 0),
                    partner = s_portals.Contains(prefab) ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None,
                });
                // Only an enabled ward protects. A disabled ward is just a piece.
                if (s_wardRadius.TryGetValue(prefab, out float radius) && zdo.GetBool(ZDOVars.s_enabled, false))
                {
                    var keepers = new HashSet<long> { creator };
                    // The permitted count is capped at 512 slots; empty slots are skipped.
                    int permitted = Mathf.Min(zdo.GetInt(ZDOVars.s_permitted, 0), 512);
                    for (int slot = 0; slot < permitted; slot++)
                    {
                        long keeper = zdo.GetLong(PermittedKey(slot), 0L);
                        if (keeper != 0L)
                            keepers.Add(keeper);
                    }
                    Person builder = Known(creator);
                    string builtBy = zdo.GetString(ZDOVars.s_creatorName, "");
                    // Takes the builder's name from the ward's stored builder name when the player
                    // has none yet.
                    if (string.IsNullOrEmpty(builder.name) && !string.IsNullOrEmpty(builtBy))
                    {
                        builder.name = Clean(builtBy);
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
                        key = KeyOf(Tier.Ward, creator, at),
                        activity = keepers.Select(k => KeeperActivity(creator, k)).Max(),
                        realActivity = keepers.Select(k => RealActivity(k)).Max(),
                    });
                }
                else if (s_bench.Contains(prefab))
                {
                    // A workbench covers the configured radius (at least 1 m) and is kept only by
                    // its builder.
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
                        realActivity = RealActivity(creator),
                        key = KeyOf(Tier.Bench, creator, at),
                    });
                }
            }
            if (stray != null)
            {
                s_notPiecesChecked = true;
                // Any non-piece object with a builder disables the fast path for good: s_notPieces
                // becomes null, so every later pass reads all objects.
                if (stray.Count > 0)
                {
                    s_notPieces = null;
                    ServersidePlugin.logger.LogWarning("Decay: objects of prefabs with no Piece have a builder ("
                        + string.Join(", ", stray.OrderBy(kv => kv.Key).Select(kv => (ZNetScene.instance.GetPrefab(kv.Key)?.name ?? Inv(kv.Key)) + " x" + kv.Value.ToString()))
                        + "), something other than the game sets one: every object is read in each pass from now on");
                }
            }

            // Filled completely before any claim is chosen, so a portal can find a partner that
            // comes later in the list.
            s_pieceById.Clear();
            int done = 0;
            foreach (Piece piece in pieces)
            {
                s_pieceById[piece.id] = piece;
                if ((++done & 255) == 0 && Spent())
                    yield return true;
            }

            var grid = new ProtectorGrid(protectors);
            // Builders' own claims are recomputed each pass from current activity. LearnAdmins
            // runs first so admin exemption is in place before any claim is computed.
            s_alone.Clear();
            LearnAdmins();
            var did = new List<string>();
            var byId = new Dictionary<int, Episode>();
            foreach (Episode episode in s_episodes.Values)
                byId[episode.Id] = episode;
            var held = new List<Piece>();
            var decaying = new List<Piece>();
            var left = new Dictionary<int, int>();      // per episode: its pieces still decaying
            var rescued = new Dictionary<int, int>();   // per episode: its pieces held again
            var best = new Dictionary<ZDOID, Candidate>();
            foreach (Piece piece in pieces)
            {
                if ((++done & 255) == 0 && Spent())
                    yield return true;
                // Pieces fall into four groups. Unmarked or half-marked pieces are held, and
                // half-marks are removed when live. Marks from an unknown or finished episode are
                // also removed when live, and those pieces are held. A marked piece whose best
                // claim now starts in the future is rescued. Everything else keeps decaying.
                if (piece.stampEpisode == 0 || piece.stampAt == 0L)
                {
                    if (piece.stampEpisode != 0 && live)
                        Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    held.Add(piece);
                }
                else if (!byId.TryGetValue(piece.stampEpisode, out Episode stamped) || !s_episodes.ContainsKey(stamped.key))
                {
                    if (live)
                        Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    held.Add(piece);
                }
                else if (Best(piece, protectors, grid).start > now)
                {
                    if (live)
                        Unstamp(ZDOMan.instance.GetZDO(piece.id), piece.prefab);
                    rescued[piece.stampEpisode] = (rescued.TryGetValue(piece.stampEpisode, out int count) ? count : 0) + 1;
                    held.Add(piece);
                }
                else
                {
                    left[piece.stampEpisode] = (left.TryGetValue(piece.stampEpisode, out int count) ? count : 0) + 1;
                    decaying.Add(piece);
                }
            }
            // Rescues are announced once per episode. In a dry run, the same line is logged at
            // most once per episode per day.
            foreach (KeyValuePair<int, int> pair in rescued)
            {
                if (!byId.TryGetValue(pair.Key, out Episode episode))
                    continue;
                string line = string.Format("{0} piece(s) of the {1} of {2} ({3}) are no longer marked: their builder, or another claim on them, is active again",
                    pair.Value, TierName(episode.tier), Clean(episode.owner), episode.key);
                if (live)
                    Say(did, line);
                else if (s_logged.Add(string.Format("dryheld/{0}/{1}", episode.key, nowUnix / WardGraceSeconds)))
                    Say(did, "(dry run) " + line.Replace("are no longer", "would no longer be"));
            }

            // where held pieces stand: a decaying piece touching one of them waits
            var shelter = new Dictionary<long, List<Vector3>>();
            // Only held pieces whose claim has not yet started shelter neighbours, grouped by 3 m
            // cell for the lookup in isHeld.
            foreach (Piece piece in held)
            {
                if ((++done & 255) == 0 && Spent())
                    yield return true;
                Candidate candidate = Best(piece, protectors, grid);
                best[piece.id] = candidate;
                if (candidate.start > now)
                {
                    long cell = CellOf(piece.at);
                    if (!shelter.TryGetValue(cell, out List<Vector3> list))
                        shelter[cell] = list = new List<Vector3>();
                    list.Add(piece.at);
                }
            }
            // A decaying piece waits while any keeper of its episode or its builder is online.
            // Ships and carts also wait while a player is within 30 m. Any piece waits while a
            // sheltering piece is within 3 m. The nine cells around the piece cover every point
            // within TouchMetres.
            Func<Piece, bool> isHeld = piece =>
            {
                if (byId[piece.stampEpisode].keepers.Any(s_online.Contains) || s_online.Contains(piece.creator))
                    return true;
                if (s_ships.Contains(piece.prefab) && s_peerPositions.Any(p =>
                        (p.x - piece.at.x) * (p.x - piece.at.x) + (p.z - piece.at.z) * (p.z - piece.at.z) < ShipWatchMetres * ShipWatchMetres))
                    return true;
                long cx = (long)Math.Floor(piece.at.x / TouchMetres);
                long cz = (long)Math.Floor(piece.at.z / TouchMetres);
                for (long dx = -1L; dx <= 1L; dx++)
                {
                    for (long dz = -1L; dz <= 1L; dz++)
                    {
                        if (shelter.TryGetValue((cx + dx) * 1000003L + (cz + dz), out List<Vector3> near)
                            && near.Any(q => (q - piece.at).sqrMagnitude < TouchMetres * TouchMetres))
                            return true;
                    }
                }
                return false;
            };
            // After yields, players may have joined or left, so the online set and act are
            // computed again.
            if (s_sliced)
            {
                connecting = CollectOnline();
                act = live && !connecting && !s_saveFailing;
            }
            var due = new List<Piece>();
            var worn = new List<Piece>();
            foreach (Piece piece in decaying)
            {
                if (isHeld(piece))
                    continue;
                // Pieces already past their time are due. Pieces due within WornHours are worn
                // now, so players can see them weaken.
                if (piece.stampAt <= nowUnix)
                    due.Add(piece);
                else if (piece.stampAt - nowUnix <= WornHours * 3600d)
                    worn.Add(piece);
            }
            int removed = 0;
            var removedBy = new Dictionary<string, int>();
            if (act)
            {
                // Oldest marks go first, up to decayMaxRemovals per pass (at least one). The rest
                // stay due for later passes.
                foreach (Piece piece in due.OrderBy(p => p.stampAt).Take(Math.Max(1, PluginConfiguration.Configuration.decayMaxRemovals.Value)))
                {
                    if (!Remove(piece.id))
                        continue;
                    removed++;
                    // Keeps the per-episode count of pieces left in step with the removals, for
                    // the bookkeeping below.
                    left[piece.stampEpisode] = left[piece.stampEpisode] - 1;
                    string what = byId.TryGetValue(piece.stampEpisode, out Episode episode) ? TierName(episode.tier) + " of " + Clean(episode.owner) : "?";
                    removedBy[what] = removedBy.TryGetValue(what, out int count) ? count + 1 : 1;
                }
                foreach (Piece piece in worn)
                    Wear(piece);
                if (removed > 0)
                {
                    Say(did, string.Format("{0} piece(s) taken down ({1}), {2} more due and waiting for the next pass",
                        removed, string.Join(", ", removedBy.Select(kv => kv.Key + " x" + kv.Value.ToString())), due.Count - removed));
                }
            }
            else if (mode == Mode.DryRun && due.Count != s_dryDue)
            {
                s_dryDue = due.Count;
                if (due.Count > 0)
                    Say(did, string.Format("(dry run) {0} piece(s) marked by an earlier run would be taken down now", due.Count));
            }
            if (live)
            {
                foreach (Episode episode in s_episodes.Values.ToList())
                {
                    // Episode counts come from the marks this pass found.
                    episode.pieces = left.TryGetValue(episode.Id, out int count) ? count : 0;
                    // An episode begun in this same pass has no marks counted yet. The age check,
                    // the lesser of 60 s and its fade, keeps it from being ended at once.
                    if (episode.pieces <= 0 && now - episode.started > TimeSpan.FromSeconds(Math.Min(60d, episode.fadeSeconds)))
                    {
                        s_episodes.Remove(episode.key);
                        s_dirty = true;
                        Say(did, "the decay of the " + TierName(episode.tier) + " of " + Clean(episode.owner) + " (" + episode.key + ") is over: "
                            + (rescued.ContainsKey(episode.Id) ? "what was left of it is held again" : "nothing of it is left"));
                    }
                }
            }

            // Groups held pieces by claim key and start time. Pieces under one ward built by
            // different players can start at different times, and so form separate bases.
            var bases = new Dictionary<string, Base>();
            foreach (Piece piece in held)
            {
                if ((++done & 255) == 0 && Spent())
                    yield return true;
                Candidate candidate = best[piece.id];
                string key = candidate.key + "@" + Inv(candidate.start.Ticks);
                if (!bases.TryGetValue(key, out Base group))
                    bases[key] = group = new Base { candidate = candidate };
                group.pieces.Add(piece);
            }

            var soon = new Dictionary<long, List<string>>();
            var later = new Dictionary<long, List<string>>();
            int begun = 0;
            int waiting = 0;
            // Bases are handled in start order, then key order, so when begins are capped, the
            // earliest are begun first.
            foreach (Base group in bases.Values.OrderBy(x => x.candidate.start).ThenBy(x => x.candidate.key, StringComparer.Ordinal))
            {
                if (Spent())
                {
                    yield return true;
                    connecting = CollectOnline();
                    act = live && !connecting && !s_saveFailing;
                }
                Candidate candidate = group.candidate;
                double days = (candidate.start - now).TotalDays;
                if (now >= candidate.start)
                {
                    // A due base whose keeper is online does not start decaying. Instead, its
                    // keepers are told to stay long enough to count as active.
                    if (candidate.keepers.Any(s_online.Contains))
                    {
                        if (!live)
                            continue;
                        foreach (long keeper in candidate.keepers)
                        {
                            AddStatus(soon, keeper, string.Format("Your {0} is about to start to decay: stay in the game {1:0} minutes and it will not.",
                                TierName(candidate.tier), PluginConfiguration.Configuration.decayActiveMinutes.Value));
                        }
                        continue;
                    }
                    if (act)
                    {
                        // Past MaxBeginsPerPass, a due base only counts as waiting; a later pass
                        // begins it.
                        if (begun >= MaxBeginsPerPass)
                        {
                            waiting++;
                        }
                        else
                        {
                            Begin(group, now, did);
                            begun++;
                        }
                    }
                    else if (mode == Mode.DryRun && s_logged.Add(string.Format("dry/{0}/{1}", candidate.key, nowUnix / WardGraceSeconds)))
                    {
                        Say(did, string.Format("(dry run) the {0} of {1} would start to decay now: {2} piece(s){3}: {4}, gone in {5:0.#} days",
                            TierName(candidate.tier), Clean(candidate.owner), group.pieces.Count, Kinds(group.pieces), Spread(group), TierFade(candidate.tier)));
                    }
                }
                else if (days <= Math.Min(WarnDays, TierGrace(candidate.tier) / 2d) && live)
                {
                    foreach (long keeper in candidate.keepers)
                    {
                        AddStatus(later, keeper, string.Format("Your {0} ({1}) starts to decay in {2:0.#} days: log in and stay {3:0} minutes.",
                            TierName(candidate.tier), Place(group), Math.Max(0.1, days), PluginConfiguration.Configuration.decayActiveMinutes.Value));
                    }
                }
            }
            if (waiting > 0)
                Say(did, string.Format("{0} more base(s) are due to start; at most {1} start in a pass, the rest in the next ones", waiting, MaxBeginsPerPass));
            if (live)
            {
                foreach (Episode episode in s_episodes.Values)
                {
                    double remaining = Math.Max(0d, (episode.started + TimeSpan.FromSeconds(episode.fadeSeconds) - now).TotalDays);
                    foreach (long keeper in episode.keepers)
                    {
                        // A keeper not active since the episode started is told how long the base
                        // has left.
                        if (!(KeeperActivity(episode.creator, keeper) > episode.started))
                        {
                            AddStatus(soon, keeper, string.Format("Your {0} is decaying: it is gone in {1:0.#} days. Stay in the game {2:0} minutes to stop it.",
                                TierName(episode.tier), remaining, PluginConfiguration.Configuration.decayActiveMinutes.Value));
                        }
                    }
                }
            }
            // Replaced as a whole. Urgent lines come before warnings, so the first lines Tell
            // shows are the urgent ones.
            s_status.Clear();
            foreach (long keeper in soon.Keys.Union(later.Keys))
            {
                var lines = new List<string>();
                if (soon.TryGetValue(keeper, out List<string> first))
                    lines.AddRange(first);
                if (later.TryGetValue(keeper, out List<string> second))
                    lines.AddRange(second);
                s_status[keeper] = lines;
            }

            // forget players long gone who nothing refers to any more
            var referenced = new HashSet<long>(pieces.Select(p => p.creator));
            foreach (Protector protector in protectors)
                referenced.UnionWith(protector.keepers);
            foreach (Episode episode in s_episodes.Values)
                referenced.UnionWith(episode.keepers);
            // A player is forgotten only when nothing refers to them, and they are not admin, not
            // exempt, not online, and absent for more than 30 days.
            foreach (long gone in s_people.Values
                .Where(p => !referenced.Contains(p.id) && !p.admin && !s_exempt.Contains(p.id) && !s_online.Contains(p.id) && p.lastActive < now.AddDays(-30d))
                .Select(p => p.id)
                .ToList())
            {
                s_people.Remove(gone);
                s_dirty = true;
            }

            s_report = BuildReport(bases.Values.ToList(), now);
            string summary = string.Format("{0} base(s) not decaying, {1} decaying, {2} piece(s) of players in the world", bases.Count, s_episodes.Count, pieces.Count);
            // The summary is logged only when it changes, so a quiet server writes it once.
            if (summary != s_lastSummary)
            {
                s_lastSummary = summary;
                // The last slice is still running, so its time is added by hand to the totals.
                double lastMs = s_slice.Elapsed.TotalMilliseconds;
                ServersidePlugin.logger.LogInfo(string.Format("Decay ({0}): {1}; scan took {2:0.0} ms in {3} slice(s), the longest {4:0.0} ms",
                    mode, summary, s_workMs + lastMs, s_slices + 1, Math.Max(s_longestMs, lastMs)));
            }
            // Saves at the end of a pass when anything changed, on top of the regular interval.
            if (s_dirty)
                Save();
            s_scanDid = string.Join("\n", did);
        }

        // --- types ---------------------------------------------------------------------

        private class Person
        {
            public long id;
            public DateTime lastActive;
            public bool admin;
            public string name = "";
        }

        /// <summary>
        /// One base being taken down. fadeSeconds and started fix when its last piece goes.
        /// </summary>
        private class Episode
        {
            public string key;
            public Tier tier;
            public DateTime started;
            public double fadeSeconds;
            public long creator;
            /// <summary>
            /// Pieces still marked for this episode as last counted, shown in the report.
            /// </summary>
            public int pieces;
            public HashSet<long> keepers = new HashSet<long>();
            public string owner = "";

            /// <summary>
            /// Hash of key and start second. A hash of 0 becomes 1, because 0 on a piece means
            /// unmarked.
            /// </summary>
            public int Id
            {
                get
                {
                    int id = (key + "@" + Unix(started).ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
                    if (id != 0)
                        return id;
                    return 1;
                }
            }
        }

        /// <summary>
        /// since is game time at join or at a change of character; told ensures one message per
        /// session.
        /// </summary>
        private class Session
        {
            public float since;
            public long player;
            public bool told;
        }

        /// <summary>
        /// Buckets protectors by cell so a piece only checks those nearby.
        /// </summary>
        private sealed class ProtectorGrid
        {
            private readonly Dictionary<long, List<int>> m_cells = new Dictionary<long, List<int>>();
            private readonly List<int> m_near = new List<int>();
            private readonly float m_size = 1f;

            public ProtectorGrid(List<Protector> protectors)
            {
                // Cells are one metre wider than the largest radius. Radii 10 and 32, for example,
                // give 33 m cells, so every protector that can cover a point lies in that point's
                // cell or one of its eight neighbours.
                foreach (Protector protector in protectors)
                    m_size = Math.Max(m_size, protector.radius);
                m_size++;
                for (int i = 0; i < protectors.Count; i++)
                {
                    Vector3 at = protectors[i].at;
                    long key = Key((long)Math.Floor(at.x / m_size), (long)Math.Floor(at.z / m_size));
                    if (!m_cells.TryGetValue(key, out List<int> cell))
                        m_cells[key] = cell = new List<int>();
                    cell.Add(i);
                }
            }

            private static long Key(long cx, long cz)
            {
                return cx * 1000003L + cz;
            }

            /// <summary>
            /// Returns a shared list that the next call overwrites. Sorting by index keeps the
            /// order, and so the choice among equal claims, the same each time.
            /// </summary>
            public List<int> Near(Vector3 at)
            {
                m_near.Clear();
                long cx = (long)Math.Floor(at.x / m_size);
                long cz = (long)Math.Floor(at.z / m_size);
                for (long dx = -1L; dx <= 1L; dx++)
                {
                    for (long dz = -1L; dz <= 1L; dz++)
                    {
                        if (m_cells.TryGetValue(Key(cx + dx, cz + dz), out List<int> cell))
                            m_near.AddRange(cell);
                    }
                }
                m_near.Sort();
                return m_near;
            }
        }

        /// <summary>
        /// Held pieces that share one claim and one start.
        /// </summary>
        private class Base
        {
            public Candidate candidate;
            public List<Piece> pieces = new List<Piece>();
        }

        /// <summary>
        /// One claim on a piece: who keeps it, when its decay starts and ends, and for wards the
        /// ward's own object.
        /// </summary>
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

        /// <summary>
        /// DryRun does everything except remove, wear, mark or unmark, and logs what it would do.
        /// </summary>
        public enum Mode
        {
            Off = 0,
            DryRun = 1,
            On = 2,
        }

        /// <summary>
        /// A snapshot of one built object, read once per pass; stampAt 0 or stampEpisode 0 means
        /// unmarked.
        /// </summary>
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

        /// <summary>
        /// A ward or workbench. activity counts the builder's exemption; realActivity ignores all
        /// exemption.
        /// </summary>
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
            public string key;
        }

        /// <summary>
        /// The order matters: Better prefers the higher tier on ties, and the file stores the
        /// number.
        /// </summary>
        private enum Tier
        {
            None = 0,
            Bench = 1,
            Ward = 2,
        }
    }
}
