/*
 * Watches the objects that players' games create on the server and how each player's character
 * moves, and acts on what it finds. While a game's object data message is applied, the RPC_ZDOData
 * prefix puts the sending peer in s_sender and the finalizer clears it. Meanwhile the CreateNewZDO
 * postfix queues each new object through Arrived, and the Deserialize postfix marks objects and
 * characters written by a peer other than their maker. The public Tick takes queued objects
 * through Judge once they are 1.2 s old, checks the players every two seconds, and runs due kicks,
 * log flushes and pruning. Every finding goes through Hit, which logs, removes, warns or schedules
 * a kick by the rule's mode and the configured action. Console runs the same checks over the whole
 * stored world on request.
 */
using FeaturesLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using static Valheim_Serverside.ServersidePlugin;

namespace Valheim_Serverside.Features
{
    /// <summary>
    ///     Looks at the objects players' games put into the server's data, against the game's own
    ///     tables (the prefabs, the build tables, the biomes), and at where each player's character
    ///     moves. The findings are logged, and acted on as the configuration says: taken away, or the
    ///     game's own kick after a message to the player.
    /// </summary>
    public class AntiCheat : IFeature
    {
        /// <summary>
        /// Delay before Judge reads a queued object; Judge queues an object that still has no
        /// prefab again, twice at most, each time with another such delay.
        /// </summary>
        private const float LookAfterSeconds = 1.2f;
        /// <summary>
        /// Least time between scheduling a kick and carrying it out; Schedule waits longer when the
        /// message shown to the player lasts longer.
        /// </summary>
        private const float KickDelaySeconds = 6f;
        /// <summary>
        /// Cap on all queued objects together; once it is reached, Arrived drops new objects and
        /// counts them in s_dropped.
        /// </summary>
        private const int MaxQueued = 20000;
        /// <summary>
        /// Cap on one sender's queued objects, counted in s_waiting; reaching it drops that
        /// sender's objects and reports a Flood finding.
        /// </summary>
        private const int MaxQueuedPerPlayer = 4000;
        /// <summary>
        /// After a kick runs, BeingKicked answers true for this long, and Prune keeps the entry in
        /// s_kicked until it is older.
        /// </summary>
        private const float KickMemorySeconds = 120f;
        /// <summary>
        /// Strikes closer together than this count as one incident in Strike, so a run of soft
        /// findings costs a single strike.
        /// </summary>
        private const float IncidentSeconds = 15f;
        /// <summary>
        /// Plantings kept per player by Faster and plant times kept per chain by Group; also the
        /// number of followed characters above which Players drops those of games that have left.
        /// </summary>
        private const int PlantMemory = 64;

        // pieces in the build tables of the game's tools, and those put down by an attack
        private static HashSet<int> s_buildable;

        // how long after a group's last plant the stamina still counts as paid for it
        private const float PaidSeconds = 0.5f;

        // a group that has been too fast goes on with a plant this soon after its last one
        private const float ContinueSeconds = 1f;

        // a group is gone this long after its last plant
        private const float StaleSeconds = 5f;
        /// <summary>
        /// Sample trims old readings from the front while the second oldest is older than this, so
        /// at least two readings stay.
        /// </summary>
        private const float StaminaMemorySeconds = 20f;
        /// <summary>
        /// Stamina readings above this, or negative, are ignored by Sample.
        /// </summary>
        private const float StaminaCap = 400f;
        /// <summary>
        /// The stamina credited to a chain is capped at its starting value plus this, which allows
        /// for stamina that came back while planting.
        /// </summary>
        private const float RegenAllowance = 15f;
        /// <summary>
        /// Stamina at or below this counts as run down to nothing in PaidFor.
        /// </summary>
        private const float ExhaustedStamina = 0.05f;
        /// <summary>
        /// In PaidFor, the stamina a chain held before its first drop must be above this for
        /// running out to count as paying for all of it.
        /// </summary>
        private const float PressStamina = 5f;
        /// <summary>
        /// Most plant ids a chain keeps; plants beyond it are judged one by one in Group.
        /// </summary>
        private const int ChainIds = 512;
        /// <summary>
        /// Most chains kept per player; when a new chain makes one too many, the oldest is dropped.
        /// </summary>
        private const int MaxChains = 4;

        /// <summary>
        /// Chains that turned out too fast, and their plants let through as paid for; both are
        /// shown only in the status line.
        /// </summary>
        private static int s_groups;
        private static int s_paidPlants;

        /// <summary>
        /// Time of the next Prune, the start of the current one-minute log window, and the lines
        /// written and held back in it.
        /// </summary>
        private static float s_nextPrune;
        private static float s_writeWindow;
        private static int s_writeCount;
        private static int s_writeSuppressed;
        /// <summary>
        /// Objects that still had no prefab after their last look.
        /// </summary>
        private static int s_blank;

        // counts for the console
        private static int s_judged;
        /// <summary>
        /// Counters for the status line: objects removed, kicks carried out, objects dropped
        /// because the queue was full, and objects whose game had left before they were judged.
        /// </summary>
        private static int s_reverted;
        private static int s_kicks;
        private static int s_dropped;
        private static int s_unattributed;
        /// <summary>
        /// Times at which Tick next runs Players and Flush; both start at zero, so the first Tick
        /// runs them.
        /// </summary>
        private static float s_nextPlayers;
        private static float s_nextFlush;
        /// <summary>
        /// Start of the current window for Fault and the failures counted in it.
        /// </summary>
        private static float s_errorsSince;
        private static int s_errors;

        // the peer whose object data message is being taken in
        private static ZNetPeer s_sender;

        // whether any player's game has sent object data since the start
        private static bool s_fed;

        // set while an object is judged whose data was written by a game other than the one that made
        // it, so that its finding does not cost the maker a kick
        private static bool s_noBlame;

        /// <summary>
        /// The plugin's switch for the feature; Tick and the RPC_ZDOData prefix also check the same
        /// setting themselves.
        /// </summary>
        public bool FeatureEnabled()
        {
            return PluginConfiguration.Configuration.antiCheatEnabled.Value;
        }

        /// <summary>
        /// The order is shared with s_labels, s_names and s_hits, which are indexed by (int)rule,
        /// so each rule needs an entry in the same place in both string arrays.
        /// </summary>
        private enum Rule
        {
            UnknownPrefab, NotBuildable, Creator, Distance, Rate, Items, CheatCreature, CheatObject,
            Fly, Wards, NoBuild, Biome, Dungeon, Cultivated, Burst, Health, Rotation, Fields,
            Teleport, Speed, Forged, Identity, Flood, Level
        }

        /// <summary>
        /// Reasons in plain words, used in log lines, in the status table and as {0} in the warning
        /// and kick messages.
        /// </summary>
        private static readonly string[] s_labels =
        {
            "an object the game does not have", "an object no tool of the game places",
            "a creator that is not the player who sent it", "placed far from the player",
            "planted faster than the game allows", "an item above the game's maximum",
            "a creature marked as spawned by cheating", "an object marked as made by cheating",
            "fly mode is on", "built in a ward that is not theirs", "built where nothing may be built",
            "built in the wrong biome", "built in a dungeon", "planted on ground that is not cultivated",
            "many pieces at once", "a piece with more health than it can have",
            "a piece turned in a way the build mode does not offer", "an object with field overrides of an admin tool",
            "moved far in a moment with no portal", "moved faster than anything in the game", "an object made under the name of another game",
            "a game that has no character of its own, or names another's", "a flood of objects",
            "a creature of a level the game never makes"
        };

        /// <summary>
        /// Short names shown in the status and scan tables, one for each rule in the same order.
        /// </summary>
        private static readonly string[] s_names =
        {
            "UnknownPrefabs", "NotBuildable", "Creator", "Distance", "Rate", "Items",
            "CheatMarks", "CheatMarksOther", "Fly", "Wards", "NoBuild", "Biome", "Dungeon", "Cultivated",
            "Burst", "Health", "Rotation", "Fields", "Teleport", "Speed", "Forged", "Identity", "Flood",
            "Level"
        };
        /// <summary>
        /// Stable hash of the key that JudgeObject reads with GetBool to find field overrides.
        /// </summary>
        private static readonly int s_hasFields = StringExtensionMethods.GetStableHashCode("HasFields");

        /// <summary>
        /// One object waiting in s_born. It is a struct, so Judge's changes to looks and at count
        /// only because Judge queues the changed copy again.
        /// </summary>
        private struct Born
        {
            /// <summary>
            /// user is the session of the game that sent the object; id.UserID can differ from it,
            /// which is what forged records.
            /// </summary>
            public ZDOID id;
            public long user;
            public float at; // when the object was put down, to look at it some seconds later
            public Vector3 from; // where the player was when they put it down
            public bool hasFrom;
            public int character; // 0: the game has no character, 1: its own, 2: another game's
            public bool forged; // the id is not the sending game's
            public int looks; // how often the object was looked at again for lack of a prefab
            public long sample; // the stamina sample that was current when the object was put down
        }

        /// <summary>
        /// Findings of one rule for one game after the first, counted so that Flush writes one
        /// summary line for them.
        /// </summary>
        private class Tally
        {
            /// <summary>
            /// since is when the first finding was written; Flush ends the tally ten seconds later.
            /// outcome holds the latest finding's outcome.
            /// </summary>
            public float since;
            public int count;
            public string who;
            public string label;
            public string outcome;
        }

        /// <summary>
        /// Faster's record of one planting; flagged keeps an earlier plant from being reported more
        /// than once.
        /// </summary>
        private struct Planting
        {
            public long ticks; // the planting timer when the plant was put down
            public ZDOID id;
            public bool flagged;
        }

        /// <summary>
        /// One reading of a character's stamina. serial rises by one for each kept reading of a
        /// game, and right is the hash of the item in the right hand, which PaidFor compares with
        /// s_cultivator.
        /// </summary>
        private struct Stamina
        {
            public long serial;
            public float at;
            public float value;
            public int right;
        }

        /// <summary>
        /// PaidFor's answer for a chain: before is the stamina at the chain's first sample, cost
        /// the stamina one plant takes.
        /// </summary>
        private struct Payment
        {
            public int paid; // how many of the chain's plants have been seen to have been paid for
            public float before;
            public float credit; // how far the stamina went down
            public float cost;
            public string why; // where the payment stood short, when it did
        }

        // a group of plants whose timestamps are close to one another
        private class Chain
        {
            /// <summary>
            /// firstTicks and lastTicks are plant times in the same ticks as the plant time stored
            /// on the object; lastAt is server time.
            /// </summary>
            public long firstTicks;
            public long lastTicks;
            public int count;
            public long sample; // the stamina sample current when the first plant of the group was put down
            public float lastAt; // local time the last plant of the group was put down
            /// <summary>
            /// bursty is set once the chain held the configured number of plants within the
            /// interval; from then on its times list is no longer updated.
            /// </summary>
            public bool bursty;
            public bool logged;
            /// <summary>
            /// dealt is the index in ids from which Group still has to let plants through or report
            /// them.
            /// </summary>
            public int dealt; // how many of the ids have been dealt with already

            /// <summary>
            /// times is kept sorted by Group and holds at most PlantMemory entries; ids holds at
            /// most ChainIds.
            /// </summary>
            public readonly List<long> times = new List<long>();
            public readonly List<ZDOID> ids = new List<ZDOID>();
        }

