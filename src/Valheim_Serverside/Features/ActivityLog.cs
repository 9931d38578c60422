/*
 * Records player and creature activity on a game server and appends it, one JSON object per line,
 * to one file per UTC day in a folder beside the world save. Tick is called from outside; it
 * starts logging lazily through Ready and then polls every second. Each poll opens and closes
 * sessions as peers come and go, samples every player's character data for spawns, equipment,
 * deaths, jumps and movement, and closes creature damage tracks. Harmony patches supply the rest
 * from routed damage calls, incoming object data, object destruction and server-side damage, and
 * they share static fields that name the peer whose packet is being applied. Every event is built
 * in one shared StringBuilder between Begin and End, queued with its day and a byte count against
 * the daily cap, and written by Flush on each poll, world save, quit and shutdown.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Valheim_Serverside;
using Valheim_Serverside.PluginConfiguration;

namespace Valheim_Serverside.Features;

// Per-player sessions, positions, equipment, builds, pickups and combat, written as daily
// JSON-lines files under the world's save folder and pruned by day.
public class ActivityLog : FeaturesLib.IFeature
{
    /// <summary>
    /// Hash of the damage call's method name; the routed-call prefix compares the method hash read
    /// from each packet with it to pick out damage calls.
    /// </summary>
    private static readonly int s_rpcDamage = "RPC_Damage".GetStableHashCode();
    // Culture-invariant formatting: a comma decimal would shift multi-field rows.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Day files only, so the configured directory can never delete anything else.
    private static readonly Regex s_fileName = new Regex(@"^\d{4}-\d{2}-\d{2}\.jsonl$", RegexOptions.Compiled);
    /// <summary>
    /// UTF-8 without a byte-order mark, used both to write and to count cap bytes, so the count
    /// matches the bytes on disk and appending to an existing day file never inserts a mark
    /// mid-file.
    /// </summary>
    private static readonly UTF8Encoding s_utf8 = new UTF8Encoding(false);
    // Event assembly reuses one StringBuilder: the serialiser formats tens of fields per sample.
    private static readonly StringBuilder s_b = new StringBuilder(512);
    /// <summary>
    /// s_buf and s_bufDay are parallel lists: index i of each holds one finished line and the UTC
    /// day it belongs to. Queue adds to both and Flush clears both, so they must always change
    /// together.
    /// </summary>
    private static readonly List<string> s_buf = new List<string>();
    private static readonly List<string> s_bufDay = new List<string>();
    /// <summary>
    /// Caches of JSON-ready values keyed by prefab or item hash: a quoted, escaped name, or a bare
    /// number when the name is unknown. Callers append them with Raw and never quote them again.
    /// </summary>
    private static readonly Dictionary<int, string> s_prefabJson = new Dictionary<int, string>();
    private static readonly Dictionary<int, string> s_itemJson = new Dictionary<int, string>();
    /// <summary>
    /// One session per connected peer that has a player name. Leave is the only place an entry is
    /// removed, so a second Leave for the same peer finds nothing and writes nothing.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, Session> s_sessions = new Dictionary<ZNetPeer, Session>();
    /// <summary>
    /// Scratch collections reused on every poll; s_gone also lets sessions be removed after, not
    /// during, enumeration of s_sessions.
    /// </summary>
    private static readonly List<ZNetPeer> s_gone = new List<ZNetPeer>();
    private static readonly HashSet<ZNetPeer> s_present = new HashSet<ZNetPeer>();
    /// <summary>
    /// Seven equipment keys in the same order as s_equipKeys and Session.equip; index 0 is the
    /// right hand and 1 the left, which the position sample reads directly.
    /// </summary>
    private static readonly int[] s_equipVars = new int[]
    {
        ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_chestItem, ZDOVars.s_legItem,
        ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem
    };
    private static readonly string[] s_equipKeys = new string[] { "r", "l", "chest", "legs", "helmet", "shoulder", "utility" };
    /// <summary>
    /// Prefab keys whose aggregation window is due, collected first because a Dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private static readonly List<int> s_done = new List<int>();
    /// <summary>
    /// Creatures that have lost health, keyed by their object id, until Mobs sees them gone or
    /// forgotten; Dropped keeps the count at most MaxTracked.
    /// </summary>
    private static readonly Dictionary<ZDOID, Track> s_tracked = new Dictionary<ZDOID, Track>();
    private static readonly List<ZDOID> s_ended = new List<ZDOID>();
    /// <summary>
    /// Result list for HasRagdoll's sector search, emptied after every use so it holds no object
    /// references between polls.
    /// </summary>
    private static readonly List<ZDO> s_found = new List<ZDO>();

    /// <summary>
    /// Answers the feature interface from the config switch alone; Tick, Guard and every patch also
    /// read the switch directly, so they do nothing while it is off.
    /// </summary>
    public bool FeatureEnabled()
    {
        return Configuration.activityLogEnabled.Value;
    }

    /// <summary>
    /// Count of caught exceptions; Fault logs only the first 20, so a fault that repeats on every
    /// poll cannot flood the server log.
    /// </summary>
    private static int s_errors;
    /// <summary>
    /// Creature data read from the prefab by BuildSets: its name, its base health, used when an
    /// object has no health keys, and its boss flag.
    /// </summary>
    private sealed class CreatureInfo { public string name; public float health; public bool boss; }
    /// <summary>
    /// One aggregation window for one prefab: n counts events, own counts removed pieces whose
    /// creator was this player, items sums pickup stack sizes, and pos and since come from the
    /// first event only.
    /// </summary>
    private sealed class Agg { public int n; public int own; public int items; public Vector3 pos; public float since; }

    /// <summary>
    /// State for one peer across polls. charId ties the sample fields to one character, and a
    /// change of it is handled as a spawn. lastPos and lastT hold the previous sample, the win
    /// fields build the current position window, and the w fields keep what the last written pos
    /// line held so idle windows can be skipped.
    /// </summary>
    private sealed class Session
    {
        public ZNetPeer peer;
        public ZDOID charId = ZDOID.None;
        /// <summary>
        /// Stays 0 until the character's data carries a player id; Who writes 0 as null.
        /// </summary>
        public long pid;
        public float joined;
        public bool sampled;
        public bool dead;
        public bool equipKnown;
        /// <summary>
        /// NaN until a health value has been read, then the last known health, which the died line
        /// reports.
        /// </summary>
        public float hp = float.NaN;
        public readonly int[] equip = new int[7];
        public Vector3 lastPos;
        public float lastT;
        public float winT0;
        public float winDist;
        public float winMax;
        /// <summary>
        /// False until the first pos line of the current character, so the first window after a
        /// spawn is always written.
        /// </summary>
        public bool wrote;
        public Vector3 wPos;
        public float wHp;
        public float wSt;
        public float wAt;
        public int wR;
        public int wL;
        public readonly Dictionary<int, Agg> build = new Dictionary<int, Agg>();
        public readonly Dictionary<int, Agg> unbuild = new Dictionary<int, Agg>();
        public readonly Dictionary<int, Agg> pickup = new Dictionary<int, Agg>();
    }

    /// <summary>
    /// Set once by Ready; Stop, Guard and several patches do nothing until it is true.
    /// </summary>
    private static bool s_started;
    private static bool s_quitHooked;
    /// <summary>
    /// Time.time before which Tick returns at once; each poll moves it PollSeconds ahead.
    /// </summary>
    private static float s_next;
    /// <summary>
    /// Null until Ready, so Flush keeps lines buffered until the world is known.
    /// </summary>
    private static string s_dir;
    /// <summary>
    /// The UTC day of the last retention run; Poll runs Retention again when the day string
    /// changes.
    /// </summary>
    private static string s_today;
    /// <summary>
    /// Event name of the line being built, kept by Begin so End can hand it to Queue for the cap
    /// check.
    /// </summary>
    private static string s_ev;
    /// <summary>
    /// Lines refused because the buffer already held MaxBuffered lines; it is only counted.
    /// </summary>
    private static int s_dropped;
    // Disk side of the size cap: bytes in the current day file plus what is still buffered.
    private static string s_capDay;
    private static long s_capBytes;
    /// <summary>
    /// Once set, only AllowedAfterCap events are queued for the rest of that day; the first line of
    /// a new day clears it.
    /// </summary>
    private static bool s_capHit;
    /// <summary>
    /// Earliest realtimeSinceStartup at which another write failure may be reported.
    /// </summary>
    private static float s_nextWarn;

    private const float PollSeconds = 1f;
    /// <summary>
    /// A move between two samples longer than this is logged as a jump, not counted as walking.
    /// </summary>
    private const float JumpMetres = 40f;
    /// <summary>
    /// A player who stays within AfkMetres with unchanged health, stamina and hands is idle, and
    /// idle windows are written at most once per AfkSeconds.
    /// </summary>
    private const float AfkMetres = 0.5f;
    private const float AfkSeconds = 60f;
    /// <summary>
    /// Build, unbuild and pickup events of one prefab are summed for this long before one line is
    /// written.
    /// </summary>
    private const float AggregateSeconds = 60f;
    /// <summary>
    /// Creatures without a new health drop for this long are dropped without a mobend line; the
    /// value is also the interval between write-failure warnings.
    /// </summary>
    private const float ForgetSeconds = 300f;
    private const float NearMetres = 40f;
    /// <summary>
    /// A ragdoll within RagdollMetres of a vanished creature marks it as dead; without one it ends
    /// as not died after RagdollGrace seconds.
    /// </summary>
    private const float RagdollMetres = 6f;
    private const float RagdollGrace = 2f;
    private const int MaxTracked = 5000;
    /// <summary>
    /// Upper bound on buffered lines while writes keep failing; further lines are dropped until a
    /// Flush succeeds.
    /// </summary>
    private const int MaxBuffered = 200000;

    /// <summary>
    /// Prefab tables filled by BuildSets; they stay null until the scene's prefab list exists, and
    /// every user checks for null first.
    /// </summary>
    private static Dictionary<int, CreatureInfo> s_creatures;
    private static HashSet<int> s_pieces;
    private static HashSet<int> s_drops;
    private static HashSet<int> s_ragdolls;

    // Peer whose ZDO data is being applied, and the creature/new ZDO seen inside that packet.
    private static ZNetPeer s_from;
    /// <summary>
    /// s_hpZdo is the creature object whose health was read just before its data was applied and
    /// s_hp0 that health; s_created is an object created during the current packet, waiting for its
    /// own deserialise.
    /// </summary>
    private static ZDO s_hpZdo;
    private static ZDO s_created;
    private static float s_hp0;

    /// <summary>
    /// Logging runs only on a server instance with the switch on; a client never records.
    /// </summary>
    private static bool On()
    {
        return Configuration.activityLogEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer();
    }

    // A broken collector must never take the game down.
    private static void Fault(Exception e)
    {
        // The counter increments after the comparison, so faults 0 to 19 are logged and later ones
        // are only counted.
        if (s_errors++ < 20)
            ServersidePlugin.logger.LogWarning("Activity log: " + e);
    }

    // A peer without a socket has no account to report.
    private static string AccountOf(ZNetPeer peer)
    {
        // The account is the host name the peer's socket reports.
        return peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "?";
    }

    // Only a character whose id was issued to this peer counts as its own.
    private static bool Own(ZNetPeer peer)
    {
        // Every attribution in the log, from positions to hits and pickups, passes through this
        // check: no character id, or an id issued to another user, counts as none.
        return peer != null && !peer.m_characterID.IsNone() && peer.m_characterID.UserID == peer.m_uid;
    }

    /// <summary>
    /// 0 means unknown: no own character, no object for it yet, or no player-id key; Who turns 0
    /// into null.
    /// </summary>
    private static long PlayerId(ZNetPeer peer)
    {
        if (!Own(peer)) return 0L;
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }

    /// <summary>
    /// Linear scan of every peer; returns null for creatures and for characters no peer owns.
    /// </summary>
    private static ZNetPeer PeerOfCharacter(ZDOID id)
    {
        if (id.IsNone()) return null;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer != null && Own(peer) && peer.m_characterID == id) return peer;
        return null;
    }

    // Control characters and line separators would break log viewers and line framing.
    private static string Clean(string name)
    {
        // Each bad character becomes a space, so length is kept and a name containing a newline
        // stays on one log line; quotes and backslashes are left for Json to escape.
        if (string.IsNullOrEmpty(name)) return "?";
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (char.IsControl(chars[i]) || chars[i] == '\u2028' || chars[i] == '\u2029') chars[i] = ' ';
        return new string(chars);
    }

    /// <summary>
    /// Starts a new line in the shared builder and discards any unfinished one, so each event must
    /// run Begin, its field helpers and End with no other Begin in between.
    /// </summary>
    private static StringBuilder Begin(string ev)
    {
        // Kept for the size-cap check in Queue.
        s_ev = ev;
        s_b.Clear();
        // The timestamp is always the first field in a fixed 24-character form; Queue reads the
        // day from character positions 6 to 15 because of it.
        return s_b.Append("{\"t\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv))
            .Append("\",\"ev\":\"").Append(ev).Append('"');
    }

    /// <summary>
    /// One decimal in invariant culture: 12.345 becomes 12.3 and 7 becomes 7.0.
    /// </summary>
    private static string Num(float value)
    {
        // NaN/Infinity is not JSON; null keeps every reader intact.
        return float.IsNaN(value) || float.IsInfinity(value) ? "null" : value.ToString("0.0", Inv);
    }

    /// <summary>
    /// A three-number JSON array, where any unknown coordinate becomes null.
    /// </summary>
    private static string Vec(Vector3 v)
    {
        return "[" + Num(v.x) + "," + Num(v.y) + "," + Num(v.z) + "]";
    }

    /// <summary>
    /// Every field helper appends a comma, key and value, so it may only follow Begin, which has
    /// already written the first fields. Str quotes and escapes; Raw appends its text unchanged and
    /// needs valid JSON.
    /// </summary>
    private static StringBuilder Str(StringBuilder b, string key, string value)
    {
        return b.Append(",\"").Append(key).Append("\":").Append(Json(value));
    }

    private static StringBuilder Raw(StringBuilder b, string key, string json)
    {
        return b.Append(",\"").Append(key).Append("\":").Append(json);
    }

    private static StringBuilder Flt(StringBuilder b, string key, float value)
    {
        return b.Append(",\"").Append(key).Append("\":").Append(Num(value));
    }

    private static StringBuilder Int(StringBuilder b, string key, long value)
    {
        return b.Append(",\"").Append(key).Append("\":").Append(value.ToString(Inv));
    }

    private static StringBuilder Bool(StringBuilder b, string key, bool value)
    {
        return b.Append(",\"").Append(key).Append("\":").Append(value ? "true" : "false");
    }

    /// <summary>
    /// Every player event starts with the cleaned name and the account; pid is null when 0, as on
    /// join, before any character has been sampled.
    /// </summary>
    private static StringBuilder Who(StringBuilder b, ZNetPeer peer, long pid)
    {
        Str(b, "p", Clean(peer.m_playerName));
        Str(b, "acc", AccountOf(peer));
        return pid != 0L ? Int(b, "pid", pid) : Raw(b, "pid", "null");
    }

    /// <summary>
    /// The text is copied out of s_b before Queue runs, so Queue can rebuild s_b for a cap line
    /// without touching this one.
    /// </summary>
    private static void End()
    {
        string ev = s_ev;
        string line = s_b.Append('}').ToString();
        Queue(ev, line);
    }

    // Marks that explain why a log ends.
    private static bool AllowedAfterCap(string ev)
    {
        // Session edges, deaths, creature endings, diagnostics and the cap line itself are the
        // only events queued after the cap.
        return ev == "start" || ev == "join" || ev == "leave" || ev == "spawn"
            || ev == "died" || ev == "mobend" || ev == "guard" || ev == "cap";
    }

    private static void Queue(string ev, string line)
    {
        // Every line starts with its UTC timestamp, so these characters are the day.
        string day = line.Substring(6, 10);
        // On the first line of a new day the count restarts from the size of any existing file, so
        // a restart mid-day keeps counting from what is on disk; if the size can't be read it
        // starts at 0.
        if (day != s_capDay)
        {
            s_capDay = day;
            s_capBytes = 0L;
            s_capHit = false;
            try
            {
                FileInfo info = new FileInfo(DayFile(day));
                if (info.Exists) s_capBytes = info.Length;
            }
            catch (Exception) { }
        }

        // After the cap only the rare markers get through, bounding the file while still
        // recording that — and when — logging stopped.
        if (s_capHit && !AllowedAfterCap(ev)) return;

        // The buffer only fills when Flush keeps failing; lines beyond it are lost and counted in
        // s_dropped.
        if (s_buf.Count >= MaxBuffered)
        {
            s_dropped++;
            return;
        }
        s_buf.Add(line);
        s_bufDay.Add(day);
        // UTF-8 bytes, not characters: the configured unit is megabytes on disk.
        s_capBytes += s_utf8.GetByteCount(line) + 1;

        // The cap in bytes: 5 megabytes gives 5,242,880. A value of 0 or less turns the cap off.
        double limit = Configuration.activityLogMaxMegabytes.Value * 1024.0 * 1024.0;
        // The check runs after the line is added, so the line that crosses the limit is kept and
        // the cap line follows it.
        if (!s_capHit && limit > 0 && s_capBytes >= limit)
        {
            s_capHit = true;
            // When End queues this cap line, s_capHit is already true, so the line passes
            // AllowedAfterCap and cannot trip the cap again.
            Begin("cap");
            Raw(s_b, "mb", Configuration.activityLogMaxMegabytes.Value.ToString("0.###", Inv));
            Int(s_b, "bytes", s_capBytes);
            Str(s_b, "day", day);
            End();
        }
    }

    /// <summary>
    /// Needs s_dir, which Ready sets.
    /// </summary>
    private static string DayFile(string day)
    {
        return Path.Combine(s_dir, day + ".jsonl");
    }

    private static void Flush()
    {
        // With no lines, or before Ready has set the folder, nothing is written and the buffer is
        // kept.
        if (s_buf.Count == 0 || s_dir == null) return;
        // How many lines at the front of the buffer are already on disk.
        int written = 0;
        try
        {
            // Created on every write, so a folder deleted while the server runs is made again.
            Directory.CreateDirectory(s_dir);
            // Group by day so a straggler from the previous day still lands in its own file.
            StringBuilder text = new StringBuilder();
            // Each run of equal days is appended with one call: days A, A, B give two lines in A's
            // file, then one in B's.
            string current = s_bufDay[0];
            for (int i = 0; i < s_buf.Count; i++)
            {
                if (s_bufDay[i] != current)
                {
                    File.AppendAllText(DayFile(current), text.ToString(), s_utf8);
                    written = i;
                    text.Clear();
                    current = s_bufDay[i];
                }
                text.Append(s_buf[i]).Append('\n');
            }
            File.AppendAllText(DayFile(current), text.ToString(), s_utf8);
            // Cleared only after every append has succeeded.
            s_buf.Clear();
            s_bufDay.Clear();
        }
        catch (Exception e)
        {
            // The lines not yet written stay for the next attempt; warn at most once per interval.
            s_buf.RemoveRange(0, written);
            s_bufDay.RemoveRange(0, written);
            if (Time.realtimeSinceStartup >= s_nextWarn)
            {
                s_nextWarn = Time.realtimeSinceStartup + ForgetSeconds;
                ServersidePlugin.logger.LogWarning("Activity log: could not write " + s_dir + ": " + e.Message);
            }
        }
    }

    // Quote, backslash, and every C0/DEL control/LS/PS/surrogate escaped: these lines are the API.
    private static string Json(string text)
    {
        // A null string becomes the unquoted JSON null.
        if (text == null) return "null";
        StringBuilder b = new StringBuilder(text.Length + 2);
        b.Append('"');
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    // A complete high and low surrogate pair is copied unchanged, so characters
                    // outside the basic plane stay readable; a lone surrogate falls through to the
                    // escape below.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                        b.Append(c).Append(text[++i]);
                    else if (c < 0x20 || c == 0x7f || c == 0x2028 || c == 0x2029 || char.IsSurrogate(c) || char.IsControl(c))
                        b.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Classifies every network prefab once, by hash, into creatures, build pieces, item drops and
    /// ragdolls.
    /// </summary>
    private static void BuildSets()
    {
        Dictionary<int, CreatureInfo> creatures = new Dictionary<int, CreatureInfo>();
        HashSet<int> pieces = new HashSet<int>();
        HashSet<int> drops = new HashSet<int>();
        HashSet<int> ragdolls = new HashSet<int>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            int hash = prefab.name.GetStableHashCode();
            Character character = prefab.GetComponent<Character>();
            // Players are left out. A prefab with a Character is only a creature; without one it
            // is a drop if it has an ItemDrop, otherwise a piece if it has a Piece.
            if (character != null && !(character is Player))
                creatures[hash] = new CreatureInfo { name = prefab.name, health = character.m_health, boss = character.m_boss };
            else if (character == null && prefab.GetComponent<ItemDrop>() != null)
                drops.Add(hash);
            else if (character == null && prefab.GetComponent<Piece>() != null)
                pieces.Add(hash);
            // Ragdolls are recognised by name suffix alone, apart from the other three sets.
            if (prefab.name.EndsWith("_ragdoll", StringComparison.Ordinal)) ragdolls.Add(hash);
        }
        // The sets are filled locally and published at the end, s_creatures last, because Poll
        // reruns this method while s_creatures is null.
        s_pieces = pieces;
        s_drops = drops;
        s_ragdolls = ragdolls;
        s_creatures = creatures;
    }

    // Cached, including misses once the scene exists.
    private static string PrefabJson(int hash)
    {
        string json;
        if (s_prefabJson.TryGetValue(hash, out json)) return json;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        // An unknown hash is written as its bare number.
        json = prefab != null ? Json(prefab.name) : hash.ToString(Inv);
        // Before the scene exists the number is not cached, so a later call can still resolve the
        // name.
        if (prefab != null || ZNetScene.instance != null) s_prefabJson[hash] = json;
        return json;
    }

    private static string ItemJson(int hash)
    {
        // 0 is an empty slot, written as null.
        if (hash == 0) return "null";
        string json;
        if (s_itemJson.TryGetValue(hash, out json)) return json;
        // Without an item database the number is returned uncached, so the name can be resolved
        // later.
        if (ObjectDB.instance == null) return hash.ToString(Inv);
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        return s_itemJson[hash] = prefab != null ? Json(prefab.name) : hash.ToString(Inv);
    }

    /// <summary>
    /// Null for a null peer or a peer with no session; the patches use that to ignore untracked
    /// senders.
    /// </summary>
    private static Session SessionOf(ZNetPeer peer)
    {
        Session s;
        return peer != null && s_sessions.TryGetValue(peer, out s) ? s : null;
    }

    /// <summary>
    /// The join line has a null pid because no character has been sampled yet; joined is in real
    /// time for the leave line's duration.
    /// </summary>
    private static void Join(ZNetPeer peer)
    {
        Session s = new Session { peer = peer, joined = Time.realtimeSinceStartup };
        s_sessions[peer] = s;
        Who(Begin("join"), peer, 0L);
        End();
    }

    private static void Leave(Session s)
    {
        // Removing first makes Leave run once: Disconnect, Poll and Stop can all reach one
        // session, but only the first call writes a leave line.
        if (!s_sessions.Remove(s.peer)) return;
        // Unfinished windows must not be lost at the moment of disconnect.
        FlushAggregates(s, true);
        Who(Begin("leave"), s.peer, s.pid);
        // Seconds of real time since the join.
        Flt(s_b, "secs", Time.realtimeSinceStartup - s.joined);
        End();
    }

    /// <summary>
    /// The first event of a prefab opens a window with its position and Time.time; later ones only
    /// add to the counts. Five walls placed within 30 seconds become one build line with n = 5
    /// about a minute after the first.
    /// </summary>
    private static void Aggregate(Dictionary<int, Agg> into, int prefab, Vector3 pos, int items, bool own)
    {
        Agg entry;
        if (!into.TryGetValue(prefab, out entry)) into[prefab] = entry = new Agg { pos = pos, since = Time.time };
        entry.n++;
        entry.items += items;
        if (own) entry.own++;
    }

    // A window closes after its time is up, or at leave/shutdown so a player loses nothing.
    private static void FlushAggregates(Session s, bool all)
    {
        // Time.time, the same clock as Agg.since.
        float now = Time.time;
        WriteAggregates(s, s.build, "build", all, now);
        WriteAggregates(s, s.unbuild, "unbuild", all, now);
        WriteAggregates(s, s.pickup, "pickup", all, now);
    }

    private static void WriteAggregates(Session s, Dictionary<int, Agg> from, string ev, bool all, float now)
    {
        if (from.Count == 0) return;
        s_done.Clear();
        foreach (KeyValuePair<int, Agg> e in from)
            if (all || now - e.Value.since >= AggregateSeconds) s_done.Add(e.Key);
        foreach (int prefab in s_done)
        {
            Agg entry = from[prefab];
            // Removed before writing, so the next event for this prefab opens a new window.
            from.Remove(prefab);
            Who(Begin(ev), s.peer, s.pid);
            Raw(s_b, "prefab", PrefabJson(prefab));
            Int(s_b, "n", entry.n);
            // Unbuild lines carry own and no position, pickup lines carry items and a position,
            // and build lines carry only the position.
            if (ev == "unbuild") Int(s_b, "own", entry.own);
            else if (ev == "pickup") Int(s_b, "items", entry.items);
            if (ev != "unbuild") Raw(s_b, "pos", Vec(entry.pos));
            End();
        }
    }

    /// <summary>
    /// Public entry for a caller that runs it often; work happens at most once per PollSeconds.
    /// s_next only moves once Ready succeeds, so a server still loading is checked again on every
    /// call.
    /// </summary>
    public static void Tick()
    {
        if (!Configuration.activityLogEnabled.Value || Time.time < s_next) return;
        if (!Ready()) return;
        s_next = Time.time + PollSeconds;
        // A failed poll is logged through Fault and Flush still runs.
        try { Poll(); } catch (Exception e) { Fault(e); }
        // Written every poll, not only at save time, so a crash loses little.
        Flush();
    }

    private static bool Ready()
    {
        // Once started, always ready; nothing shown clears s_started.
        if (s_started) return true;
        // Needs a server, a loaded world and the object manager.
        if (!On() || ZNet.World == null || ZDOMan.instance == null) return false;
        s_started = true;
        // The log folder sits under the worlds save root for that world's file source, named after
        // the world with an .activity suffix.
        s_dir = Path.Combine(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource), ZNet.World.m_name + ".activity");
        s_today = DateTime.UtcNow.ToString("yyyy-MM-dd", Inv);
        // Hooked once per process.
        if (!s_quitHooked)
        {
            s_quitHooked = true;
            // Flushes on application quit as well, so buffered lines are written even on an exit
            // that skips the shutdown patches.
            Application.quitting += Flush;
        }
        // Old days are pruned before the start line is written; a failure is only logged.
        try { Retention(); } catch (Exception e) { Fault(e); }
        Begin("start");
        Str(s_b, "version", "1.36.2");
        Int(s_b, "days", Configuration.activityLogDays.Value);
        // Config values go in raw with up to three decimals.
        Raw(s_b, "posSecs", Configuration.activityLogPositionSeconds.Value.ToString("0.###", Inv));
        Raw(s_b, "capMB", Configuration.activityLogMaxMegabytes.Value.ToString("0.###", Inv));
        End();
        return true;
    }

    private static void Retention()
    {
        // Zero or fewer days keeps everything.
        int days = Configuration.activityLogDays.Value;
        if (days <= 0 || !Directory.Exists(s_dir)) return;
        // UTC: every name and line is UTC, or a non-UTC clock purges today early.
        DateTime cutoff = DateTime.UtcNow.Date.AddDays(-(days - 1));
        foreach (string file in Directory.GetFiles(s_dir))
        {
            string name = Path.GetFileName(file);
            DateTime day;
            // Only names that match the day pattern and parse as a date are considered, so other
            // files in the folder are left alone.
            if (!s_fileName.IsMatch(name)
                || !DateTime.TryParseExact(name.Substring(0, 10), "yyyy-MM-dd", Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out day)
                || day.Date >= cutoff) continue;
            // A failed delete is reported and the loop goes on with the next file.
            try { File.Delete(file); }
            catch (Exception e) { ServersidePlugin.logger.LogWarning("Activity log: could not delete " + file + ": " + e.Message); }
        }
    }

    private static void Poll()
    {
        float now = Time.time;
        // UTC day of this poll.
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", Inv);
        // Retention runs here too: a server that never restarts would otherwise accumulate
        // every day it ever wrote.
        if (today != s_today)
        {
            s_today = today;
            Retention();
        }

        // Retry until the scene's prefab table exists.
        if (s_creatures == null && ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null
            && ZNetScene.instance.m_prefabs.Count > 0)
            BuildSets();

        s_present.Clear();
        // Only peers that have a player name get a session.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
            s_present.Add(peer);
            // A named peer without a session gets one and a join line.
            if (!s_sessions.ContainsKey(peer)) Join(peer);
        }

        s_gone.Clear();
        // Peers no longer present are collected first, because Leave removes them from s_sessions.
        foreach (ZNetPeer peer in s_sessions.Keys)
            if (!s_present.Contains(peer)) s_gone.Add(peer);
        foreach (ZNetPeer peer in s_gone) Leave(s_sessions[peer]);

        // A failed sample must not stop the other sessions.
        foreach (Session s in s_sessions.Values)
        {
            try { Sample(s, now); FlushAggregates(s, false); }
            catch (Exception e) { Fault(e); }
        }

        // Creature tracks are closed last, so near lists only name players still connected after
        // this poll.
        Mobs(now);
    }

    private static float Stamina(ZDO z)
    {
        // NaN when unknown, never a made-up value.
        return z.GetFloat(ZDOVars.s_stamina, float.NaN);
    }

    // A missing health key falls back to maximum health.
    private static float HealthOf(ZDO z)
    {
        // -1 stands for a missing health key.
        float health = z.GetFloat(ZDOVars.s_health, -1f);
        return health >= 0f ? health : z.GetFloat(ZDOVars.s_maxHealth, float.NaN);
    }

    // Two unknown stamina values must stay equal (a missing Stamina key must not look like depletion).
    private static bool Same(float a, float b)
    {
        // 99.97 and 100.0 count as equal; NaN and 50 don't, because their difference is NaN and
        // the comparison is false.
        return (float.IsNaN(a) && float.IsNaN(b)) || Mathf.Abs(a - b) < 0.05f;
    }

    /// <summary>
    /// One sample per poll for one session, in a fixed order: spawn check, equipment, death,
    /// movement, then the previous-sample fields, then the position window.
    /// </summary>
    private static void Sample(Session s, float now)
    {
        ZNetPeer peer = s.peer;
        if (!Own(peer))
        {
            // A session outlives its character; the next spawn must show as a change.
            s.charId = ZDOID.None;
            return;
        }
        // With no object for the character yet, the session is left as it is until a later poll.
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo == null) return;

        Vector3 pos = zdo.GetPosition();
        // The previous pid is the default, so a missing key keeps the last known id.
        s.pid = zdo.GetLong(ZDOVars.s_playerID, s.pid);
        bool dead = zdo.GetBool(ZDOVars.s_dead, false);
        float hp = HealthOf(zdo);

        if (peer.m_characterID != s.charId)
        {
            // First spawn or respawn: reset everything that spans characters.
            s.charId = peer.m_characterID;
            s.sampled = false;
            s.equipKnown = false;
            // Starting from the current dead flag means a character that spawns dead writes no
            // died line.
            s.dead = dead;
            s.wrote = false;
            // No window survives the swap, or the first one's rate covers both characters.
            s.winT0 = now;
            s.winDist = 0f;
            s.winMax = 0f;
            Who(Begin("spawn"), peer, s.pid);
            Raw(s_b, "pos", Vec(pos));
            End();
        }

        bool changed = false;
        // On the first sample of a character the array is filled silently, because equipKnown is
        // false.
        for (int i = 0; i < 7; i++)
        {
            int value = zdo.GetInt(s_equipVars[i], 0);
            if (value != s.equip[i]) { changed = true; s.equip[i] = value; }
        }
        if (changed && s.equipKnown)
        {
            Who(Begin("equip"), peer, s.pid);
            for (int i = 0; i < 7; i++)
                Raw(s_b, s_equipKeys[i], ItemJson(s.equip[i]));
            End();
        }
        s.equipKnown = true;

        // Written on the transition to dead; hp is the health from the previous sample, since s.hp
        // is only updated further down.
        if (dead && !s.dead)
        {
            Who(Begin("died"), peer, s.pid);
            Raw(s_b, "pos", Vec(pos));
            Flt(s_b, "hp", s.hp);
            End();
        }

        if (s.sampled)
        {
            // dt is at least 1 ms, so the speed division below never divides by zero.
            float dt = Mathf.Max(0.001f, now - s.lastT);
            float step = Vector3.Distance(pos, s.lastPos);
            // Moves around a death are not jumps.
            if (step > JumpMetres && !dead && !s.dead)
            {
                Who(Begin("jump"), peer, s.pid);
                Raw(s_b, "from", Vec(s.lastPos));
                Raw(s_b, "to", Vec(pos));
                Flt(s_b, "dist", step);
                Flt(s_b, "dy", pos.y - s.lastPos.y);
                Flt(s_b, "secs", dt);
                End();
            }
            else
            {
                // Horizontal distance and the peak per-sample speed.
                float flat = new Vector2(pos.x - s.lastPos.x, pos.z - s.lastPos.z).magnitude;
                s.winDist += flat;
                // Peak speed is per sample: 3 m between samples 1 second apart is 3 m/s.
                s.winMax = Mathf.Max(s.winMax, flat / dt);
            }
        }
        s.sampled = true;
        s.lastPos = pos;
        s.lastT = now;
        s.dead = dead;
        // An unknown health leaves the last known value in place.
        if (!float.IsNaN(hp)) s.hp = hp;

        float window = Configuration.activityLogPositionSeconds.Value;
        // The quarter second of slack lets a window close on the poll that ends just short of it:
        // with a 10 s window and 1 s polls, a window at 9.8 s closes now instead of at 10.8 s.
        if (now - s.winT0 >= window - 0.25f)
        {
            float span = Mathf.Max(0.001f, now - s.winT0);
            float stamina = Stamina(zdo);
            // Idle needs an earlier write for this character, a position within AfkMetres of it,
            // and the same health, stamina and hand items.
            bool idle = s.wrote
                && Vector3.Distance(pos, s.wPos) < AfkMetres && Same(hp, s.wHp) && Same(stamina, s.wSt)
                && s.equip[0] == s.wR && s.equip[1] == s.wL;
            // Non-idle windows are always written; idle ones at most once per AfkSeconds.
            if (!idle || now - s.wAt >= AfkSeconds)
            {
                Who(Begin("pos"), peer, s.pid);
                Raw(s_b, "pos", Vec(pos));
                // Average horizontal speed over the real span: 30 m over 10 s gives 3.0.
                Flt(s_b, "v", s.winDist / span);
                Flt(s_b, "vmax", s.winMax);
                Flt(s_b, "hp", hp);
                Flt(s_b, "hpmax", zdo.GetFloat(ZDOVars.s_maxHealth, float.NaN));
                Flt(s_b, "st", stamina);
                Flt(s_b, "eitr", zdo.GetFloat(ZDOVars.s_eitr, float.NaN));
                Bool(s_b, "dead", dead);
                Raw(s_b, "r", ItemJson(s.equip[0]));
                Raw(s_b, "l", ItemJson(s.equip[1]));
                End();
                s.wrote = true;
                s.wPos = pos;
                s.wHp = hp;
                s.wSt = stamina;
                s.wR = s.equip[0];
                s.wL = s.equip[1];
                s.wAt = now;
            }
            // The window restarts whether or not a line was written.
            s.winT0 = now;
            s.winDist = 0f;
            s.winMax = 0f;
        }
    }

    private static float Total(HitData hit)
    {
        // If the full total throws, the sum of the damage types alone is used.
        try { return hit.GetTotalDamage(); }
        catch (Exception) { return hit.m_damage.GetTotalDamage(); }
    }

    // Only the non-zero components: most hits have a single type, and six zeros in every
    // row would triple the file size.
    private static void AddType(StringBuilder b, string key, float value)
    {
        // A length above 1 means something already follows the opening brace, so a comma is
        // needed: slash 12.5 and fire 3 give {"slash":12.5,"fire":3.0}, and all zeros give {}.
        if (value != 0f)
            b.Append(b.Length > 1 ? "," : "").Append('"').Append(key).Append("\":").Append(Num(value));
    }

    private static string Types(HitData.DamageTypes d)
    {
        StringBuilder b = new StringBuilder("{");
        AddType(b, "blunt", d.m_blunt);
        AddType(b, "slash", d.m_slash);
        AddType(b, "pierce", d.m_pierce);
        AddType(b, "chop", d.m_chop);
        AddType(b, "pickaxe", d.m_pickaxe);
        AddType(b, "fire", d.m_fire);
        AddType(b, "frost", d.m_frost);
        AddType(b, "lightning", d.m_lightning);
        AddType(b, "poison", d.m_poison);
        AddType(b, "spirit", d.m_spirit);
        return b.Append('}').ToString();
    }

    // The peer that currently owns the target's ZDO.
    private static string OwnerName(ZDO zdo)
    {
        // No object gives "?", and so does an owner id that matches no peer.
        if (zdo == null) return "?";
        long owner = zdo.GetOwner();
        // The peer list never contains the dedicated server's own id.
        if (owner == ZDOMan.GetSessionID()) return "server";
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        return peer != null ? Clean(peer.m_playerName) : "?";
    }

    // A damage RPC whose attacker is the sending peer's own character.
    private static void Hit(ZNetPeer sender, ZDOID target, HitData hit)
    {
        // The sender's own character attacked target; a missing target object writes null fields.
        ZDO victim = ZDOMan.instance.GetZDO(target);
        ZDO attacker = ZDOMan.instance.GetZDO(sender.m_characterID);
        ZNetPeer targetPeer = PeerOfCharacter(target);
        Who(Begin("hit"), sender, PlayerId(sender));
        // The target's level, and the attacker's reach, stamina and weapon, go with each hit.
        Raw(s_b, "target", victim != null ? PrefabJson(victim.GetPrefab()) : "null");
        // -1 marks a missing level key, written as null.
        int tlevel = victim != null ? victim.GetInt(ZDOVars.s_level, -1) : -1;
        Raw(s_b, "tlevel", tlevel >= 0 ? tlevel.ToString(Inv) : "null");
        // tplayer appears only when the target is another peer's own character.
        if (targetPeer != null) Str(s_b, "tplayer", Clean(targetPeer.m_playerName));
        Str(s_b, "towner", OwnerName(victim));
        Str(s_b, "skill", hit.m_skill.ToString());
        Flt(s_b, "slvl", hit.m_skillLevel);
        Int(s_b, "ilvl", hit.m_itemLevel);
        Flt(s_b, "dmg", Total(hit));
        Raw(s_b, "types", Types(hit.m_damage));
        Bool(s_b, "ranged", hit.m_ranged);
        // Distance from the attacker's object position to the reported hit point; null without the
        // attacker's object.
        Raw(s_b, "dist", attacker != null ? Num(Vector3.Distance(attacker.GetPosition(), hit.m_point)) : "null");
        Raw(s_b, "st", attacker != null ? Num(Stamina(attacker)) : "null");
        Raw(s_b, "r", attacker != null ? ItemJson(attacker.GetInt(ZDOVars.s_rightItem, 0)) : "null");
        // The backstab field appears only when the bonus is not exactly 1.
        if (!hit.m_backstabBonus.Equals(1f))
            Flt(s_b, "backstab", hit.m_backstabBonus);
        End();
    }

    // A player hurt by a creature or a hazard; via names the peer whose client sent the hit.
    private static void Hurt(ZNetPeer victim, HitData hit, string by, int level, string via)
    {
        // Both callers run before the original method handles the hit, so hp here is the victim's
        // health before this hit.
        ZDO zdo = ZDOMan.instance.GetZDO(victim.m_characterID);
        Who(Begin("hurt"), victim, PlayerId(victim));
        Str(s_b, "by", by);
        // -1 marks an unknown level, written as null.
        Raw(s_b, "blvl", level >= 0 ? level.ToString(Inv) : "null");
        Flt(s_b, "dmg", Total(hit));
        Raw(s_b, "types", Types(hit.m_damage));
        Flt(s_b, "hp", zdo != null ? HealthOf(zdo) : float.NaN);
        if (via != null) Str(s_b, "via", via);
        End();
    }

    // Only a player character owned by a connected peer with a session.
    private static void Struck(Player player, HitData hit)
    {
        ZNetView nview = player.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        // No object, or an object the server itself owns, is not a connected player's character.
        if (zdo == null || zdo.GetOwner() == ZDOMan.GetSessionID()) return;
        ZNetPeer peer = ZNet.instance.GetPeer(zdo.GetOwner());
        // The owning peer must own this very character and have a session.
        if (peer == null || !Own(peer) || peer.m_characterID != zdo.m_uid || SessionOf(peer) == null) return;

        Character attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
        if (attacker != null)
        {
            // Self-inflicted and player hits are not logged here.
            if (hit.m_attacker == zdo.m_uid || attacker.IsPlayer()) return;
            // Creature attackers are named by prefab and carry their level.
            Hurt(peer, hit, Utils.GetPrefabName(attacker.gameObject), attacker.GetLevel(), null);
            return;
        }
        // Without an attacker, the hit type names the source.
        Hurt(peer, hit, hit.m_hitType.ToString(), -1, null);
    }

    /// <summary>
    /// Health falls back to max health, then to the prefab's base health.
    /// </summary>
    private static float CreatureHealth(ZDO z, CreatureInfo c)
    {
        float health = z.GetFloat(ZDOVars.s_health, -1f);
        return health >= 0f ? health : z.GetFloat(ZDOVars.s_maxHealth, c.health);
    }

    private static void Dropped(ZDO zdo, CreatureInfo c, float hp0, float hp1, ZNetPeer from, string hitBy)
    {
        // hp0 100 and hp1 70 give a drop of 30.
        float drop = hp0 - hp1;
        float max = zdo.GetFloat(ZDOVars.s_maxHealth, c.health);
        int level = zdo.GetInt(ZDOVars.s_level, -1);
        // A null peer means damage applied on the server, recorded as "server".
        string source = from != null ? Clean(from.m_playerName) : "server";
        Vector3 pos = zdo.GetPosition();

        Raw(Begin("mobhp"), "by", Json(source));
        Raw(s_b, "acc", from != null ? Json(AccountOf(from)) : "null");
        Raw(s_b, "target", Json(c.name));
        Raw(s_b, "tlevel", level >= 0 ? level.ToString(Inv) : "null");
        Flt(s_b, "hp0", hp0);
        Flt(s_b, "hp1", hp1);
        Flt(s_b, "drop", drop);
        Flt(s_b, "hpmax", max);
        Raw(s_b, "pos", Vec(pos));
        // Distance only when the source peer owns a character whose object exists.
        ZDO attacker = from != null && Own(from) ? ZDOMan.instance.GetZDO(from.m_characterID) : null;
        Raw(s_b, "dist", attacker != null ? Num(Vector3.Distance(attacker.GetPosition(), pos)) : "null");
        Bool(s_b, "boss", c.boss);
        Bool(s_b, "tamed", zdo.GetBool(ZDOVars.s_tamed, false));
        // The attacker named by a server-side hit, if any.
        if (hitBy != null) Str(s_b, "hitby", hitBy);
        End();

        // Per-creature totals, summarised once when the creature disappears.
        float now = Time.time;
        Track t;
        // The first drop on a creature opens a track; at MaxTracked the track with the earliest
        // first drop is removed by a linear scan.
        if (!s_tracked.TryGetValue(zdo.m_uid, out t))
        {
            if (s_tracked.Count >= MaxTracked)
            {
                ZDOID oldest = ZDOID.None;
                float first = float.MaxValue;
                foreach (KeyValuePair<ZDOID, Track> entry in s_tracked)
                    if (entry.Value.first < first) { first = entry.Value.first; oldest = entry.Key; }
                s_tracked.Remove(oldest);
            }
            // The prefab is stored so MobEnd can name the creature after its object is gone.
            s_tracked[zdo.m_uid] = t = new Track { prefab = zdo.GetPrefab(), first = now };
        }
        t.lastDrop = now;
        t.total += drop;
        t.n++;
        t.big = Mathf.Max(t.big, drop);
        t.lastHp = hp1;
        t.hpmax = max;
        t.level = level;
        t.boss = c.boss;
        t.pos = pos;
        float prior;
        // A missing source starts at 0: drops of 30 and 20 from one source add up to 50.
        // Server-side drops all count under "server", whatever hitBy names.
        t.by.TryGetValue(source, out prior);
        t.by[source] = prior + drop;
    }

    /// <summary>
    /// Totals for one damaged creature: first and lastDrop are Time.time values, n counts drops,
    /// total and big are their sum and the largest, and the rest is the last seen state.
    /// </summary>
    private sealed class Track
    {
        public int prefab;
        public int level;
        public int n;
        public float first;
        public float lastDrop;
        public float total;
        public float big;
        public float lastHp;
        public float hpmax;
        public bool boss;
        public Vector3 pos;
        // World check grace: a pooled object's transient absence is not a verdict yet.
        public float goneAt = -1f;
        // Per-attacker totals: a named player or "server".
        public readonly Dictionary<string, float> by = new Dictionary<string, float>();
    }

    // A ragdoll near the last position is the evidence of death rather than despawn or streaming.
    private static bool HasRagdoll(Vector3 pos)
    {
        // With no ragdoll prefabs known nothing counts as a death, and tracks end only after the
        // grace period.
        if (s_ragdolls == null || s_ragdolls.Count == 0) return false;
        s_found.Clear();
        // Searches the objects of the zone that contains the position.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), s_found, null);
        foreach (ZDO z in s_found)
        {
            if (!s_ragdolls.Contains(z.GetPrefab())) continue;
            // Only ragdoll prefabs within RagdollMetres count.
            if (Vector3.Distance(z.GetPosition(), pos) <= RagdollMetres)
            {
                s_found.Clear();
                return true;
            }
        }
        s_found.Clear();
        return false;
    }

    private static void Mobs(float now)
    {
        if (s_tracked.Count == 0) return;
        s_ended.Clear();
        foreach (KeyValuePair<ZDOID, Track> pair in s_tracked)
        {
            Track t = pair.Value;
            // A creature with no drop for ForgetSeconds is dropped without a mobend line.
            if (now - t.lastDrop > ForgetSeconds) { s_ended.Add(pair.Key); continue; }
            ZDO zdo = ZDOMan.instance.GetZDO(pair.Key);
            // While its object exists the creature is followed: position always, health only for a
            // known prefab.
            if (zdo != null)
            {
                t.pos = zdo.GetPosition();
                CreatureInfo c;
                // Follow the creature's position and health while it still exists.
                if (s_creatures != null && s_creatures.TryGetValue(t.prefab, out c))
                {
                    t.lastHp = CreatureHealth(zdo, c);
                }
                continue;
            }
            // The first poll that finds it missing starts the grace period.
            if (t.goneAt < 0f) t.goneAt = now;
            bool died = HasRagdoll(t.pos);
            // A ragdoll ends the track at once as a death; otherwise it ends as not died once
            // RagdollGrace has passed, which with 1 s polls is two or three polls after it
            // vanished.
            if (died || now - t.goneAt >= RagdollGrace)
            {
                MobEnd(t, died, now);
                s_ended.Add(pair.Key);
            }
        }
        // Removal happens after the loop, because the dictionary can't change while it is
        // enumerated.
        foreach (ZDOID id in s_ended) s_tracked.Remove(id);
    }

    private static void MobEnd(Track t, bool died, float now)
    {
        // Damage per source.
        StringBuilder by = new StringBuilder("{");
        // One key per source with its total damage, such as {"server":40.0}.
        foreach (KeyValuePair<string, float> e in t.by)
            by.Append(by.Length > 1 ? "," : "").Append(Json(e.Key)).Append(':').Append(Num(e.Value));
        by.Append('}');

        // Players near the creature's last position.
        StringBuilder near = new StringBuilder("[");
        // Players whose own character is within NearMetres of the creature's last position when
        // the track ends.
        foreach (Session s in s_sessions.Values)
        {
            ZDO z = Own(s.peer) ? ZDOMan.instance.GetZDO(s.peer.m_characterID) : null;
            if (z != null && Vector3.Distance(z.GetPosition(), t.pos) <= NearMetres)
                near.Append(near.Length > 1 ? "," : "").Append(Json(Clean(s.peer.m_playerName)));
        }
        near.Append(']');

        Raw(Begin("mobend"), "target", PrefabJson(t.prefab));
        Raw(s_b, "tlevel", t.level >= 0 ? t.level.ToString(Inv) : "null");
        Flt(s_b, "hpmax", t.hpmax);
        Flt(s_b, "total", t.total);
        Int(s_b, "n", t.n);
        Flt(s_b, "big", t.big);
        // secs runs from the first drop to the end of the track.
        Flt(s_b, "secs", now - t.first);
        // Health last seen before the creature disappeared.
        Flt(s_b, "last_hp", t.lastHp);
        Bool(s_b, "died", died);
        Raw(s_b, "by", by.ToString());
        Raw(s_b, "near", near.ToString());
        Bool(s_b, "boss", t.boss);
        Raw(s_b, "pos", Vec(t.pos));
        End();
    }

    // Internal diagnostics share the daily file and retention instead of a second writer.
    public static void Guard(string line)
    {
        if (!Configuration.activityLogEnabled.Value) return;
        try { if (Ready()) { Str(Begin("guard"), "line", line); End(); } }
        catch (Exception e) { Fault(e); }
    }

    private static void Stop()
    {
        // Does nothing if logging never started; Leave makes a second call find no sessions.
        if (!s_started || !Configuration.activityLogEnabled.Value) return;
        try
        {
            // Close each session, then write what is buffered.
            s_gone.Clear();
            // Keys are copied first because Leave removes sessions while the list is walked.
            s_gone.AddRange(s_sessions.Keys);
            foreach (ZNetPeer peer in s_gone) Leave(s_sessions[peer]);
        }
        catch (Exception e) { Fault(e); }
        // Buffered lines are written even if closing the sessions failed.
        Flush();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Character_Damage_Patch
    {
        /// <summary>
        /// Runs before Damage, only for player characters and only on a logging server.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !(__instance is Player) || !On()) return;
            try { Struck((Player)__instance, hit); } catch (Exception e) { Fault(e); }
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
    public static class ZRoutedRpc_RPC_RoutedRPC_Patch
    {
        /// <summary>
        /// Runs after other prefixes; __runOriginal is false when one of them skipped the original,
        /// and such packets are not logged.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ZRpc rpc, ZPackage pkg, bool __runOriginal)
        {
            if (pkg == null || !__runOriginal || !Configuration.activityLogEnabled.Value || !s_started) return;
            // The read position is restored so the original reads the same bytes.
            int pos = pkg.GetPos();
            try
            {
                // Three leading longs are skipped to reach the target id and the method hash.
                pkg.ReadLong(); pkg.ReadLong(); pkg.ReadLong();
                ZDOID target = pkg.ReadZDOID();
                // Any call other than damage leaves here, and finally still restores the position.
                if (pkg.ReadInt() != s_rpcDamage || !On()) return;
                ZNetPeer sender = ZNet.instance.GetPeer(rpc);
                // Only a sender that owns its character and has a session is considered.
                if (sender == null || !Own(sender) || target.IsNone() || SessionOf(sender) == null) return;
                // The parameters are read into a new HitData, so the packet's own bytes are only
                // read.
                ZPackage hitData = pkg.ReadPackage();
                HitData hit = new HitData();
                hit.Deserialize(ref hitData);
                // An attack by the sender's own character is a hit line.
                if (hit.m_attacker == sender.m_characterID) { Hit(sender, target, hit); return; }
                ZNetPeer victim = PeerOfCharacter(target);
                // Otherwise the target must be another connected player with a session.
                if (victim == null || victim == sender || SessionOf(victim) == null) return;
                // No attacker: the hit type names the source, the sender is recorded as via.
                if (hit.m_attacker.IsNone())
                {
                    Hurt(victim, hit, hit.m_hitType.ToString(), -1, Clean(sender.m_playerName));
                    return;
                }
                // A known creature attacker is named with its level, 1 when the key is missing;
                // players and unknown objects as attackers are not logged on this path.
                ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
                CreatureInfo c;
                // Only a known creature attacker is logged.
                if (attacker != null && s_creatures != null && s_creatures.TryGetValue(attacker.GetPrefab(), out c))
                    Hurt(victim, hit, c.name, attacker.GetInt(ZDOVars.s_level, 1), Clean(sender.m_playerName));
            }
            catch (Exception e) { Fault(e); }
            finally { pkg.SetPos(pos); }
        }
    }

    // The sending peer is remembered while its ZDO data is applied; the finalizer clears it on every path.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    public static class ZDOMan_RPC_ZDOData_Patch
    {
        /// <summary>
        /// State is reset at the start of every packet, so nothing from an earlier packet carries
        /// over.
        /// </summary>
        private static void Prefix(ZRpc rpc)
        {
            s_from = null;
            s_hpZdo = null;
            s_created = null;
            if (!Configuration.activityLogEnabled.Value) return;
            // s_from is set only while logging runs, and every capture keyed on it stays off
            // otherwise.
            try { s_from = On() && s_started ? ZNet.instance.GetPeer(rpc) : null; }
            catch (Exception e) { Fault(e); }
        }

        private static void Finalizer()
        {
            s_from = null;
            s_hpZdo = null;
            s_created = null;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
    public static class ZDOMan_CreateNewZDO_Patch
    {
        // Only objects created while a peer's packet is applied are noted.
        private static void Postfix(ZDO __result)
        {
            // A ZDO created from a peer's data is a candidate build.
            if (s_from != null) s_created = __result;
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), new Type[] { typeof(ZPackage) })]
    public static class ZDO_Deserialize_Patch
    {
        // Cleared for every object, so the postfix only matches the object read here.
        private static void Prefix(ZDO __instance)
        {
            s_hpZdo = null;
            if (s_from == null || s_creatures == null) return;
            try
            {
                CreatureInfo c;
                // The prefab is read before the new data lands, so only objects already known as
                // creatures are checked.
                if (s_creatures.TryGetValue(__instance.GetPrefab(), out c))
                {
                    // Health before the update lands.
                    s_hp0 = CreatureHealth(__instance, c);
                    s_hpZdo = __instance;
                }
            }
            catch (Exception e) { Fault(e); }
        }

        // Compares the object with the two noted ones and clears what belonged to it.
        private static void Postfix(ZDO __instance)
        {
            if (s_hpZdo == null && s_created == null) return;
            ZNetPeer from = s_from;
            bool hp = s_hpZdo == __instance;
            bool created = s_created == __instance;
            s_hpZdo = null;
            // s_created is cleared only when this is that object, so it waits for its own
            // deserialise in the same packet.
            if (created) s_created = null;
            if (from == null) return;
            try
            {
                CreatureInfo c;
                if (hp && s_creatures.TryGetValue(__instance.GetPrefab(), out c))
                {
                    float hp1 = CreatureHealth(__instance, c);
                    // Only a real reduction; a heal or an unchanged value is not damage.
                    if (s_hp0 > 0f && hp1 < s_hp0 - 0.01f) Dropped(__instance, c, s_hp0, hp1, from, null);
                }
                // A new object counts as a build only when its prefab is a piece; own is false for
                // builds.
                if (created && s_pieces != null && s_pieces.Contains(__instance.GetPrefab()))
                {
                    Session s = SessionOf(from);
                    if (s != null) Aggregate(s.build, __instance.GetPrefab(), __instance.GetPosition(), 0, false);
                }
            }
            catch (Exception e) { Fault(e); }
        }
    }

    // Damage applied to creatures the server itself simulates.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class Character_ApplyDamage_Patch
    {
        /// <summary>
        /// -1 tells the postfix to skip; health is read only for a non-player the server owns.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        {
            __state = -1f;
            if (!Configuration.activityLogEnabled.Value || s_creatures == null || __instance is Player) return;
            try
            {
                ZNetView nview = __instance.m_nview;
                if (nview != null && nview.IsValid() && nview.IsOwner()) __state = __instance.GetHealth();
            }
            catch (Exception e) { Fault(e); }
        }

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Also skips creatures already at 0 health.
            if (__state <= 0f) return;
            try
            {
                float after = __instance.GetHealth();
                // A drop of 0.01 or less, or a gain, is not damage.
                if (after >= __state - 0.01f) return;
                ZDO zdo = __instance.m_nview.GetZDO();
                CreatureInfo c;
                if (zdo == null || !s_creatures.TryGetValue(zdo.GetPrefab(), out c)) return;
                string hitBy = null;
                if (hit != null && hit.HaveAttacker())
                {
                    Character attacker = hit.GetAttacker();
                    // Players by their name, creatures by their prefab.
                    if (attacker != null) hitBy = attacker is Player ? Clean(((Player)attacker).GetPlayerName()) : Utils.GetPrefabName(attacker.gameObject);
                }
                // A null peer makes the source "server", while hitBy names the attacker.
                Dropped(zdo, c, __state, after, null, hitBy);
            }
            catch (Exception e) { Fault(e); }
        }
    }

    // Pieces and item drops destroyed by a client: unbuilds and pickups.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_DestroyZDO))]
    public static class ZDOMan_RPC_DestroyZDO_Patch
    {
        private static void Prefix(long sender, ZPackage pkg)
        {
            // Skips a zero sender and the server's own deletions.
            if (sender == 0 || s_pieces == null || !Configuration.activityLogEnabled.Value
                || sender == ZDOMan.GetSessionID()) return;
            // The read position is restored in finally, so the original reads the same bytes.
            int pos = pkg.GetPos();
            try
            {
                Session s = On() ? SessionOf(ZNet.instance.GetPeer(sender)) : null;
                if (s == null) return;
                // The packet holds a count followed by that many object ids.
                int count = pkg.ReadInt();
                // Capped so a corrupt count cannot run long.
                for (int i = 0; i < count && i < 20000; i++)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                    if (zdo == null) continue;
                    int prefab = zdo.GetPrefab();
                    if (s_pieces.Contains(prefab))
                    {
                        // own is true only when the piece's creator id equals the session's known
                        // player id.
                        bool own = s.pid != 0 && zdo.GetLong(ZDOVars.s_creator, 0) == s.pid;
                        Aggregate(s.unbuild, prefab, zdo.GetPosition(), 0, own);
                    }
                    else if (s_drops.Contains(prefab))
                    {
                        ItemDrop.ItemData item = new ItemDrop.ItemData();
                        ItemDrop.LoadFromZDO(item, zdo, -1);
                        // A stack below 1 counts as 1 item.
                        Aggregate(s.pickup, prefab, zdo.GetPosition(), Mathf.Max(1, item.m_stack), false);
                    }
                }
            }
            catch (Exception e) { Fault(e); }
            finally { pkg.SetPos(pos); }
        }
    }

    // A disconnect closes its session at once.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    public static class ZNet_Disconnect_Patch
    {
        /// <summary>
        /// Runs before the original Disconnect, so the leave line still has the peer's name and
        /// account.
        /// </summary>
        private static void Prefix(ZNetPeer peer)
        {
            if (!s_started || !Configuration.activityLogEnabled.Value) return;
            try { Session s = SessionOf(peer); if (s != null) Leave(s); }
            catch (Exception e) { Fault(e); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    public static class ZNet_SaveWorld_Patch
    {
        private static void Postfix()
        {
            // Buffered lines are also written at each world save.
            if (s_started && Configuration.activityLogEnabled.Value) Flush();
        }
    }

    // Stop runs on both shutdown and destroy; the second call finds no sessions left.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    public static class ZNet_Shutdown_Patch
    {
        /// <summary>
        /// Closes every session and writes the buffer before the network shuts down.
        /// </summary>
        private static void Prefix() { Stop(); }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    public static class ZNet_OnDestroy_Patch
    {
        /// <summary>
        /// Same as shutdown; if Shutdown already ran, Stop only flushes what is left.
        /// </summary>
        private static void Prefix() { Stop(); }
    }
}
