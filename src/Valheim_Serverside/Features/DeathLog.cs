/*
 * Samples each connected peer's own character on the server, records the hits it takes, and writes
 * one JSON line when it dies. Tick throttles calls to Poll, which samples every peer character
 * into a State in s_states and drops State for characters no peer holds any more. Two Harmony
 * prefixes add hits to the same State: one on Character.Damage, and one that reads routed RPC
 * packets peers send. A death is reported either when Poll sees the dead flag turn on or when an
 * OnDeath RPC arrives, and the logged flag lets only the first of the two through. Verdict picks a
 * cause by fixed precedence, and Append writes the line.
 */
namespace Valheim_Serverside.Features;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FeaturesLib;
using HarmonyLib;
using PluginConfiguration;
using UnityEngine;
using Biome = Heightmap.Biome;

/// <summary>
/// Logs why each player died, on a dedicated server.
///
/// The server samples the character of every connected peer a few times a second. It also records
/// the hits those characters take, whether the server applies them or a peer sends them to another
/// player. When a character dies, the cause is worked out from the recent hits, the samples and the
/// place. One JSON line is then appended to a log beside the world save.
///
/// State is kept only for characters that belong to a connected peer. It is dropped as soon as the
/// character is no longer held by one.
/// </summary>
public class DeathLog : IFeature {
  public bool         FeatureEnabled() { return Configuration.deathLogEnabled.Value; }

  /// <summary>
  /// Tick sets s_next this far ahead, so Poll runs at most once per quarter second however often
  /// Tick is called.
  /// </summary>
  private const float PollSeconds  = 0.25f;
  private const float KeepSamples  = 6f;    // the samples give the height a body fell from
  /// <summary>
  /// A hit is pruned once it is more than this many seconds older than the time it is compared
  /// with, in both Note and Poll.
  /// </summary>
  private const float KeepHits     = 30f;
  private const float DirectSeconds = 3f;   // a blow the player just took is why they died
  /// <summary>
  /// Fire and poison hits count as the cause for longer than a direct blow, because their damage
  /// keeps ticking after the hit.
  /// </summary>
  private const float FireSeconds  = 8f;
  private const float PoisonSeconds = 30f;
  private const float RecentSeconds = 10f;
  /// <summary>
  /// Only samples from the last four seconds set the highest point for the fall height. KeepSamples
  /// of six keeps all of them.
  /// </summary>
  private const float FallWindow   = 4f;
  private const float FallMetres   = 6f;
  /// <summary>
  /// Compared with the horizontal distance from the world origin, using x and z only.
  /// </summary>
  private const float EdgeMetres   = 10420f;
  private static float    s_next;
  private static string   s_path;
  /// <summary>
  /// Counts every fault, but Fault only writes the first twenty.
  /// </summary>
  private static int      s_errors;
  /// <summary>
  /// Compared with the method hash read from each routed RPC packet.
  /// </summary>
  private static readonly int s_rpcDamage  = "RPC_Damage".GetStableHashCode();
  private static readonly int s_rpcOnDeath = "OnDeath".GetStableHashCode();

  /// <summary>
  /// Keyed by character ZDOID. Poll refills s_live and s_gone on every call, so keys can be removed
  /// without changing the dictionary while it is being enumerated.
  /// </summary>
  private static readonly Dictionary<ZDOID, State> s_states = new Dictionary<ZDOID, State>();
  private static readonly HashSet<ZDOID>           s_live   = new HashSet<ZDOID>();
  private static readonly List<ZDOID>              s_gone   = new List<ZDOID>();

  /// <summary>
  /// Object is the default, so a hit left with no attacker stays Object.
  /// </summary>
  private enum Kind { Object, Creature, Player }

  private sealed class Sample {
    public float   t;
    public Vector3 pos;
    /// <summary>
    /// This is -1 when the ZDO has no value, and Number writes that as null.
    /// </summary>
    public float   health;
    public float   stamina;
    public bool    dead;
  }