        /// <summary>
        /// The prefix names the sending peer for as long as the message is applied; the finalizer
        /// clears it.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class ZDOMan_RPC_ZDOData_Patch
        {
            static void Prefix(ZRpc rpc)
            {
                try
                {
                    // s_sender stays null when the feature is off, on a client, or when the rpc
                    // belongs to no peer; then none of the patches record anything.
                    s_sender = PluginConfiguration.Configuration.antiCheatEnabled.Value
                        && ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.instance.GetPeer(rpc) : null;
                    // Once set, s_fed stays true; Tick does nothing until it is.
                    s_fed = s_fed || s_sender != null;
                }
                catch (Exception ex) { s_sender = null; Fault(ex); }
            }

            /// <summary>
            /// Harmony runs a finalizer whether or not RPC_ZDOData threw, so s_sender never
            /// outlives the message and later objects are not laid to this peer.
            /// </summary>
            private static void Finalizer()
            {
                // s_sender is cleared before sampling, so no object created while Sample runs is
                // taken for part of the message.
                ZNetPeer peer = s_sender;
                s_sender = null;

                // every message of a sender gives a stamina sample, not only those with a plant in it
                if (peer != null && PaidPlanting())
                {
                    // The sample is taken after the message was applied, so it shows the character
                    // data the message carried.
                    try { Sample(peer); }
                    catch (Exception ex) { Fault(ex); }
                }
            }
        }

        /// <summary>
        /// s_born is in order of at, since an object queued again gets a fresh at; Look relies on
        /// this and stops at the first object too young to judge.
        /// </summary>
        private static readonly Queue<Born> s_born = new Queue<Born>();
        /// <summary>
        /// Prefab information by prefab hash, built once per hash in InfoOf.
        /// </summary>
        private static readonly Dictionary<int, Info> s_info = new Dictionary<int, Info>();
        /// <summary>
        /// Plantings per game, for Faster.
        /// </summary>
        private static readonly Dictionary<long, List<Planting>> s_plants = new Dictionary<long, List<Planting>>();
        /// <summary>
        /// Stamina readings per game, and the serial of its latest reading; Arrived stores that
        /// serial in each new object so that Group knows which reading was current.
        /// </summary>
        private static readonly Dictionary<long, List<Stamina>> s_stamina = new Dictionary<long, List<Stamina>>();
        private static readonly Dictionary<long, long> s_serial = new Dictionary<long, long>();
        /// <summary>
        /// Chains of plants per game, for Group and PaidFor.
        /// </summary>
        private static readonly Dictionary<long, List<Chain>> s_chains = new Dictionary<long, List<Chain>>();
        /// <summary>
        /// Hash of the prefab name compared with the right-hand item of a stamina reading.
        /// </summary>
        private static readonly int s_cultivator = StringExtensionMethods.GetStableHashCode("Cultivator");
        /// <summary>
        /// Arrival times of a game's non-plant pieces in the last three seconds, for Burst.
        /// </summary>
        private static readonly Dictionary<long, Queue<float>> s_bursts = new Dictionary<long, Queue<float>>();
        /// <summary>
        /// Last description of each game, so log lines can still name it after it has left.
        /// </summary>
        private static readonly Dictionary<long, string> s_who = new Dictionary<long, string>();
        /// <summary>
        /// s_kickAt holds the time a scheduled kick is due; s_kicked holds when a kick was carried
        /// out.
        /// </summary>
        private static readonly Dictionary<long, float> s_kickAt = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> s_kicked = new Dictionary<long, float>();
        /// <summary>
        /// Objects of each game still waiting in s_born; a game is removed once none wait, which
        /// lets Prune clear its other data.
        /// </summary>
        private static readonly Dictionary<long, int> s_waiting = new Dictionary<long, int>();
        /// <summary>
        /// Strike times per game within the last ten minutes.
        /// </summary>
        private static readonly Dictionary<long, List<float>> s_strikes = new Dictionary<long, List<float>>();
        /// <summary>
        /// Queued object ids with the session of the game that made them, so the Deserialize patch
        /// can tell when another peer writes one of them.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> s_pending = new Dictionary<ZDOID, long>();

        // whether a peer is an exempt admin, asked again after ten seconds
        private static readonly Dictionary<long, KeyValuePair<float, bool>> s_adminAt =
            new Dictionary<long, KeyValuePair<float, bool>>();
        /// <summary>
        /// Queued ids written by a peer other than their maker; Judge reads the mark and Done
        /// clears it.
        /// </summary>
        private static readonly HashSet<ZDOID> s_tampered = new HashSet<ZDOID>();
        // a character the server saw written by a peer it does not belong to; kept for as long as the
        // character is there
        private static readonly Dictionary<ZDOID, float> s_characterTampered = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Writes of another game's character, queued by the Deserialize patch for at most 200 at a
        /// time and reported by Characters.
        /// </summary>
        private static readonly Queue<KeyValuePair<long, ZDOID>> s_characterWrites = new Queue<KeyValuePair<long, ZDOID>>();
        /// <summary>
        /// Hash of the player character's prefab name; Deserialize and JudgeObject compare object
        /// prefabs with it.
        /// </summary>
        private static readonly int s_playerPrefab = StringExtensionMethods.GetStableHashCode("Player");

        // where each game's character last was
        private struct Track
        {
            public Vector3 pos;
            public float at;
            public ZDOID id;
            /// <summary>
            /// fast is reset to zero on each look that is not too fast.
            /// </summary>
            public int fast; // looks in a row at too high a speed
        }

        /// <summary>
        /// Last look at each game's character, by session; Moved compares the new position with it.
        /// </summary>
        private static readonly Dictionary<long, Track> s_tracks = new Dictionary<long, Track>();

        // identical findings of the one game, grouped so the log has one line
        private static readonly Dictionary<string, Tally> s_tallies = new Dictionary<string, Tally>();

        /// <summary>
        /// Last time each key was let through by Rate.
        /// </summary>
        private static readonly Dictionary<string, float> s_rate = new Dictionary<string, float>();
        /// <summary>
        /// Findings per rule since the start, shown in the status table.
        /// </summary>
        private static readonly int[] s_hits = new int[Enum.GetValues(typeof(Rule)).Length];

        /// <summary>
        /// What the checks need to know about a prefab.
        /// </summary>
        private class Info
        {
            public string name;
            public bool buildable; // a piece in a build table, or put down by an attack
            public bool piece;
            public bool plant;
            public bool character;
            public bool item; // carries an ItemDrop with an item to check
            public bool container;
            public bool tilting; // a plant that attaches to what is near it
            public ItemDrop.ItemData data;
            /// <summary>
            /// Non-items keep a stack and quality maximum of 1; TooMuch is only reached for items.
            /// </summary>
            public int maxStack = 1, maxQuality = 1;
            /// <summary>
            /// Defaults for a prefab without a Piece: allowed in dungeons and tied to no biome
            /// (None), which the biome checks skip.
            /// </summary>
            public bool allowedInDungeons = true;
            public Heightmap.Biome onlyInBiome;
            public bool cultivatedOnly;
        }

        /// <summary>
        /// A finding of Sweep, listed by Console and, when Takes allows it, removed by revert.
        /// </summary>
        private class Found
        {
            public ZDOID id;
            public Rule rule;
            public string prefab;
            public Vector3 pos;
            /// <summary>
            /// creator is the player id written on the object, or 0 for a loose item.
            /// </summary>
            public long creator;
            public string detail;
            public bool reportOnly; // reported, not taken away
        }

        // what a finding of a rule in mode On does
        public enum Action
        {
            /// <summary>
            /// The order matters: Hit and JudgeObject compare with &gt;=, so Kick also removes what
            /// Revert removes.
            /// </summary>
            Log, Revert, Kick
        }

        /// <summary>
        /// Off skips a rule entirely; LogOnly counts and logs its findings and lets the object
        /// through; On does what the configured action says.
        /// </summary>
        public enum Mode
        {
            Off, LogOnly, On
        }

        /// <summary>
        /// Rotation has no case of its own and is the rule that falls to the default branch.
        /// </summary>
        private static Mode ModeOf(Rule rule)
        {
            switch (rule)
            {
                case Rule.UnknownPrefab:
                    return PluginConfiguration.Configuration.antiCheatUnknownPrefabs.Value;
                case Rule.NotBuildable:
                    return PluginConfiguration.Configuration.antiCheatNotBuildable.Value;
                case Rule.Creator:
                    return PluginConfiguration.Configuration.antiCheatCreator.Value;
                case Rule.Distance:
                    return PluginConfiguration.Configuration.antiCheatDistance.Value;
                case Rule.Rate:
                    return PluginConfiguration.Configuration.antiCheatRate.Value;
                case Rule.Items:
                    return PluginConfiguration.Configuration.antiCheatItems.Value;
                case Rule.CheatCreature:
                    return PluginConfiguration.Configuration.antiCheatCheatMarks.Value;
                case Rule.CheatObject:
                    return PluginConfiguration.Configuration.antiCheatCheatMarksOther.Value;
                case Rule.Fly:
                    return PluginConfiguration.Configuration.antiCheatFly.Value;
                case Rule.Wards:
                    return PluginConfiguration.Configuration.antiCheatWards.Value;
                case Rule.NoBuild:
                    return PluginConfiguration.Configuration.antiCheatNoBuild.Value;
                case Rule.Biome:
                    return PluginConfiguration.Configuration.antiCheatBiome.Value;
                case Rule.Dungeon:
                    return PluginConfiguration.Configuration.antiCheatDungeon.Value;
                case Rule.Cultivated:
                    return PluginConfiguration.Configuration.antiCheatCultivated.Value;
                case Rule.Burst:
                    return PluginConfiguration.Configuration.antiCheatBurst.Value;
                case Rule.Health:
                    return PluginConfiguration.Configuration.antiCheatHealth.Value;
                case Rule.Fields:
                    return PluginConfiguration.Configuration.antiCheatFields.Value;
                case Rule.Teleport:
                    return PluginConfiguration.Configuration.antiCheatTeleport.Value;
                case Rule.Speed:
                    return PluginConfiguration.Configuration.antiCheatSpeed.Value;
                case Rule.Forged:
                    return PluginConfiguration.Configuration.antiCheatForged.Value;
                case Rule.Identity:
                    return PluginConfiguration.Configuration.antiCheatIdentity.Value;
                case Rule.Flood:
                    return PluginConfiguration.Configuration.antiCheatFlood.Value;
                case Rule.Level:
                    return PluginConfiguration.Configuration.antiCheatLevel.Value;
                default:
                    return PluginConfiguration.Configuration.antiCheatRotation.Value;
            }
        }

        // the findings whose object is taken away when the action says so
        private static bool Revertible(Rule rule)
        {
            // Fly, Teleport, Speed and Flood findings carry no object; Burst, Health and Rotation
            // carry one but leave it in place, even under Revert or Kick.
            return !(rule == Rule.Fly || rule == Rule.Burst || rule == Rule.Health
                || rule == Rule.Rotation || rule == Rule.Teleport || rule == Rule.Speed
                || rule == Rule.Flood);
        }

