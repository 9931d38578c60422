/*
 * Watches, on the server, the objects and routed calls that players' games send, and judges them
 * against limits taken from the server's own game data. Harmony patches record which connection's
 * object data is being read. They queue every object made from it together with that sender, mark
 * writes over other games' characters and read hits and terrain operations as they pass. Tick then
 * judges the queue after a short delay, samples characters for movement, fly mode and combat, and
 * carries out scheduled kicks. Every finding goes through Hit, which counts it, removes the object
 * or schedules a kick as the rule's mode and the configured action allow, and logs it, folding
 * repeats into tallies. A skills ledger beside the world keeps counted experience across restarts,
 * and the console command scans the stored objects with the same limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FeaturesLib;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    /// Judges the objects a player's game sends to the server, and what its character does.
    ///
    /// Every object created from received data is queued together with the connection that sent it,
    /// and judged a little later: an object of a prefab the server's game does not have, a piece that
    /// no tool of the game places, a creator that is not the sender's character, a piece far from the
    /// player, in another's ward, where nothing may be built, in the wrong biome or in a dungeon, plants
    /// faster than the cultivator, items above the game's maximum and the game's own cheat marks.
    /// Movement, fly mode and combat (hits that do not hurt, attacks without stamina, hits stronger
    /// than any weapon, skill levels that cannot have been earned) are judged from the character.
    ///
    /// The command `anticheat` shows the state, `anticheat scan` looks through the stored world and
    /// `anticheat revert [all]` takes away what the scan finds.
    public class AntiCheat : IFeature
    {
        /// <summary>
        /// Log and kick text of each rule, indexed by the rule's number. Its order must match the
        /// Rule enum entry for entry, as must s_names below. Otherwise every finding, status line
        /// and kick notice shows another rule's text.
        /// </summary>
        static readonly string[] s_labels =
        {
            "an object the game does not have", "an object no tool of the game places", "a creator that is not the player who sent it",
            "placed far from the player", "planted faster than the game allows", "an item above the game's maximum",
            "a creature marked as spawned by cheating", "an object marked as made by cheating", "fly mode is on", "built in a ward that is not theirs",
            "built where nothing may be built", "built in the wrong biome", "built in a dungeon", "planted on ground that is not cultivated",
            "many pieces at once", "a piece with more health than it can have", "a piece turned in a way the build mode does not offer",
            "an object with field overrides of an admin tool", "moved far in a moment with no portal", "moved faster than anything in the game",
            "an object made under the name of another game", "a game that has no character of its own, or names another's", "a flood of objects",
            "a creature of a level the game never makes", "a character that a lethal hit leaves at exactly 1 health, or that hits do not hurt",
            "attacks that use no stamina", "a hit stronger than anything in the game deals", "a skill level the character cannot have earned here",
        };
        /// short name of each rule
        static readonly string[] s_names =
        {
            "UnknownPrefabs", "NotBuildable", "Creator", "Distance", "Rate", "Items", "CheatMarks", "CheatMarksOther", "Fly",
            "Wards", "NoBuild", "Biome", "Dungeon", "Cultivated", "Burst", "Health", "Rotation", "Fields", "Teleport", "Speed", "Forged", "Identity", "Flood",
            "Level", "Unhurt", "Stamina", "Damage", "Skills"
        };

        #region Checks on the object itself

        /// Written by the field overrides of an admin tool.
        static readonly int s_hasFields = "HasFields".GetStableHashCode();

        /// <summary>
        /// Objects waiting to be judged, in arrival order. Look only takes from the front while the
        /// front is old enough. Judge puts a blank object back at the end with the current time,
        /// which is never earlier than any time already queued, so the queue stays sorted by time.
        /// </summary>
        static readonly Queue<Born> s_born = new Queue<Born>();

        /// per prefab: null when the server's game does not have it
        static readonly Dictionary<int, Info> s_info = new Dictionary<int, Info>();

        /// <summary>
        /// Prefab hashes of every piece the game's tools can place. Buildable fills this once, on
        /// first need, and never rebuilds it while the server runs.
        /// </summary>
        static HashSet<int> s_buildable;

        /// <summary>
        /// What judging needs to know about one prefab, read once from the server's own prefab and
        /// cached by InfoOf.
        /// </summary>
        class Info
        {
            public string name;
            /// some build table of the game contains it
            public bool buildable;
            /// <summary>
            /// piece, plant, character and container say which of the game's components the prefab
            /// has. tilting marks a plant that attaches to something, which the Rotation rule
            /// leaves alone.
            /// </summary>
            public bool piece, plant, character, item, container, tilting;
            /// the data and limits of an item, where the prefab is one
            public ItemDrop.ItemData data;
            /// <summary>
            /// The biome flags a piece is limited to. None means any biome and skips the Biome rule
            /// for it.
            /// </summary>
            public Heightmap.Biome onlyInBiome;
            /// <summary>
            /// Copied from the piece; when set, the Cultivated rule requires cultivated ground
            /// under it.
            /// </summary>
            public bool cultivatedOnly;
            /// <summary>
            /// Both are at least 1, so an item whose shared data says 0 still allows a stack of one
            /// and quality one.
            /// </summary>
            public int maxStack = 1, maxQuality = 1;
            /// <summary>
            /// Starts true, so a prefab without a Piece component never trips the Dungeon rule.
            /// </summary>
            public bool allowedInDungeons = true;
        }

        /// <summary>
        /// s_groups counts runs of plants that turned bursty. s_paidPlants counts plants in such
        /// runs that were let through because stamina paid for them. Both only feed the status
        /// text.
        /// </summary>
        static int s_groups, s_paidPlants;

        /// recent plants per player
        static readonly Dictionary<long, List<Planting>> s_plants = new Dictionary<long, List<Planting>>();
        /// <summary>
        /// One remembered planting: the plant time in ticks as stored on the object, its id, and
        /// whether it was already reported. The flag lets a plant be reported once even when later
        /// plants join its run.
        /// </summary>
        struct Planting { public long ticks; public ZDOID id; public bool flagged; }

        /// seconds after an object arrived at which it is judged
        const float LookAfterSeconds = 1.2f;

        /// seconds between an offence and the disconnect of the player
        const float KickDelaySeconds = 6f;

        /// objects waiting to be judged, in all and per player
        const int MaxQueued = 20000;
        /// <summary>
        /// Past either limit Arrived drops the object unjudged and counts it in s_dropped. Rate
        /// also uses this number as the size at which it clears its whole key table.
        /// </summary>
        const int MaxQueuedPerPlayer = 4000;

        /// every completed kick is remembered for this long
        const float KickMemorySeconds = 120f;

        /// the least time between two strikes of one player that count separately
        const float IncidentSeconds = 15f;

        /// how many plantings of one player are kept
        const int PlantMemory = 64;

        /// <summary>
        /// Stamina samples taken up to this long after the last plant of a run still count toward
        /// what the run paid for (PaidFor).
        /// </summary>
        const float PaidSeconds = 0.5f;
        /// <summary>
        /// A bursty run still takes plants that arrive within this long of its last one, even when
        /// their plant times lie farther apart than the window (Group).
        /// </summary>
        const float ContinueSeconds = 1f;
        /// <summary>
        /// A run whose latest plant arrived longer ago than this takes no new plant; a new run
        /// starts instead.
        /// </summary>
        const float StaleSeconds = 5f;
        /// <summary>
        /// Sample removes the oldest sample while the second oldest is older than this. At least
        /// two samples are always kept, and so is the one just before the window, which gives
        /// PaidFor a starting value.
        /// </summary>
        const float StaminaMemorySeconds = 20f;
        /// <summary>
        /// A stamina reading that is negative, NaN or above this is not stored as a sample.
        /// </summary>
        const float StaminaCap = 400f;
        /// <summary>
        /// The stamina counted as spent in a run is capped at its starting stamina plus this much.
        /// Regeneration during the run may therefore pay for a little more than the character
        /// started with.
        /// </summary>
        const float RegenAllowance = 15f;
        /// <summary>
        /// A run that drove stamina to this or lower counts as fully paid if it also spent one
        /// plant's cost and was above PressStamina before its first drop.
        /// </summary>
        const float ExhaustedStamina = 0.05f;
        const float PressStamina = 5f;
        /// <summary>
        /// A run keeps the ids of at most this many plants. Plants past that are only counted, and
        /// each is judged alone as it arrives.
        /// </summary>
        const int ChainIds = 512;
        /// <summary>
        /// Runs kept per player. When a new run would exceed this, the oldest is dropped, with
        /// whatever it had not yet judged.
        /// </summary>
        const int MaxChains = 4;

        static float s_nextPrune;
        /// <summary>
        /// s_writeWindow is when the current minute of log lines began. s_writeCount counts the
        /// lines in it and s_writeSuppressed those held back past 120.
        /// </summary>
        static float s_writeWindow;
        static int s_writeCount, s_writeSuppressed;
        /// <summary>
        /// Objects whose prefab was still unset after three looks; the status shows them as never
        /// getting their data.
        /// </summary>
        static int s_blank;

        /// stamina samples of each player's character, numbered per player
        static readonly Dictionary<long, List<Stamina>> s_stamina = new Dictionary<long, List<Stamina>>();
        /// <summary>
        /// The number of each player's latest stamina sample. An arriving object copies it into
        /// Born.sample, so PaidFor can find the stamina seen just before the run began.
        /// </summary>
        static readonly Dictionary<long, long> s_serial = new Dictionary<long, long>();
        /// <summary>
        /// One sample: its number, the server time, the stamina, and the prefab hash of the
        /// right-hand item, which PaidFor compares with the cultivator.
        /// </summary>
        struct Stamina { public long serial; public float at, value; public int right; }

        /// runs of plants per player, each judged against what the stamina paid for
        static readonly Dictionary<long, List<Chain>> s_chains = new Dictionary<long, List<Chain>>();
        class Chain
        {
            /// <summary>
            /// Plant times in ticks of the first and the latest plant. A new plant joins the run
            /// when its own plant time is within the window of lastTicks.
            /// </summary>
            public long firstTicks, lastTicks;
            /// <summary>
            /// Counts every plant of the run, including those past ChainIds that have no entry in
            /// ids.
            /// </summary>
            public int count;
            /// <summary>
            /// The stamina sample number the run's first plant carried; PaidFor starts counting
            /// spent stamina from there.
            /// </summary>
            public long sample;
            /// <summary>
            /// Server time the latest plant arrived, compared with StaleSeconds and
            /// ContinueSeconds.
            /// </summary>
            public float lastAt;
            /// <summary>
            /// bursty: some `needed` plants of the run fall within one window; from then on the run
            /// is judged by what it paid for. logged: the run's log line has been written.
            /// </summary>
            public bool bursty, logged;
            /// <summary>
            /// How many entries of ids have already been let through or reported, so each call only
            /// deals with the entries after them.
            /// </summary>
            public int dealt;
            /// <summary>
            /// Sorted plant times used only to decide whether the run is bursty, capped at
            /// PlantMemory entries.
            /// </summary>
            public readonly List<long> times = new List<long>();
            public readonly List<ZDOID> ids = new List<ZDOID>();
        }
        /// <summary>
        /// Result of PaidFor. paid is how many plants of the run the stamina covers, before is the
        /// stamina at the starting sample, credit is the stamina counted as spent and cost is what
        /// one plant costs. why, when set, is the reason no stamina could be counted.
        /// </summary>
        struct Payment { public int paid; public float before, credit, cost; public string why; }

        /// <summary>
        /// Prefab hash compared with the right-hand item of a stamina sample.
        /// </summary>
        static readonly int s_cultivator = "Cultivator".GetStableHashCode();

        /// recent pieces per player, for the Burst rule
        static readonly Dictionary<long, Queue<float>> s_bursts = new Dictionary<long, Queue<float>>();

        /// <summary>
        /// The last position seen of each player's character, with its time and the character's id,
        /// for the Teleport and Speed rules.
        /// </summary>
        static readonly Dictionary<long, Track> s_tracks = new Dictionary<long, Track>();
        /// <summary>Positions the server moved a player to, kept for a while after, so such a move does
        /// not read as a teleport.</summary>
        static readonly Dictionary<long, List<KeyValuePair<Vector3, float>>> s_serverMoves = new Dictionary<long, List<KeyValuePair<Vector3, float>>>();
        struct Track
        {
            public Vector3 pos;
            public float at;
            /// <summary>
            /// Moved compares only against a track of the same character id, so a new character
            /// starts fresh instead of reading as a jump.
            /// </summary>
            public ZDOID id;
            /// how often the distance moved has been too fast in a row
            public int fast;
        }

        /// <summary>
        /// For this long after a server move, a character within ServerMoveMetres (measured flat)
        /// of the move's target is not judged for that step.
        /// </summary>
        const float ServerMoveSeconds = 60f;
        const float ServerMoveMetres = 50f;

        /// <summary>
        /// Findings already logged, keyed by session and rule. A repeat only raises its count; once
        /// the first line is ten seconds old, Flush writes one summary line and removes the entry.
        /// </summary>
        static readonly Dictionary<string, Tally> s_tallies = new Dictionary<string, Tally>();
        /// <summary>
        /// since is when the full line was written, count the repeats after it, and outcome the
        /// outcome of the latest repeat.
        /// </summary>
        class Tally { public float since; public int count; public string who, label, outcome; }
        /// <summary>
        /// The last time Rate let each key through.
        /// </summary>
        static readonly Dictionary<string, float> s_rate = new Dictionary<string, float>();

        /// <summary>
        /// Totals for the status text: objects judged, objects removed, kicks carried out, objects
        /// dropped at a full queue, and objects whose sender had left before they were judged.
        /// </summary>
        static int s_judged, s_reverted, s_kicks, s_dropped, s_unattributed;
        /// <summary>
        /// Next times Tick runs Players (every 2 s) and Flush (every 5 s).
        /// </summary>
        static float s_nextPlayers, s_nextFlush;
        /// <summary>
        /// Fault writes at most 20 exceptions in each 900 s of real time. These hold the start of
        /// that window and the count inside it.
        /// </summary>
        static float s_errorsSince;
        static int s_errors;

        /// <summary>
        /// Findings per rule since the start, indexed by the rule's number. The array is sized from
        /// the enum, so it grows with it.
        /// </summary>
        static readonly int[] s_hits = new int[Enum.GetValues(typeof(Rule)).Length];

        /// whose data is being read right now
        static ZNetPeer s_sender;
        /// <summary>
        /// Latches true at the first object data read from a known connection. Until then Tick does
        /// nothing, and the status says the anti-cheat is not running.
        /// </summary>
        static bool s_fed;
        /// <summary>
        /// True while Judge examines an object that another session wrote over before it was
        /// judged. Hit may still remove the object, but schedules no kick and counts no strike
        /// against the recorded sender.
        /// </summary>
        static bool s_noBlame;

        /// <summary>
        /// The last known log name of each session, so findings about a game that has left can
        /// still name it.
        /// </summary>
        static readonly Dictionary<long, string> s_who = new Dictionary<long, string>();
        /// <summary>
        /// Sessions due to be kicked, each with the server time RunKicks will do it.
        /// </summary>
        static readonly Dictionary<long, float> s_kickAt = new Dictionary<long, float>();
        /// <summary>
        /// When each recent kick was carried out. For KickMemorySeconds after it BeingKicked stays
        /// true, so the session gets no second kick.
        /// </summary>
        static readonly Dictionary<long, float> s_kicked = new Dictionary<long, float>();
        /// <summary>
        /// How many objects of each session are still queued. Prune keeps a session's data while
        /// this entry exists.
        /// </summary>
        static readonly Dictionary<long, int> s_waiting = new Dictionary<long, int>();
        /// <summary>
        /// Times of the counted strikes per session, for the soft rules.
        /// </summary>
        static readonly Dictionary<long, List<float>> s_strikes = new Dictionary<long, List<float>>();
        /// <summary>
        /// Object id to the session that sent it, for as long as the object waits. The Deserialize
        /// patch uses it to see another session write over the object.
        /// </summary>
        static readonly Dictionary<ZDOID, long> s_pending = new Dictionary<ZDOID, long>();
        /// <summary>
        /// The cached admin answer per session, with the time it was read.
        /// </summary>
        static readonly Dictionary<long, KeyValuePair<float, bool>> s_adminAt = new Dictionary<long, KeyValuePair<float, bool>>();
        /// <summary>
        /// Waiting objects that a different session wrote over after their sender created them.
        /// </summary>
        static readonly HashSet<ZDOID> s_tampered = new HashSet<ZDOID>();
        /// <summary>
        /// Player characters that another session wrote data over, with the time. The owner's
        /// checks that read that character skip it from then on, until Prune finds the character
        /// gone.
        /// </summary>
        static readonly Dictionary<ZDOID, float> s_characterTampered = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Writes over another session's character that wait for Characters to report them. The
        /// patch caps the queue at 200.
        /// </summary>
        static readonly Queue<KeyValuePair<long, ZDOID>> s_characterWrites = new Queue<KeyValuePair<long, ZDOID>>();
        static readonly int s_playerPrefab = "Player".GetStableHashCode();

        public bool FeatureEnabled() => PluginConfiguration.Configuration.antiCheatEnabled.Value;

        /// <summary>What each rule does.</summary>
        static Mode ModeOf(Rule rule)
        {
            // Each rule reads its own setting. The default arm belongs to Rotation, the one rule
            // without its own case, so a rule added to the enum without a case here takes
            // Rotation's setting.
            switch (rule)
            {
                case Rule.UnknownPrefab: return PluginConfiguration.Configuration.antiCheatUnknownPrefabs.Value;
                case Rule.NotBuildable: return PluginConfiguration.Configuration.antiCheatNotBuildable.Value;
                case Rule.Creator: return PluginConfiguration.Configuration.antiCheatCreator.Value;
                case Rule.Distance: return PluginConfiguration.Configuration.antiCheatDistance.Value;
                case Rule.Rate: return PluginConfiguration.Configuration.antiCheatRate.Value;
                case Rule.Items: return PluginConfiguration.Configuration.antiCheatItems.Value;
                case Rule.CheatCreature: return PluginConfiguration.Configuration.antiCheatCheatMarks.Value;
                case Rule.CheatObject: return PluginConfiguration.Configuration.antiCheatCheatMarksOther.Value;
                case Rule.Fly: return PluginConfiguration.Configuration.antiCheatFly.Value;
                case Rule.Wards: return PluginConfiguration.Configuration.antiCheatWards.Value;
                case Rule.NoBuild: return PluginConfiguration.Configuration.antiCheatNoBuild.Value;
                case Rule.Biome: return PluginConfiguration.Configuration.antiCheatBiome.Value;
                case Rule.Dungeon: return PluginConfiguration.Configuration.antiCheatDungeon.Value;
                case Rule.Cultivated: return PluginConfiguration.Configuration.antiCheatCultivated.Value;
                case Rule.Burst: return PluginConfiguration.Configuration.antiCheatBurst.Value;
                case Rule.Health: return PluginConfiguration.Configuration.antiCheatHealth.Value;
                case Rule.Fields: return PluginConfiguration.Configuration.antiCheatFields.Value;
                case Rule.Teleport: return PluginConfiguration.Configuration.antiCheatTeleport.Value;
                case Rule.Speed: return PluginConfiguration.Configuration.antiCheatSpeed.Value;
                case Rule.Forged: return PluginConfiguration.Configuration.antiCheatForged.Value;
                case Rule.Identity: return PluginConfiguration.Configuration.antiCheatIdentity.Value;
                case Rule.Flood: return PluginConfiguration.Configuration.antiCheatFlood.Value;
                case Rule.Level: return PluginConfiguration.Configuration.antiCheatLevel.Value;
                case Rule.Unhurt: return PluginConfiguration.Configuration.antiCheatUnhurt.Value;
                case Rule.Stamina: return PluginConfiguration.Configuration.antiCheatStamina.Value;
                case Rule.Damage: return PluginConfiguration.Configuration.antiCheatDamage.Value;
                case Rule.Skills: return PluginConfiguration.Configuration.antiCheatSkills.Value;
                default: return PluginConfiguration.Configuration.antiCheatRotation.Value;
            }
        }

        /// What a finding may do to its object.
        static bool Revertible(Rule rule) =>
            rule != Rule.Fly && rule != Rule.Burst && rule != Rule.Health && rule != Rule.Rotation
            && rule != Rule.Teleport && rule != Rule.Speed && rule != Rule.Flood && rule != Rule.Unhurt
            && rule != Rule.Stamina && rule != Rule.Damage && rule != Rule.Skills;

        /// Rules whose first strikes only warn.
        static bool Soft(Rule rule) =>
            rule == Rule.Wards || rule == Rule.NoBuild || rule == Rule.Biome || rule == Rule.Dungeon || rule == Rule.Distance
            || rule == Rule.Identity || rule == Rule.Cultivated || rule == Rule.Unhurt || rule == Rule.Stamina;

        /// <summary>
        /// The number of each rule is its index in s_labels, s_names and s_hits. Insert, remove or
        /// reorder rules only together with both arrays.
        /// </summary>
        enum Rule
        {
            UnknownPrefab,
            NotBuildable,
            Creator,
            Distance,
            /// <summary>
            /// Plants faster than the cultivator. They are judged by time alone (Faster) or by the
            /// stamina paid (Group) when PaidPlanting is on.
            /// </summary>
            Rate,
            Items,
            /// <summary>
            /// CheatCreature and CheatObject read the same cheat mark; the prefab's Character
            /// component decides which of the two applies.
            /// </summary>
            CheatCreature,
            CheatObject,
            Fly,
            Wards,
            NoBuild,
            Biome,
            Dungeon,
            Cultivated,
            Burst,
            Health,
            Rotation,
            Fields,
            Teleport,
            Speed,
            Forged,
            Identity,
            Flood,
            Level,
            Unhurt,
            Stamina,
            Damage,
            Skills
        }

        /// <summary>
        /// Ordered so that Kick includes Revert: Hit removes objects for every action from Revert
        /// up.
        /// </summary>
        public enum Action { Log, Revert, Kick }
        /// <summary>
        /// Off skips a rule entirely, without counting it. LogOnly counts and logs its findings but
        /// lets everything through. On applies the configured Action.
        /// </summary>
        public enum Mode { Off, LogOnly, On }

        /// <summary>
        /// One queued object, with what was known about its sender at the moment it arrived.
        /// </summary>
        struct Born
        {
            public ZDOID id;
            public long user;
            public float at;
            /// <summary>
            /// Where the sender's own character stood when the object arrived. hasFrom stays false
            /// when the sender has no character, names another's, or its character is not loaded.
            /// </summary>
            public Vector3 from;
            public bool hasFrom;
            /// 0: the game has no character, 1: its own, 2: another game's
            public int character;
            /// <summary>
            /// True when the object's id names a session other than the one that sent it.
            /// </summary>
            public bool forged;
            /// <summary>
            /// How often a blank object was put back. After two returns it is given up.
            /// </summary>
            public int looks;
            /// <summary>
            /// The sender's latest stamina sample number at arrival. It is only read with
            /// PaidPlanting on and stays 0 otherwise.
            /// </summary>
            public long sample;
        }

        /// <summary>
        /// A finding of the world scan. reportOnly marks findings that `anticheat revert` never
        /// removes.
        /// </summary>
        class Found
        {
            public ZDOID id;
            public Rule rule;
            public string prefab;
            public Vector3 pos;
            /// <summary>
            /// Zero for loose items, which the scan checks without a creator.
            /// </summary>
            public long creator;
            public string detail;
            public bool reportOnly;
        }

        #endregion

        /// <summary>An object was made from data a player's game sent.</summary>
        static void Arrived(ZDOID uid)
        {
            // Only the CreateNewZDO patch calls this, and only while s_sender is set, so peer is
            // not null here.
            ZNetPeer peer = s_sender;
            long user = peer.m_uid;
            // Exempt admins are never queued, so no object rule ever sees their objects.
            if (AdminOf(peer))
                return;
            s_waiting.TryGetValue(user, out int waiting);
            // A full queue drops the object unjudged. A per-player overflow becomes a Flood
            // finding, at most once a minute per session; an overall overflow is only logged, at
            // most once a minute.
            if (waiting >= MaxQueuedPerPlayer || s_born.Count >= MaxQueued)
            {
                s_dropped++;
                if (waiting >= MaxQueuedPerPlayer)
                {
                    if (Rate("queue" + user, 60f))
                        Hit(Rule.Flood, user, peer, null, "?", string.Format("{0} of its objects are waiting to be looked at ({1} in all; the limit is {2} for one player); the rest are not looked at", waiting, s_born.Count, MaxQueuedPerPlayer), peer.m_refPos);
                }
                else if (Rate("queue", 60f))
                    Write(string.Format("{0} objects are waiting to be looked at; those that come now are not looked at", s_born.Count));
                return;
            }
            // Counted up here; Done counts it down when the object is judged, vanishes or is given
            // up.
            s_waiting[user] = waiting + 1;
            // Look waits LookAfterSeconds from this time before judging. forged compares the
            // session in the object's id with the sender.
            var born = new Born { id = uid, user = user, at = Time.time, forged = uid.UserID != user };
            // Records the sample number current now, so a run that begins with this plant can be
            // paid from the stamina seen just before it.
            if (PaidPlanting())
                s_serial.TryGetValue(user, out born.sample);
            if (!s_who.ContainsKey(user))
                s_who[user] = Who(peer);
            // character stays 0 without a character, becomes 1 for the session's own and 2 for one
            // whose id names another session. Only an own, loaded character gives the starting
            // position for the Distance rule.
            if (!peer.m_characterID.IsNone())
            {
                born.character = peer.m_characterID.UserID == user ? 1 : 2;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && born.character == 1)
                {
                    born.from = character.GetPosition();
                    born.hasFrom = true;
                }
            }
            // Lets the Deserialize patch see whether another session writes over this object while
            // it waits.
            s_pending[uid] = user;
            s_born.Enqueue(born);
        }

        /// <summary>The pieces of the build tables of the game's tools, and those its attacks put down.</summary>
        static HashSet<int> Buildable()
        {
            // Built on first use, once ObjectDB has items, because Tick and Console only get this
            // far then. The set is never refreshed, so items added to ObjectDB later do not count.
            if (s_buildable == null)
            {
                var pieces = new HashSet<int>();
                var byAttacks = new List<string>();
                int tools = 0;
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    // Items without an ItemDrop or shared data are skipped.
                    ItemDrop.ItemData.SharedData shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null)
                        continue;
                    PieceTable table = shared.m_buildPieces;
                    if (table != null && table.m_pieces != null)
                    {
                        tools++;
                        foreach (GameObject piece in table.m_pieces)
                        {
                            if (piece)
                                pieces.Add(piece.name.GetStableHashCode());
                        }
                    }
                    // Pieces that an item's primary or secondary attack spawns count as buildable
                    // too. They are listed for the log only when no build table already held them.
                    foreach (Attack attack in new[] { shared.m_attack, shared.m_secondaryAttack })
                    {
                        GameObject spawned = attack != null ? attack.m_spawnOnTrigger : null;
                        // HashSet.Add returns false for a piece already present, so each such
                        // piece is listed once.
                        if (spawned && spawned.GetComponent<Piece>() && pieces.Add(spawned.name.GetStableHashCode()))
                            byAttacks.Add(spawned.name + " (" + item.name + ")");
                    }
                }
                s_buildable = pieces;
                ServersidePlugin.logger.LogInfo(string.Format("Anti-cheat: {0} pieces in the build tables of {1} tool(s) of the game and put down by attacks [{2}]; action {3}, admins {4}.",
                    pieces.Count, tools, string.Join(", ", byAttacks), PluginConfiguration.Configuration.antiCheatAction.Value,
                    PluginConfiguration.Configuration.antiCheatExemptAdmins.Value ? "exempt" : "held to it as well"));
            }
            return s_buildable;
        }

        /// `null` when the server's game does not have the prefab.
        static Info InfoOf(int hash)
        {
            // Known prefabs are cached, including ones that are not pieces.
            if (s_info.TryGetValue(hash, out Info known))
                return known;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            // A missing prefab is not cached, so every object of an unknown prefab looks it up
            // again.
            if (prefab == null)
                return null;
            var piece = prefab.GetComponent<Piece>();
            var drop = prefab.GetComponent<ItemDrop>();
            var plant = prefab.GetComponent<Plant>();
            // Reads Buildable(), so the first InfoOf call builds the piece set.
            s_info[hash] = known = new Info
            {
                name = prefab.name,
                buildable = Buildable().Contains(hash),
                piece = piece != null,
                plant = plant != null,
                character = prefab.GetComponent<Character>() != null,
                container = prefab.GetComponent<Container>() != null,
                item = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null,
                // a plant that attaches to something may stand tilted
                tilting = plant != null && plant.m_attachDistance > 0f
            };
            if (piece != null)
            {
                known.allowedInDungeons = piece.m_allowedInDungeons;
                known.onlyInBiome = piece.m_onlyInBiome;
                known.cultivatedOnly = piece.m_cultivatedGroundOnly;
            }
            // Only an item gets data and its real limits. Other prefabs keep maxStack and
            // maxQuality at 1, but TooMuch is only called for items.
            if (known.item)
            {
                known.data = drop.m_itemData;
                known.maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                known.maxQuality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality);
            }
            return known;
        }

        /// The player id of a connection's own character.
        static long PlayerId(ZNetPeer peer)
        {
            // Zero when there is no character, when the character id names another session, or
            // when the character object is not loaded. JudgePiece skips the Creator check for
            // zero.
            if (peer == null || peer.m_characterID.IsNone() || peer.m_characterID.UserID != peer.m_uid)
                return 0;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null ? 0 : character.GetLong(ZDOVars.s_playerID, 0);
        }

        /// <summary>True when the connection's host is in the server's list of administrators; never true
        /// with the exemption off.</summary>
        static bool IsAdmin(ZNetPeer peer) => PluginConfiguration.Configuration.antiCheatExemptAdmins.Value
            && peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());

        /// <summary>The admin exemption, read at most every ten seconds per connection.</summary>
        static bool AdminOf(ZNetPeer peer)
        {
            // An answer younger than ten seconds is reused. A change of the admin list or of the
            // exemption setting takes up to ten seconds to reach a connected session.
            if (s_adminAt.TryGetValue(peer.m_uid, out KeyValuePair<float, bool> seen) && Time.time - seen.Key < 10f)
                return seen.Value;
            bool admin = IsAdmin(peer);
            s_adminAt[peer.m_uid] = new KeyValuePair<float, bool>(Time.time, admin);
            return admin;
        }

        /// <summary>
        /// Takes the account name that the character guard keeps for a creator, for use where no
        /// connection is at hand, as in the scan.
        /// </summary>
        static bool IsAdminAccount(string account) =>
            PluginConfiguration.Configuration.antiCheatExemptAdmins.Value
                && !string.IsNullOrEmpty(account) && ZNet.instance.IsAdmin(account);

        /// <summary>Who a connection is, for the log.</summary>
        static string Who(ZNetPeer peer) =>
            $"{Clean(peer.m_playerName)} ({peer.m_socket?.GetHostName() ?? "?"}, character {PlayerId(peer)})";

        /// <summary>Who a session is, also once their game has left.</summary>
        static string WhoIs(long user, ZNetPeer peer) => peer != null
            ? s_who[user] = Who(peer)
            : s_who.TryGetValue(user, out string who) ? $"{who} (left)" : $"a game with session {user} (left)";

        /// <summary>A name the player typed, without control characters.</summary>
        static string Clean(string name) =>
            string.IsNullOrEmpty(name) ? "?" : new string(name.Select(c => char.IsControl(c) ? ' ' : c).ToArray());

        /// <summary>A position as the log writes it: the whole part of x and z.</summary>
        static string At(Vector3 p) => $"{p.x:0},{p.z:0}";

        /// <summary>Whether something keyed may happen again, at most once in the given seconds.</summary>
        static bool Rate(string key, float seconds)
        {
            // When the table grows past MaxQueuedPerPlayer keys it is cleared whole, after which
            // every key is let through once more.
            if (s_rate.Count > MaxQueuedPerPlayer)
                s_rate.Clear();
            if (s_rate.TryGetValue(key, out float last) && Time.time - last < seconds)
                return false;
            s_rate[key] = Time.time;
            return true;
        }

        /// <summary>
        /// Logs an exception caught on the way through the game's own calls. After 20 within 900 s
        /// of real time the rest are dropped until the window restarts.
        /// </summary>
        static void Fault(Exception e)
        {
            // A new window begins once the current one is older than 900 s, and the count goes
            // back to zero.
            if (Time.realtimeSinceStartup - s_errorsSince > 900f) { s_errorsSince = Time.realtimeSinceStartup; s_errors = 0; }
            if (s_errors++ < 20)
                ServersidePlugin.logger.LogWarning($"Anti-cheat: {e}");
        }

        public static void Tick()
        {
            // Nothing runs until this is the server and its world, object manager, scene prefabs
            // and ObjectDB items are all loaded, since InfoOf, Buildable and the combat bounds
            // read them.
            if (!PluginConfiguration.Configuration.antiCheatEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null
                || ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0
                || !ObjectDB.instance || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
                return;
            // Also waits for the first object data from a player's game (s_fed).
            if (!s_fed)
                return;
            // Due kicks are carried out before anything is judged in this call.
            RunKicks();
            // Each step has its own catch, so an exception in one does not stop the others in this
            // call.
            try
            {
                Characters();
            }
            catch (Exception e)
            {
                Fault(e);
            }
            Look();
            // The combat checks run every half second while any combat rule is not Off.
            if (Time.time >= s_nextCombat && CombatOn())
            {
                s_nextCombat = Time.time + 0.5f;
                try
                {
                    CombatTick();
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
            if (Time.time >= s_nextPlayers)
            {
                s_nextPlayers = Time.time + 2f;
                try
                {
                    Players();
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
            if (Time.time >= s_nextFlush)
            {
                s_nextFlush = Time.time + 5f;
                Flush(false);
            }
            if (Time.time >= s_nextPrune)
            {
                // Prune runs every five minutes.
                s_nextPrune = Time.time + 300f;
                Prune();
            }
        }

        /// <summary>Judges the objects whose time has come, within a small budget per frame.</summary>
        static void Look()
        {
            // Judges at most 400 objects, and only until about 3 ms have passed, per call. The
            // rest wait in order for the next call.
            int budget = 400;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The queue is sorted by time, so the first object that is too young stops the loop.
            while (s_born.Count > 0 && budget-- > 0 && Time.time - s_born.Peek().at >= LookAfterSeconds)
            {
                Born born = s_born.Dequeue();
                try
                {
                    Judge(born);
                }
                catch (Exception e)
                {
                    Fault(e);
                }
                // The time limit is checked after each object, so one slow object can run past it.
                if (watch.ElapsedMilliseconds >= 3)
                    break;
            }
        }

        /// <summary>Games that wrote to another game's character.</summary>
        static void Characters()
        {
            // At most 20 character writes are reported per call.
            int budget = 20;
            while (s_characterWrites.Count > 0 && budget-- > 0)
            {
                KeyValuePair<long, ZDOID> write = s_characterWrites.Dequeue();
                ZNetPeer peer = ZNet.instance.GetPeer(write.Key);
                // Nothing is reported for a session that has left or is an exempt admin.
                if (peer == null || AdminOf(peer))
                    continue;
                ZDO character = ZDOMan.instance.GetZDO(write.Value);
                Hit(Rule.Forged, write.Key, peer, null, "Player", "it wrote to the character of another game, which nothing in the game does", character != null ? character.GetPosition() : peer.m_refPos);
            }
        }

        static bool CharacterTampered(ZNetPeer peer) => peer != null && s_characterTampered.ContainsKey(peer.m_characterID);

        /// What players' characters are doing: identity, fly mode and movement.
        static void Players()
        {
            // Each of these four rules set to Off skips its check. With all four Off the pass does
            // nothing.
            bool fly = ModeOf(Rule.Fly) != Mode.Off, teleport = ModeOf(Rule.Teleport) != Mode.Off;
            bool speed = ModeOf(Rule.Speed) != Mode.Off, identity = ModeOf(Rule.Identity) != Mode.Off;
            if (!fly && !teleport && !speed && !identity)
                return;
            // Copied to a list first, since a Hit can schedule kicks while the loop runs.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone() || AdminOf(peer))
                    continue;
                // A character id naming another session is reported on each pass, every 2 s, while
                // it lasts. Hit's tallies fold the repeats into one summary line. Such a session
                // is not judged for fly mode or movement.
                if (peer.m_characterID.UserID != peer.m_uid)
                {
                    if (identity)
                        Hit(Rule.Identity, peer.m_uid, peer, null, "Player", string.Format("it names the character of the game with session {0} as its own", peer.m_characterID.UserID), peer.m_refPos);
                    continue;
                }
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                // A character that another session wrote over is not judged for fly mode or
                // movement.
                if (character == null || CharacterTampered(peer))
                    continue;
                if (fly && character.GetBool(ZDOVars.s_debugFly, false))
                {
                    Hit(Rule.Fly, peer.m_uid, peer, null, "Player", "the debug fly of the game is switched on", character.GetPosition());
                }
                // Moved also stores the position; without it Teleport and Speed have nothing to
                // compare with next pass.
                if (teleport || speed)
                    Moved(peer, character);
            }
            // Tracks of sessions that have left are removed here only once there are more than 64.
            // Prune removes them as well.
            if (s_tracks.Count > 64)
            {
                foreach (long user in s_tracks.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
                    s_tracks.Remove(user);
            }
        }

        /// <summary>Forget what belongs to games that have left.</summary>
        static void Prune()
        {
            // A session that still has queued objects keeps its data, so its objects can still be
            // named and judged.
            foreach (long user in s_who.Keys.Where(u => ZNet.instance.GetPeer(u) == null && !s_waiting.ContainsKey(u)).ToList())
            {
                s_who.Remove(user);
                s_plants.Remove(user);
                s_bursts.Remove(user);
                s_tracks.Remove(user);
                s_strikes.Remove(user);
                s_adminAt.Remove(user);
            }
            foreach (long user in s_adminAt.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
                s_adminAt.Remove(user);
            // Stamina samples, serial numbers and plant runs are kept under the same condition.
            foreach (long user in s_serial.Keys.Concat(s_stamina.Keys).Concat(s_chains.Keys).Distinct().Where(u => ZNet.instance.GetPeer(u) == null && !s_waiting.ContainsKey(u)).ToList())
            {
                s_stamina.Remove(user);
                s_serial.Remove(user);
                s_chains.Remove(user);
            }
            // Combat state of sessions that have left.
            foreach (long user in s_fighters.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
                s_fighters.Remove(user);
            // Completed kicks are forgotten after KickMemorySeconds.
            foreach (long user in s_kicked.Where(kv => Time.time - kv.Value > KickMemorySeconds).Select(kv => kv.Key).ToList())
                s_kicked.Remove(user);
            // Marks of characters whose objects no longer exist are dropped.
            foreach (ZDOID id in s_characterTampered.Keys.Where(id => ZDOMan.instance.GetZDO(id) == null).ToList())
                s_characterTampered.Remove(id);
            // The Rate table is cleared whole once it holds more than 2000 keys.
            if (s_rate.Count > 2000)
                s_rate.Clear();
        }

        /// <summary>Records a server-initiated move and forgets the old ones.</summary>
        public static void ServerMoved(long user, Vector3 to)
        {
            // On each call, drops the list of every player whose moves are all older than
            // ServerMoveSeconds.
            foreach (long stale in s_serverMoves.Keys.Where(u => s_serverMoves[u].All(m => Time.time - m.Value > ServerMoveSeconds)).ToList())
                s_serverMoves.Remove(stale);
            if (!s_serverMoves.TryGetValue(user, out List<KeyValuePair<Vector3, float>> moves))
                s_serverMoves[user] = moves = new List<KeyValuePair<Vector3, float>>();
            moves.Add(new KeyValuePair<Vector3, float>(to, Time.time));
        }

        /// <summary>How far and how fast a player's character moved since it was last seen.</summary>
        static void Moved(ZNetPeer peer, ZDO character)
        {
            Vector3 now = character.GetPosition();
            long user = peer.m_uid;
            s_tracks.TryGetValue(user, out Track last);
            // The new track starts with fast at 0. Only an over-limit step below sets it to one
            // more than the last track's, so any step within the limit ends the streak.
            var track = new Track { pos = now, at = Time.time, id = character.m_uid, fast = 0 };
            // Within ServerMoveSeconds of a server move, a character less than 50 m flat from its
            // target is stored but not judged, so the jump there reads neither as teleport nor as
            // speed. The next pass measures from this stored position.
            if (s_serverMoves.TryGetValue(user, out List<KeyValuePair<Vector3, float>> moves))
            {
                moves.RemoveAll(m => Time.time - m.Value > ServerMoveSeconds);
                if (moves.Count == 0)
                    s_serverMoves.Remove(user);
                else if (moves.Any(m => new Vector2(now.x - m.Key.x, now.z - m.Key.z).magnitude < ServerMoveMetres))
                {
                    s_tracks[user] = track;
                    return;
                }
            }
            // Only a gap of 1 to 8 s since the last position of the same character is judged. For
            // any other gap the position is still stored, to measure from next time.
            if (last.id == character.m_uid && last.at > 0f)
            {
                float seconds = Time.time - last.at;
                if (seconds >= 1f && seconds <= 8f)
                {
                    float distance = Vector3.Distance(last.pos, now);
                    float flat = new Vector2(now.x - last.pos.x, now.z - last.pos.z).magnitude;
                    // A move that starts or ends in an interior, as the game's
                    // Character.InInterior decides, is not judged.
                    if (!Character.InInterior(last.pos) && !Character.InInterior(now))
                    {
                        // Teleport measures full 3D distance and Speed only the flat distance. A
                        // move long enough for Teleport is never judged for Speed, even when no
                        // portal excused it.
                        if (distance > PluginConfiguration.Configuration.antiCheatTeleportMetres.Value)
                        {
                            if (!PortalNear(last.pos) && !PortalNear(now))
                                Hit(Rule.Teleport, user, peer, null, "Player", string.Format("{0:0} m in {1:0.#} s, from {2}, with no portal at either end", distance, seconds, At(last.pos)), now);
                        }
                        else if (flat / seconds > PluginConfiguration.Configuration.antiCheatSpeedLimit.Value)
                        {
                            // Speed needs two too-fast passes in a row. Example: passes 2 s apart,
                            // 30 m flat each, limit 10 m/s: 15 m/s is over, the first pass gives
                            // fast = 1, the second fast = 2 and a finding of 15 m/s for 4 s.
                            track.fast = last.fast + 1;
                            if (track.fast >= 2)
                                Hit(Rule.Speed, user, peer, null, "Player", string.Format("{0:0} m/s for {1:0} s (the limit is {2:0})", flat / seconds, track.fast * seconds, PluginConfiguration.Configuration.antiCheatSpeedLimit.Value), now);
                        }
                    }
                }
            }
            s_tracks[user] = track;
        }

        /// <summary>A portal within 20 m.</summary>
        static bool PortalNear(Vector3 at)
        {
            // Searches every portal the object manager lists, by flat distance. 400 is 20 m
            // squared, so a portal at 19 m (361) is near and one at 21 m (441) is not.
            foreach (List<ZDO> portals in ZDOMan.instance.m_portalObjects.Values)
            {
                foreach (ZDO portal in portals)
                {
                    Vector3 p = portal.GetPosition();
                    if ((p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z) < 400f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forgets an object's queue bookkeeping and counts it off its session. At the session's
        /// last object the entry is removed, which lets Prune forget the session.
        /// </summary>
        static void Done(Born born)
        {
            s_pending.Remove(born.id);
            s_tampered.Remove(born.id);
            if (s_waiting.TryGetValue(born.user, out int waiting))
            {
                if (waiting <= 1)
                    s_waiting.Remove(born.user);
                else
                    s_waiting[born.user] = waiting - 1;
            }
        }

        static void Judge(Born born)
        {
            // An object that was destroyed before its turn is simply forgotten.
            ZDO zdo = ZDOMan.instance.GetZDO(born.id);
            long user = born.user;
            if (zdo == null)
            {
                Done(born);
                return;
            }
            int hash = zdo.GetPrefab();
            // A prefab of 0 means the object's data has not come yet. It goes back to the end of
            // the queue with the current time, at most twice, so it is looked at up to three times
            // over at least 3.6 s before counting as blank.
            if (hash == 0)
            {
                if (born.looks < 2)
                {
                    born.looks++;
                    born.at = Time.time;
                    s_born.Enqueue(born);
                    return;
                }
                s_blank++;
                Done(born);
                return;
            }
            // Read before Done, which clears the mark.
            bool tampered = s_tampered.Contains(born.id);
            Done(born);
            // The sender may have left. Findings are still logged and objects removed, but Hit
            // kicks nobody without a connection.
            ZNetPeer peer = ZNet.instance.GetPeer(user);
            if (peer == null)
                s_unattributed++;
            s_judged++;
            Vector3 pos = zdo.GetPosition();
            // For an object another session wrote over, only a forged id is reported. It is passed
            // without its object, so it is never removed. Every other check runs with s_noBlame
            // set.
            if (tampered)
            {
                if (born.forged && ModeOf(Rule.Forged) != Mode.Off)
                {
                    Hit(Rule.Forged, user, peer, null, ZNetScene.instance.GetPrefab(hash)?.name ?? "#" + hash, string.Format("its id says it was made by the game with session {0}", born.id.UserID), pos);
                    return;
                }
                s_noBlame = true;
            }
            // The finally clears s_noBlame even when judging throws, so later findings are not
            // spared a kick.
            try
            {
                JudgeObject(born, zdo, peer, user, hash, pos);
            }
            finally
            {
                s_noBlame = false;
            }
        }

        static void JudgeObject(Born born, ZDO zdo, ZNetPeer peer, long user, int hash, Vector3 pos)
        {
            // Checks run one after another and most findings end the judging, so an object usually
            // gets one finding. The cheat mark continues, except for a marked creature with
            // CheatCreature On, or a marked object that CheatObject On has removed.
            if (born.forged && ModeOf(Rule.Forged) != Mode.Off)
            {
                Hit(Rule.Forged, user, peer, zdo, ZNetScene.instance.GetPrefab(hash)?.name ?? "#" + hash, string.Format("its id says it was made by the game with session {0}", born.id.UserID), pos);
                return;
            }
            Info info = InfoOf(hash);
            if (info == null)
            {
                Hit(Rule.UnknownPrefab, user, peer, zdo, "#" + hash, "the server's game has no such object", pos);
                return;
            }
            // The HasFields mark is checked before the game's own cheat mark and the piece checks.
            if (zdo.GetBool(s_hasFields, false) && ModeOf(Rule.Fields) != Mode.Off)
            {
                Hit(Rule.Fields, user, peer, zdo, info.name, "the game writes field overrides (HasFields) only for the console's spawn command given component fields", pos);
                return;
            }
            if (zdo.GetInt(ZDOVars.s_cheated, 0) == 2)
            {
                Hit(info.character ? Rule.CheatCreature : Rule.CheatObject, user, peer, zdo, info.name, "it carries the game's mark for cheating", pos);
                if (ModeOf(info.character ? Rule.CheatCreature : Rule.CheatObject) == Mode.On
                    && (info.character || PluginConfiguration.Configuration.antiCheatAction.Value >= Action.Revert))
                    return;
            }
            // Player characters are exempt. A creature without a level field counts as level 1.
            if (info.character && hash != s_playerPrefab && ModeOf(Rule.Level) != Mode.Off)
            {
                int level = zdo.GetInt(ZDOVars.s_level, 1);
                if (level > PluginConfiguration.Configuration.antiCheatMaxLevel.Value)
                {
                    Hit(Rule.Level, user, peer, zdo, info.name, string.Format("level {0}; the game makes none above {1}", level, PluginConfiguration.Configuration.antiCheatMaxLevel.Value), pos);
                    return;
                }
            }
            // An object with a creator is judged as a build piece. One without is judged only if
            // it is an item; other objects pass.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0);
            if (creator != 0)
            {
                if (!info.buildable)
                {
                    Hit(Rule.NotBuildable, user, peer, zdo, info.name, info.piece ? "a piece that is in no build table of the game" : "it is not a piece at all, yet it has a creator: the game's build mode never makes this", pos);
                    return;
                }
                JudgePiece(born, zdo, peer, user, info, creator, pos);
                return;
            }
            if (info.item)
                JudgeItem(zdo, peer, user, info, pos);
        }

        static void JudgePiece(Born born, ZDO zdo, ZNetPeer peer, long user, Info info, long creator, Vector3 pos)
        {
            // Every piece needs the sender's own character, since the checks below measure from it
            // and compare its player id.
            if (born.character != 1 && ModeOf(Rule.Identity) != Mode.Off)
            {
                Hit(Rule.Identity, user, peer, zdo, info.name, born.character == 2 ? "its game names a character that another game made" : "its game has no character, and only a character places a piece", pos);
                return;
            }
            // own stays false when another session wrote over the character. player then stays 0,
            // which skips the Creator check and makes the ward check use the creator written on
            // the piece.
            bool own = born.character == 1 && !CharacterTampered(peer);
            long player = own ? PlayerId(peer) : 0;
            if (player != 0 && creator != player)
            {
                Hit(Rule.Creator, user, peer, zdo, info.name, string.Format("the creator written on it is {0}", creator), pos);
                return;
            }
            float maxDistance = PluginConfiguration.Configuration.antiCheatMaxDistance.Value;
            // Reported only when the character was beyond the limit both when the piece arrived
            // and now. Example: limit 10 m, 12 m away at arrival but 4 m away now: no finding.
            if (own && born.hasFrom && maxDistance > 0f && Vector3.Distance(born.from, pos) > maxDistance && FarNow(peer, pos, maxDistance))
            {
                Hit(Rule.Distance, user, peer, zdo, info.name, string.Format("{0:0} m from the player (the game reaches 5 m, and a little more with large pieces)", Vector3.Distance(born.from, pos)), pos);
                return;
            }
            // A plant with a plant time goes to the rate check and ends here when reported. Other
            // pieces feed the Burst count, which never ends the judging.
            if (info.plant)
            {
                long planted = zdo.GetLong(ZDOVars.s_plantTime, 0);
                if (planted != 0 && (PaidPlanting() ? Group(born, user, peer, zdo, info, planted, pos) : Faster(user, peer, zdo, info, planted, pos)))
                    return;
            }
            else
                Burst(user, peer, zdo, info, born.at, pos);
            // The ward check uses the sender's player id when it is known, and otherwise the
            // creator written on the piece.
            long builder = player != 0 ? player : creator;
            if (ModeOf(Rule.Wards) != Mode.Off && !WardGuard.MayBuildAt(pos, builder, out ZDO ward))
            {
                long owner = ward != null ? ward.GetLong(ZDOVars.s_creator, 0) : 0;
                Hit(Rule.Wards, user, peer, zdo, info.name, "inside the ward of " + NameOfCharacter(owner) + " at " + (ward != null ? At(ward.GetPosition()) : "?"), pos);
                return;
            }
            if (ModeOf(Rule.NoBuild) != Mode.Off && Location.IsInsideNoBuildLocation(pos))
            {
                Hit(Rule.NoBuild, user, peer, zdo, info.name, "inside a place where the game does not let anyone build", pos);
                return;
            }
            // Biomes are flags, so a piece allowed in several biomes passes if any matches. It is
            // reported only when both the loaded heightmap and the world generator place the spot
            // outside, and the check is skipped when no heightmap is loaded there.
            if (ModeOf(Rule.Biome) != Mode.Off && info.onlyInBiome != Heightmap.Biome.None)
            {
                Heightmap heightmap = Heightmap.FindHeightmap(pos);
                if (heightmap != null && (heightmap.GetBiome(pos, 0.02f, false) & info.onlyInBiome) == Heightmap.Biome.None
                    && (WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false) & info.onlyInBiome) == Heightmap.Biome.None)
                {
                    Hit(Rule.Biome, user, peer, zdo, info.name, string.Format("it belongs to {0}, this is {1}", info.onlyInBiome, heightmap.GetBiome(pos, 0.02f, false)), pos);
                    return;
                }
            }
            // The DungeonBuild global key turns this rule off for all pieces.
            if (ModeOf(Rule.Dungeon) != Mode.Off && !info.allowedInDungeons && Character.InInterior(pos) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
            {
                Hit(Rule.Dungeon, user, peer, zdo, info.name, "it may not be built in a dungeon", pos);
                return;
            }
            // Skipped when no heightmap is loaded at the position.
            if (ModeOf(Rule.Cultivated) != Mode.Off && info.cultivatedOnly)
            {
                Heightmap heightmap = Heightmap.FindHeightmap(pos);
                if (heightmap != null && !heightmap.IsCultivated(pos))
                {
                    Hit(Rule.Cultivated, user, peer, zdo, info.name, "it can only be put on cultivated ground", pos);
                    return;
                }
            }
            // Plants that attach to something are exempt.
            if (ModeOf(Rule.Rotation) != Mode.Off && !info.tilting && Turned(zdo.GetRotation()))
            {
                Hit(Rule.Rotation, user, peer, zdo, info.name, "rotation " + zdo.GetRotation().eulerAngles.ToString("0.#"), pos);
                return;
            }
            // A piece may hold 5% plus 1 point over the maximum the decay feature gives for it.
            // Example: a maximum of 1000 allows up to 1051. This finding does not end the judging,
            // and it is the last check.
            if (ModeOf(Rule.Health) != Mode.Off && info.piece)
            {
                float maxHealth = Decay.MaxHealthOf(zdo.GetPrefab());
                if (maxHealth > 0f && zdo.GetFloat(ZDOVars.s_health, maxHealth) > maxHealth * 1.05f + 1f)
                    Hit(Rule.Health, user, peer, zdo, info.name, string.Format("health {0:0}, the most it can have is {1:0}", zdo.GetFloat(ZDOVars.s_health, maxHealth), maxHealth), pos);
            }
        }

        /// <summary>Whether the player's character is still farther than the limit from the piece.</summary>
        static bool FarNow(ZNetPeer peer, Vector3 pos, float max)
        {
            // With no character to measure from, the piece counts as still far.
            if (peer == null || peer.m_characterID.IsNone())
                return true;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null || Vector3.Distance(character.GetPosition(), pos) > max;
        }

        /// <summary>A rotation the build mode does not offer: tilted, or off its 22.5 degree steps.</summary>
        static bool Turned(Quaternion rotation)
        {
            // Pitch and roll are folded into -180..180 and may be off by up to 1 degree. The yaw
            // must be within 1 degree of a 22.5 degree step. Example: yaw 46 leaves 1 and passes,
            // yaw 50 leaves 5 and is turned, yaw 67 leaves 22 and passes.
            Vector3 euler = rotation.eulerAngles;
            float pitch = Mathf.DeltaAngle(0f, euler.x);
            float roll = Mathf.DeltaAngle(0f, euler.z);
            float step = Mathf.Repeat(euler.y, 22.5f);
            return Mathf.Abs(pitch) > 1f || Mathf.Abs(roll) > 1f || step > 1f && step < 21.5f;
        }

        /// <summary>Plants of one player closer together in time than the cultivator allows.</summary>
        static bool Faster(long user, ZNetPeer peer, ZDO zdo, Info info, long planted, Vector3 pos)
        {
            if (ModeOf(Rule.Rate) == Mode.Off)
                return false;
            if (!s_plants.TryGetValue(user, out List<Planting> plants))
                s_plants[user] = plants = new List<Planting>();
            // The window is converted to DateTime ticks, 10,000,000 per second, and is at least
            // 0.01 s. Example: 0.25 s gives 2,500,000 ticks.
            long window = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * 1e7f);
            // A run needs at least two plants.
            int needed = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);
            var near = new List<KeyValuePair<long, int>>();
            // Only earlier plants within one window of the new plant can share a run with it.
            for (int i = 0; i < plants.Count; i++)
            {
                if (Math.Abs(plants[i].ticks - planted) <= window)
                    near.Add(new KeyValuePair<long, int>(plants[i].ticks, i));
            }
            near.Add(new KeyValuePair<long, int>(planted, -1));
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            var inRun = new bool[near.Count];
            bool fast = false;
            // Every stretch of `needed` consecutive times that fits in the window marks all its
            // plants. Example: needed 3, window 0.25 s, times 0, 0.1 and 0.2 s: 0.2 − 0 fits, so
            // all three are in a run. With 0, 0.1 and 0.3 s none is.
            for (int i = 0; i + needed <= near.Count; i++)
            {
                if (near[i + needed - 1].Key - near[i].Key <= window)
                {
                    for (int j = i; j < i + needed; j++)
                        inRun[j] = true;
                }
            }
            // Only the new plant, entered with index -1, decides whether anything is reported.
            for (int i = 0; i < near.Count; i++)
            {
                if (near[i].Value == -1 && inRun[i])
                    fast = true;
            }
            string detail = string.Format("{0} or more plants of the same player within {1:0.##} s (the game plants one in 0.4 s)", needed, PluginConfiguration.Configuration.antiCheatMinInterval.Value);
            if (fast)
            {
                // Earlier plants in the run are reported once each, by their flagged mark. The new
                // plant is stored already flagged when it is fast.
                for (int i = 0; i < near.Count; i++)
                {
                    int index = near[i].Value;
                    if (!inRun[i] || index < 0 || plants[index].flagged)
                        continue;
                    Planting earlier = plants[index];
                    earlier.flagged = true;
                    plants[index] = earlier;
                    ZDO other = ZDOMan.instance.GetZDO(earlier.id);
                    if (other != null)
                        Hit(Rule.Rate, user, peer, other, info.name, detail, other.GetPosition());
                }
            }
            plants.Add(new Planting { ticks = planted, id = zdo.m_uid, flagged = fast });
            // Only the last PlantMemory plantings are kept; the first one added is dropped.
            if (plants.Count > PlantMemory)
                plants.RemoveAt(0);
            // The new plant is stored before it is reported, so it still counts toward runs that
            // later plants form.
            if (fast)
                Hit(Rule.Rate, user, peer, zdo, info.name, detail, pos);
            return fast;
        }

        /// <summary>Fast plants are judged by the stamina they cost rather than by their speed.</summary>
        static bool PaidPlanting() => PluginConfiguration.Configuration.antiCheatPaidPlanting.Value && ModeOf(Rule.Rate) != Mode.Off;

        /// <summary>Keeps the stamina of a player's character, each time its game has sent data.</summary>
        static void Sample(ZNetPeer peer)
        {
            // Only the session's own character gives samples, and not once another session has
            // written over it. The ZDOData patch calls this after every batch of object data from
            // the session.
            if (peer.m_characterID.IsNone() || peer.m_characterID.UserID != peer.m_uid || CharacterTampered(peer))
                return;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null)
                return;
            float stamina = character.GetFloat(ZDOVars.s_stamina, -1f);
            // `!(stamina >= 0f)` also rejects NaN.
            if (!(stamina >= 0f) || stamina > StaminaCap)
                return;
            int right = character.GetInt(ZDOVars.s_rightItem, 0);
            long user = peer.m_uid;
            if (!s_stamina.TryGetValue(user, out List<Stamina> samples))
                s_stamina[user] = samples = new List<Stamina>();
            // A sample equal to the last one, with the same right-hand item and stamina within
            // 0.0005, is not stored. Serial numbers therefore count only changes.
            if (samples.Count > 0 && samples[samples.Count - 1].right == right && Mathf.Abs(samples[samples.Count - 1].value - stamina) < 0.0005f)
                return;
            s_serial.TryGetValue(user, out long serial);
            s_serial[user] = serial = serial + 1;
            samples.Add(new Stamina { serial = serial, at = Time.time, value = stamina, right = right });
            while (samples.Count > 2 && Time.time - samples[1].at > StaminaMemorySeconds)
                samples.RemoveAt(0);
        }

        /// <summary>How many plants of a run the character's stamina paid for.</summary>
        static Payment PaidFor(long user, Chain chain)
        {
            // The cost per plant is the configured plant stamina, at least 0.1, times the world's
            // stamina rate. A rate of 0 makes the cost 0, and then every plant counts as paid
            // below.
            var payment = new Payment { cost = Mathf.Max(0.1f, PluginConfiguration.Configuration.antiCheatPlantStamina.Value) * Mathf.Max(0f, Game.m_staminaRate) };
            if (!s_stamina.TryGetValue(user, out List<Stamina> samples) || samples.Count == 0)
            {
                payment.why = "the server has seen no stamina of the character";
                return payment;
            }
            int start = -1;
            // start becomes the latest sample whose number is not past the one the run began with.
            // Samples are stored in number order.
            for (int i = 0; i < samples.Count; i++)
            {
                if (samples[i].serial <= chain.sample)
                    start = i;
            }
            // If every kept sample is newer than the run's start, counting begins at the oldest
            // kept one. A run begun before any sample was ever taken is not paid at all.
            if (start < 0)
            {
                if (chain.sample == 0)
                {
                    payment.why = "the server had seen no stamina of the character before the plants";
                    return payment;
                }
                start = 0;
            }
            // The cultivator must be in the right hand at the starting sample, or nothing is paid.
            if (samples[start].right != s_cultivator)
            {
                payment.why = "the cultivator is not in the player's hand";
                return payment;
            }
            payment.before = samples[start].value;
            float spent = 0f, lowest = samples[start].value, highest = samples[start].value;
            bool dropped = false;
            // Adds every drop between consecutive samples up to PaidSeconds after the run's last
            // plant; rises are not subtracted. lowest is the lowest value seen, and highest
            // follows the values only until the first drop.
            for (int i = start + 1; i < samples.Count && samples[i].at <= chain.lastAt + PaidSeconds; i++)
            {
                spent += Mathf.Max(0f, samples[i - 1].value - samples[i].value);
                lowest = Mathf.Min(lowest, samples[i].value);
                dropped |= samples[i].value < samples[i - 1].value;
                if (!dropped)
                    highest = Mathf.Max(highest, samples[i].value);
            }
            // Example: starting at 40 with 70 counted as spent, spent is capped at 40 + 15 = 55.
            spent = Mathf.Min(spent, samples[start].value + RegenAllowance);
            payment.credit = spent;
            // paid is the whole number of plants the spent stamina covers, or the whole run. The
            // 0.001 absorbs rounding. Example: cost 5, spent 22, a run of 6: 22 / 5 = 4.4, so 4
            // are paid.
            payment.paid = payment.cost <= 0.0005f || spent / payment.cost + 0.001f >= chain.count ? chain.count : Mathf.FloorToInt(spent / payment.cost + 0.001f);
            // A run that drove stamina to 0.05 or lower, spent at least one plant's cost and was
            // above 5 before its first drop counts as fully paid. Example: 30 at the start, 29.9
            // spent, lowest 0.04: all plants paid.
            if (payment.paid < chain.count && payment.cost > 0.0005f && lowest <= ExhaustedStamina && spent >= payment.cost && highest > PressStamina)
            {
                payment.paid = chain.count;
                payment.why = null;
            }
            return payment;
        }

        /// <summary>Groups fast plants into runs and takes away those the stamina did not pay for.</summary>
        static bool Group(Born born, long user, ZNetPeer peer, ZDO zdo, Info info, long planted, Vector3 pos)
        {
            if (ModeOf(Rule.Rate) == Mode.Off)
                return false;
            long window = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * 1e7f);
            int needed = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);
            if (!s_chains.TryGetValue(user, out List<Chain> chains))
                s_chains[user] = chains = new List<Chain>();
            Chain chain = null;
            // Searches from the newest run back. A run takes this plant when it got a plant within
            // StaleSeconds and either its latest plant time is within the window, or it is bursty
            // and got a plant within ContinueSeconds.
            for (int i = chains.Count - 1; i >= 0 && chain == null; i--)
            {
                if (born.at - chains[i].lastAt <= StaleSeconds
                    && (Math.Abs((double)planted - chains[i].lastTicks) <= window || chains[i].bursty && born.at - chains[i].lastAt <= ContinueSeconds))
                    chain = chains[i];
            }
            if (chain == null)
            {
                // A new run keeps the stamina sample number this plant carried at arrival.
                chain = new Chain { sample = born.sample, firstTicks = planted, lastTicks = planted };
                chains.Add(chain);
                if (chains.Count > MaxChains)
                    chains.RemoveAt(0);
            }
            // count and the latest times rise for every plant, including those past ChainIds.
            chain.count++;
            chain.lastTicks = Math.Max(chain.lastTicks, planted);
            chain.lastAt = Mathf.Max(chain.lastAt, born.at);
            if (chain.ids.Count < ChainIds)
                chain.ids.Add(zdo.m_uid);
            // Once bursty, a run stays bursty and stops sorting its times.
            if (!chain.bursty)
            {
                // BinarySearch returns the complement of the insert position when the time is not
                // present, so times stays sorted.
                int index = chain.times.BinarySearch(planted);
                chain.times.Insert(index < 0 ? ~index : index, planted);
                if (chain.times.Count > PlantMemory)
                    chain.times.RemoveAt(0);
                // The same sliding test as in Faster, over the run's own sorted times.
                for (int i = 0; i + needed <= chain.times.Count && !chain.bursty; i++)
                    chain.bursty = (double)chain.times[i + needed - 1] - chain.times[i] <= window;
                if (chain.bursty)
                    s_groups++;
            }
            // A plant passes while its run is not bursty, and also when another session wrote over
            // its character, since the stamina cannot be judged then.
            if (!chain.bursty || CharacterTampered(peer))
                return false;
            Payment payment = PaidFor(user, chain);
            string why = payment.why ?? string.Format("the stamina of the character went down by {0:0.#} (from {1:0.#}) where the game takes {2:0.##} for each plant", payment.credit, payment.before, payment.cost);
            // One log line per run, and at most one every 5 s per session.
            if (!chain.logged && Rate("paid" + user, 5f))
            {
                chain.logged = true;
                Write(string.Format("{0}: a group of {1} or more plants, each within {2:0.##} s of the one before ({3} at {4}): {5}; {6} of {7} paid for so far{8}",
                    WhoIs(user, peer), chain.count, PluginConfiguration.Configuration.antiCheatMinInterval.Value, info.name, At(pos), why,
                    Mathf.Min(payment.paid, chain.count), chain.count, payment.paid >= chain.count ? ": let through" : ""));
            }
            string detail = string.Format("a group of {0} plants, each within {1:0.##} s of the one before (the game plants one in 0.4 s), and not paid for as the game does: {2}", chain.count, PluginConfiguration.Configuration.antiCheatMinInterval.Value, why);
            bool taken = false;
            // Walks the ids not yet dealt with. The first `paid` plants of the run are let
            // through, the rest reported and removed when the mode allows. dealt starts at 0, so
            // the plants let through before the run turned bursty are dealt with here as well.
            // Example: six ids and paid 4: the first four count as paid, the last two are
            // reported.
            for (int i = chain.dealt; i < chain.ids.Count; i++)
            {
                if (i < payment.paid)
                {
                    s_paidPlants++;
                    continue;
                }
                ZDO plant = ZDOMan.instance.GetZDO(chain.ids[i]);
                if (plant != null)
                    Hit(Rule.Rate, user, peer, plant, info.name, detail, plant.GetPosition());
                if (chain.ids[i] == zdo.m_uid)
                    taken = true;
            }
            // The next call starts after the ids handled here, even if more stamina is counted
            // later.
            chain.dealt = chain.ids.Count;
            // A plant past ChainIds has no id entry, so it is judged alone, by its place in the
            // run (count − 1) against paid. Example: ChainIds 512, count 513, paid 600: it is
            // paid.
            if (chain.count > chain.ids.Count)
            {
                if (chain.count - 1 >= payment.paid)
                {
                    Hit(Rule.Rate, user, peer, zdo, info.name, detail, pos);
                    taken = true;
                }
                else
                    s_paidPlants++;
            }
            // True only when this plant was reported, which ends JudgePiece for it.
            return taken;
        }

        /// <summary>Many pieces of one player within three seconds.</summary>
        static void Burst(long user, ZNetPeer peer, ZDO zdo, Info info, float at, Vector3 pos)
        {
            // Counts only pieces that are not plants.
            if (ModeOf(Rule.Burst) == Mode.Off)
                return;
            if (!s_bursts.TryGetValue(user, out Queue<float> times))
                s_bursts[user] = times = new Queue<float>();
            // The times are the pieces' arrival times in server seconds. Those more than 3 s
            // before this one drop off.
            times.Enqueue(at);
            while (times.Count > 0 && at - times.Peek() > 3f)
                times.Dequeue();
            int limit = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatBurstPieces.Value);
            // Reported at most once per 10 s per session, with this piece's object. Burst is not
            // revertible, so nothing is removed. Example: with a limit of 10, the tenth piece
            // within 3 s gives a finding.
            if (times.Count >= limit && Rate("burst" + user, 10f))
                Hit(Rule.Burst, user, peer, zdo, info.name, string.Format("{0} pieces in 3 s (the game places one in 0.4 s)", times.Count), pos);
        }

        /// <summary>Stack, quality, durability and cheat mark of a dropped item.</summary>
        static void ReadDrop(ZDO zdo, out int stack, out int quality, out float durability, out bool cheated)
        {
            // The plain fields of the object are read first. The packed item data, when longer
            // than two bytes, replaces them.
            cheated = false;
            stack = zdo.GetInt(ZDOVars.s_stack, 1);
            quality = zdo.GetInt(ZDOVars.s_quality, 1);
            durability = zdo.GetFloat(ZDOVars.s_durability, 0f);
            byte[] data = zdo.GetByteArray(ZDOVars.s_itemData, null);
            if (data == null || data.Length <= 2)
                return;
            // If loading throws, the plain field values stand and cheated stays false.
            try
            {
                var pkg = new ZPackage(data);
                // The first byte is the item data version, passed to the game's loader.
                var version = (Version.Item)pkg.ReadByte();
                var item = new ItemDrop.ItemData();
                ItemDrop.ItemData.Load(pkg, item, version);
                stack = item.m_stack;
                quality = item.m_quality;
                durability = item.m_durability;
                cheated = item.m_cheated;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>What of an item is above the game's maximum, or null.</summary>
        static string TooMuch(Info info, int stack, int quality, float durability)
        {
            // Stack, quality and durability are checked in that order, and the first excess is the
            // answer.
            if (stack > info.maxStack)
                return string.Format("stack of {0}, the most the item can have is {1}", stack, info.maxStack);
            // MaxQuality 0 or less turns the quality check off. Otherwise the larger of it and the
            // item's own maximum is allowed. Example: item maximum 4 and MaxQuality 3: quality 4
            // passes, 5 fails.
            int maxQuality = PluginConfiguration.Configuration.antiCheatMaxQuality.Value;
            if (maxQuality > 0 && quality > Mathf.Max(info.maxQuality, maxQuality))
                return string.Format("quality {0}, more than MaxQuality {1}", quality, maxQuality);
            // Durability may exceed the game's maximum for that quality by 1% plus 1. Example: a
            // maximum of 200 allows up to 203.
            if (info.data.m_shared.m_useDurability && durability > info.data.GetMaxDurability(Mathf.Max(1, quality)) * 1.01f + 1f)
                return string.Format("durability {0:0}, the most it can have is {1:0}", durability, info.data.GetMaxDurability(Mathf.Max(1, quality)));
            return null;
        }

        static void JudgeItem(ZDO zdo, ZNetPeer peer, long user, Info info, Vector3 pos)
        {
            // Items is Off: neither the limits nor the item's cheat mark are checked here.
            if (ModeOf(Rule.Items) == Mode.Off)
                return;
            ReadDrop(zdo, out int stack, out int quality, out float durability, out bool cheated);
            string tooMuch = TooMuch(info, stack, quality, durability);
            if (tooMuch != null)
            {
                Hit(Rule.Items, user, peer, zdo, info.name, tooMuch, pos);
                return;
            }
            // The item's own cheat mark counts for CheatObject, and only when nothing was above
            // the maximum.
            if (cheated)
                Hit(Rule.CheatObject, user, peer, zdo, info.name, "the item carries the game's mark for cheating", pos);
        }

        /// <summary>
        /// The character guard's name for the id, or the bare id when it has none.
        /// </summary>
        static string NameOfCharacter(long id) => CharacterGuard.NameOfCharacter(id) ?? "character " + id;

        /// <summary>A finding: counts it, acts on it as configured and logs it; true when it was written
        /// to the log as a new line.</summary>
        static bool Hit(Rule rule, long user, ZNetPeer peer, ZDO zdo, string prefab, string detail, Vector3 pos)
        {
            // A rule set to Off does nothing and is not counted.
            Mode mode = ModeOf(rule);
            if (mode == Mode.Off)
                return false;
            s_hits[(int)rule]++;
            // LogOnly acts as Log whatever the configured action, so its findings change nothing.
            Action action = mode == Mode.On ? PluginConfiguration.Configuration.antiCheatAction.Value : Action.Log;
            var done = new List<string>();
            // For Revert and Kick the object is removed, if there is one and the rule is
            // revertible. Movement and combat findings pass no object.
            if (action >= Action.Revert && zdo != null && Revertible(rule))
            {
                Revert(zdo);
                s_reverted++;
                done.Add("taken away");
            }
            // No kick or strike for a session that has left, or while s_noBlame is set.
            if (action == Action.Kick && peer != null && !s_noBlame)
            {
                // A soft rule counts a strike first and only warns while strikes are fewer than
                // SoftStrikes. Example: SoftStrikes 2: the first strike warns, and a second, 15 s
                // or more later, kicks. A repeat within 15 s counts no strike and warns again.
                if (Soft(rule) && Strike(user) < PluginConfiguration.Configuration.antiCheatSoftStrikes.Value)
                {
                    Warn(peer, user, rule);
                    done.Add("warned, kicked the next time");
                }
                else if (!BeingKicked(user))
                {
                    Schedule(peer, user, s_labels[(int)rule]);
                    done.Add("kicked");
                }
                else
                    done.Add("already being kicked");
            }
            // The outcome text at the end of the log line.
            string outcome = mode == Mode.LogOnly ? "LogOnly: let through"
                : action == Action.Log ? "only logged (Action Log)"
                : done.Count > 0 ? string.Join(", ", done) : "nothing to take away";
            string who = WhoIs(user, peer);
            string line = who + ": " + s_labels[(int)rule] + ": " + prefab + " at " + At(pos) + ": " + detail;
            string key = user + "|" + (int)rule;
            // A finding of the same session and rule already in the tallies is only counted, and
            // false is returned, so Finding writes no evidence again.
            if (s_tallies.TryGetValue(key, out Tally tally))
            {
                tally.count++;
                tally.outcome = outcome;
                return false;
            }
            // count starts at 0 because this first finding is written in full here.
            s_tallies[key] = new Tally { since = Time.time, count = 0, who = who, label = s_labels[(int)rule], outcome = outcome };
            Write(line + "; " + outcome);
            return true;
        }

        /// <summary>Counts a strike of a player within ten minutes and returns how many there are.</summary>
        static int Strike(long user)
        {
            if (!s_strikes.TryGetValue(user, out List<float> strikes))
                s_strikes[user] = strikes = new List<float>();
            // Strikes older than ten minutes are forgotten. A finding within IncidentSeconds of
            // the last strike adds none, so one incident counts once.
            strikes.RemoveAll(t => Time.time - t > 600f);
            if (strikes.Count == 0 || Time.time - strikes[strikes.Count - 1] >= IncidentSeconds)
                strikes.Add(Time.time);
            return strikes.Count;
        }

        static void Warn(ZNetPeer peer, long user, Rule rule)
        {
            // {0} in the configured message becomes the rule's label. An empty message shows
            // nothing.
            string notice = (PluginConfiguration.Configuration.antiCheatWarnMessage.Value ?? "").Replace("{0}", s_labels[(int)rule]);
            // At most one notice every 3 s per session.
            if (notice.Length > 0 && Rate("warn" + user, 3f))
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, notice);
        }

        /// <summary>Kicks a player for a reason found elsewhere, the way the anti-cheat kicks.</summary>
        public static bool KickFor(long user, string why)
        {
            // Returns false, doing nothing, unless the anti-cheat is on and this is the server.
            if (!PluginConfiguration.Configuration.antiCheatEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                return false;
            ZNetPeer peer = ZNet.instance.GetPeer(user);
            // Reads IsAdmin directly, without the ten-second cache. A session already being kicked
            // is not scheduled again.
            if (peer == null || IsAdmin(peer) || BeingKicked(user))
                return false;
            Schedule(peer, user, why);
            return true;
        }

        static bool BeingKicked(long user) =>
            s_kickAt.ContainsKey(user) || s_kicked.TryGetValue(user, out float at) && Time.time - at < KickMemorySeconds;

        /// <summary>A line in the log and in the guard log, at most 120 a minute.</summary>
        static void Write(string text)
        {
            // A new minute begins once the current one started more than 60 s ago. First a line
            // reports how many lines the old minute held back.
            if (Time.time - s_writeWindow > 60f)
            {
                if (s_writeSuppressed > 0)
                {
                    string skipped = string.Format("{0} more line(s) in the last minute were not written", s_writeSuppressed);
                    ServersidePlugin.logger.LogWarning("Anti-cheat: " + skipped);
                    GuardLog.Write("AntiCheat: " + skipped);
                }
                s_writeWindow = Time.time;
                s_writeCount = 0;
                s_writeSuppressed = 0;
            }
            // Past 120 lines in one minute, the rest are only counted.
            if (++s_writeCount > 120)
            {
                s_writeSuppressed++;
                return;
            }
            ServersidePlugin.logger.LogWarning("Anti-cheat: " + text);
            GuardLog.Write("AntiCheat: " + text);
        }

        /// <summary>Writes how often each finding came again since it was logged.</summary>
        static void Flush(bool all)
        {
            if (s_tallies.Count == 0)
                return;
            foreach (string key in s_tallies.Keys.ToList())
            {
                Tally tally = s_tallies[key];
                // With all false, only tallies whose first line is 10 s old or more are closed. A
                // closed tally with no repeats writes nothing.
                if (!all && Time.time - tally.since < 10f)
                    continue;
                // Removed before writing, so the next finding of that session and rule writes a
                // full line again.
                s_tallies.Remove(key);
                if (tally.count > 0)
                    Write(string.Format("{0}: {1}: and {2} more in the last {3:0} s; {4}", tally.who, tally.label, tally.count, Time.time - tally.since, tally.outcome));
            }
        }

        /// <summary>Takes an object away: the server owns it first, so its destroy is not refused.</summary>
        static void Revert(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            // A loaded instance is destroyed through the scene. Otherwise only its object data is
            // destroyed.
            if (view)
            {
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        static void Schedule(ZNetPeer peer, long user, string why)
        {
            // The kick waits KickDelaySeconds, or as long as the notice shows if PlayerMessages
            // reports a longer time.
            string notice = (PluginConfiguration.Configuration.antiCheatMessage.Value ?? "").Replace("{0}", why);
            float shown = notice.Length > 0 ? PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, notice) : 0f;
            s_kickAt[user] = Time.time + Mathf.Max(KickDelaySeconds, shown);
        }

        static void RunKicks()
        {
            if (s_kickAt.Count == 0)
                return;
            // Each due kick moves to s_kicked and is counted. The game's kick runs only if the
            // session is still connected.
            foreach (long user in s_kickAt.Where(kv => Time.time >= kv.Value).Select(kv => kv.Key).ToList())
            {
                s_kickAt.Remove(user);
                s_kicked[user] = Time.time;
                s_kicks++;
                ZNetPeer peer = ZNet.instance.GetPeer(user);
                if (peer != null)
                {
                    Write(Who(peer) + " is kicked");
                    ZNet.instance.InternalKick(peer);
                }
            }
        }

        #region Combat

        /// <summary>
        /// EvidenceKept hits are kept per fighter, and the newest EvidenceShown are logged with a
        /// finding. At most MaxPending received hits wait to be judged.
        /// </summary>
        const int EvidenceKept = 24, EvidenceShown = 8, MaxPending = 32;
        /// <summary>
        /// A received hit is judged no sooner than this after it. If by JudgeUntilSeconds the
        /// character's data has not changed three times since, it is dropped unjudged.
        /// </summary>
        const float JudgeAfterSeconds = 1.5f;
        const float JudgeUntilSeconds = 6f;
        const float StaminaWindowSeconds = 20f;
        /// <summary>
        /// Stamina samples between attacks needed before the Stamina rule may report.
        /// </summary>
        const int MinTickSamples = 3;
        /// <summary>
        /// A melee hit within this of the last counted attack belongs to the same attack.
        /// </summary>
        const float SameAttackSeconds = 0.25f;
        /// <summary>
        /// A character that is not brand new gets a skills account only once its fighter has
        /// existed this long.
        /// </summary>
        const float OpenWaitSeconds = 15f;
        /// <summary>
        /// CombatTick saves the ledger at most this often. World saves and disconnects save it too.
        /// </summary>
        const float SkillsSaveSeconds = 300f;

        /// <summary>
        /// Next times CombatTick's per-player work runs, every 2 s (s_nextCombatPlayers);
        /// s_nextCombat is the half-second tick that Tick checks.
        /// </summary>
        static float s_nextCombat, s_nextCombatPlayers;
        /// <summary>
        /// CombatBounds does its work once; an exception clears this so the next use tries again.
        /// </summary>
        static bool s_boundsReady;
        /// <summary>
        /// s_maxHit is 1.5 times the strongest hit of any craftable weapon, and s_maxHitTamedOnly
        /// the same for weapons that only hurt tamed animals. s_shieldMax is the most a protection
        /// shield absorbs, and s_armorAdd the two largest armour bonuses of status effects
        /// together.
        /// </summary>
        static float s_maxHit, s_maxHitTamedOnly, s_shieldMax, s_armorAdd;
        /// <summary>
        /// 1 plus the largest armour multiplier of any status effect.
        /// </summary>
        static float s_armorMultiplier = 1f;

        static string s_skillsPath;
        /// <summary>
        /// When counting began, kept in the ledger across restarts. A new account can be exact only
        /// once the grace hours have passed since then.
        /// </summary>
        static DateTime s_skillsStarted;
        /// <summary>
        /// loaded: read once. failed: reading threw, and the Skills rule stays off until restart.
        /// dirty: there are unsaved changes.
        /// </summary>
        static bool s_skillsLoaded, s_skillsFailed, s_skillsDirty;
        static float s_skillsNextSave;

        /// <summary>
        /// Method hashes of the routed calls the combat checks read.
        /// </summary>
        static readonly int s_rpcDamage = "RPC_Damage".GetStableHashCode();
        static readonly int s_rpcHit = "Hit".GetStableHashCode();
        static readonly int s_rpcApplyOperation = "RPC_ApplyOperation".GetStableHashCode();

        static readonly Dictionary<long, Fighter> s_fighters = new Dictionary<long, Fighter>();
        /// per skill: the most that status effects add to its level
        static readonly Dictionary<int, float> s_skillBonus = new Dictionary<int, float>();
        /// <summary>
        /// Each skill's increase step from the game's skill definitions, a factor on the experience
        /// a hit earns. A skill without one uses 1.
        /// </summary>
        static readonly Dictionary<int, float> s_skillStep = new Dictionary<int, float>();
        /// experience needed from level 0 to each level
        static readonly float[] s_levelCost = new float[102];
        /// <summary>
        /// Shared item data per item hash; null is cached for hashes without an item.
        /// </summary>
        static readonly Dictionary<int, ItemDrop.ItemData.SharedData> s_shared = new Dictionary<int, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Only hits with these skills feed the Skills rule.
        /// </summary>
        static readonly Skills.SkillType[] TrackedSkills =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Spears,
            Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes,
            Skills.SkillType.WoodCutting, Skills.SkillType.ElementalMagic
        };
        /// <summary>
        /// Keyed by the character's player id, not by session.
        /// </summary>
        static readonly Dictionary<long, SkillAccount> s_skillAccounts = new Dictionary<long, SkillAccount>();

        /// <summary>A hit a player's character received.</summary>
        class Taken
        {
            public float at;
            public string attacker;
            public float raw, expected, before;
            public bool blocked, dodging;
            /// <summary>
            /// -1 until JudgeOne reads the health reported after the hit; the evidence shows "?"
            /// until then.
            /// </summary>
            public float after = -1f;
        }

        /// <summary>A hit as the sender dealt it.</summary>
        class Dealt
        {
            public float at;
            public string target;
            public Skills.SkillType skill;
            public float level;
            public int itemLevel;
            public float damage, stamina;
        }

        /// <summary>
        /// A hit waiting for the player's game to report the health after it. revision is the
        /// character's data revision at the hit.
        /// </summary>
        class Pending
        {
            public float at;
            public uint revision;
            public float before, max, raw, expected;
            public bool blocked, dodging;
            public Taken entry;
        }

        /// <summary>
        /// A stamina reading with its time and the character's data revision.
        /// </summary>
        class Beat
        {
            public float at, stamina;
            public uint revision;
        }

        /// <summary>
        /// Combat state of one session.
        /// </summary>
        class Fighter
        {
            public long user;
            /// <summary>
            /// When the fighter was made, measured against OpenWaitSeconds.
            /// </summary>
            public float seen;
            /// <summary>
            /// Hits in a row that did not lower health, and what they were worth together.
            /// </summary>
            public int streak;
            public float streakTotal;
            public readonly List<Pending> pending = new List<Pending>();
            /// <summary>
            /// Times a lethal hit left the character at exactly 1 health, within the last ten
            /// minutes.
            /// </summary>
            public readonly List<float> clamps = new List<float>();
            /// <summary>
            /// Melee attacks counted for the Stamina rule, each with the stamina at its hit.
            /// </summary>
            public readonly List<Beat> attacks = new List<Beat>();
            public readonly List<Beat> ticks = new List<Beat>();
            /// <summary>
            /// Starts far in the past, so the first attack always counts.
            /// </summary>
            public float lastAttack = -99f;
            public readonly Queue<Taken> taken = new Queue<Taken>();
            public readonly Queue<Dealt> dealt = new Queue<Dealt>();
            /// <summary>
            /// When each skill was last reported, so a skill is reported at most once every ten
            /// minutes.
            /// </summary>
            public readonly Dictionary<int, float> skillFound = new Dictionary<int, float>();
        }

        /// <summary>What each character's skills could have grown to on this world.</summary>
        class SkillAccount
        {
            public long id;
            /// <summary>
            /// True when counting started from zero on a brand new character. Otherwise counting
            /// starts from the first level seen for each skill.
            /// </summary>
            public bool exact;
            public DateTime since;
            public string name = "";
            /// <summary>
            /// first: the level assumed per skill when counting began. xp: experience counted
            /// since.
            /// </summary>
            public readonly Dictionary<int, float> first = new Dictionary<int, float>();
            public readonly Dictionary<int, double> xp = new Dictionary<int, double>();
        }

        static bool CombatOn() =>
            ModeOf(Rule.Unhurt) != Mode.Off || ModeOf(Rule.Stamina) != Mode.Off || ModeOf(Rule.Damage) != Mode.Off || ModeOf(Rule.Skills) != Mode.Off;

        static Fighter FighterOf(ZNetPeer peer)
        {
            if (!s_fighters.TryGetValue(peer.m_uid, out Fighter fighter))
                s_fighters[peer.m_uid] = fighter = new Fighter { user = peer.m_uid, seen = Time.time };
            return fighter;
        }

        /// <summary>The character of a connection that is judged in combat, or null.</summary>
        static ZDO Fighting(ZNetPeer peer)
        {
            // Null for a session that is not ready, has no character or names another session's,
            // is an exempt admin, or whose character another session wrote over. None of these is
            // judged in combat.
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone() || peer.m_characterID.UserID != peer.m_uid || AdminOf(peer) || CharacterTampered(peer))
                return null;
            return ZDOMan.instance.GetZDO(peer.m_characterID);
        }

        /// <summary>
        /// Skills whose hits count as melee attacks for the Stamina rule and the weapon quality
        /// check.
        /// </summary>
        static bool IsMelee(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.WoodCutting:
                    return true;
                default:
                    return false;
            }
        }

        static bool IsTracked(Skills.SkillType skill) => Array.IndexOf(TrackedSkills, skill) >= 0;

        /// <summary>The bounds of combat, measured once from the server's own game data.</summary>
        static void CombatBounds()
        {
            // Runs once; later calls return at once.
            if (s_boundsReady)
                return;
            // Set first, so calls during the work do not start it again. The catch resets it.
            s_boundsReady = true;
            try
            {
                var effects = new List<StatusEffect>();
                var known = new HashSet<StatusEffect>();
                void Add(StatusEffect effect)
                {
                    if (effect != null && known.Add(effect))
                        effects.Add(effect);
                }
                foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
                    Add(effect);
                float bestMelee = 0f, bestAmmo = 0f, bestBow = 0f, bestTamed = 0f;
                float damageFactor = 1f;
                // World level adds the game's per-level base damage to every weapon, 120 per level
                // when Game.instance is missing.
                float worldLevel = Mathf.Max(0f, Game.m_worldLevel);
                float gearDamage = worldLevel * (Game.instance != null ? Game.instance.m_worldLevelGearBaseDamage : 120);
                var melee = new List<(float hit, string name, float damage, float multiplier)>();
                string meleeName = "?", ammoName = "?", bowName = "?", tamedName = "?";
                var recipes = new Dictionary<string, Recipe>();
                // Only items with an enabled recipe count toward the bounds below.
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe != null && recipe.m_enabled && recipe.m_item != null)
                        recipes[recipe.m_item.name] = recipe;
                }
                var craftable = new HashSet<string>(recipes.Keys);
                // This pass only collects status effects from items, so the largest percentage
                // modifiers are known before any weapon is measured.
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                        continue;
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    Add(shared.m_equipStatusEffect);
                    Add(shared.m_setStatusEffect);
                    Add(shared.m_consumeStatusEffect);
                    Add(shared.m_attackStatusEffect);
                }
                HitData.DamageTypes percent = default(HitData.DamageTypes);
                // Each damage type takes the largest percentage any one status effect gives, and
                // damageFactor the largest overall multiplier, as if all of them were active at
                // once.
                foreach (SE_Stats stats in effects.OfType<SE_Stats>())
                {
                    damageFactor = Mathf.Max(damageFactor, stats.m_damageModifier);
                    HitData.DamageTypes modifiers = stats.m_percentigeDamageModifiers;
                    percent.m_damage = Mathf.Max(percent.m_damage, modifiers.m_damage);
                    percent.m_blunt = Mathf.Max(percent.m_blunt, modifiers.m_blunt);
                    percent.m_slash = Mathf.Max(percent.m_slash, modifiers.m_slash);
                    percent.m_pierce = Mathf.Max(percent.m_pierce, modifiers.m_pierce);
                    percent.m_chop = Mathf.Max(percent.m_chop, modifiers.m_chop);
                    percent.m_pickaxe = Mathf.Max(percent.m_pickaxe, modifiers.m_pickaxe);
                    percent.m_fire = Mathf.Max(percent.m_fire, modifiers.m_fire);
                    percent.m_frost = Mathf.Max(percent.m_frost, modifiers.m_frost);
                    percent.m_lightning = Mathf.Max(percent.m_lightning, modifiers.m_lightning);
                    percent.m_poison = Mathf.Max(percent.m_poison, modifiers.m_poison);
                    percent.m_spirit = Mathf.Max(percent.m_spirit, modifiers.m_spirit);
                    percent.m_nonPlayer = Mathf.Max(percent.m_nonPlayer, modifiers.m_nonPlayer);
                }
                string byType = string.Join(" ", new[]
                {
                    ("damage", percent.m_damage), ("blunt", percent.m_blunt), ("slash", percent.m_slash), ("pierce", percent.m_pierce),
                    ("chop", percent.m_chop), ("pickaxe", percent.m_pickaxe), ("fire", percent.m_fire), ("frost", percent.m_frost),
                    ("lightning", percent.m_lightning), ("poison", percent.m_poison), ("spirit", percent.m_spirit), ("nonPlayer", percent.m_nonPlayer)
                }.Where(t => t.Item2 > 0f).Select(t => string.Format("{0} +{1:0}%", t.Item1, t.Item2 * 100f)));
                // This pass measures each craftable weapon, bow and ammunition at its top quality.
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                        continue;
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    Add(shared.m_equipStatusEffect);
                    Add(shared.m_setStatusEffect);
                    Add(shared.m_consumeStatusEffect);
                    Add(shared.m_attackStatusEffect);
                    ItemDrop.ItemData.ItemType type = shared.m_itemType;
                    if (!(type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow
                        || type == ItemDrop.ItemData.ItemType.Ammo) || !craftable.Contains(drop.name))
                        continue;
                    HitData.DamageTypes damages = shared.m_damages;
                    // Adds the per-level damage once for each quality above 1, so maxQuality 4
                    // adds it three times.
                    damages.Add(shared.m_damagesPerLevel, Mathf.Max(0, shared.m_maxQuality - 1));
                    if (gearDamage > 0f)
                        damages.IncreaseEqually(gearDamage, true);
                    damages.Modify(percent);
                    float total = damages.GetTotalDamage();
                    float multiplier = 1f;
                    // The largest factor over primary and secondary attack: the attack's
                    // multiplier (at least 1), times the last-chain multiplier for chained
                    // attacks, times 1 plus the missing-health bonus. Example: multiplier 1.5 and
                    // a chain multiplier of 2 give 3.
                    foreach (Attack attack in new[] { shared.m_attack, shared.m_secondaryAttack })
                    {
                        if (attack == null)
                            continue;
                        float factor = Mathf.Max(1f, attack.m_damageMultiplier);
                        if (attack.m_attackChainLevels > 1)
                            factor *= Mathf.Max(1f, attack.m_lastChainDamageMultiplier);
                        factor *= 1f + Mathf.Max(0f, attack.m_damageMultiplierByTotalHealthMissing);
                        multiplier = Mathf.Max(multiplier, factor);
                    }
                    float hit = total * multiplier;
                    // Tamed-only weapons, ammunition and bows each keep their own best value.
                    // Every other weapon counts as melee.
                    if (shared.m_tamedOnly)
                    {
                        if (hit > bestTamed)
                        {
                            bestTamed = hit;
                            tamedName = drop.name;
                        }
                    }
                    else if (type == ItemDrop.ItemData.ItemType.Ammo)
                    {
                        if (hit > bestAmmo)
                        {
                            bestAmmo = hit;
                            ammoName = drop.name;
                        }
                    }
                    else if (type == ItemDrop.ItemData.ItemType.Bow)
                    {
                        if (hit > bestBow)
                        {
                            bestBow = hit;
                            bowName = drop.name;
                        }
                    }
                    else
                    {
                        // The attack figures and the recipe's station are only used in the melee
                        // list written to the log.
                        string primary = shared.m_attack != null
                            ? shared.m_attack.m_damageMultiplier.ToString("0.##") + "/" + shared.m_attack.m_attackChainLevels + "/" + shared.m_attack.m_lastChainDamageMultiplier.ToString("0.##") + "/" + shared.m_attack.m_damageMultiplierByTotalHealthMissing.ToString("0.##")
                            : "-";
                        string secondary = shared.m_secondaryAttack != null
                            ? shared.m_secondaryAttack.m_damageMultiplier.ToString("0.##") + "/" + shared.m_secondaryAttack.m_damageMultiplierByTotalHealthMissing.ToString("0.##")
                            : "-";
                        string station = recipes.TryGetValue(drop.name, out Recipe recipe)
                            ? (recipe.m_craftingStation ? recipe.m_craftingStation.name : "no station") + " " + recipe.m_minStationLevel
                            : "-";
                        melee.Add((hit, drop.name + "[q" + shared.m_maxQuality + " a" + primary + " b" + secondary + " " + station + "]", total, multiplier));
                        if (hit > bestMelee)
                        {
                            bestMelee = hit;
                            meleeName = drop.name;
                        }
                    }
                }
                // A shield's absorb at skill level 100 and the current world level; the largest
                // over all effects is kept.
                foreach (StatusEffect effect in effects)
                {
                    if (effect is SE_Shield shield)
                        s_shieldMax = Mathf.Max(s_shieldMax, shield.m_absorbDamage + shield.m_absorbDamagePerSkillLevel * 100f + shield.m_absorbDamageWorldLevel * worldLevel);
                }
                // The two largest positive armour bonuses of status effects, added together.
                s_armorAdd = effects.OfType<SE_Stats>().Select(s => s.m_addArmor).Where(a => a > 0f).OrderByDescending(a => a).ToList().Take(2).Sum();
                s_armorMultiplier = 1f + effects.OfType<SE_Stats>().Select(s => s.m_armorMultiplier).DefaultIfEmpty(0f).Max();
                // Per tracked skill, the sum of all positive level modifiers of status effects
                // that name the skill or all skills, as if all were active.
                foreach (Skills.SkillType skill in TrackedSkills)
                {
                    float bonus = 0f;
                    foreach (SE_Stats stats in effects.OfType<SE_Stats>())
                    {
                        if (stats.m_skillLevel != Skills.SkillType.None && (stats.m_skillLevel == Skills.SkillType.All || stats.m_skillLevel == skill) && stats.m_skillLevelModifier > 0f)
                            bonus += stats.m_skillLevelModifier;
                        if (stats.m_skillLevel2 != Skills.SkillType.None && (stats.m_skillLevel2 == Skills.SkillType.All || stats.m_skillLevel2 == skill) && stats.m_skillLevelModifier2 > 0f)
                            bonus += stats.m_skillLevelModifier2;
                    }
                    s_skillBonus[(int)skill] = bonus;
                }
                // The increase steps come from the player prefab's Skills component. If there is
                // none, every skill uses 1 later.
                Skills skills = ZNetScene.instance.GetPrefab("Player")?.GetComponent<Skills>();
                if (skills != null)
                {
                    foreach (Skills.SkillDef def in skills.m_skills)
                        s_skillStep[(int)def.m_skill] = def.m_increseStep;
                }
                // Each level costs 0.5 × level^1.5 + 0.5 more. Level 1 costs 1 and level 2 about
                // 1.91, so reaching level 2 from 0 needs about 2.91.
                for (int level = 1; level <= 100; level++)
                    s_levelCost[level] = s_levelCost[level - 1] + Mathf.Pow(level, 1.5f) * 0.5f + 0.5f;
                s_levelCost[101] = s_levelCost[100];
                // The strongest of a melee hit and a bow plus its best arrow, times the status
                // factor; the bound is 1.5 times that. Example: melee 200, bow 60 with arrow 80,
                // factor 1.5: max(200, 140) × 1.5 = 300, bound 450.
                float strongest = Mathf.Max(bestMelee, bestBow + bestAmmo) * damageFactor;
                s_maxHit = strongest * 1.5f;
                s_maxHitTamedOnly = bestTamed * damageFactor * 1.5f;
                // Log only: the bounds and where they came from.
                ServersidePlugin.logger.LogInfo(string.Format("Anti-cheat: Damage bound {0}; automatic {1:0} = the strongest hit {2:0} x 1.5, ",
                        PluginConfiguration.Configuration.antiCheatMaxDamage.Value > 0f ? PluginConfiguration.Configuration.antiCheatMaxDamage.Value.ToString("0") + " (MaxDamage)" : s_maxHit.ToString("0") + " (automatic)",
                        s_maxHit, strongest)
                    + string.Format("tamed targets with a tamed-only weapon {0:0} ({1} {2:0}); status effects x{3:0.##} and by type {4} at most, world level {5:0} adds {6:0} per weapon",
                        s_maxHitTamedOnly, tamedName, bestTamed, damageFactor, byType.Length > 0 ? byType : "nothing", worldLevel, gearDamage));
                ServersidePlugin.logger.LogInfo(string.Format("Anti-cheat: combat bounds from the game: the largest protection shield absorbs {0:0}; status effects add up to {1:0} armour (x{2:0.##}); ", s_shieldMax, s_armorAdd, s_armorMultiplier)
                    + string.Format("the strongest hit a weapon sends, all multipliers at their largest (x{0:0.##} and the percentages by type for status effects): {1:0} (melee {2:0} {3}; bow {4:0} {5} + arrow {6:0} {7})",
                        damageFactor, strongest, bestMelee, meleeName, bestBow, bowName, bestAmmo, ammoName));
                ServersidePlugin.logger.LogInfo("Anti-cheat: the strongest melee weapons (hit = damage at the top quality x the largest attack multiplier): "
                    + string.Join(", ", melee.OrderByDescending(m => m.hit).Take(12).Select(m => string.Format("{0} {1:0} ({2:0} x {3:0.##})", m.name, m.hit, m.damage, m.multiplier))));
                ServersidePlugin.logger.LogInfo("Anti-cheat: skill level bonus of status effects, most of any: "
                    + string.Join(", ", TrackedSkills.Select(s => string.Format("{0} +{1:0.#} (step {2:0.##})", s, s_skillBonus[(int)s], s_skillStep.TryGetValue((int)s, out float step) ? step : 0f))));
            }
            catch (Exception e)
            {
                // On an exception the bounds go back to zero. s_maxHit at 0 turns the automatic
                // Damage limit off, and a zero shield bound lets any unhurt streak report, until a
                // later call succeeds.
                s_boundsReady = false;
                s_shieldMax = 0f;
                s_maxHit = 0f;
                s_maxHitTamedOnly = 0f;
                Fault(e);
            }
        }

        static ItemDrop.ItemData.SharedData SharedOf(int hash)
        {
            // Hash 0 means an empty slot.
            if (hash == 0)
                return null;
            if (!s_shared.TryGetValue(hash, out ItemDrop.ItemData.SharedData shared))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                s_shared[hash] = shared = drop != null ? drop.m_itemData.m_shared : null;
            }
            return shared;
        }

        static bool IsWeaponType(ItemDrop.ItemData.ItemType type) =>
            type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        /// what weapon is in the character's hand: its shared data, quality and prefab name
        static ItemDrop.ItemData.SharedData WeaponIn(ZDO character, out int quality, out string name)
        {
            // The right hand is read first. The left hand counts only for a TwoHandedWeaponLeft
            // item. quality is 0 when no weapon is found.
            quality = 0;
            name = "";
            int right = character.GetInt(ZDOVars.s_rightItem, 0);
            ItemDrop.ItemData.SharedData shared = SharedOf(right);
            if (shared != null && IsWeaponType(shared.m_itemType))
            {
                name = ObjectDB.instance.GetItemPrefab(right).name;
                quality = character.GetInt(ZDOVars.s_rightItemQuality, 0);
                return shared;
            }
            int left = character.GetInt(ZDOVars.s_leftItem, 0);
            shared = SharedOf(left);
            if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                name = ObjectDB.instance.GetItemPrefab(left).name;
                quality = character.GetInt(ZDOVars.s_leftItemQuality, 0);
                return shared;
            }
            return null;
        }

        /// <summary>The most armour the character's worn items can give, at their top quality.</summary>
        static float ArmorUpper(ZDO character)
        {
            // An upper bound: each worn piece at its top quality plus world-level armour, then the
            // status effect bonuses, times the largest multiplier and a further 25%. Example:
            // armour 40, bonus 10, multiplier 1.2: (40 + 10) × 1.2 × 1.25 = 75.
            float armor = 0f;
            float worldArmor = Mathf.Max(0f, Game.m_worldLevel) * (Game.instance != null ? Game.instance.m_worldLevelGearBaseAC : 38);
            foreach (int slot in new[] { ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_shoulderItem })
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(character.GetInt(slot, 0));
                if (shared != null)
                    armor += shared.m_armor + shared.m_armorPerLevel * Mathf.Max(0, shared.m_maxQuality - 1) + worldArmor;
            }
            return (armor + s_armorAdd) * s_armorMultiplier * 1.25f;
        }

        static void Remember<T>(Queue<T> ring, T entry)
        {
            // Keeps only the newest EvidenceKept entries.
            ring.Enqueue(entry);
            while (ring.Count > EvidenceKept)
                ring.Dequeue();
        }

        /// <summary>The last hits behind a combat finding, for the log.</summary>
        static void Evidence(Rule rule, long user)
        {
            if (!s_fighters.TryGetValue(user, out Fighter fighter))
                return;
            float now = Time.time;
            List<string> lines;
            if (rule == Rule.Unhurt)
            {
                // The newest EvidenceShown entries, written oldest first.
                lines = fighter.taken.Reverse().Take(EvidenceShown).Reverse().Select(t => string.Format("-{0:0.0}s {1} raw {2:0} expected {3:0} health {4:0.###}>{5}{6}{7}",
                    now - t.at, t.attacker, t.raw, t.expected, t.before, t.after < 0f ? "?" : t.after.ToString("0.###"), t.blocked ? " blocking" : "", t.dodging ? " dodging" : "")).ToList();
            }
            else
            {
                lines = fighter.dealt.Reverse().Take(EvidenceShown).Reverse().Select(d => string.Format("-{0:0.0}s {1} {2} lvl {3:0} item {4} dmg {5:0} stamina {6:0.#}",
                    now - d.at, d.target, d.skill, d.level, d.itemLevel, d.damage, d.stamina)).ToList();
            }
            if (lines.Count > 0)
                Write("  evidence: " + string.Join("; ", lines));
        }

        static void Finding(Rule rule, ZNetPeer peer, string prefab, string detail, Vector3 pos)
        {
            // Evidence only follows a line newly written, not a repeat folded into a tally.
            if (Hit(rule, peer.m_uid, peer, null, prefab, detail, pos))
                Evidence(rule, peer.m_uid);
        }

        /// <summary>A hit on a player's character, seen on the server, kept to be compared with the
        /// health its game reports afterwards.</summary>
        static void Struck(Player player, HitData hit)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO character = view != null ? view.GetZDO() : null;
            // Only characters owned by a player's game count; those the server owns are skipped.
            if (character == null || character.GetOwner() == ZDOMan.GetSessionID())
                return;
            ZNetPeer peer = ZNet.instance.GetPeer(character.GetOwner());
            // The owner must be connected, this must be its own character, and it must be judged
            // in combat.
            if (peer == null || peer.m_characterID != character.m_uid || Fighting(peer) == null)
                return;
            Character attacker = null;
            // Hits from players are not judged. A hit without an attacker is judged with its scale
            // left at 1.
            if (hit.HaveAttacker())
            {
                attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer())
                    return;
            }
            float maxHealth = character.GetFloat(ZDOVars.s_maxHealth, 0f);
            float health = character.GetFloat(ZDOVars.s_health, maxHealth);
            // Nothing is expected of a character without health, one that is dead, or one in fly
            // mode.
            if (maxHealth <= 0f || health <= 0f || character.GetBool(ZDOVars.s_dead, false) || character.GetBool(ZDOVars.s_debugFly, false))
                return;
            float scale = 1f;
            if (attacker != null)
            {
                try
                {
                    // The game's difficulty scale at the player's position times the world's enemy
                    // damage rate. If the game call throws, the rate alone is used.
                    scale = Game.instance.GetDifficultyDamageScalePlayer(player.transform.position) * Game.m_enemyDamageRate;
                }
                catch (Exception)
                {
                    scale = Game.m_enemyDamageRate;
                }
            }
            float armor = ArmorUpper(character);
            HitData.DamageTypes damage = hit.m_damage;
            float expected = 0f;
            // Only blunt, slash and pierce count, each through the game's armour formula against
            // the armour upper bound, and the sum is then quartered. JudgeOne treats the result as
            // the least the hit was worth.
            foreach (float part in new[] { damage.m_blunt, damage.m_slash, damage.m_pierce })
            {
                if (part > 0f)
                    expected += HitData.DamageTypes.ApplyArmor(part * scale, armor);
            }
            expected *= 0.25f;
            Fighter fighter = FighterOf(peer);
            var taken = new Taken
            {
                at = Time.time,
                attacker = attacker != null ? Utils.GetPrefabName(attacker.gameObject) : hit.m_hitType.ToString(),
                raw = hit.GetTotalDamage() * scale,
                expected = expected,
                before = health,
                blocked = character.GetBool(ZDOVars.s_isBlockingHash, false),
                dodging = character.GetBool(ZDOVars.s_dodgeinv, false)
            };
            Remember(fighter.taken, taken);
            // Keeps the data revision at the hit, so JudgeTaken can wait until the character's
            // data has changed since.
            fighter.pending.Add(new Pending
            {
                at = taken.at, revision = character.DataRevision, before = health, max = maxHealth, raw = taken.raw,
                expected = expected, blocked = taken.blocked, dodging = taken.dodging, entry = taken
            });
            // Only the newest MaxPending hits wait; the oldest is dropped unjudged.
            if (fighter.pending.Count > MaxPending)
                fighter.pending.RemoveAt(0);
        }

        /// <summary>Judges the hits whose answer from the player's game has come.</summary>
        static void JudgeTaken()
        {
            foreach (Fighter fighter in s_fighters.Values.ToList())
            {
                if (fighter.pending.Count == 0)
                    continue;
                ZNetPeer peer = ZNet.instance.GetPeer(fighter.user);
                ZDO character = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                // With no session, no character, or the Unhurt rule Off, the waiting hits are
                // dropped.
                if (peer == null || character == null || ModeOf(Rule.Unhurt) == Mode.Off)
                {
                    fighter.pending.Clear();
                    continue;
                }
                float now = Time.time;
                foreach (Pending pending in fighter.pending.ToList())
                {
                    float age = now - pending.at;
                    if (age < JudgeAfterSeconds)
                        continue;
                    // The answer counts as come after three data revisions since the hit. Before
                    // that the hit is kept until 6 s old, then dropped unjudged.
                    if (character.DataRevision < pending.revision + 3u)
                    {
                        if (age > JudgeUntilSeconds)
                            fighter.pending.Remove(pending);
                        continue;
                    }
                    fighter.pending.Remove(pending);
                    try
                    {
                        JudgeOne(fighter, peer, character, pending, now);
                    }
                    catch (Exception e)
                    {
                        Fault(e);
                    }
                }
            }
        }

        static void JudgeOne(Fighter fighter, ZNetPeer peer, ZDO character, Pending pending, float now)
        {
            float health = character.GetFloat(ZDOVars.s_health, pending.max);
            bool dead = character.GetBool(ZDOVars.s_dead, false);
            pending.entry.after = health;
            // A clamp: the character is left alive at exactly 1 health, it had more than 1.5
            // before, and the raw damage reached the health before less 1. Example: health 40, raw
            // 45: 45 ≥ 39 and it is left at 1. It is counted, and a second clamp within ten
            // minutes is reported.
            if (!dead && Mathf.Abs(health - 1f) < 0.0005f && pending.before > 1.5f && pending.raw >= pending.before - 1f)
            {
                fighter.clamps.RemoveAll(t => now - t > 600f);
                fighter.clamps.Add(now);
                fighter.streak = 0;
                fighter.streakTotal = 0f;
                if (fighter.clamps.Count >= 2)
                    Finding(Rule.Unhurt, peer, "Player", string.Format("a lethal hit left it at exactly 1 health, {0} times in {1:0.#} min", fighter.clamps.Count, (now - fighter.clamps[0]) / 60f), character.GetPosition());
                return;
            }
            // Any real loss of health, or death, ends the streak of unhurt hits.
            if (dead || health < pending.before - 0.05f)
            {
                fighter.streak = 0;
                fighter.streakTotal = 0f;
                return;
            }
            // A hit blocked or dodged, at the hit or now, or one expected to do less than 10% of
            // maximum health or 5, is skipped and leaves the streak as it is. Example: with a
            // maximum of 200, hits expected under 20 are skipped.
            bool guarded = pending.blocked || pending.dodging || character.GetBool(ZDOVars.s_isBlockingHash, false) || character.GetBool(ZDOVars.s_dodgeinv, false);
            if (guarded || pending.expected < Mathf.Max(0.1f * pending.max, 5f))
                return;
            fighter.streak++;
            fighter.streakTotal += pending.expected;
            // Reported when UnhurtHits hits in a row left health where it was and together were
            // worth at least the largest shield absorb. The streak then starts again.
            if (fighter.streak >= PluginConfiguration.Configuration.antiCheatUnhurtHits.Value && fighter.streakTotal >= s_shieldMax)
            {
                Finding(Rule.Unhurt, peer, "Player", string.Format("{0} hits in a row did not lower its health (they were worth {1:0} at the least; a protection shield absorbs {2:0} at the most)", fighter.streak, fighter.streakTotal, s_shieldMax), character.GetPosition());
                fighter.streak = 0;
                fighter.streakTotal = 0f;
            }
        }

        /// <summary>A hit or a terrain operation a player's game sent; false when it must not go on.</summary>
        static bool Dealing(ZNetPeer peer, int method, ZDOID target, ZPackage parameters)
        {
            // Sessions not judged in combat pass unchanged.
            ZDO character = Fighting(peer);
            if (character == null)
                return true;
            // Terrain operations only add pickaxe experience.
            if (method == s_rpcApplyOperation)
            {
                if (ModeOf(Rule.Skills) != Mode.Off)
                    Dug(peer, character);
                return true;
            }
            var hit = new HitData();
            hit.Deserialize(ref parameters);
            // Only hits whose attacker is the sender's own character are judged.
            if (hit.m_attacker.IsNone() || hit.m_attacker != peer.m_characterID)
                return true;
            float now = Time.time;
            bool combat = CombatOn();
            Fighter fighter = combat ? FighterOf(peer) : null;
            ZDO victim = target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
            string targetName = "?";
            if (victim != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(victim.GetPrefab());
                targetName = prefab ? prefab.name : victim.GetPrefab().ToString();
            }
            Vector3 pos = victim != null ? victim.GetPosition() : character.GetPosition();
            float damage = hit.GetTotalDamage();
            float stamina = character.GetFloat(ZDOVars.s_stamina, -1f);
            if (combat)
                Remember(fighter.dealt, new Dealt { at = now, target = targetName, skill = hit.m_skill, level = hit.m_skillLevel, itemLevel = hit.m_itemLevel, damage = damage, stamina = stamina });
            bool allowed = true;
            Mode damageMode = ModeOf(Rule.Damage);
            if (damageMode != Mode.Off)
            {
                CombatBounds();
                // MaxDamage above 0 replaces the automatic bound.
                float limit = PluginConfiguration.Configuration.antiCheatMaxDamage.Value > 0f ? PluginConfiguration.Configuration.antiCheatMaxDamage.Value : s_maxHit;
                string source = PluginConfiguration.Configuration.antiCheatMaxDamage.Value > 0f ? "MaxDamage" : "automatic";
                // A hit on a tamed target with a tamed-only weapon in hand is measured against
                // that weapon class's bound instead.
                if (s_maxHitTamedOnly > 0f && victim != null && victim.GetBool(ZDOVars.s_tamed, false))
                {
                    ItemDrop.ItemData.SharedData weapon = WeaponIn(character, out _, out string weaponName);
                    if (weapon != null && weapon.m_tamedOnly)
                    {
                        limit = s_maxHitTamedOnly;
                        source = "automatic, " + weaponName + " on a tamed animal";
                    }
                }
                // With a limit set, NaN damage counts as over it.
                if (limit > 0f && (float.IsNaN(damage) || damage > limit))
                {
                    Finding(Rule.Damage, peer, targetName, string.Format("a hit of {0:0} damage (the most allowed is {1:0}, {2}), {3}, on {4}", damage, limit, source, hit.m_skill, targetName), pos);
                    // Only with Damage On is the hit blocked; LogOnly lets it through.
                    allowed = damageMode != Mode.On;
                }
            }
            if (IsMelee(hit.m_skill) && !hit.m_ranged)
            {
                if (combat && ModeOf(Rule.Stamina) != Mode.Off)
                    Swung(peer, character, fighter, now, stamina);
                // A melee hit claiming an item level above the quality of the weapon in hand is an
                // Items finding. It is logged and never blocks the hit.
                if (ModeOf(Rule.Items) != Mode.Off && WeaponIn(character, out int quality, out string name) != null && quality > 0 && hit.m_itemLevel > quality)
                    Finding(Rule.Items, peer, name, string.Format("a hit from a weapon of quality {0}, the weapon in hand is quality {1}", hit.m_itemLevel, quality), pos);
            }
            if (ModeOf(Rule.Skills) != Mode.Off && IsTracked(hit.m_skill))
                Learned(peer, character, fighter, hit, pos);
            // False drops the routed call in the patch.
            return allowed;
        }

        /// <summary>Melee attacks whose stamina does not go down.</summary>
        static void Swung(ZNetPeer peer, ZDO character, Fighter fighter, float now, float stamina)
        {
            // Without a stamina reading, or within 0.25 s of the last counted attack, it is not a
            // new attack.
            if (stamina < 0f || now - fighter.lastAttack < SameAttackSeconds)
                return;
            ItemDrop.ItemData.SharedData weapon = WeaponIn(character, out _, out string name);
            if (weapon == null || weapon.m_attack == null)
                return;
            float cost = weapon.m_attack.m_attackStamina;
            // The cheaper of the primary and the secondary attack is the expected cost, when the
            // secondary has an animation.
            if (weapon.m_secondaryAttack != null && !string.IsNullOrEmpty(weapon.m_secondaryAttack.m_attackAnimation))
                cost = Mathf.Min(cost, weapon.m_secondaryAttack.m_attackStamina);
            // Weapons that cost less than 4 per attack are not judged.
            if (cost < 4f)
                return;
            fighter.lastAttack = now;
            fighter.attacks.Add(new Beat { at = now, stamina = stamina, revision = character.DataRevision });
            fighter.attacks.RemoveAll(a => now - a.at > StaminaWindowSeconds);
            int needed = PluginConfiguration.Configuration.antiCheatStaminaAttacks.Value;
            if (fighter.attacks.Count < needed)
                return;
            float lowest = fighter.attacks.Min(a => a.stamina);
            float highest = fighter.attacks.Max(a => a.stamina);
            uint firstRevision = fighter.attacks.Min(a => a.revision);
            uint lastRevision = fighter.attacks.Max(a => a.revision);
            // Reported only if stamina varied by less than 1 over all attacks and stayed above 0,
            // and the character's data changed at least ten times meanwhile.
            if (highest - lowest >= 1f || lowest <= 0f || lastRevision - firstRevision < 10u)
                return;
            float since = fighter.attacks[0].at;
            // The stamina sampled between the attacks must also have stayed within 1 and above 0,
            // over at least MinTickSamples samples.
            List<Beat> between = fighter.ticks.Where(t => t.at >= since).ToList();
            if (between.Count < MinTickSamples)
                return;
            float tickLow = between.Min(t => t.stamina);
            float tickHigh = between.Max(t => t.stamina);
            if (tickHigh - tickLow >= 1f || tickLow <= 0f)
                return;
            Finding(Rule.Stamina, peer, name, string.Format("{0} attacks in {1:0.#} s with a weapon that costs {2:0.#}, stamina stayed at {3:0.#} at the hits and {4:0.#}..{5:0.#} in {6} samples between them",
                fighter.attacks.Count, now - fighter.attacks[0].at, cost, highest, tickLow, tickHigh, between.Count), character.GetPosition());
            // Both lists are cleared, so the next finding needs a fresh set of attacks.
            fighter.attacks.Clear();
            fighter.ticks.Clear();
        }

        /// <summary>The stamina of fighting characters, between their attacks.</summary>
        static void SampleStamina()
        {
            float now = Time.time;
            foreach (Fighter fighter in s_fighters.Values)
            {
                // Samples only fighters whose last counted attack falls within the window.
                fighter.ticks.RemoveAll(t => now - t.at > StaminaWindowSeconds);
                if (fighter.attacks.Count == 0 || now - fighter.attacks[fighter.attacks.Count - 1].at > StaminaWindowSeconds)
                    continue;
                ZNetPeer peer = ZNet.instance.GetPeer(fighter.user);
                ZDO character = peer != null ? Fighting(peer) : null;
                float stamina = character != null ? character.GetFloat(ZDOVars.s_stamina, -1f) : -1f;
                if (stamina >= 0f)
                    fighter.ticks.Add(new Beat { at = now, stamina = stamina, revision = character.DataRevision });
            }
        }

        /// <summary>The skills account of a character, opened when it is first seen.</summary>
        static SkillAccount AccountOf(ZNetPeer peer, ZDO character, Fighter fighter)
        {
            long id = character.GetLong(ZDOVars.s_playerID, 0);
            // No account without a player id, or after the ledger failed to load.
            if (id == 0 || s_skillsFailed)
                return null;
            // The ledger is read on first need.
            if (!s_skillsLoaded)
            {
                LoadSkills();
                if (s_skillsFailed)
                    return null;
            }
            if (s_skillAccounts.TryGetValue(id, out SkillAccount account))
            {
                // An existing account only refreshes its name.
                account.name = peer.m_playerName;
                return account;
            }
            CharacterGuard.EnsureFootprint();
            // Exact only once the ledger has counted for the grace hours and the character guard
            // says the character is brand new.
            bool exact = (DateTime.UtcNow - s_skillsStarted).TotalHours >= PluginConfiguration.Configuration.itemLedgerGraceHours.Value
                && CharacterGuard.IsBrandNew(peer, character, id);
            // Other characters wait OpenWaitSeconds after their fighter was made. Until then no
            // account opens and their hits earn nothing.
            if (!exact && Time.time - fighter.seen < OpenWaitSeconds)
                return null;
            CombatBounds();
            account = new SkillAccount { id = id, name = peer.m_playerName, exact = exact, since = DateTime.UtcNow };
            // An exact account starts every tracked skill at level 0 with no experience.
            if (exact)
            {
                foreach (Skills.SkillType skill in TrackedSkills)
                {
                    account.first[(int)skill] = 0f;
                    account.xp[(int)skill] = 0d;
                }
            }
            s_skillAccounts[id] = account;
            s_skillsDirty = true;
            GuardLog.Write(string.Format("{0} ({1}): skills account opened, ", peer.m_playerName, id)
                + (exact ? "exact from zero (a new, fresh character)" : "what it could do when counting began is unknown; judged on its growth from its first levels seen"));
            return account;
        }

        /// <summary>Counts the experience of a hit and judges the skill level it claims.</summary>
        static void Learned(ZNetPeer peer, ZDO character, Fighter fighter, HitData hit, Vector3 pos)
        {
            SkillAccount account = AccountOf(peer, character, fighter);
            if (account == null)
                return;
            int skill = (int)hit.m_skill;
            // The claimed level is clamped to 0..1000; NaN counts as 0.
            float claimed = float.IsNaN(hit.m_skillLevel) ? 0f : Mathf.Clamp(hit.m_skillLevel, 0f, 1000f);
            if (!account.first.ContainsKey(skill))
            {
                // In an inexact account, the first level sent for a skill is where its counting
                // begins.
                account.first[skill] = account.exact ? 0f : claimed;
                account.xp[skill] = 0d;
            }
            CombatBounds();
            float step = s_skillStep.TryGetValue(skill, out float known) ? known : 1f;
            // Each hit adds its raise amount (0..100) × 1.5 × the skill's step × the world's gain
            // rate.
            account.xp[skill] += Mathf.Clamp(hit.m_skillRaiseAmount, 0f, 100f) * 1.5f * step * SkillGainRate();
            s_skillsDirty = true;
            // The level judged is the claim less the largest status bonus, floored and kept within
            // 0..100.
            int level = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0f, claimed - (s_skillBonus.TryGetValue(skill, out float bonus) ? bonus : 0f))), 0, 100);
            int first = Mathf.Clamp(Mathf.FloorToInt(account.first[skill]), 0, 100);
            // Example: first level 0 and a claim of 3 with no bonus need about 1 + 1.91 + 3.10 =
            // 6.01. With GainFactor 1 and an allowance of 5, an experience of 2 earns 7, which is
            // enough.
            float needed = s_levelCost[level] - s_levelCost[first];
            float earned = PluginConfiguration.Configuration.antiCheatSkillGainFactor.Value * (float)account.xp[skill] + PluginConfiguration.Configuration.antiCheatSkillAllowance.Value;
            if (needed <= earned)
                return;
            // A skill is reported at most once every ten minutes per session.
            if (fighter.skillFound.TryGetValue(skill, out float found) && Time.time - found < 600f)
                return;
            fighter.skillFound[skill] = Time.time;
            Finding(Rule.Skills, peer, "Player", string.Format("{0} level >= {1} (sent {2:0}), it has earned at most {3:0} experience of the {4:0} needed since {5:yyyy-MM-dd}",
                    hit.m_skill, level, hit.m_skillLevel, account.xp[skill], needed, account.since)
                + (account.exact ? " (exact from zero)" : string.Format(" (first seen at {0:0})", account.first[skill])), pos);
        }

        /// <summary>
        /// Never below 0.
        /// </summary>
        static float SkillGainRate() => Mathf.Max(0f, Game.m_skillGainRate);

        /// <summary>A terrain operation: pickaxe experience.</summary>
        static void Dug(ZNetPeer peer, ZDO character)
        {
            Fighter fighter = FighterOf(peer);
            SkillAccount account = AccountOf(peer, character, fighter);
            if (account == null)
                return;
            int skill = (int)Skills.SkillType.Pickaxes;
            // Counted only once the pickaxe skill has an entry, which an exact account or a first
            // pickaxe hit gives.
            if (!account.first.ContainsKey(skill))
                return;
            CombatBounds();
            // Each operation counts 1.5 × step × gain rate, with no raise amount.
            account.xp[skill] = account.xp[skill] + 1.5 * (s_skillStep.TryGetValue(skill, out float step) ? step : 1f) * SkillGainRate();
            s_skillsDirty = true;
        }

        /// <summary>Reads the skills ledger beside the world.</summary>
        static void LoadSkills()
        {
            // Marked loaded first, so a failure is not retried. Counting starts now unless the
            // file says otherwise.
            s_skillsLoaded = true;
            s_skillsStarted = DateTime.UtcNow;
            try
            {
                World world = ZNet.World;
                s_skillsPath = Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".skills.txt");
                // Falls back to the .tmp file, which is the only copy if a save stopped between
                // deleting the ledger and moving the new one into place.
                string path = File.Exists(s_skillsPath) ? s_skillsPath : File.Exists(s_skillsPath + ".tmp") ? s_skillsPath + ".tmp" : null;
                if (path == null)
                {
                    // No ledger yet: marked dirty so the first save writes one.
                    s_skillsDirty = true;
                    return;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split('\t');
                    // The started line restores when counting began.
                    if (fields[0] == "started" && fields.Length > 1)
                    {
                        s_skillsStarted = ParseTime(fields[1]);
                        continue;
                    }
                    // A line is tab separated: id, exact or unknown, since, name, and
                    // skill=first:experience pairs joined by commas. Comments and lines with fewer
                    // than five fields or a bad id are skipped.
                    if (line.StartsWith("#", StringComparison.Ordinal) || fields.Length < 5
                        || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                        continue;
                    var account = new SkillAccount { id = id, exact = fields[1] == "exact", since = ParseTime(fields[2]), name = fields[3] };
                    foreach (string entry in fields[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] pair = entry.Split('=');
                        string[] values = pair.Length == 2 ? pair[1].Split(':') : new string[0];
                        // Pairs with an unknown skill name or unreadable numbers are skipped.
                        if (values.Length == 2 && Enum.IsDefined(typeof(Skills.SkillType), pair[0])
                            && float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float first)
                            && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double xp))
                        {
                            int skill = (int)Enum.Parse(typeof(Skills.SkillType), pair[0]);
                            account.first[skill] = first;
                            account.xp[skill] = xp;
                        }
                    }
                    s_skillAccounts[id] = account;
                }
            }
            catch (Exception e)
            {
                // Any exception while reading turns the Skills rule off until restart, since
                // accounts would be incomplete.
                s_skillsFailed = true;
                ServersidePlugin.logger.LogError($"Anti-cheat: could not read the skills ledger, so the Skills rule stays off until the server restarts: {e}");
                GuardLog.Write("AntiCheat: could not read the skills ledger (" + e.GetType().Name + ": " + e.Message + "), so the Skills rule stays off until the server restarts");
            }
        }

        /// <summary>
        /// Times are written in UTC with the invariant culture, the one format ParseTime reads.
        /// </summary>
        static string FormatTime(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// An unreadable time becomes now.
        /// </summary>
        static DateTime ParseTime(string s) =>
            DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t)
                ? t : DateTime.UtcNow;

        /// <summary>Writes the skills ledger beside the world.</summary>
        public static void SaveSkills()
        {
            // Writes nothing until the ledger was read, and nothing after a failed read or without
            // changes.
            if (!s_skillsLoaded || s_skillsFailed || s_skillsPath == null || !s_skillsDirty)
                return;
            // Cleared before writing; an exception sets it again for the next try.
            s_skillsDirty = false;
            s_skillsNextSave = Time.time + SkillsSaveSeconds;
            try
            {
                // Lines beginning with # are skipped when the ledger is read.
                var lines = new List<string>
                {
                    "# Garsavia.gg Dedicated Simulation: skills ledger -- what each character's weapon skills could have grown to on this world. Tab separated:",
                    "# id, exact/unknown (unknown = its levels when counting began are not known), counting since (UTC), name, skill=first level seen:experience counted since,...",
                    "started\t" + FormatTime(s_skillsStarted)
                };
                foreach (SkillAccount account in s_skillAccounts.Values.OrderBy(a => a.since))
                {
                    // Tabs and line breaks in the name are replaced, so each line keeps its five
                    // fields.
                    lines.Add(string.Join("\t", new[]
                    {
                        account.id.ToString(CultureInfo.InvariantCulture),
                        account.exact ? "exact" : "unknown",
                        FormatTime(account.since),
                        (account.name ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '),
                        string.Join(",", account.first.OrderBy(kv => kv.Key).Select(kv => string.Format("{0}={1}:{2}", (Skills.SkillType)kv.Key,
                            kv.Value.ToString("0.##", CultureInfo.InvariantCulture),
                            (account.xp.TryGetValue(kv.Key, out double xp) ? xp : 0d).ToString("0.###", CultureInfo.InvariantCulture))))
                    }));
                }
                // The new ledger is written in full to a temporary file before the old one is
                // deleted and replaced.
                string temporary = s_skillsPath + ".tmp";
                File.WriteAllLines(temporary, lines);
                if (File.Exists(s_skillsPath))
                    File.Delete(s_skillsPath);
                File.Move(temporary, s_skillsPath);
            }
            catch (Exception e)
            {
                s_skillsDirty = true;
                ServersidePlugin.logger.LogWarning("Anti-cheat: could not save " + s_skillsPath + ": " + e.Message);
            }
        }

        static void CombatTick()
        {
            // Hits are judged every half second while Unhurt is not Off.
            if (ModeOf(Rule.Unhurt) != Mode.Off)
            {
                CombatBounds();
                JudgeTaken();
            }
            if (ModeOf(Rule.Stamina) != Mode.Off)
                SampleStamina();
            // The rest runs every 2 s.
            if (Time.time < s_nextCombatPlayers)
                return;
            s_nextCombatPlayers = Time.time + 2f;
            // Opens accounts for all judged sessions every 2 s, so OpenWaitSeconds counts from
            // when their fighter was first made.
            if (ModeOf(Rule.Skills) != Mode.Off)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
                {
                    ZDO character = Fighting(peer);
                    if (character != null)
                        AccountOf(peer, character, FighterOf(peer));
                }
                if (s_skillsDirty && Time.time >= s_skillsNextSave)
                    SaveSkills();
            }
            // Fighters of sessions that have left are dropped.
            foreach (long user in s_fighters.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
                s_fighters.Remove(user);
        }

        #endregion

        #region Scan of the stored world

        /// <summary>Looks through every stored object; counts fast plants per creator as well.</summary>
        static List<Found> Sweep(Dictionary<long, int> plantRates, Dictionary<long, int> plants)
        {
            var found = new List<Found>();
            var planted = new Dictionary<long, List<long>>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                // Blank objects are skipped.
                int hash = zdo.GetPrefab();
                if (hash == 0)
                    continue;
                long creator = zdo.GetLong(ZDOVars.s_creator, 0);
                // Without a creator only loose items are checked.
                if (creator == 0)
                {
                    ItemInfo(zdo, hash, found);
                    continue;
                }
                Info info = InfoOf(hash);
                Vector3 pos = zdo.GetPosition();
                if (info == null)
                {
                    found.Add(new Found { id = zdo.m_uid, rule = Rule.UnknownPrefab, prefab = "#" + hash, pos = pos, creator = creator, detail = "the game has no such object" });
                    continue;
                }
                if (!info.buildable)
                {
                    found.Add(new Found { id = zdo.m_uid, rule = Rule.NotBuildable, prefab = info.name, pos = pos, creator = creator, detail = info.piece ? "in no build table" : "not a piece, yet it has a creator" });
                    continue;
                }
                // A chest's contents are checked, and the chest still goes on to the other checks.
                if (info.container)
                    ChestInfo(zdo, info, creator, found);
                // Uses the biome of a loaded heightmap, or the world generator's where none is
                // loaded. Biome findings are only reported.
                if (info.onlyInBiome != Heightmap.Biome.None)
                {
                    Heightmap.Biome biome = Heightmap.FindBiome(pos);
                    if (biome == Heightmap.Biome.None)
                        biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
                    if ((biome & info.onlyInBiome) == Heightmap.Biome.None)
                        found.Add(new Found { id = zdo.m_uid, rule = Rule.Biome, prefab = info.name, pos = pos, creator = creator, reportOnly = true, detail = string.Format("belongs to {0}, this is {1}", info.onlyInBiome, biome) });
                }
                if (!info.allowedInDungeons && Character.InInterior(pos) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
                    found.Add(new Found { id = zdo.m_uid, rule = Rule.Dungeon, prefab = info.name, pos = pos, creator = creator, reportOnly = true, detail = "may not be built in a dungeon" });
                // Plant times are gathered per creator for the run count below; plants are never
                // findings.
                if (info.plant)
                {
                    long ticks = zdo.GetLong(ZDOVars.s_plantTime, 0);
                    if (ticks != 0)
                    {
                        if (!planted.TryGetValue(creator, out List<long> times))
                            planted[creator] = times = new List<long>();
                        times.Add(ticks);
                    }
                }
            }
            // The same sliding test as Faster, over every plant of each creator, sorted.
            long window = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * 1e7f);
            int needed = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);
            foreach (KeyValuePair<long, List<long>> entry in planted)
            {
                entry.Value.Sort();
                var inRun = new bool[entry.Value.Count];
                for (int i = 0; i + needed <= entry.Value.Count; i++)
                {
                    if (entry.Value[i + needed - 1] - entry.Value[i] <= window)
                    {
                        for (int j = i; j < i + needed; j++)
                            inRun[j] = true;
                    }
                }
                // plants counts a creator's plants with a plant time, plantRates those inside some
                // fast run.
                plants[entry.Key] = entry.Value.Count;
                plantRates[entry.Key] = inRun.Count(m => m);
            }
            return found;
        }

        static void ItemInfo(ZDO zdo, int hash, List<Found> found)
        {
            Info info = InfoOf(hash);
            // Prefabs the game lacks, and those that are not items, are passed over here.
            if (info == null || !info.item)
                return;
            ReadDrop(zdo, out int stack, out int quality, out float durability, out _);
            string tooMuch = TooMuch(info, stack, quality, durability);
            if (tooMuch != null)
                found.Add(new Found { id = zdo.m_uid, rule = Rule.Items, prefab = info.name, pos = zdo.GetPosition(), creator = 0, detail = tooMuch });
        }

        /// <summary>The first item of a chest above the game's maximum.</summary>
        static void ChestInfo(ZDO zdo, Info info, long creator, List<Found> found)
        {
            byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
            if (data == null || data.Length < 8)
                return;
            try
            {
                var pkg = new ZPackage(data);
                // Container data starts with an int version; versions below 108 are not read.
                var version = (Version.Item)pkg.ReadInt();
                if ((int)version < 108)
                    return;
                int count = pkg.ReadUShort();
                for (int i = 0; i < count; i++)
                {
                    var (hash, item) = ItemDrop.ItemData.Load(pkg, version);
                    Info held = InfoOf(hash);
                    if (held == null || !held.item)
                        continue;
                    string tooMuch = TooMuch(held, item.m_stack, item.m_quality, item.m_durability);
                    if (tooMuch != null)
                    {
                        found.Add(new Found { id = zdo.m_uid, rule = Rule.Items, prefab = info.name, pos = zdo.GetPosition(), creator = creator, reportOnly = true, detail = "holds " + held.name + ": " + tooMuch });
                        // Stops at the first excess, so one finding per chest.
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Whether `anticheat revert` takes a finding away, and why not.</summary>
        static bool Takes(Found found, bool all, out string why)
        {
            why = null;
            // Only findings of a rule set On and revertible, not marked reportOnly, are removed;
            // unknown prefabs never are.
            if (found.reportOnly || ModeOf(found.rule) != Mode.On || !Revertible(found.rule) || found.rule == Rule.UnknownPrefab)
            {
                why = "only reported";
                return false;
            }
            // Pieces of an admin's account are kept. A creator unknown to the character guard is
            // kept unless `all` is given.
            if (found.creator != 0)
            {
                string account = CharacterGuard.AccountOf(found.creator);
                if (IsAdminAccount(account))
                {
                    why = "an admin's";
                    return false;
                }
                if (account == null && !all)
                {
                    why = "creator not known to the character guard, `anticheat revert all` takes it";
                    return false;
                }
            }
            return true;
        }

        /// <summary>The console command `anticheat [status | scan | revert [all]]`.</summary>
        public static string Console(string[] words)
        {
            if (!PluginConfiguration.Configuration.antiCheatEnabled.Value)
                return "the anti-cheat is off ([AntiCheat] Enabled)";
            // Without a second word the command shows the status.
            string command = words.Length > 1 ? words[1].ToLowerInvariant() : "status";
            if (command == "status")
            {
                var status = new StringBuilder();
                status.Append(string.Format("anti-cheat: action {0}, admins {1}{2}; ", PluginConfiguration.Configuration.antiCheatAction.Value,
                    PluginConfiguration.Configuration.antiCheatExemptAdmins.Value ? "exempt" : "held to it as well",
                    s_fed ? "" : "; NOT RUNNING: no player's game has sent object data since the start (or [AntiCheat] Enabled was off at the start and the patches were not applied)"));
                status.Append(string.Format("{0} objects of players' games judged, {1} waiting, {2} taken away, {3} kick(s), {4} from a game that had left, {5} that never got their data, {6} not looked at (queue full)\n",
                    s_judged, s_born.Count, s_reverted, s_kicks, s_unattributed, s_blank, s_dropped));
                if (PaidPlanting())
                    status.Append(string.Format("paid planting: {0} group(s) of plants since the start, {1} plant(s) in them let through as paid for\n", s_groups, s_paidPlants));
                foreach (Rule rule in Enum.GetValues(typeof(Rule)))
                    status.Append(string.Format("  {0,-16} {1,-8} {2,5} finding(s)  {3}\n", s_names[(int)rule], ModeOf(rule), s_hits[(int)rule], s_labels[(int)rule]));
                status.Append("`anticheat scan` looks through the stored world, `anticheat revert` takes away what it finds that no tool of the game makes");
                return status.ToString();
            }
            if (command != "scan" && command != "revert")
                return "usage: anticheat [status | scan | revert [all]]";
            bool all = words.Length > 2 && words[2].ToLowerInvariant() == "all";
            // Builds the piece set first, so the scan works before any player's data has come.
            Buildable();
            var plantRates = new Dictionary<long, int>();
            var plants = new Dictionary<long, int>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            List<Found> found = Sweep(plantRates, plants);
            var report = new StringBuilder();
            report.Append(string.Format("anti-cheat scan of {0} objects in {1} ms: {2} finding(s)\n", ZDOMan.instance.m_objectsByID.Count, watch.ElapsedMilliseconds, found.Count));
            int taken = 0, left = 0;
            // At most 30 findings of each rule are listed; revert acts on all of them.
            foreach (IGrouping<Rule, Found> group in found.GroupBy(f => f.rule))
            {
                report.Append(string.Format("  {0}: {1} ({2}), mode {3}\n", s_names[(int)group.Key], group.Count(), s_labels[(int)group.Key], ModeOf(group.Key)));
                foreach (Found f in group.Take(30))
                {
                    bool takes = Takes(f, all, out string why);
                    report.Append("    " + f.prefab + " at " + At(f.pos) + " by " + (f.creator != 0 ? NameOfCharacter(f.creator) : "nobody") + ": " + f.detail
                        + (takes ? command == "revert" ? " -> taken away" : " (revert takes it away)" : " [" + why + "]") + "\n");
                }
                if (group.Count() > 30)
                    report.Append(string.Format("    ... and {0} more\n", group.Count() - 30));
            }
            if (command == "revert")
            {
                foreach (Found f in found)
                {
                    if (!Takes(f, all, out _))
                    {
                        left++;
                        continue;
                    }
                    ZDO zdo = ZDOMan.instance.GetZDO(f.id);
                    // An object gone since the scan is skipped and counted neither taken nor left.
                    if (zdo == null)
                        continue;
                    try
                    {
                        Revert(zdo);
                        taken++;
                        GuardLog.Write("AntiCheat: scan: " + f.prefab + " at " + At(f.pos) + " by " + NameOfCharacter(f.creator) + ": " + s_labels[(int)f.rule] + ": " + f.detail + "; taken away");
                    }
                    catch (Exception e)
                    {
                        Fault(e);
                        left++;
                    }
                }
                report.Append(string.Format("taken away: {0}; left as they are: {1} (only reported, an admin's, a maker the character guard does not know, a chest's contents, an object the game does not have)\n", taken, left));
            }
            int listed = 0;
            // Plant runs are only reported. The scan never removes plants.
            foreach (KeyValuePair<long, int> rate in plantRates.OrderByDescending(k => k.Value))
            {
                if (rate.Value == 0)
                    continue;
                if (listed++ == 0)
                    report.Append(string.Format("plants put down {0} or more within {1:0.##} s by the same player (the game plants one in 0.4 s; they are crops of the game, not taken away):\n",
                        Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value), PluginConfiguration.Configuration.antiCheatMinInterval.Value));
                report.Append(string.Format("    {0}: {1} of {2} plants\n", NameOfCharacter(rate.Key), rate.Value, plants[rate.Key]));
            }
            return report.ToString().TrimEnd('\n');
        }

        #endregion

        #region Patches

        /// <summary>Remembers which connection's object data is being read.</summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class ZDOMan_RPC_ZDOData_Patch
        {
            /// <summary>
            /// Every received batch of object data sets s_sender to the connection it came from,
            /// before the game reads it. It is null when the feature is off or this is not the
            /// server.
            /// </summary>
            static void Prefix(ZRpc rpc)
            {
                try
                {
                    s_sender = PluginConfiguration.Configuration.antiCheatEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.instance.GetPeer(rpc) : null;
                    // s_fed latches true at the first batch from a known connection.
                    s_fed |= s_sender != null;
                }
                catch (Exception e)
                {
                    s_sender = null;
                    Fault(e);
                }
            }

            /// <summary>
            /// The finalizer runs whether or not the game's handler throws, so s_sender is always
            /// cleared. Then, with paid planting on, the session's stamina is sampled.
            /// </summary>
            static void Finalizer()
            {
                ZNetPeer peer = s_sender;
                s_sender = null;
                if (peer == null || !PaidPlanting())
                    return;
                try
                {
                    Sample(peer);
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
        }

        /// <summary>An object made from received data.</summary>
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        public static class ZDOMan_CreateNewZDO_Patch
        {
            // Objects created while s_sender is set came from that session's data.
            static void Postfix(ZDOID uid)
            {
                if (s_sender == null)
                    return;
                try
                {
                    Arrived(uid);
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
        }

        /// <summary>Received data written over another game's character or over an object still waiting.</summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize", new Type[] { typeof(ZPackage) })]
        public static class ZDO_Deserialize_Patch
        {
            static void Postfix(ZDO __instance)
            {
                ZNetPeer peer = s_sender;
                if (peer == null)
                    return;
                try
                {
                    // Data from this session for a player character whose id names another session
                    // marks that character as tampered and queues a Forged finding, up to 200
                    // waiting.
                    if (__instance.GetPrefab() == s_playerPrefab && __instance.m_uid.UserID != peer.m_uid)
                    {
                        s_characterTampered[__instance.m_uid] = Time.time;
                        if (s_characterWrites.Count < 200)
                            s_characterWrites.Enqueue(new KeyValuePair<long, ZDOID>(peer.m_uid, __instance.m_uid));
                    }
                    // A waiting object written by a session other than its sender is marked, so
                    // Judge does not blame the sender.
                    if (s_pending.Count > 0 && s_pending.TryGetValue(__instance.m_uid, out long user) && user != peer.m_uid)
                        s_tampered.Add(__instance.m_uid);
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Character_Damage_Patch
        {
            /// <summary>
            /// Only hits on player characters, while the Unhurt rule is not Off. A prefix runs
            /// before the game's Damage, so the health before the hit is still in the data.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !(__instance is Player player) || !PluginConfiguration.Configuration.antiCheatEnabled.Value || ModeOf(Rule.Unhurt) == Mode.Off)
                    return;
                try
                {
                    Struck(player, hit);
                }
                catch (Exception e)
                {
                    Fault(e);
                }
            }
        }

        /// <summary>Hits and terrain operations routed through the server.</summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        public static class ZRoutedRpc_RPC_RoutedRPC_Patch
        {
            /// <summary>
            /// Returning false drops the routed call. Only Dealing does that, for an over-limit hit
            /// with Damage On.
            /// </summary>
            static bool Prefix(ZRpc rpc, ZPackage pkg)
            {
                if (pkg == null || !PluginConfiguration.Configuration.antiCheatEnabled.Value
                    || !CombatOn() && ModeOf(Rule.Items) == Mode.Off
                    || ZNet.instance == null || !ZNet.instance.IsServer())
                    return true;
                // The position is restored in finally, so the game reads the package from the
                // start whatever happens here.
                int start = pkg.GetPos();
                try
                {
                    // Skips the three longs that come before the target in a routed call.
                    pkg.ReadLong();
                    pkg.ReadLong();
                    pkg.ReadLong();
                    ZDOID target = pkg.ReadZDOID();
                    int method = pkg.ReadInt();
                    // Any other method passes without being read further.
                    if (method != s_rpcDamage && method != s_rpcHit && method != s_rpcApplyOperation)
                        return true;
                    ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                    if (peer == null)
                        return true;
                    ZPackage parameters = pkg.ReadPackage();
                    return Dealing(peer, method, target, parameters);
                }
                catch (Exception e)
                {
                    Fault(e);
                    // On any exception the call goes through.
                    return true;
                }
                finally
                {
                    pkg.SetPos(start);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        public static class ZNet_SaveWorld_Patch
        {
            /// <summary>
            /// The ledger is saved with every world save.
            /// </summary>
            static void Postfix()
            {
                if (ModeOf(Rule.Skills) != Mode.Off && PluginConfiguration.Configuration.antiCheatEnabled.Value)
                    SaveSkills();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        public static class ZNet_Disconnect_Patch
        {
            /// <summary>
            /// Any unsaved ledger changes, and the repeat counts not yet written, are written
            /// whenever ZNet.Disconnect runs.
            /// </summary>
            static void Prefix()
            {
                if (s_skillsLoaded && s_skillsDirty && PluginConfiguration.Configuration.antiCheatEnabled.Value)
                    SaveSkills();
                Flush(true);
            }
        }

        #endregion
    }
}