  private sealed class Hit {
    public float   t;
    public Kind    kind;
    public bool    server;
    public string  by;     // who to show: a player name, or the creature's prefab name
    public string  byId;   // players only - the account
    public string  token;  // creatures only - the localisation token of its name
    public int     level;
    public bool    boss;
    public string  hitType;
    public float   fire;
    public float   poison;
  }

  private sealed class State {
    /// <summary>
    /// seen stops Poll from logging a character that was already dead at its first sample. wasDead
    /// makes only a change from alive to dead count. logged stays set until the State is dropped.
    /// </summary>
    public bool   seen;
    public bool   wasDead;
    public bool   logged;
    public readonly List<Sample> samples = new List<Sample>();
    public readonly List<Hit>    hits    = new List<Hit>();
  }

  private static bool On() {
    return Configuration.deathLogEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer();
  }

  private static void Fault(Exception e) {
    if (s_errors++ < 20) ServersidePlugin.logger.LogWarning($"Death log: {e}");
  }

  private static string AccountOf(ZNetPeer peer) {
    // Written as "?" when there is no peer or no socket.
    return peer is null || peer.m_socket is null ? "?" : peer.m_socket.GetHostName();
  }

  /// <summary>True when the peer has a character of its own.</summary>
  private static bool Own(ZNetPeer peer) {
    // The character ID's UserID must equal the peer's uid, so only a character the peer created
    // itself counts.
    return peer != null && !peer.m_characterID.IsNone() && peer.m_characterID.UserID == peer.m_uid;
  }

  /// <summary>
  /// Scans every peer and returns null when none has this character as its own.
  /// </summary>
  private static ZNetPeer PeerOfCharacter(ZDOID id) {
    if (id.IsNone()) return null;
    foreach (ZNetPeer peer in ZNet.instance.GetPeers())
      if (peer != null && Own(peer) && peer.m_characterID == id) return peer;
    return null;
  }

  private static State StateOf(ZDOID id) {
    // The patches can create State before Poll sees the character. Poll drops it on its next pass
    // if no peer holds that character.
    if (!s_states.TryGetValue(id, out State state)) s_states[id] = state = new State();
    return state;
  }

  /// <summary>A player name goes into a log line, so a newline in it would start a line of its own.
  /// Every control character and line separator is replaced by a space.</summary>
  private static string Clean(string name) {
    if (string.IsNullOrEmpty(name)) return "?";
    char[] chars = name.ToCharArray();
    for (int i = 0; i < chars.Length; i += 1)
      if (char.IsControl(chars[i]) || chars[i] == '\u2028' || chars[i] == '\u2029') chars[i] = ' ';
    return new string(chars);
  }

  private static Sample Take(ZDO zdo) {
    return new Sample { t       = Time.time,
                        pos     = zdo.GetPosition(),
                        health  = zdo.GetFloat(ZDOVars.s_health, -1f),
                        stamina = zdo.GetFloat(ZDOVars.s_stamina, -1f),
                        dead    = zdo.GetBool(ZDOVars.s_dead) };
  }

  private static void Note(State state, Hit hit) {
    // Old hits are pruned against the new hit's time before it is added.
    state.hits.RemoveAll(h => hit.t - h.t > KeepHits);
    state.hits.Add(hit);
  }