        // the findings that earn a warning first, and a kick only after more strikes
        private static bool Soft(Rule rule)
        {
            // Findings that can follow from a mistake of the player's rather than from a changed
            // game.
            return rule == Rule.Wards || rule == Rule.NoBuild || rule == Rule.Biome
                || rule == Rule.Dungeon || rule == Rule.Distance || rule == Rule.Identity
                || rule == Rule.Cultivated;
        }

        // an object a player's game created, queued to be looked at a little later
        private static void Arrived(ZDOID uid)
        {
            // Called only from the CreateNewZDO postfix while s_sender is set, so peer is not
            // null.
            ZNetPeer peer = s_sender;
            long sender = peer.m_uid;

            // Exempt admins' objects are not queued at all, so none of the object checks see them.
            if (AdminOf(peer))
            {
                return;
            }

            // A game with nothing queued has no entry, and waiting is then 0.
            s_waiting.TryGetValue(sender, out int waiting);

            if (waiting >= MaxQueuedPerPlayer || s_born.Count >= MaxQueued)
            {
                s_dropped++;
                if (waiting >= MaxQueuedPerPlayer)
                {
                    // A Flood finding, at most once a minute for each sender; it carries no
                    // object, so under Kick it schedules a kick.
                    if (Rate("queue" + sender, 60f))
                    {
                        Hit(Rule.Flood, sender, peer, null, "?", $"{waiting} of its objects are waiting to be looked at " +
                            $"({s_born.Count} in all; the limit is {MaxQueuedPerPlayer} for one player); the rest are not looked at", peer.m_refPos);
                    }
                }
                else if (Rate("queue", 60f))
                {
                    Write($"{s_born.Count} objects are waiting to be looked at; those that come now are not looked at");
                }
                return;
            }

            // From here on the object is queued, and Done undoes this count.
            s_waiting[sender] = waiting + 1;

            // forged is set when the UserID part of the new id is not the sending game's session.
            Born born = new Born { id = uid, user = sender, at = Time.time, forged = uid.UserID != sender };

            // the stamina sample that was current when the object was created
            if (PaidPlanting() && s_serial.TryGetValue(sender, out long planted))
            {
                born.sample = planted;
            }

            // The description is made once here, so the game can still be named if it leaves
            // before its objects are judged.
            if (!s_who.ContainsKey(sender))
            {
                s_who[sender] = Who(peer);
            }

            if (!peer.m_characterID.IsNone())
            {
                // Only 1 lets JudgePiece check the creator and the distance; 2 is an Identity
                // finding for pieces.
                born.character = peer.m_characterID.UserID == sender ? 1 : 2;

                // where the player's own character was when the object was put down
                if (born.character == 1)
                {
                    // A character whose object is not present leaves hasFrom false, and the
                    // distance check is then skipped.
                    ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (character != null)
                    {
                        born.from = character.GetPosition();
                        born.hasFrom = true;
                    }
                }
            }

            // The pending mark lets the Deserialize patch notice another peer writing this object
            // before it is judged.
            s_pending[uid] = sender;
            s_born.Enqueue(born);
        }

        /// <summary>
        /// Built once on first use and kept afterwards: every piece in the build table of any item
        /// in ObjectDB, plus any Piece that an item's primary or secondary attack spawns.
        /// </summary>
        private static HashSet<int> Buildable()
        {
            if (s_buildable == null)
            {
                HashSet<int> pieces = new HashSet<int>();
                List<string> byAttack = new List<string>();
                int tools = 0;

                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null)
                    {
                        continue;
                    }

                    PieceTable table = shared.m_buildPieces;
                    if (table != null && table.m_pieces != null)
                    {
                        tools++;
                        foreach (GameObject piece in table.m_pieces)
                        {
                            if (piece != null)
                            {
                                // Piece names are hashed with GetStableHashCode, the same hash
                                // used for s_playerPrefab and the others, so InfoOf can look a
                                // prefab hash up in this set.
                                pieces.Add(StringExtensionMethods.GetStableHashCode(piece.name));
                            }
                        }
                    }

                    foreach (Attack attack in new[] { shared.m_attack, shared.m_secondaryAttack })
                    {
                        GameObject spawned = attack != null ? attack.m_spawnOnTrigger : null;
                        // HashSet.Add returns false for a hash already there, so only pieces that
                        // no earlier table or attack brought in are listed as put down by attacks.
                        if (spawned != null && spawned.GetComponent<Piece>() != null
                            && pieces.Add(StringExtensionMethods.GetStableHashCode(spawned.name)))
                        {
                            byAttack.Add(spawned.name + " (" + item.name + ")");
                        }
                    }
                }

