/*
 * Patches on the server's network handling read the method hash of each incoming routed RPC and
 * connection RPC, and restore the packet's position afterwards. When the hash is not among the
 * game's names, or among the functions registered for that call or its object, the call is counted
 * in a Visit kept for the sending peer. On disconnect, the visit is logged and folded into
 * s_records, keyed by host, character, hash and kind. World saves and shutdown fold all open
 * visits. Save writes the table as a tab-separated file beside the world. All state is static and
 * shared by the patches; Tables must run before Known, Describe or Save read the name tables.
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
	/// <summary>
	/// Records the RPCs that players' games send and the server's game does not have. They are
	/// counted per player and kept in a file beside the world, so the numbers survive a restart.
	/// Off unless the census is enabled in the configuration.
	///
	/// The patches only read the packet and put its position back, so the game then handles it
	/// as it always did.
	/// </summary>
	public class RpcCensus : IFeature
	{
		/// <summary>
		/// Each patch reads this same setting again on every call, so turning it off stops the
		/// census at once.
		/// </summary>
		public bool FeatureEnabled()
			=> PluginConfiguration.Configuration.rpcCensusEnabled.Value;

		private const string KindConnection = "connection";

		/// <summary>
		/// What each connected peer has sent since it connected or since the last fold; the peer is
		/// removed when it disconnects.
		/// </summary>
		private static readonly Dictionary<ZNetPeer, Visit> s_visits = new Dictionary<ZNetPeer, Visit>();
		/// <summary>
		/// The table written to disk, keyed by host, character, hash and kind joined with tabs.
		/// </summary>
		private static readonly Dictionary<string, Entry> s_records = new Dictionary<string, Entry>();
		/// <summary>
		/// Holds the host and character for each key of s_records, written by Save as the first two
		/// columns.
		/// </summary>
		private static readonly Dictionary<string, string[]> s_who = new Dictionary<string, string[]>();
		/// <summary>
		/// Keys of host, hash and kind already logged by Note; it is never cleared, so each kind is
		/// logged once per host per run.
		/// </summary>
		private static readonly HashSet<string> s_logged = new HashSet<string>();

		/// <summary>
		/// Stays null until Tables runs, and FoldAllAndSave uses that to tell whether anything can
		/// have been noted.
		/// </summary>
		private static HashSet<int> s_vanilla;
		private static Dictionary<int, string> s_names;

		private static string s_path;
		/// <summary>
		/// s_dirty is set by Fold and cleared only after a successful write.
		/// </summary>
		private static bool s_loaded, s_dirty;
		private static int s_lines, s_errors;
		/// <summary>
		/// Caps the distinct kinds held in a visit's entries; further new kinds are only counted in
		/// dropped.
		/// </summary>
		private const int MaxPerVisit = 64;
		private const int MaxLinesPerRun = 300;

		/// <summary>
		/// The names of the game and of the mods that were looked at, built once the game exists.
		/// </summary>
		private static void Tables()
		{
			if (s_vanilla != null) return;
			s_vanilla = new HashSet<int>(RpcNames.Vanilla.Select(n => n.GetStableHashCode()));
			s_names = new Dictionary<int, string>();
			// Mods is read as name/mod pairs; the bound skips a trailing odd element, so a length
			// of 5 reads the pairs at 0 and 2 only.
			for (int i = 0; i + 1 < RpcNames.Mods.Length; i += 2)
			{
				int h = RpcNames.Mods[i].GetStableHashCode();
				// A mod name whose hash equals a game name is left out, and the first pair for a
				// hash wins.
				if (!s_vanilla.Contains(h) && !s_names.ContainsKey(h))
					s_names[h] = RpcNames.Mods[i] + " (" + RpcNames.Mods[i + 1] + ")";
			}
		}

		/// <summary>The name of a mod's RPC for a hash, or the number.</summary>
		public static string Describe(int hash)
		{
			Tables();
			return s_names.TryGetValue(hash, out string name) ? name : $"hash {hash}";
		}

		/// <summary>
		/// Whether the game at this end has an RPC with this hash: among the game's own names,
		/// among the routed functions when the call is on no object, or on the object it is on.
		/// </summary>
		private static bool Known(int hash, ZDOID zdo)
		{
			if (s_vanilla.Contains(hash)) return true;
			// With no object, only routed functions registered on this server count as known.
			if (zdo.IsNone()) return ZRoutedRpc.instance != null && ZRoutedRpc.instance.m_functions.ContainsKey(hash);
			ZDO o = ZDOMan.instance?.GetZDO(zdo);
			// If the object has no instance in this server's scene, the call counts as not known.
			ZNetView v = o != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(o) : null;
			return v != null && v.m_functions.ContainsKey(hash);
		}

		/// <summary>What the object a routed RPC is on is, where one of this server's objects is by that id.</summary>
		private static string ObjectName(ZDOID zdo)
		{
			// The "-" is what Where treats as having no object.
			if (zdo.IsNone()) return "-";
			ZDO o = ZDOMan.instance?.GetZDO(zdo);
			if (o == null) return "(gone)";
			GameObject p = ZNetScene.instance ? ZNetScene.instance.GetPrefab(o.GetPrefab()) : null;
			return p ? p.name : $"(prefab {o.GetPrefab()})";
		}

		/// <summary>Counts one unknown RPC a peer sent, and logs each kind once per host.</summary>
		private static void Note(ZNetPeer peer, int hash, string kind, string target, byte[] data)
		{
			// A visit is created only when a peer's first unknown RPC arrives.
			if (!s_visits.TryGetValue(peer, out Visit visit)) s_visits[peer] = visit = new Visit();
			string key = hash.ToString(CultureInfo.InvariantCulture) + "\t" + kind;
			if (!visit.entries.TryGetValue(key, out Entry entry))
			{
				// The cap is checked only for a new kind; kinds already held keep counting.
				if (visit.entries.Count >= MaxPerVisit) { visit.dropped++; return; }
				DateTime now = DateTime.UtcNow;
				visit.entries[key] = entry = new Entry { hash = hash, kind = kind, first = now };
				// all outlives Fold, which clears entries at every world save, so the leaving line
				// covers the whole visit. A key that comes back into entries after a fold keeps
				// its existing entry in all.
				if (!visit.all.ContainsKey(key)) visit.all[key] = new Entry { hash = hash, kind = kind, first = now };
			}
			// The count and bytes add up, while target and sample are overwritten by the latest
			// call.
			entry.count++;
			entry.bytes += data.Length;
			entry.last = DateTime.UtcNow;
			entry.target = target;
			entry.sample = Words(data);
			{ Entry a = visit.all[key]; a.count++; a.bytes += data.Length; a.last = entry.last; a.target = target; a.sample = entry.sample; }
			// The host is used rather than the name, because a peer may not have sent a name yet.
			string who = Host(peer);
			// Add runs first, so a kind is marked as seen even after the line cap has stopped the
			// logging.
			if (s_logged.Add(who + "\t" + key) && s_lines < MaxLinesPerRun)
			{
				s_lines++;
				ServersidePlugin.logger.LogInfo(
					$"RPC census: {Who(peer)} sent {Describe(hash)}, an RPC the game does not have: {Where(kind, target)}, {data.Length} bytes"
					+ (entry.sample.Length > 0 ? ", words in it: " + entry.sample : "") + ".");
			}
		}

		private static string Where(string kind, string target)
		{
			// Any kind other than connection, everybody or server is read as routed to another
			// player.
			string place = kind == KindConnection ? "on the connection" : kind == "everybody" ? "to everybody" : kind == "server" ? "to the server" : "to another player";
			return target == "-" || string.IsNullOrEmpty(target) ? place : place + ", on " + target;
		}

		/// <summary>Who a peer is before it has spoken and after it has left: the address it came from.</summary>
		private static string Host(ZNetPeer peer)
		{
			// A missing socket or any exception from it gives "?".
			try { return peer.m_socket?.GetHostName() ?? "?"; } catch { return "?"; }
		}

		private static string Who(ZNetPeer peer)
			=> (string.IsNullOrEmpty(peer.m_playerName) ? "(no name yet)" : Clean(peer.m_playerName)) + " (" + Host(peer) + ")";

		/// <summary>Up to three words that are in the payload, to tell what it was without the payload.</summary>
		private static string Words(byte[] data)
		{
			List<string> found = new List<string>();
			StringBuilder run = new StringBuilder();
			// The loop runs one step past the end with a 0 character, so a run that reaches the
			// last byte is still added.
			for (int i = 0; i <= data.Length && found.Count < 3; i++)
			{
				char c = i < data.Length ? (char)data[i] : (char)0;
				// Only printable ASCII extends a run, and a space ends one. For "ab", a 0 byte and
				// then "Hello world", "ab" is too short, and the result is "Hello | world".
				if (c >= '!' && c <= '~')
				{ if (run.Length < 48) run.Append(c); }
				else
				{ if (run.Length >= 5) found.Add(run.ToString()); run.Clear(); }
			}
			return string.Join(" | ", found);
		}

		/// <summary>A name the player typed, made safe for one line of one file: a tab would be a column and a newline would be two lines.</summary>
		private static string Clean(string text)
		{
			StringBuilder b = new StringBuilder(text.Length);
			// Tabs and newlines are control characters, so they become spaces.
			foreach (char c in text) b.Append(char.IsControl(c) ? ' ' : c);
			return b.ToString();
		}

		/// <summary>
		/// Times come from DateTime.UtcNow or are parsed to UTC by Load, so this writes UTC.
		/// </summary>
		private static string Stamp(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

		/// <summary>Adds what one visit saw to the table that is kept, as the player it was seen from.</summary>
		private static void Fold(ZNetPeer peer, Visit visit)
		{
			if (visit.entries.Count == 0) return;
			string ip = Host(peer);
			// A peer with no name is filed under "-".
			string who = string.IsNullOrEmpty(peer.m_playerName) ? "-" : Clean(peer.m_playerName).Replace('\t', ' ');
			foreach (Entry e in visit.entries.Values)
			{
				// The same key Load builds from columns 0, 1, 2 and 4, so a reloaded row is
				// matched again here.
				string key = ip + "\t" + who + "\t" + e.hash.ToString(CultureInfo.InvariantCulture) + "\t" + e.kind;
				// s_who is filled together with the record, so Save finds both for every key.
				if (!s_records.TryGetValue(key, out Entry r)) { s_records[key] = r = new Entry { hash = e.hash, kind = e.kind, first = e.first }; s_who[key] = new[] { ip, who }; }
				r.count += e.count;
				r.bytes += e.bytes;
				// last keeps the later of the stored and the folded time.
				r.last = e.last > r.last ? e.last : r.last;
				r.target = e.target;
				r.sample = e.sample;
			}
			// Clearing prevents counts from being added twice when a world save is followed by a
			// disconnect.
			visit.entries.Clear();
			s_dirty = true;
		}

		/// <summary>Reads what an earlier server wrote, once a world is loaded.</summary>
		private static void Load()
		{
			// A world is needed for the path. s_loaded is set before reading, so a failed read is
			// not retried.
			if (s_loaded || ZNet.World == null) return;
			s_loaded = true;
			s_path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource), ZNet.World.m_name + ".rpcs.txt");
			// Falls back to the .tmp file, which is left behind when a save stops between the
			// delete and the move.
			string file = File.Exists(s_path) ? s_path : File.Exists(s_path + ".tmp") ? s_path + ".tmp" : null;
			if (file == null) return;
			foreach (string line in File.ReadAllLines(file))
			{
				string[] f = line.Split('\t');
				// Comment lines, rows with fewer than 11 columns and rows with a non-numeric hash
				// are skipped. The mod name column is not read, because Save rebuilds it from
				// s_names.
				if (line.StartsWith("#", StringComparison.Ordinal) || f.Length < 11 || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)) continue;
				string key = f[0] + "\t" + f[1] + "\t" + f[2] + "\t" + f[4];
				// Unparsable counts become 0 and unparsable times become now; a duplicate key
				// keeps the later row.
				s_records[key] = new Entry
				{
					hash = hash, kind = f[4], target = f[5],
					count = long.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out long c) ? c : 0,
					bytes = long.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out long b) ? b : 0,
					first = DateTime.TryParse(f[8], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d1) ? d1 : DateTime.UtcNow,
					last = DateTime.TryParse(f[9], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d2) ? d2 : DateTime.UtcNow,
					sample = f[10]
				};
				s_who[key] = new[] { f[0], f[1] };
			}
		}

		/// <summary>Writes the table aside and swaps it in.</summary>
		private static void Save()
		{
			if (!s_dirty) return;
			try
			{
				// Reading first keeps an unread file from being replaced by this run's table
				// alone, and it also sets s_path.
				Load();
				// Without a world, s_dirty stays set, so a later save writes everything.
				if (s_path == null) return;
				List<string> lines = new List<string>
				{
					"# RPCs players' games sent that the game does not have (Dedicated Simulation, [RpcCensus]). Tab separated:",
					"# player (host), character, method hash, method (mod) if known, kind (everybody/server/player = routed to, connection), object it was on, count, bytes, first, last (UTC), words in the last one"
				};
				foreach (KeyValuePair<string, Entry> kv in s_records.OrderBy(p => p.Key, StringComparer.Ordinal))
				{
					Entry e = kv.Value;
					string[] who = s_who[kv.Key];
					// s_names is filled by Tables, which has run before any visit can hold an
					// entry.
					string name = s_names.TryGetValue(e.hash, out string n) ? n : "-";
					lines.Add(string.Join("\t", who[0], who[1], e.hash.ToString(CultureInfo.InvariantCulture), name, e.kind, (e.target ?? "-").Replace('\t', ' '),
						e.count.ToString(CultureInfo.InvariantCulture), e.bytes.ToString(CultureInfo.InvariantCulture), Stamp(e.first), Stamp(e.last), e.sample.Replace('\t', ' ')));
				}
				// The new table is written to .tmp first and then moved over the old file.
				File.WriteAllLines(s_path + ".tmp", lines);
				if (File.Exists(s_path)) File.Delete(s_path);
				File.Move(s_path + ".tmp", s_path);
				s_dirty = false;
			}
			catch (Exception e) { Fault(e); }
		}

		private static void FoldAllAndSave()
		{
			// A null s_vanilla means Tables never ran, so nothing can have been noted.
			if (!PluginConfiguration.Configuration.rpcCensusEnabled.Value || s_vanilla == null) return;
			Load();
			// Visits stay in s_visits after folding and keep collecting until the peer leaves.
			foreach (KeyValuePair<ZNetPeer, Visit> p in s_visits) Fold(p.Key, p.Value);
			Save();
		}

		private static void Fault(Exception e)
		{
			// Only the first five faults are logged, although the counter keeps rising.
			if (s_errors++ < 5) ServersidePlugin.logger.LogWarning("RPC census: " + e.GetType().Name + ": " + e.Message);
		}

		/// <summary>
		/// Used both per visit and in the kept table; sample starts empty so its Length and Replace
		/// work before any payload is read.
		/// </summary>
		private class Entry { public int hash; public string kind, target; public long count, bytes; public DateTime first, last; public string sample = ""; }

		private class Visit { public readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(); public readonly Dictionary<string, Entry> all = new Dictionary<string, Entry>(); public int dropped; }

		[HarmonyPatch(typeof(ZNet), "LoadWorld")]
		public static class ZNet_LoadWorld_Patch
		{
			/// <summary>
			/// Builds the name tables and reads the saved file as soon as the world exists.
			/// </summary>
			private static void Postfix()
			{
				try
				{
					if (!PluginConfiguration.Configuration.rpcCensusEnabled.Value || !ZNet.instance || !ZNet.instance.IsServer()) return;
					Tables();
					Load();
					ServersidePlugin.logger.LogInfo(
						$"RPC census: on; {s_vanilla.Count} RPC names of the game, {s_names.Count} of mods; "
						+ $"{s_records.Count} line(s) so far in {(s_path == null ? "<world>.rpcs.txt" : Path.GetFileName(s_path))}.");
				}
				catch (Exception e) { Fault(e); }
			}
		}

		/// <summary>
		/// The header of a routed RPC is read here and the position put back afterwards, so the
		/// game reads the packet as it always did.
		/// </summary>
		[HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
		public static class ZRoutedRpc_RPC_RoutedRPC_Patch
		{
			/// <summary>
			/// Runs before other prefixes on this method, so it sees the packet at the position the
			/// game will read from.
			/// </summary>
			[HarmonyPriority(Priority.First)]
			private static void Prefix(ZRpc rpc, ZPackage pkg)
			{
				if (!PluginConfiguration.Configuration.rpcCensusEnabled.Value || pkg == null || !ZNet.instance || !ZNet.instance.IsServer()) return;
				// The finally block restores this position on every path, including returns and
				// exceptions.
				int pos = pkg.GetPos();
				try
				{
					Tables();
					// The first two longs are skipped unread; then come the target peer id, the
					// object id and the method hash.
					pkg.ReadLong();
					pkg.ReadLong();
					long target = pkg.ReadLong();
					ZDOID zdo = pkg.ReadZDOID();
					int hash = pkg.ReadInt();
					if (Known(hash, zdo)) return;
					ZNetPeer peer = ZNet.instance.GetPeer(rpc);
					if (peer == null) return;
					// The payload is read only for unknown calls.
					byte[] data = pkg.ReadPackage().GetArray();
					// Target 0 means everybody, the server's own id means the server, and any
					// other id means another player.
					string kind = target == 0 ? "everybody" : target == ZNet.GetUID() ? "server" : "player";
					Note(peer, hash, kind, ObjectName(zdo), data);
				}
				catch (Exception e) { Fault(e); }
				finally { pkg.SetPos(pos); }
			}
		}

		/// <summary>
		/// The hash of a connection RPC is read here as well and the position put back, and the
		/// game reads the packet afterwards as it always did.
		/// </summary>
		[HarmonyPatch(typeof(ZRpc), "HandlePackage")]
		public static class ZRpc_HandlePackage_Patch
		{
			private static void Prefix(ZRpc __instance, ZPackage package)
			{
				if (!PluginConfiguration.Configuration.rpcCensusEnabled.Value || package == null || !ZNet.instance || !ZNet.instance.IsServer()) return;
				int pos = package.GetPos();
				try
				{
					int hash = package.ReadInt();
					// A hash of 0, or one registered on this connection, is not noted.
					if (hash == 0 || __instance.m_functions.ContainsKey(hash)) return;
					Tables();
					if (s_vanilla.Contains(hash)) return;
					ZNetPeer peer = ZNet.instance.GetPeer(__instance);
					if (peer == null) return;
					// Copies the bytes after the hash; if the position is past the size, Math.Max
					// gives an empty array.
					byte[] data = new byte[Math.Max(0, package.Size() - package.GetPos())];
					Array.Copy(package.GetArray(), package.GetPos(), data, 0, data.Length);
					Note(peer, hash, KindConnection, "-", data);
				}
				catch (Exception e) { Fault(e); }
				finally { package.SetPos(pos); }
			}
		}

		/// <summary>
		/// As a peer leaves, what its visit saw is logged in one line, added to the table under
		/// the player it was seen from, and saved.
		/// </summary>
		[HarmonyPatch(typeof(ZNet), "Disconnect")]
		public static class ZNet_Disconnect_Patch
		{
			/// <summary>
			/// As a prefix, it runs before the game's own disconnect handling.
			/// </summary>
			private static void Prefix(ZNetPeer peer)
			{
				try
				{
					if (!PluginConfiguration.Configuration.rpcCensusEnabled.Value || peer == null || !ZNet.instance || !ZNet.instance.IsServer()
						|| !s_visits.TryGetValue(peer, out Visit visit)) return;
					s_visits.Remove(peer);
					if (visit.all.Count > 0)
					{
						// Lists the 12 kinds with the highest counts, taken from all, so kinds
						// already folded at world saves are included.
						string top = string.Join("; ", visit.all.Values.OrderByDescending(e => e.count).Take(12).Select(e => $"{Describe(e.hash)} x{e.count} {Where(e.kind, "-")}"));
						ServersidePlugin.logger.LogInfo(
							$"RPC census: {Who(peer)} left; this visit {visit.all.Count} RPC(s) the game does not have: {top}"
							+ (visit.all.Count > 12 ? ", ..." : "")
							+ (visit.dropped > 0 ? $"; {visit.dropped} more of more kinds not noted" : "") + ".");
					}
					// Load runs before Fold so the saved rows are in s_records before this visit
					// is added to them.
					Load();
					Fold(peer, visit);
					Save();
				}
				catch (Exception e) { Fault(e); }
			}
		}

		/// <summary>The world's own save is where the rest of what this server learns goes, so this one does too.</summary>
		[HarmonyPatch(typeof(ZNet), "SaveWorld")]
		public static class ZNet_SaveWorld_Patch
		{
			/// <summary>
			/// Runs after the game's world save and keeps the census file in step with it.
			/// </summary>
			private static void Postfix() { try { FoldAllAndSave(); } catch (Exception e) { Fault(e); } }
		}

		[HarmonyPatch(typeof(ZNet), "Shutdown")]
		public static class ZNet_Shutdown_Patch
		{
			/// <summary>
			/// Folds the visits of peers still connected, which would otherwise be lost at
			/// shutdown.
			/// </summary>
			private static void Prefix() { try { FoldAllAndSave(); } catch (Exception e) { Fault(e); } }
		}
	}
}