  /// <summary>Records a hit that reaches a player's character on the server, when that character is
  /// owned by the connected peer that plays it.</summary>
  private static void Struck(Player player, HitData hit) {
    ZNetView view = player.GetComponent<ZNetView>();
    ZDO      zdo  = view != null ? view.GetZDO() : null;
    // A ZDO the server owns itself is skipped. Only characters owned by a connected peer are
    // tracked.
    if (zdo is null || zdo.GetOwner() == ZDOMan.GetSessionID()) return;
    ZNetPeer peer = ZNet.instance.GetPeer(zdo.GetOwner());
    // The owning peer must play this exact character, not just own its ZDO.
    if (peer is null || !Own(peer) || peer.m_characterID != zdo.m_uid) return;
    Hit note = new Hit { t = Time.time, server = true, hitType = hit.m_hitType.ToString(),
                         fire = hit.m_damage.m_fire, poison = hit.m_damage.m_poison };
    // With no attacker, kind stays Object and by stays null.
    Character who = hit.HaveAttacker() ? hit.GetAttacker() : null;
    if (who != null) {
      // a hit from the player's own character is not recorded
      if (hit.m_attacker == zdo.m_uid) return;
      if (who.IsPlayer()) {
        note.kind = Kind.Player;
        ZNetPeer by = PeerOfCharacter(hit.m_attacker);
        // The connected peer's name is preferred. byId stays null when the attacking player is not
        // a connected peer.
        note.by   = by != null ? by.m_playerName : ((Player)who).GetPlayerName();
        note.byId = by != null ? AccountOf(by) : null;
      } else {
        note.kind  = Kind.Creature;
        note.by    = Utils.GetPrefabName(who.gameObject);
        note.token = who.m_name;
        note.level = who.GetLevel();
        note.boss  = who.IsBoss();
      }
    }
    Note(StateOf(zdo.m_uid), note);
  }

  /// <summary>
  /// Looks up the attacker's ZDO and prefab. Returns false when either is unknown or the prefab is
  /// a Player. Level defaults to 1 when the ZDO has none.
  /// </summary>
  private static bool CreatureOf(ZDOID attacker, Hit note) {
    ZDO       zdo  = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(attacker) : null;
    GameObject prefab = zdo != null && ZNetScene.instance != null
                          ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
    Character character = prefab != null ? prefab.GetComponent<Character>() : null;
    if (character == null || character is Player) return false;
    note.kind  = Kind.Creature;
    note.by    = prefab.name;
    note.token = character.m_name;
    note.level = zdo.GetInt(ZDOVars.s_level, 1);
    note.boss  = character.IsBoss();
    return true;
  }

  /// <summary>Samples, a few times a second, the character of every peer, and logs a death when its
  /// dead flag turns on.</summary>
  public static void Tick() {
    if (!On() || Time.time < s_next || ZDOMan.instance is null) return;
    s_next = Time.time + PollSeconds;
    try { Poll(); } catch (Exception e) { Fault(e); }
  }