                s_buildable = pieces;
                logger.LogInfo($"Anti-cheat: {pieces.Count} pieces in the build tables of {tools} tool(s) of the game and put down by attacks " +
                    $"[{string.Join(", ", byAttack)}]; action {PluginConfiguration.Configuration.antiCheatAction.Value}, " +
                    $"admins {(PluginConfiguration.Configuration.antiCheatExemptAdmins.Value ? "exempt" : "held to it as well")}.");
            }
            return s_buildable;
        }

        /// <summary>
        /// A missing prefab gives null and is not cached, so an unknown hash is looked up again
        /// each time it comes.
        /// </summary>
        private static Info InfoOf(int hash)
        {
            if (s_info.TryGetValue(hash, out Info info))
            {
                return info;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null)
            {
                return null;
            }

            Piece piece = prefab.GetComponent<Piece>();
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Plant plant = prefab.GetComponent<Plant>();

            info = new Info
            {
                name = prefab.name,
                buildable = Buildable().Contains(hash),
                piece = piece != null,
                plant = plant != null,
                character = prefab.GetComponent<Character>() != null,
                container = prefab.GetComponent<Container>() != null,
                item = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null,
                tilting = plant != null && plant.m_attachDistance > 0f
            };

            if (info.item)
            {
                info.data = drop.m_itemData;
                // Max(1, …) keeps a prefab that states 0 from flagging a stack or quality of 1.
                info.maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                info.maxQuality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality);
            }

            if (piece != null)
            {
                info.allowedInDungeons = piece.m_allowedInDungeons;
                info.onlyInBiome = piece.m_onlyInBiome;
                info.cultivatedOnly = piece.m_cultivatedGroundOnly;
            }

            s_info[hash] = info;
            return info;
        }

        /// <summary>
        /// The player id stored on the game's own character, or 0 when it has none, names
        /// another's, or the character's object is not present; 0 turns off the creator and
        /// distance checks.
        /// </summary>
        private static long PlayerId(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID.IsNone() || peer.m_characterID.UserID != peer.m_uid)
            {
                return 0;
            }

            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null)
            {
                return 0;
            }
            return character.GetLong(ZDOVars.s_playerID, 0);
        }

        private static bool IsAdmin(ZNetPeer peer)
        {
            // With ExemptAdmins off this is false for everyone, so admins are checked like anyone
            // else.
            return PluginConfiguration.Configuration.antiCheatExemptAdmins.Value && peer != null && peer.m_socket != null
                && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// The answer is cached per session for ten seconds, as it is asked for each object and
        /// each look.
        /// </summary>
        private static bool AdminOf(ZNetPeer peer)
        {
            if (s_adminAt.TryGetValue(peer.m_uid, out KeyValuePair<float, bool> known) && Time.time - known.Key < 10f)
            {
                return known.Value;
            }

            bool admin = IsAdmin(peer);
            s_adminAt[peer.m_uid] = new KeyValuePair<float, bool>(Time.time, admin);
            return admin;
        }

        private static bool IsAdminAccount(string account)
        {
            // For scan findings, whose creator is a player id rather than a connected peer; the
            // account comes from CharacterGuard.
            return PluginConfiguration.Configuration.antiCheatExemptAdmins.Value && !string.IsNullOrEmpty(account) && ZNet.instance.IsAdmin(account);
        }

        /// <summary>
        /// The cleaned name, the host name of the socket or "?", and the player id from PlayerId.
        /// </summary>
        private static string Who(ZNetPeer peer)
        {
            return $"{Clean(peer.m_playerName)} ({(peer.m_socket != null ? peer.m_socket.GetHostName() : "?")}, character {PlayerId(peer)})";
        }

        /// <summary>
        /// Refreshes the cached description while the game is connected; for a game that has left,
        /// the cached one with "(left)", or its session when none was kept.
        /// </summary>
        private static string WhoIs(long user, ZNetPeer peer)
        {
            if (peer != null)
            {
                return s_who[user] = Who(peer);
            }

            if (!s_who.TryGetValue(user, out string known))
            {
                return $"a game with session {user} (left)";
            }
            return known + " (left)";
        }

        /// <summary>
        /// Control characters, line breaks among them, become spaces, so a player's name stays on
        /// its own log line.
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }

            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i]))
                {
                    chars[i] = ' ';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Only x and z, rounded to whole metres, as in "120,-45".
        /// </summary>
        private static string At(Vector3 p)
        {
            return $"{p.x:0},{p.z:0}";
        }

        /// <summary>
        /// True, and the key stamped with the time, when the key was not let through in the last
        /// seconds. Past 4000 keys the whole table is cleared, which lets every key through once
        /// more.
        /// </summary>
        private static bool Rate(string key, float seconds)
        {
            if (s_rate.Count > 4000)
            {
                s_rate.Clear();
            }

            if (s_rate.TryGetValue(key, out float last) && Time.time - last < seconds)
            {
                return false;
            }
            s_rate[key] = Time.time;
            return true;
        }

        private static void Fault(Exception e)
        {
            // at most twenty failures are logged in fifteen minutes
            if (Time.realtimeSinceStartup - s_errorsSince > 900f)
            {
                // The window uses real time since start-up, which does not depend on the game
                // clock; failures past twenty are still counted but not logged.
                s_errorsSince = Time.realtimeSinceStartup;
                s_errors = 0;
            }
            if (s_errors++ < 20)
            {
                logger.LogWarning($"Anti-cheat: {e}");
            }
        }

        /// <summary>
        /// Works only on a running server with the world, the prefabs and ObjectDB loaded, as
        /// InfoOf and Buildable read them. Then it runs due kicks, reported character writes and
        /// queued objects on each call, Players every 2 s, Flush every 5 s and Prune every 300 s.
        /// </summary>
        public static void Tick()
        {
            if (!PluginConfiguration.Configuration.antiCheatEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null
                || ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0
                || !ObjectDB.instance || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }

            // nothing to do before any player's game has sent object data
            if (!s_fed)
            {
                return;
            }

            // Kicks come first, so a kick that is due is carried out before new findings are
            // looked at.
            RunKicks();

            try { Characters(); }
            catch (Exception ex) { Fault(ex); }

            Look();

            if (Time.time >= s_nextPlayers)
            {
                s_nextPlayers = Time.time + 2f;
                try { Players(); }
                catch (Exception ex) { Fault(ex); }
            }

            if (Time.time >= s_nextFlush)
            {
                s_nextFlush = Time.time + 5f;
                Flush(false);
            }

            if (Time.time >= s_nextPrune)
            {
                s_nextPrune = Time.time + 300f;
                Prune();
            }
        }

        // the queued objects, a few milliseconds' worth at a time
        private static void Look()
        {
            // At most 400 objects and about three milliseconds each call; the check comes after
            // Judge, so at least one ready object is judged each time.
            int checks = 400;
            Stopwatch spent = Stopwatch.StartNew();

            // The loop stops at the first object younger than LookAfterSeconds; those behind it
            // are as young or younger.
            while (s_born.Count > 0 && checks-- > 0 && Time.time - s_born.Peek().at >= LookAfterSeconds)
            {
                Born born = s_born.Dequeue();
                try { Judge(born); }
                catch (Exception ex) { Fault(ex); }
                if (spent.ElapsedMilliseconds >= 3)
                {
                    break;
                }
            }
        }

        private static void Characters()
        {
            // At most twenty reported writes each tick; the rest wait for the next call.
            int checks = 20;
            while (s_characterWrites.Count > 0 && checks-- > 0)
            {
                KeyValuePair<long, ZDOID> write = s_characterWrites.Dequeue();
                ZNetPeer peer = ZNet.instance.GetPeer(write.Key);

                // A game that has left, or an exempt admin, is not reported.
                if (peer == null || AdminOf(peer))
                {
                    continue;
                }

                ZDO character = ZDOMan.instance.GetZDO(write.Value);
                string id = "Player";

                // Forged with no object passed, so nothing is removed; under Kick it schedules the
                // writer's kick.
                Hit(Rule.Forged, write.Key, peer, null, id,
                    "it wrote to the character of another game, which nothing in the game does",
                    character != null ? character.GetPosition() : peer.m_refPos);
            }
        }

        /// <summary>
        /// Such a character's stamina, position and fly flag are not read as its own game's:
        /// Sample, Players and JudgePiece skip them.
        /// </summary>
        private static bool CharacterTampered(ZNetPeer peer)
        {
            return peer != null && s_characterTampered.ContainsKey(peer.m_characterID);
        }

        private static void Players()
        {
            // Each check runs only when its rule is not Off, and the peers are not looked at when
            // all four are Off.
            bool fly = ModeOf(Rule.Fly) != Mode.Off;
            bool jump = ModeOf(Rule.Teleport) != Mode.Off;
            bool speed = ModeOf(Rule.Speed) != Mode.Off;
            bool identity = ModeOf(Rule.Identity) != Mode.Off;

            if (!fly && !jump && !speed && !identity)
            {
                return;
            }

            // A copy of the peer list is walked; games not ready, without a character, or exempt
            // are skipped.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone() || AdminOf(peer))
                {
                    continue;
                }

                // A game naming another's character is reported at each look, every two seconds;
                // Hit's tally makes one log line of the repeats. Its character is then neither
                // flown nor followed.
                if (peer.m_characterID.UserID != peer.m_uid)
                {
                    if (identity)
                    {
                        Hit(Rule.Identity, peer.m_uid, peer, null, "Player",
                            $"it names the character of the game with session {peer.m_characterID.UserID} as its own", peer.m_refPos);
                    }
                    continue;
                }

                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && !CharacterTampered(peer))
                {
                    if (fly && character.GetBool(ZDOVars.s_debugFly, false))
                    {
                        Hit(Rule.Fly, peer.m_uid, peer, null, "Player", "the debug fly of the game is switched on", character.GetPosition());
                    }

                    if (jump || speed)
                    {
                        Moved(peer, character);
                    }
                }
            }

            // the characters of games that have left are no longer followed
            if (s_tracks.Count > PlantMemory)
            {
                // Games that have left are dropped only when more than PlantMemory characters are
                // followed.
                foreach (long user in s_tracks.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
                {
                    s_tracks.Remove(user);
                }
            }
        }

        // everything kept per game, cleared for one that has left and has nothing waiting
        private static void Prune()
        {
            // A game's data is cleared only once it has left and has nothing queued, since Judge
            // still reads s_who for queued objects.
            foreach (long user in s_who.Keys.Where(u => ZNet.instance.GetPeer(u) == null && !s_waiting.ContainsKey(u)).ToList())
            {
                s_who.Remove(user);
                s_plants.Remove(user);
                s_bursts.Remove(user);
                s_tracks.Remove(user);
                s_strikes.Remove(user);
                s_adminAt.Remove(user);
            }

            // The admin cache is cleared for every game that has left, whether or not it has
            // objects queued.
            foreach (long user in s_adminAt.Keys.Where(u => ZNet.instance.GetPeer(u) == null).ToList())
            {
                s_adminAt.Remove(user);
            }

            // Stamina readings and chains are kept while objects wait, since Group and PaidFor
            // read them when those objects are judged.
            foreach (long user in s_serial.Keys.Concat(s_stamina.Keys).Concat(s_chains.Keys).Distinct()
                .Where(u => ZNet.instance.GetPeer(u) == null && !s_waiting.ContainsKey(u)).ToList())
            {
                s_stamina.Remove(user);
                s_serial.Remove(user);
                s_chains.Remove(user);
            }

            // Kicks older than KickMemorySeconds are forgotten, so BeingKicked lets a new kick
            // through for that game.
            foreach (long user in s_kicked.Where(kv => Time.time - kv.Value > KickMemorySeconds).Select(kv => kv.Key).ToList())
            {
                s_kicked.Remove(user);
            }

            // A tampered character's mark lasts until its object is gone from ZDOMan.
            foreach (ZDOID id in s_characterTampered.Keys.Where(id => ZDOMan.instance.GetZDO(id) == null).ToList())
            {
                s_characterTampered.Remove(id);
            }

            // A second cap on s_rate besides the one in Rate; clearing it lets every key through
            // once more.
            if (s_rate.Count > 2000)
            {
                s_rate.Clear();
            }
        }

        /// <summary>
        /// Compares the character's position with the last look at the same character id; a new id
        /// or a first look only records the position.
        /// </summary>
        private static void Moved(ZNetPeer peer, ZDO character)
        {
            Vector3 pos = character.GetPosition();
            long user = peer.m_uid;
            s_tracks.TryGetValue(user, out Track hold);
            // The new look is stored in any case, so the next comparison starts from here even
            // when this one was skipped.
            Track next = new Track { pos = pos, at = Time.time, id = character.m_uid, fast = 0 };

            if (hold.id == character.m_uid && hold.at > 0f)
            {
                // Looks come every two seconds from Players, so the gap is normally about 2 s.
                float seconds = Time.time - hold.at;

                // a longer gap is taken as a pause, a shorter one as the same look again
                if (seconds >= 1f && seconds <= 8f)
                {
                    // A jump is measured in three dimensions, speed only across the ground, so
                    // falls and climbs add nothing to the speed.
                    float jump = Vector3.Distance(hold.pos, pos);
                    float flat = new Vector2(pos.x - hold.pos.x, pos.z - hold.pos.z).magnitude;

                    // the game itself moves a character far into and out of a dungeon
                    if (!Character.InInterior(hold.pos) && !Character.InInterior(pos))
                    {
                        // Beyond TeleportMetres it is a teleport finding, unless a portal lies
                        // within 20 m of the start or the end; a teleport leaves fast at zero.
                        if (jump > PluginConfiguration.Configuration.antiCheatTeleportMetres.Value)
                        {
                            if (!PortalNear(hold.pos) && !PortalNear(pos))
                            {
                                Hit(Rule.Teleport, user, peer, null, "Player",
                                    $"{jump:0} m in {seconds:0.#} s, from {At(hold.pos)}, with no portal at either end", pos);
                            }
                        }
                        else if (flat / seconds > PluginConfiguration.Configuration.antiCheatSpeedLimit.Value)
                        {
                            next.fast = hold.fast + 1;

                            if (next.fast >= 2)
                            {
                                Hit(Rule.Speed, user, peer, null, "Player", $"{flat / seconds:0} m/s for {next.fast * seconds:0} s " +
                                    $"(the limit is {PluginConfiguration.Configuration.antiCheatSpeedLimit.Value:0})", pos);
                            }
                        }
                    }
                }
            }

            s_tracks[user] = next;
        }

        // a portal within 20 m, on the ground plane
        private static bool PortalNear(Vector3 at)
        {
            // Squared distance on x and z against 400, which is 20 m, over every list in
            // m_portalObjects.
            foreach (List<ZDO> portals in ZDOMan.instance.m_portalObjects.Values)
            {
                foreach (ZDO portal in portals)
                {
                    Vector3 p = portal.GetPosition();
                    if ((p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z) < 400f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Undoes what Arrived recorded for the object; a game whose count falls to zero is removed
        /// from s_waiting, which lets Prune clear it.
        /// </summary>
        private static void Done(Born born)
        {
            s_pending.Remove(born.id);
            s_tampered.Remove(born.id);

            if (s_waiting.TryGetValue(born.user, out int waiting))
            {
                if (waiting <= 1)
                {
                    s_waiting.Remove(born.user);
                }
                else
                {
                    s_waiting[born.user] = waiting - 1;
                }
            }
        }

        // the prefab, the creator, the rotation and the data are read now rather than when the object
        // is created, because the game sets them after CreateNewZDO returns
        private static void Judge(Born born)
        {
            // An object destroyed since it arrived is done with and not judged.
            ZDO zdo = ZDOMan.instance.GetZDO(born.id);
            long user = born.user;

            if (zdo == null)
            {
                Done(born);
                return;
            }

            int hash = zdo.GetPrefab();

            // No prefab yet; queued again with a fresh time, it is looked at up to three times,
            // about 3.6 s after it arrived at the latest.
            if (hash == 0)
            {
                // an object whose data has not arrived yet is looked at again later
                if (born.looks < 2)
                {
                    born.looks++;
                    born.at = Time.time;
                    s_born.Enqueue(born);
                }
                else
                {
                    s_blank++;
                    Done(born);
                }
                return;
            }

            // Read before Done, which clears the mark.
            bool tampered = s_tampered.Contains(born.id);
            Done(born);

            // A game that has left is still judged, and its objects can still be removed, but with
            // no peer Hit schedules no kick.
            ZNetPeer peer = ZNet.instance.GetPeer(user);
            if (peer == null)
            {
                s_unattributed++;
            }

            s_judged++;
            Vector3 pos = zdo.GetPosition();

            // the object's data was written by a game other than the one that made it
            if (tampered)
            {
                // A forged object that another peer also wrote is reported without its object, so
                // it is not removed here.
                if (born.forged && ModeOf(Rule.Forged) != Mode.Off)
                {
                    Hit(Rule.Forged, user, peer, null, ZNetScene.instance.GetPrefab(hash)?.name ?? "#" + hash,
                        $"its id says it was made by the game with session {born.id.UserID}", pos);
                    return;
                }

                // Otherwise findings for it are logged and its object may be removed, but Hit
                // schedules no kick while s_noBlame is set; the finally resets it even if a check
                // throws.
                s_noBlame = true;
            }

            try { JudgeObject(born, zdo, peer, user, hash, pos); }
            finally { s_noBlame = false; }
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first finding, except that a cheat mark can go
        /// on to the later checks.
        /// </summary>
        private static void JudgeObject(Born born, ZDO zdo, ZNetPeer peer, long user, int hash, Vector3 pos)
        {
            // A forged id with no other writer; here the object is passed, so it can be removed.
            if (born.forged && ModeOf(Rule.Forged) != Mode.Off)
            {
                Hit(Rule.Forged, user, peer, zdo, ZNetScene.instance.GetPrefab(hash)?.name ?? "#" + hash,
                    $"its id says it was made by the game with session {born.id.UserID}", pos);
                return;
            }

            Info info = InfoOf(hash);

            // No prefab of that hash in the server's scene; Takes never lets scan remove such
            // objects, but this live finding can.
            if (info == null)
            {
                Hit(Rule.UnknownPrefab, user, peer, zdo, "#" + hash, "the server's game has no such object", pos);
                return;
            }

            if (zdo.GetBool(s_hasFields, false) && ModeOf(Rule.Fields) != Mode.Off)
            {
                Hit(Rule.Fields, user, peer, zdo, info.name,
                    "the game writes field overrides (HasFields) only for the console's spawn command given component fields", pos);
                return;
            }

            // Only the value 2 of the cheated field counts as the mark.
            if (zdo.GetInt(ZDOVars.s_cheated, 0) == 2)
            {
                Hit(info.character ? Rule.CheatCreature : Rule.CheatObject, user, peer, zdo, info.name,
                    "it carries the game's mark for cheating", pos);
                // A creature with the mark goes on to further checks unless its rule is On; an
                // object, unless its rule is On and has removed it.
                if (ModeOf(info.character ? Rule.CheatCreature : Rule.CheatObject) == Mode.On
                    && (info.character || (Action)PluginConfiguration.Configuration.antiCheatAction.Value >= Action.Revert))
                {
                    return;
                }
            }

            // Creatures other than the player character, with level read as 1 when it is not set;
            // MaxLevel is taken from the configuration.
            if (info.character && hash != s_playerPrefab && ModeOf(Rule.Level) != Mode.Off)
            {
                int level = zdo.GetInt(ZDOVars.s_level, 1);
                if (level > PluginConfiguration.Configuration.antiCheatMaxLevel.Value)
                {
                    Hit(Rule.Level, user, peer, zdo, info.name,
                        $"level {level}; the game makes none above {PluginConfiguration.Configuration.antiCheatMaxLevel.Value}", pos);
                    return;
                }
            }

            long creator = zdo.GetLong(ZDOVars.s_creator, 0);

            // only the build mode writes a creator
            if (creator != 0)
            {
                // Objects with a creator must be in Buildable's set; those without one go only to
                // the item check, and only when their prefab is an item.
                if (!info.buildable)
                {
                    Hit(Rule.NotBuildable, user, peer, zdo, info.name, info.piece ? "a piece that is in no build table of the game" :
                        "it is not a piece at all, yet it has a creator: the game's build mode never makes this", pos);
                    return;
                }

                JudgePiece(born, zdo, peer, user, info, creator, pos);
            }
            else if (info.item)
            {
                JudgeItem(zdo, peer, user, info, pos);
            }
        }

        /// <summary>
        /// Checks a placed piece in order: identity, creator, reach, planting or burst rate, ward,
        /// no-build place, biome, dungeon, cultivated ground, rotation, health. All but health stop
        /// at their finding.
        /// </summary>
        private static void JudgePiece(Born born, ZDO zdo, ZNetPeer peer, long user, Info info, long creator, Vector3 pos)
        {
            // only a game's own character places a piece
            if (born.character != 1 && ModeOf(Rule.Identity) != Mode.Off)
            {
                Hit(Rule.Identity, user, peer, zdo, info.name, born.character == 2
                    ? "its game names a character that another game made" : "its game has no character, and only a character places a piece", pos);
                return;
            }

            // Without the game's own untampered character, owner is 0, and the creator and
            // distance checks are skipped.
            bool character = born.character == 1 && !CharacterTampered(peer);
            long owner = character ? PlayerId(peer) : 0;

            // the creator is the player id of the character that placed the piece
            if (owner != 0 && creator != owner)
            {
                Hit(Rule.Creator, user, peer, zdo, info.name, $"the creator written on it is {creator}", pos);
                return;
            }

            // placing a piece needs the character within reach, which is 5 m and a little more with large
            // pieces; the character is measured when the piece arrived and again now
            float max = PluginConfiguration.Configuration.antiCheatMaxDistance.Value;
            // Both the character's place at arrival and its place now must be beyond MaxDistance.
            // With a limit of 12 m, 15 m at arrival and 8 m now, nothing is found; MaxDistance 0
            // turns the check off.
            if (character && born.hasFrom && max > 0f && Vector3.Distance(born.from, pos) > max && FarNow(peer, pos, max))
            {
                Hit(Rule.Distance, user, peer, zdo, info.name,
                    $"{Vector3.Distance(born.from, pos):0} m from the player (the game reaches 5 m, and a little more with large pieces)", pos);
                return;
            }

            if (info.plant)
            {
                long planted = zdo.GetLong(ZDOVars.s_plantTime, 0);
                // A plant with a plant time goes to Group when paid planting is on, else to
                // Faster; a plant reported there stops here. Plants are never counted by Burst.
                if (planted != 0 && (PaidPlanting() ? Group(born, user, peer, zdo, info, planted, pos) : Faster(user, peer, zdo, info, planted, pos)))
                {
                    return;
                }
            }
            else
            {
                Burst(user, peer, zdo, info, born.at, pos);
            }

            // The ward check uses the character's player id when it is known, else the creator
            // written on the piece.
            long author = owner != 0 ? owner : creator;
            if (ModeOf(Rule.Wards) != Mode.Off && !WardGuard.MayBuildAt(pos, author, out ZDO ward))
            {
                // ward can be null, and then the creator is 0 and its place is shown as "?".
                long warder = ward?.GetLong(ZDOVars.s_creator, 0) ?? 0;
                Hit(Rule.Wards, user, peer, zdo, info.name, $"inside the ward of {NameOfCharacter(warder)} at {(ward != null ? At(ward.GetPosition()) : "?")}", pos);
                return;
            }

            if (ModeOf(Rule.NoBuild) != Mode.Off && Location.IsInsideNoBuildLocation(pos))
            {
                Hit(Rule.NoBuild, user, peer, zdo, info.name, "inside a place where the game does not let anyone build", pos);
                return;
            }

            // Skipped for pieces tied to no biome, and when no heightmap covers the place.
            if (ModeOf(Rule.Biome) != Mode.Off && info.onlyInBiome != default)
            {
                Heightmap map = Heightmap.FindHeightmap(pos);
                if (map != null && (map.GetBiome(pos, 0.02f, false) & info.onlyInBiome) == default
                    && (WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false) & info.onlyInBiome) == default)
                {
                    // both the ground's answer and the generator's say the place is another biome
                    Hit(Rule.Biome, user, peer, zdo, info.name, $"it belongs to {info.onlyInBiome}, this is {map.GetBiome(pos, 0.02f, false)}", pos);
                    return;
                }
            }

            // The DungeonBuild global key lets such pieces be built indoors, and the check is then
            // skipped.
            if (ModeOf(Rule.Dungeon) != Mode.Off && !info.allowedInDungeons && Character.InInterior(pos) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
            {
                Hit(Rule.Dungeon, user, peer, zdo, info.name, "it may not be built in a dungeon", pos);
                return;
            }

            if (ModeOf(Rule.Cultivated) != Mode.Off && info.cultivatedOnly)
            {
                Heightmap map = Heightmap.FindHeightmap(pos);
                // No finding when no heightmap covers the place.
                if (map != null && !map.IsCultivated(pos))
                {
                    Hit(Rule.Cultivated, user, peer, zdo, info.name, "it can only be put on cultivated ground", pos);
                    return;
                }
            }

            if (ModeOf(Rule.Rotation) != Mode.Off && !info.tilting && Turned(zdo.GetRotation()))
            {
                Hit(Rule.Rotation, user, peer, zdo, info.name, $"rotation {zdo.GetRotation().eulerAngles:0.#}", pos);
                return;
            }

            if (ModeOf(Rule.Health) != Mode.Off && info.piece)
            {
                float most = Decay.MaxHealthOf(zdo.GetPrefab());
                // Health above 5 % plus one point over the most the prefab can have. With a
                // maximum of 1000, 1051 is a finding and 1050 is not; a piece whose maximum is not
                // above 0 is not checked.
                if (most > 0f && zdo.GetFloat(ZDOVars.s_health, most) > most * 1.05f + 1f)
                {
                    Hit(Rule.Health, user, peer, zdo, info.name,
                        $"health {zdo.GetFloat(ZDOVars.s_health, most):0}, the most it can have is {most:0}", pos);
                }
            }
        }

        // the character as it is now, so a player who has walked on since is not taken for lag
        private static bool FarNow(ZNetPeer peer, Vector3 pos, float max)
        {
            // True with no character to measure, so the distance at arrival alone decides then.
            if (peer == null || peer.m_characterID.IsNone())
            {
                return true;
            }

            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null || Vector3.Distance(character.GetPosition(), pos) > max;
        }

        /// <summary>
        /// Tilt and roll within 1° of level, and yaw within 1° of a multiple of 22.5°. A yaw of
        /// 45.5 leaves 0.5 and passes, 21.7 leaves 21.7 and passes, 50 leaves 5 and is turned.
        /// </summary>
        private static bool Turned(Quaternion rotation)
        {
            Vector3 euler = rotation.eulerAngles;
            float tilt = Mathf.DeltaAngle(0f, euler.x);
            float roll = Mathf.DeltaAngle(0f, euler.z);
            float ung = Mathf.Repeat(euler.y, 22.5f);
            return Mathf.Abs(tilt) > 1f || Mathf.Abs(roll) > 1f || (ung > 1f && ung < 21.5f);
        }

        // plants of a player put down so close together in time that the game's own interval is not met
        private static bool Faster(long user, ZNetPeer peer, ZDO zdo, Info info, long planted, Vector3 pos)
        {
            // Used when paid planting is off: each plant is judged against the player's recent
            // plant times alone.
            if (ModeOf(Rule.Rate) == Mode.Off)
            {
                return false;
            }

            List<Planting> hold;
            if (!s_plants.TryGetValue(user, out hold))
            {
                s_plants[user] = hold = new List<Planting>();
            }

            // The interval in TimeSpan ticks, at least 0.01 s; the run length is at least 2
            // plants.
            long gap = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * TimeSpan.TicksPerSecond);
            int burst = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);

            // Earlier plants within one interval of the new one, together with the new one (index
            // -1), sorted by plant time.
            List<KeyValuePair<long, int>> times = new List<KeyValuePair<long, int>>();
            for (int i = 0; i < hold.Count; i++)
            {
                if (Math.Abs(hold[i].ticks - planted) <= gap)
                {
                    times.Add(new KeyValuePair<long, int>(hold[i].ticks, i));
                }
            }
            times.Add(new KeyValuePair<long, int>(planted, -1));
            times.Sort((a, b) => a.Key.CompareTo(b.Key));

            bool[] bursty = new bool[times.Count];
            bool found = false;

            // A window of burst plants in a row whose first and last are no more than an interval
            // apart marks them all. With 3 plants and 0.2 s, earlier plants at 0 and 0.1 s and a
            // new one at 0.15 s span 0.15 s, so all three are marked.
            for (int start = 0; start + burst <= times.Count; start++)
            {
                if (times[start + burst - 1].Key - times[start].Key <= gap)
                {
                    for (int i = start; i < start + burst; i++)
                    {
                        bursty[i] = true;
                    }
                }
            }

            // A finding only when the new plant itself is in a marked window; runs among earlier
            // plants alone were dealt with when they came.
            for (int i = 0; i < times.Count; i++)
            {
                if (times[i].Value == -1 && bursty[i])
                {
                    found = true;
                    break;
                }
            }

            // the earlier plants of the run are reported as well, each once
            if (found)
            {
                for (int i = 0; i < times.Count; i++)
                {
                    int index = times[i].Value;

                    // flagged marks the earlier plant, so it is reported once however many later
                    // plants share its run.
                    if (bursty[i] && index >= 0 && !hold[index].flagged)
                    {
                        Planting earlier = hold[index];
                        earlier.flagged = true;
                        hold[index] = earlier;

                        ZDO other = ZDOMan.instance.GetZDO(earlier.id);
                        if (other != null)
                        {
                            Hit(Rule.Rate, user, peer, other, info.name,
                                $"{burst} or more plants of the same player within {PluginConfiguration.Configuration.antiCheatMinInterval.Value:0.##} s (the game plants one in 0.4 s)",
                                other.GetPosition());
                        }
                    }
                }
            }

            // The new plant is kept as flagged when it was found, and the oldest is dropped past
            // PlantMemory.
            hold.Add(new Planting { ticks = planted, id = zdo.m_uid, flagged = found });
            if (hold.Count > PlantMemory)
            {
                hold.RemoveAt(0);
            }

            if (found)
            {
                Hit(Rule.Rate, user, peer, zdo, info.name,
                    $"{burst} or more plants of the same player within {PluginConfiguration.Configuration.antiCheatMinInterval.Value:0.##} s (the game plants one in 0.4 s)", pos);
            }
            return found;
        }

        /// <summary>
        /// Planting paid for with stamina is judged only when the setting is on and the Rate rule
        /// is not Off; the finalizer samples stamina only then.
        /// </summary>
        private static bool PaidPlanting()
        {
            return PluginConfiguration.Configuration.antiCheatPaidPlanting.Value && ModeOf(Rule.Rate) != Mode.Off;
        }

        // the character's stamina and the item in its right hand, kept when either changed
        private static void Sample(ZNetPeer peer)
        {
            // Only a game's own untampered character gives readings, so another game's data cannot
            // count as this one's stamina.
            if (peer.m_characterID.IsNone() || peer.m_characterID.UserID != peer.m_uid || CharacterTampered(peer))
            {
                return;
            }

            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null)
            {
                return;
            }

            float stamina = character.GetFloat(ZDOVars.s_stamina, -1f);
            // A missing stamina (-1) or NaN fails the test, as does anything above StaminaCap.
            if (!(stamina >= 0f) || stamina > StaminaCap)
            {
                return;
            }

            int right = character.GetInt(ZDOVars.s_rightItem, 0);
            long user = peer.m_uid;

            if (!s_stamina.TryGetValue(user, out List<Stamina> hold))
            {
                s_stamina[user] = hold = new List<Stamina>();
            }

            // A reading like the last, with the same item and stamina within 0.0005, is not kept,
            // so serials mark changes only.
            if (hold.Count > 0 && hold[hold.Count - 1].right == right && Mathf.Abs(hold[hold.Count - 1].value - stamina) < 0.0005f)
            {
                return;
            }

            // The serial starts at 1 for each game, since an absent entry reads as 0; 0 stays free
            // to mean "no reading".
            s_serial.TryGetValue(user, out long next);
            s_serial[user] = next += 1;

            hold.Add(new Stamina { serial = next, at = Time.time, value = stamina, right = right });
            while (hold.Count > 2 && Time.time - hold[1].at > StaminaMemorySeconds)
            {
                hold.RemoveAt(0);
            }
        }

        // how many of a chain's plants the stamina of the character paid for, from the sample current
        // when the first plant was put down until a little after the last one
        private static Payment PaidFor(long user, Chain chain)
        {
            // cost is PlantStamina, at least 0.1, times the game's stamina rate, at least 0; a
            // rate of 0 makes every plant paid.
            Payment payment = new Payment
            {
                cost = Mathf.Max(0.1f, PluginConfiguration.Configuration.antiCheatPlantStamina.Value) * Mathf.Max(0f, Game.m_staminaRate)
            };

            if (!s_stamina.TryGetValue(user, out List<Stamina> samples) || samples.Count == 0)
            {
                payment.why = "the server has seen no stamina of the character";
                return payment;
            }

            // The reading current at the chain's first plant is the last one whose serial is not
            // above the chain's sample.
            int first = -1;
            for (int i = 0; i < samples.Count; i++)
            {
                if (samples[i].serial <= chain.sample)
                {
                    first = i;
                }
            }

            // With a sample but no reading that old left, trimming removed it, and the oldest kept
            // reading stands in.
            if (first < 0)
            {
                if (chain.sample == 0)
                {
                    payment.why = "the server had seen no stamina of the character before the plants";
                    return payment;
                }
                first = 0;
            }

            // The cultivator must be in the right hand at that first reading; otherwise nothing is
            // paid.
            if (samples[first].right != s_cultivator)
            {
                payment.why = "the cultivator is not in the player's hand";
                return payment;
            }

            payment.before = samples[first].value;
            float spent = 0f;
            float lowest = samples[first].value;
            float highest = samples[first].value;
            bool fell = false;

            // Every drop between readings, up to half a second after the last plant, adds to
            // spent, and rises add nothing. highest follows the stamina only until its first drop.
            for (int i = first + 1; i < samples.Count && samples[i].at <= chain.lastAt + PaidSeconds; i++)
            {
                spent += Mathf.Max(0f, samples[i - 1].value - samples[i].value);
                lowest = Mathf.Min(lowest, samples[i].value);
                fell |= samples[i].value < samples[i - 1].value;
                if (!fell)
                {
                    highest = Mathf.Max(highest, samples[i].value);
                }
            }

            spent = Mathf.Min(spent, samples[first].value + RegenAllowance);
            payment.credit = spent;
            // Plants paid are spent over cost, rounded down, at most the chain's count. With cost
            // 5, a count of 10 and readings 100, 90, 80, 75, spent is 25 and 5 plants are paid.
            payment.paid = payment.cost <= 0.0005f || spent / payment.cost + 0.001f >= chain.count
                ? chain.count : Mathf.FloorToInt(spent / payment.cost + 0.001f);

            // a character that ran its stamina down to nothing planted until it could not go on
            if (payment.paid < chain.count && payment.cost > 0.0005f && lowest <= ExhaustedStamina && spent >= payment.cost && highest > PressStamina)
            {
                // Running stamina down to 0.05 or less after holding more than 5, having spent at
                // least one plant's cost, pays for the whole chain.
                payment.paid = chain.count;
                payment.why = null;
            }
            return payment;
        }

        // plants grouped by their timestamps; a group that is too fast is let through as far as the
        // stamina of the character paid for it
        private static bool Group(Born born, long user, ZNetPeer peer, ZDO zdo, Info info, long planted, Vector3 pos)
        {
            if (ModeOf(Rule.Rate) == Mode.Off)
            {
                return false;
            }

            long gap = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * TimeSpan.TicksPerSecond);
            int burst = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);

            if (!s_chains.TryGetValue(user, out List<Chain> chains))
            {
                s_chains[user] = chains = new List<Chain>();
            }

            Chain chain = null;
            // The newest chain that is still live is joined: its last plant arrived at most 5 s
            // before, and either this plant's time is within an interval of its last, or the chain
            // is already too fast and its last plant came at most 1 s before.
            for (int i = chains.Count - 1; i >= 0 && chain == null; i--)
            {
                if (born.at - chains[i].lastAt <= StaleSeconds
                    && (Math.Abs((double)planted - chains[i].lastTicks) <= gap || (chains[i].bursty && born.at - chains[i].lastAt <= ContinueSeconds)))
                {
                    chain = chains[i];
                }
            }

            if (chain == null)
            {
                // A new chain remembers the stamina reading current when this plant arrived.
                chain = new Chain { sample = born.sample, firstTicks = planted, lastTicks = planted };
                chains.Add(chain);
                if (chains.Count > MaxChains)
                {
                    chains.RemoveAt(0);
                }
            }

            chain.count++;
            chain.lastTicks = Math.Max(chain.lastTicks, planted);
            chain.lastAt = Mathf.Max(chain.lastAt, born.at);
            if (chain.ids.Count < ChainIds)
            {
                chain.ids.Add(zdo.m_uid);
            }

            if (!chain.bursty)
            {
                // Plant times can arrive out of order, so each is inserted at its place;
                // BinarySearch gives the complement of the insert index when the time is not
                // present.
                int at = chain.times.BinarySearch(planted);
                chain.times.Insert(at < 0 ? ~at : at, planted);
                if (chain.times.Count > PlantMemory)
                {
                    chain.times.RemoveAt(0);
                }

                // The same window test as Faster's; once true the chain stays too fast and
                // s_groups counts it once.
                for (int start = 0; start + burst <= chain.times.Count && !chain.bursty; start++)
                {
                    chain.bursty = (double)chain.times[start + burst - 1] - chain.times[start] <= gap;
                }

                if (chain.bursty)
                {
                    s_groups++;
                }
            }

            // A chain that is not too fast, or a character written by another game, gives no
            // finding.
            if (!chain.bursty || CharacterTampered(peer))
            {
                return false;
            }

            Payment payment = PaidFor(user, chain);
            string why = payment.why ?? $"the stamina of the character went down by {payment.credit:0.#} (from {payment.before:0.#}) where the game takes {payment.cost:0.##} for each plant";

            // One line per chain, and at most one for the game every five seconds.
            if (!chain.logged && Rate("paid" + user, 5f))
            {
                chain.logged = true;
                Write($"{WhoIs(user, peer)}: a group of {chain.count} or more plants, each within {PluginConfiguration.Configuration.antiCheatMinInterval.Value:0.##} s of the one before " +
                    $"({info.name} at {At(pos)}): {why}; {Mathf.Min(payment.paid, chain.count)} of {chain.count} paid for so far{(payment.paid >= chain.count ? ": let through" : "")}");
            }

            string detail = $"a group of {chain.count} plants, each within {PluginConfiguration.Configuration.antiCheatMinInterval.Value:0.##} s of the one before " +
                $"(the game plants one in 0.4 s), and not paid for as the game does: {why}";

            bool hit = false;
            // The chain's ids that were not dealt with yet, by their place: those below
            // payment.paid are let through as paid, the rest reported. Paid rises as stamina
            // readings come, so a later plant can be paid for where an earlier one was not.
            for (int i = chain.dealt; i < chain.ids.Count; i++)
            {
                if (i < payment.paid)
                {
                    s_paidPlants++;
                }
                else
                {
                    ZDO other = ZDOMan.instance.GetZDO(chain.ids[i]);
                    if (other != null)
                    {
                        Hit(Rule.Rate, user, peer, other, info.name, detail, other.GetPosition());
                    }
                    if (chain.ids[i] == zdo.m_uid)
                    {
                        hit = true;
                    }
                }
            }
            // Each id is let through or reported once; later calls start past it.
            chain.dealt = chain.ids.Count;

            // a plant past the ids the chain keeps is judged on its own
            if (chain.count > chain.ids.Count)
            {
                if (chain.count - 1 >= payment.paid)
                {
                    Hit(Rule.Rate, user, peer, zdo, info.name, detail, pos);
                    hit = true;
                }
                else
                {
                    s_paidPlants++;
                }
            }
            // True only when the plant being judged was itself reported, so JudgePiece stops for
            // it.
            return hit;
        }

        /// <summary>
        /// Arrival times of a game's non-plant pieces over the last three seconds; as many as
        /// BurstPieces (at least 2) is a finding, at most once in ten seconds for each game.
        /// </summary>
        private static void Burst(long user, ZNetPeer peer, ZDO zdo, Info info, float at, Vector3 pos)
        {
            if (ModeOf(Rule.Burst) == Mode.Off)
            {
                return;
            }

            if (!s_bursts.TryGetValue(user, out Queue<float> times))
            {
                s_bursts[user] = times = new Queue<float>();
            }

            times.Enqueue(at);
            while (times.Count > 0 && at - times.Peek() > 3f)
            {
                times.Dequeue();
            }

            int limit = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatBurstPieces.Value);
            if (times.Count >= limit && Rate("burst" + user, 10f))
            {
                Hit(Rule.Burst, user, peer, zdo, info.name, $"{times.Count} pieces in 3 s (the game places one in 0.4 s)", pos);
            }
        }

        private static void ReadDrop(ZDO zdo, out int stack, out int quality, out float durability, out bool cheated)
        {
            // the item record, when there is one, wins over the separate fields
            stack = zdo.GetInt(ZDOVars.s_stack, 1);
            quality = zdo.GetInt(ZDOVars.s_quality, 1);
            durability = zdo.GetFloat(ZDOVars.s_durability, 0f);
            cheated = false;
            // The record starts with a version byte, so it is read only when longer than two
            // bytes; a record that fails to load leaves the separate fields' values.
            byte[] packed = zdo.GetByteArray(ZDOVars.s_itemData);
            if (packed != null && packed.Length > 2)
            {
                try
                {
                    ZPackage package = new ZPackage(packed);
                    Version.Item version = (Version.Item)package.ReadByte();
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    ItemDrop.ItemData.Load(package, item, version);
                    stack = item.m_stack;
                    quality = item.m_quality;
                    durability = item.m_durability;
                    cheated = item.m_cheated;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The first problem found, in the order stack, quality, durability, or null when there is
        /// none.
        /// </summary>
        private static string TooMuch(Info info, int stack, int quality, float durability)
        {
            if (stack > info.maxStack)
            {
                return $"stack of {stack}, the most the item can have is {info.maxStack}";
            }
            int singleMax = PluginConfiguration.Configuration.antiCheatMaxQuality.Value;
            // Quality may reach the larger of the item's own maximum and MaxQuality; a MaxQuality
            // of 0 or less turns the quality check off.
            if (singleMax > 0 && quality > Mathf.Max(info.maxQuality, singleMax))
            {
                return $"quality {quality}, more than MaxQuality {singleMax}";
            }
            // Durability may go 1 % and one point over the maximum at that quality; with a maximum
            // of 200, 203.1 is a finding.
            if (info.data.m_shared.m_useDurability && durability > info.data.GetMaxDurability(Mathf.Max(1, quality)) * 1.01f + 1f)
            {
                return $"durability {durability:0}, the most it can have is {info.data.GetMaxDurability(Mathf.Max(1, quality)):0}";
            }
            return null;
        }

        /// <summary>
        /// Loose items with no creator; the cheat mark is reported only when nothing is too much.
        /// </summary>
        private static void JudgeItem(ZDO zdo, ZNetPeer peer, long user, Info info, Vector3 pos)
        {
            if (ModeOf(Rule.Items) == Mode.Off)
            {
                return;
            }
            ReadDrop(zdo, out int stack, out int quality, out float durability, out bool cheated);
            string trouble = TooMuch(info, stack, quality, durability);
            if (trouble != null)
            {
                Hit(Rule.Items, user, peer, zdo, info.name, trouble, pos);
            }
            else if (cheated)
            {
                Hit(Rule.CheatObject, user, peer, zdo, info.name, "the item carries the game's mark for cheating", pos);
            }
        }

        /// <summary>
        /// The name CharacterGuard knows for the player id, else "character" and the id.
        /// </summary>
        private static string NameOfCharacter(long id)
        {
            return CharacterGuard.NameOfCharacter(id) ?? $"character {id}";
        }

        /// <summary>
        /// The one place findings are acted on and logged. Under LogOnly the action is Log, so
        /// nothing is removed or kicked.
        /// </summary>
        private static void Hit(Rule rule, long user, ZNetPeer peer, ZDO zdo, string prefab, string detail, Vector3 pos)
        {
            Mode mode = ModeOf(rule);
            if (mode == Mode.Off)
            {
                return;
            }

            s_hits[(int)rule]++;
            Action action = mode == Mode.On ? (Action)PluginConfiguration.Configuration.antiCheatAction.Value : Action.Log;
            List<string> done = new List<string>();

            // Only revertible rules, and only when the finding carries an object.
            if (action >= Action.Revert && zdo != null && Revertible(rule))
            {
                Revert(zdo);
                s_reverted++;
                done.Add("taken away");
            }

            // Kicks need a connected game, and none are scheduled while s_noBlame is set.
            if (action == Action.Kick && peer != null && !s_noBlame)
            {
                // With SoftStrikes 2, the first incident gives strike 1 and a warning; a finding
                // 20 s later gives strike 2 and a kick. Findings within 15 s of a strike add none.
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
                {
                    done.Add("already being kicked");
                }
            }

            string outcome = mode == Mode.LogOnly ? "LogOnly: let through"
                : action == Action.Log ? "only logged (Action Log)"
                : done.Count > 0 ? string.Join(", ", done) : "nothing to take away";
            string who = WhoIs(user, peer);
            string line = $"{who}: {s_labels[(int)rule]}: {prefab} at {At(pos)}: {detail}";
            // Findings are grouped by game and rule; the first is written at once, later ones only
            // raise the count until Flush writes the summary.
            string key = user + "|" + (int)rule;

            if (s_tallies.TryGetValue(key, out Tally tally))
            {
                tally.count++;
                tally.outcome = outcome;
                return;
            }

            s_tallies[key] = new Tally { since = Time.time, count = 0, who = who, label = s_labels[(int)rule], outcome = outcome };
            Write(line + "; " + outcome);
        }

        // strikes of the last ten minutes, at most one in each incident
        private static int Strike(long user)
        {
            // Strikes older than ten minutes are dropped; a new one is added only 15 s or more
            // after the last. The count that is left is returned.
            if (!s_strikes.TryGetValue(user, out List<float> strikes))
            {
                s_strikes[user] = strikes = new List<float>();
            }

            strikes.RemoveAll(t => Time.time - t > 600f);
            if (strikes.Count == 0 || Time.time - strikes[strikes.Count - 1] >= IncidentSeconds)
            {
                strikes.Add(Time.time);
            }
            return strikes.Count;
        }

        private static void Warn(ZNetPeer peer, long user, Rule rule)
        {
            // {0} in the configured message becomes the rule's reason; an empty message shows
            // nothing, and a game is shown one at most every three seconds.
            string message = (PluginConfiguration.Configuration.antiCheatWarnMessage.Value ?? "").Replace("{0}", s_labels[(int)rule]);
            if (message.Length > 0 && Rate("warn" + user, 3f))
            {
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, message);
            }
        }

        private static bool BeingKicked(long user)
        {
            return s_kickAt.ContainsKey(user) || (s_kicked.TryGetValue(user, out float at) && Time.time - at < KickMemorySeconds);
        }

        // at most 120 lines a minute
        private static void Write(string text)
        {
            // The minute starts at the first line after the last minute ended; the number held
            // back is reported then, not when the minute ends.
            if (Time.time - s_writeWindow > 60f)
            {
                if (s_writeSuppressed > 0)
                {
                    string note = $"{s_writeSuppressed} more line(s) in the last minute were not written";
                    logger.LogWarning("Anti-cheat: " + note);
                    GuardLog.Write("AntiCheat: " + note);
                }
                s_writeWindow = Time.time;
                s_writeCount = 0;
                s_writeSuppressed = 0;
            }

            // Lines past the 120th in the minute are counted, not written.
            if (++s_writeCount > 120)
            {
                s_writeSuppressed++;
                return;
            }

            logger.LogWarning("Anti-cheat: " + text);
            GuardLog.Write("AntiCheat: " + text);
        }

        private static void Flush(bool all)
        {
            if (s_tallies.Count == 0)
            {
                return;
            }

            // A tally is ended ten seconds after its first finding, or at once with all; a summary
            // line is written only when there were more findings after the first.
            foreach (string key in s_tallies.Keys.ToList())
            {
                Tally tally = s_tallies[key];
                if (all || Time.time - tally.since >= 10f)
                {
                    s_tallies.Remove(key);
                    if (tally.count > 0)
                    {
                        Write($"{tally.who}: {tally.label}: and {tally.count} more in the last {Time.time - tally.since:0} s; {tally.outcome}");
                    }
                }
            }
        }

        private static void Revert(ZDO zdo)
        {
            // The server takes ownership before destroying the object. A loaded instance is
            // destroyed through ZNetScene, which also removes it from the scene; otherwise only
            // the object's data is destroyed.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // the kick follows once the player has had time to read why
        private static void Schedule(ZNetPeer peer, long user, string why)
        {
            // {0} becomes the reason; the kick is due after the longer of six seconds and the time
            // PlayerMessages.Show returns for the message, or after six seconds when no message is
            // set.
            string message = (PluginConfiguration.Configuration.antiCheatMessage.Value ?? "").Replace("{0}", why);
            float shown = message.Length > 0 ? PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, message) : 0f;
            s_kickAt[user] = Time.time + Mathf.Max(KickDelaySeconds, shown);
        }

        private static void RunKicks()
        {
            if (s_kickAt.Count == 0)
            {
                return;
            }

            // Due kicks are removed and recorded in s_kicked even when the game has already left;
            // the counter counts them all.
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

        // the stored world, looked through for what players have built
        private static List<Found> Sweep(Dictionary<long, int> plantRates, Dictionary<long, int> plants)
        {
            // Every object with a prefab in ZDOMan: those without a creator get only the item
            // check, and the rest are checked against the build tables, biomes and dungeons. Plant
            // times are collected by creator, which is a player id, not a session.
            List<Found> found = new List<Found>();
            Dictionary<long, List<long>> planted = new Dictionary<long, List<long>>();

            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int hash = zdo.GetPrefab();
                if (hash == 0)
                {
                    continue;
                }

                long creator = zdo.GetLong(ZDOVars.s_creator, 0);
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
                }
                else if (!info.buildable)
                {
                    found.Add(new Found { id = zdo.m_uid, rule = Rule.NotBuildable, prefab = info.name, pos = pos, creator = creator, detail = info.piece ? "in no build table" : "not a piece, yet it has a creator" });
                }
                else
                {
                    if (info.container)
                    {
                        ChestInfo(zdo, info, creator, found);
                    }

                    // Biome findings come from the heightmap's biome, or from the generator's when
                    // no heightmap gives one; like dungeon findings, they are only reported.
                    if (info.onlyInBiome != Heightmap.Biome.None)
                    {
                        Heightmap.Biome biome = Heightmap.FindBiome(pos);
                        if (biome == Heightmap.Biome.None)
                        {
                            biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
                        }
                        if ((biome & info.onlyInBiome) == Heightmap.Biome.None)
                        {
                            found.Add(new Found { id = zdo.m_uid, rule = Rule.Biome, prefab = info.name, pos = pos, creator = creator, reportOnly = true, detail = $"belongs to {info.onlyInBiome}, this is {biome}" });
                        }
                    }

                    if (!info.allowedInDungeons && Character.InInterior(pos) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
                    {
                        found.Add(new Found { id = zdo.m_uid, rule = Rule.Dungeon, prefab = info.name, pos = pos, creator = creator, reportOnly = true, detail = "may not be built in a dungeon" });
                    }

                    if (info.plant)
                    {
                        long time = zdo.GetLong(ZDOVars.s_plantTime, 0);
                        if (time != 0)
                        {
                            if (!planted.TryGetValue(creator, out List<long> times))
                            {
                                planted[creator] = times = new List<long>();
                            }
                            times.Add(time);
                        }
                    }
                }
            }

            long gap = (long)(Mathf.Max(0.01f, PluginConfiguration.Configuration.antiCheatMinInterval.Value) * TimeSpan.TicksPerSecond);
            int burst = Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value);

            // Per creator, the plants sorted by time and the same window test as Faster's.
            // plantRates gets how many plants were in a too-fast window, plants the total; neither
            // leads to a removal.
            foreach (KeyValuePair<long, List<long>> pair in planted)
            {
                pair.Value.Sort();
                bool[] bursty = new bool[pair.Value.Count];
                for (int start = 0; start + burst <= pair.Value.Count; start++)
                {
                    if (pair.Value[start + burst - 1] - pair.Value[start] <= gap)
                    {
                        for (int i = start; i < start + burst; i++)
                        {
                            bursty[i] = true;
                        }
                    }
                }
                plants[pair.Key] = pair.Value.Count;
                plantRates[pair.Key] = bursty.Count(m => m);
            }

            return found;
        }

        /// <summary>
        /// A loose item whose stack, quality or durability is too much; its creator is 0, so Takes
        /// lets revert remove it.
        /// </summary>
        private static void ItemInfo(ZDO zdo, int hash, List<Found> found)
        {
            Info info = InfoOf(hash);
            if (info == null || !info.item)
            {
                return;
            }

            ReadDrop(zdo, out int stack, out int quality, out float durability, out bool cheated);
            string trouble = TooMuch(info, stack, quality, durability);
            if (trouble != null)
            {
                found.Add(new Found { id = zdo.m_uid, rule = Rule.Items, prefab = info.name, pos = zdo.GetPosition(), creator = 0, detail = trouble });
            }
        }

        /// <summary>
        /// A chest's contents read as an int version, a ushort count and that many items; older
        /// versions are skipped. The first item that is too much reports the chest once, only
        /// reported, and a read that fails reports nothing.
        /// </summary>
        private static void ChestInfo(ZDO zdo, Info info, long creator, List<Found> found)
        {
            byte[] packed = zdo.GetByteArray(ZDOVars.s_items);
            if (packed == null || packed.Length < 8)
            {
                return;
            }

            try
            {
                ZPackage package = new ZPackage(packed);
                Version.Item version = (Version.Item)package.ReadInt();
                if ((int)version < 108)
                {
                    return;
                }

                int count = package.ReadUShort();
                for (int i = 0; i < count; i++)
                {
                    (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, version);
                    Info held = InfoOf(prefab);
                    if (held != null && held.item)
                    {
                        string trouble = TooMuch(held, item.m_stack, item.m_quality, item.m_durability);
                        if (trouble != null)
                        {
                            found.Add(new Found { id = zdo.m_uid, rule = Rule.Items, prefab = info.name, pos = zdo.GetPosition(), creator = creator, reportOnly = true, detail = "holds " + held.name + ": " + trouble });
                            return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removal needs a revertible rule in mode On, not only reported, and not an unknown
        /// prefab. A creator that CharacterGuard maps to an admin account is spared, as is one it
        /// does not know unless "all" is given.
        /// </summary>
        private static bool Takes(Found found, bool all, out string why)
        {
            why = null;
            if (found.reportOnly || ModeOf(found.rule) != Mode.On || !Revertible(found.rule) || found.rule == Rule.UnknownPrefab)
            {
                why = "only reported";
                return false;
            }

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

        public static string Console(string[] words)
        {
            if (!PluginConfiguration.Configuration.antiCheatEnabled.Value)
            {
                return "the anti-cheat is off ([AntiCheat] Enabled)";
            }

            // words[0] is the command itself; with no second word the status is shown.
            string verb = words.Length > 1 ? words[1].ToLowerInvariant() : "status";

            if (verb == "status")
            {
                StringBuilder status = new StringBuilder();
                status.Append($"anti-cheat: action {PluginConfiguration.Configuration.antiCheatAction.Value}, " +
                    $"admins {(PluginConfiguration.Configuration.antiCheatExemptAdmins.Value ? "exempt" : "held to it as well")}" +
                    $"{(s_fed ? "" : "; NOT RUNNING: no player's game has sent object data since the start (or [AntiCheat] Enabled was off at the start and the patches were not applied)")}; ");
                status.Append($"{s_judged} objects of players' games judged, {s_born.Count} waiting, {s_reverted} taken away, {s_kicks} kick(s), " +
                    $"{s_unattributed} from a game that had left, {s_blank} that never got their data, {s_dropped} not looked at (queue full)\n");
                if (PaidPlanting())
                {
                    status.Append($"paid planting: {s_groups} group(s) of plants since the start, {s_paidPlants} plant(s) in them let through as paid for\n");
                }
                foreach (Rule rule in Enum.GetValues(typeof(Rule)))
                {
                    status.Append($"  {s_names[(int)rule],-16} {ModeOf(rule),-8} {s_hits[(int)rule],5} finding(s)  {s_labels[(int)rule]}\n");
                }
                status.Append("`anticheat scan` looks through the stored world, `anticheat revert` takes away what it finds that no tool of the game makes");
                return status.ToString();
            }

            if (verb != "scan" && verb != "revert")
            {
                return "usage: anticheat [status | scan | revert [all]]";
            }

            bool all = words.Length > 2 && words[2].ToLowerInvariant() == "all";
            // Builds the build tables before the sweep, so their log line comes first and InfoOf
            // has them.
            Buildable();

            Dictionary<long, int> plantRates = new Dictionary<long, int>();
            Dictionary<long, int> plants = new Dictionary<long, int>();
            Stopwatch spent = Stopwatch.StartNew();
            List<Found> found = Sweep(plantRates, plants);

            StringBuilder text = new StringBuilder();
            text.Append($"anti-cheat scan of {ZDOMan.instance.m_objectsByID.Count} objects in {spent.ElapsedMilliseconds} ms: {found.Count} finding(s)\n");

            int taken = 0;
            int left = 0;

            foreach (IGrouping<Rule, Found> group in found.GroupBy(f => f.rule))
            {
                int count = group.Count();
                text.Append($"  {s_names[(int)group.Key]}: {count} ({s_labels[(int)group.Key]}), mode {ModeOf(group.Key)}\n");
                // Only the first 30 findings of each rule are listed, though revert below goes
                // through every finding.
                foreach (Found finding in group.Take(30))
                {
                    bool takes = Takes(finding, all, out string why);
                    text.Append("    " + finding.prefab + " at " + At(finding.pos) + " by "
                        + (finding.creator != 0 ? NameOfCharacter(finding.creator) : "nobody") + ": " + finding.detail
                        + (takes ? (verb == "revert" ? " -> taken away" : " (revert takes it away)") : " [" + why + "]") + "\n");
                }
                if (count > 30)
                {
                    text.Append($"    ... and {count - 30} more\n");
                }
            }

            if (verb == "revert")
            {
                foreach (Found finding in found)
                {
                    if (!Takes(finding, all, out string why))
                    {
                        left++;
                        continue;
                    }

                    // An object gone since the sweep is skipped and counted neither way.
                    ZDO zdo = ZDOMan.instance.GetZDO(finding.id);
                    if (zdo == null)
                    {
                        continue;
                    }

                    try
                    {
                        Revert(zdo);
                        taken++;
                        GuardLog.Write("AntiCheat: scan: " + finding.prefab + " at " + At(finding.pos) + " by " + NameOfCharacter(finding.creator)
                            + ": " + s_labels[(int)finding.rule] + ": " + finding.detail + "; taken away");
                    }
                    catch (Exception ex)
                    {
                        Fault(ex);
                        left++;
                    }
                }
                text.Append($"taken away: {taken}; left as they are: {left} (only reported, an admin's, a maker the character guard does not know, a chest's contents, an object the game does not have)\n");
            }

            int listed = 0;
            // Players by how many plants were in too-fast windows, most first; the header is
            // written before the first player with any.
            foreach (KeyValuePair<long, int> rate in plantRates.OrderByDescending(k => k.Value))
            {
                if (rate.Value == 0)
                {
                    continue;
                }
                if (listed++ == 0)
                {
                    text.Append($"plants put down {Mathf.Max(2, PluginConfiguration.Configuration.antiCheatRatePlants.Value)} or more within " +
                        $"{PluginConfiguration.Configuration.antiCheatMinInterval.Value:0.##} s by the same player (the game plants one in 0.4 s; they are crops of the game, not taken away):\n");
                }
                text.Append($"    {NameOfCharacter(rate.Key)}: {rate.Value} of {plants[rate.Key]} plants\n");
            }

            return text.ToString().TrimEnd('\n');
        }

        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        public static class ZDOMan_CreateNewZDO_Patch
        {
            // Objects created outside a player's object data message, the server's own among them,
            // are not queued.
            static void Postfix(ZDOID uid)
            {
                // only objects created while a player's object data is taken in
                if (s_sender == null)
                {
                    return;
                }

                try { Arrived(uid); }
                catch (Exception ex) { Fault(ex); }
            }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize", new[] { typeof(ZPackage) })]
        public static class ZDO_Deserialize_Patch
        {
            // Runs for each object applied while a player's object data message is taken in;
            // nothing is done otherwise.
            static void Postfix(ZDO __instance)
            {
                ZNetPeer peer = s_sender;

                if (peer == null)
                {
                    return;
                }

                try
                {
                    // a player character whose id is not the sending peer's was written as though it
                    // belonged to another peer
                    if (__instance.GetPrefab() == s_playerPrefab && __instance.m_uid.UserID != peer.m_uid)
                    {
                        s_characterTampered[__instance.m_uid] = Time.time;

                        if (s_characterWrites.Count < 200)
                        {
                            s_characterWrites.Enqueue(new KeyValuePair<long, ZDOID>(peer.m_uid, __instance.m_uid));
                        }
                    }

                    // an object still waiting to be judged, written by a peer other than the one that made it
                    if (s_pending.Count > 0 && s_pending.TryGetValue(__instance.m_uid, out long sender) && sender != peer.m_uid)
                    {
                        s_tampered.Add(__instance.m_uid);
                    }
                }
                catch (Exception ex) { Fault(ex); }
            }
        }
    }
}