  private static void Poll() {
    s_live.Clear();
    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
      if (!Own(peer)) continue; // no character of its own
      ZDOID id = peer.m_characterID;
      s_live.Add(id);
      ZDO zdo = ZDOMan.instance.GetZDO(id);
      if (zdo is null) continue;
      State state = StateOf(id);
      Sample sample = Take(zdo);
      // Death runs before wasDead is updated, so the check compares this sample with the previous
      // one.
      if (sample.dead && state.seen && !state.wasDead && !state.logged) Death(peer, "dead flag");
      state.wasDead = sample.dead;
      state.seen    = true;
      // Samples are pruned against this sample's time. A peer that is skipped keeps its old hits
      // until the next pass.
      state.samples.RemoveAll(s => sample.t - s.t > KeepSamples);
      state.samples.Add(sample);
      state.hits.RemoveAll(h => sample.t - h.t > KeepHits);
    }
    s_gone.Clear();
    foreach (ZDOID id in s_states.Keys)
      if (!s_live.Contains(id)) s_gone.Add(id);
    // Removal happens only after the Keys loop ends, because changing the dictionary during
    // enumeration throws.
    foreach (ZDOID id in s_gone) s_states.Remove(id);
  }

  private static void Death(ZNetPeer peer, string source) {
    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
    if (zdo is null) return;
    State state = StateOf(peer.m_characterID);
    // logged is set before Verdict runs. If Verdict throws, the caller's catch reports it and
    // neither source retries this death.
    if (state.logged) return;
    state.logged = true;
    string[] parts = Verdict(peer, zdo, state, out string cause, out string detail);
    Append(string.Join(",", parts));
    // Clean applies only to this console line. The JSON line escapes through Json instead.
    ServersidePlugin.logger.LogInfo($"Death log: {Clean(peer.m_playerName)} died: {cause}"
                                  + (detail.Length > 0 ? $" {detail}" : "") + $" ({source})");
  }

  /// <summary>The newest hit in the window that fits - the blow that is nearest, not the one with
  /// the most damage in it.</summary>
  private static Hit Latest(State state, float now, float within, Func<Hit, bool> fits) {
    Hit found = null;
    foreach (Hit hit in state.hits) {
      if (now - hit.t > within || !fits(hit)) continue;
      // Using >= means a later-added hit with the same time replaces the earlier one, since hits
      // are kept in the order they were added.
      if (found is null || hit.t >= found.t) found = hit;
    }
    return found;
  }

  /// <summary>The ground height under a point, from the world generator when the zone system cannot
  /// tell.</summary>
  private static float GroundAt(Vector3 p) {
    return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)
             ? ground : WorldGenerator.instance.GetHeight(p.x, p.z);
  }

  /// <summary>True when the body is at or under the water surface with at least a metre of water
  /// under it.</summary>
  private static bool InWater(Sample s) {
    // With water level w, a body at w+0.2 counts when the ground under it is at or below w-0.8.
    return s.pos.y <= ZoneSystem.instance.m_waterLevel + 0.3f && GroundAt(s.pos) <= s.pos.y - 1f;
  }

  private static string[] Verdict(ZNetPeer peer, ZDO zdo, State state, out string cause, out string detail) {
    float  now    = Time.time;
    // The final sample is taken at the moment of death and is not stored in state.samples.
    Sample final  = Take(zdo);
    var    window = new List<Sample>(state.samples);

    // Health and stamina come from the newest sample that was still alive.
    Sample last = window.Count > 0 ? window[window.Count - 1] : final;
    // When no sample was alive, last falls back to the newest stored sample, or to final when
    // there are none.
    for (int i = window.Count - 1; i >= 0; i -= 1) if (!window[i].dead) { last = window[i]; break; }

    window.Add(final);
    Vector3 at    = final.pos;
    Biome   biome = WorldGenerator.instance.GetBiome(at);
    // Both of the two newest samples must be in water, so a body that only just touched water at
    // its last moment is not called drowned.
    bool    water = window.Count >= 2
                      ? InWater(window[window.Count - 1]) && InWater(window[window.Count - 2])
                      : InWater(final);

    float high = final.pos.y;
    // Example: samples at y 50, 48 and 42 within four seconds, with final at 40, give fell 10,
    // which reaches the fall threshold of 6.
    foreach (Sample s in window) if (now - s.t <= FallWindow && s.pos.y > high) high = s.pos.y;
    float fell = Mathf.Max(0f, high - final.pos.y);

    string by = null, byId = null, token = null, hitName = null;
    int?   level = null;
    bool?  boss = null;

    void FromHit(Hit hit) {
      by     = hit.by;
      byId   = hit.kind == Kind.Player ? hit.byId : null;
      if (hit.kind == Kind.Creature) { token = hit.token; level = hit.level; boss = hit.boss; }
      hitName = hit.hitType;
    }

    string effect = null;
    level = null; boss = null;
    Hit player = Latest(state, now, DirectSeconds, h => h.kind == Kind.Player);
    Hit creature = Latest(state, now, DirectSeconds, h => h.kind == Kind.Creature);
    Hit object_ = Latest(state, now, DirectSeconds, h => h.kind == Kind.Object);
    Hit burning = Latest(state, now, FireSeconds, h => h.fire > 0f);
    Hit toxic   = Latest(state, now, PoisonSeconds, h => h.poison > 0f);
    // The newer of burning and toxic wins, and a tie goes to burning.
    Hit dot = burning is null ? toxic : toxic is null || burning.t >= toxic.t ? burning : toxic;

    // Order of precedence: player, creature, object, edge, boiled, drowned, fall, damage over
    // time, lava, frozen, unknown. Each hit check uses its own window.
    if (player is not null) { cause = "player"; FromHit(player); }
    else if (creature is not null) { cause = "creature"; FromHit(creature); }
    else if (object_ is not null) { cause = "object"; hitName = object_.hitType; }

    // Beyond the edge of the world.
    else if (Mathf.Sqrt(at.x * at.x + at.z * at.z) >= EdgeMetres) cause = "edge";

    // Water in the Ashlands boils.
    else if (water && biome == Biome.AshLands) cause = "boiled";
    else if (water) cause = "drowned";
    else if (fell >= FallMetres) cause = "fall";
    else if (dot is not null) {
      cause  = "dot";
      // Reference equality is used because burning and toxic can be the same hit when it carries
      // both fire and poison. In that case it reads as fire.
      effect = dot == burning ? "fire" : "poison";
      FromHit(dot);
    }
    else if (biome == Biome.AshLands && ZoneSystem.instance.IsLava(at)) cause = "lava";
    else if (biome == Biome.Mountain || biome == Biome.DeepNorth) cause = "frozen";
    else cause = "unknown";

    // Up to five distinct sources of the latest hits, newest first.
    var recent = new List<string>();
    var hits   = new List<Hit>(state.hits);
    hits.Sort((a, b) => b.t.CompareTo(a.t));
    foreach (Hit hit in hits) {
      // Hits are sorted newest first, so the first five distinct sources inside ten seconds are
      // kept and everything after is skipped.
      if (now - hit.t > RecentSeconds || recent.Count >= 5) continue;
      // Players and creatures are listed by by, and objects by their hit type.
      string who = hit.by ?? hit.hitType;
      if (!recent.Contains(who)) recent.Add(who);
    }

    // Example: a dot cause from a fire hit by a creature gives "fire" followed by its prefab name.
    // A cause with no source gives an empty string.
    detail = cause == "dot" ? effect + (by != null ? $" {by}" : hitName != null ? $" {hitName}" : "")
                            : by ?? hitName ?? "";

    var     c = CultureInfo.InvariantCulture;
    var     array = new StringBuilder("[");
    for (int i = 0; i < recent.Count; i += 1) array.Append(i > 0 ? "," : "").Append(Json(recent[i]));
    array.Append(']');
    // Death joins these parts with commas. The first part opens the brace and the last closes it,
    // so together they form one JSON object.
    return new[] {
      $"{{\"time\":{Json(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", c))}",
      $"\"player\":{Json(peer.m_playerName)}",
      $"\"id\":{Json(AccountOf(peer))}",
      $"\"cause\":{Json(cause)}",
      $"\"by\":{Json(by)}",
      $"\"byId\":{Json(byId)}",
      $"\"name\":{Json(token)}",
      $"\"level\":{(level is null ? "null" : level.Value.ToString(c))}",
      $"\"boss\":{(boss is null ? "null" : boss.Value ? "true" : "false")}",
      $"\"hit\":{Json(hitName)}",
      $"\"effect\":{Json(effect)}",
      $"\"fell\":{fell.ToString("0.0", c)}",
      $"\"water\":{(water ? "true" : "false")}",
      $"\"biome\":{Json(biome.ToString())}",
      $"\"health\":{Number(last.health)}",
      $"\"stamina\":{Number(last.stamina)}",
      $"\"recent\":{array}",
      $"\"pos\":[{Mathf.RoundToInt(at.x).ToString(c)},{Mathf.RoundToInt(at.y).ToString(c)},{Mathf.RoundToInt(at.z).ToString(c)}]}}"
    };
  }

  private static string Number(float value) {
    // Negative values, such as the -1 for a missing value, become null.
    return value < 0f ? "null" : value.ToString("0.0", CultureInfo.InvariantCulture);
  }

  private static string Json(string text) {
    if (text is null) return "null";
    var b = new StringBuilder(text.Length + 2);
    b.Append('"');
    for (int i = 0; i < text.Length; i += 1) {
      char c = text[i];
      switch (c) {
        case '"':  b.Append("\\\""); break;
        case '\\': b.Append("\\\\"); break;
        case '\n': b.Append("\\n"); break;
        case '\r': b.Append("\\r"); break;
        case '\t': b.Append("\\t"); break;
        default:
          bool pair = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
          if (pair) b.Append(c).Append(text[++i]);
          else if (c < 32 || c == 127 || c == 0x2028 || c == 0x2029 || char.IsSurrogate(c) || char.IsControl(c))
            b.Append("\\u").Append(((int)c).ToString("x4"));
          else b.Append(c);
          break;
      }
    }
    return b.Append('"').ToString();
  }

  private static void Append(string line) {
    try {
      // The path is worked out on the first write. While no world is loaded it returns without
      // writing and tries again on the next death.
      if (s_path is null) {
        if (ZNet.World is null) return;
        s_path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource), ZNet.World.m_name + ".deaths.log");
      }
      // UTF-8 without a byte order mark, with one line added per death.
      File.AppendAllText(s_path, line + "\n", new UTF8Encoding(false));
    } catch (Exception e) {
      ServersidePlugin.logger.LogWarning($"Death log: {e.Message}");
    }
  }

  /// <summary>Records the hits that reach a player's character on the server.</summary>
  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  public static class Character_Damage_Patch {
    private static void Prefix(Character __instance, HitData hit) {
      // Runs before the damage is applied, and only for Player instances.
      if (hit is null || __instance is not Player || !On()) return;
      try { Struck((Player)__instance, hit); } catch (Exception e) { Fault(e); }
    }
  }

  /// <summary>Reads the routed RPCs that peers send: damage to another player's character, and a
  /// peer's own character dying.</summary>
  [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
  public static class ZRoutedRpc_RPC_RoutedRPC_Patch {
    /// <summary>
    /// Runs after other prefixes, so __runOriginal is false when one of them has skipped the
    /// original. Nothing is read in that case.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(ZRpc rpc, ZPackage pkg, bool __runOriginal) {
      if (pkg is null || !__runOriginal || !On()) return;
      int pos = pkg.GetPos();
      try {
        // The package position is saved above so that finally can rewind past these reads.
        pkg.ReadLong(); pkg.ReadLong(); pkg.ReadLong(); // message id, sender and target peer
        ZDOID target = pkg.ReadZDOID();
        int method = pkg.ReadInt();
        if (method != s_rpcDamage && method != s_rpcOnDeath) return;
        ZNetPeer peer = ZNet.instance.GetPeer(rpc);
        // target.IsNone() filters out RPCs that are not aimed at an object.
        if (peer is null || !Own(peer) || target.IsNone()) return;

        if (method == s_rpcOnDeath) {
          // only a peer's own character counts
          if (peer.m_characterID == target) Death(peer, "OnDeath");
          return;
        }

        ZNetPeer owner = PeerOfCharacter(target);
        // Only hits on another connected peer's character are kept.
        if (owner is null || owner == peer) return; // a peer hitting its own character
        // The HitData payload follows the method hash in the package.
        ZPackage data = pkg.ReadPackage();
        var hit = new HitData();
        hit.Deserialize(ref data);
        var note = new Hit { t = Time.time, hitType = hit.m_hitType.ToString(),
                             fire = hit.m_damage.m_fire, poison = hit.m_damage.m_poison };
        // The attacker is the sending peer's own character, so it is recorded as a player hit
        // under that peer's name and account.
        if (hit.m_attacker == peer.m_characterID) {
          note.kind = Kind.Player; note.by = peer.m_playerName; note.byId = AccountOf(peer);
        } else if (hit.m_attacker.IsNone()) {
          note.kind = Kind.Object; // no attacker
        } else if (!CreatureOf(hit.m_attacker, note)) {
          return;
        }
        Note(StateOf(target), note);
      } catch (Exception e) {
        Fault(e);
      } finally {
        // The position is restored even after a fault, so the game reads the package from where it
        // started.
        pkg.SetPos(pos); // the game reads the same buffer next
      }
    }
  }
}
