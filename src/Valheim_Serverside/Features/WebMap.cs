/*
 * Records, on the dedicated server, which cells of a fixed grid each connected account has walked
 * near, and periodically publishes JSON for a website. Tick drives everything from timers on
 * Time.realtimeSinceStartup: it resolves the folders, loads the saved index once, folds back the
 * writer's results, then tracks players, counts building pieces over several frames, and writes
 * live.json, places.json and the changed masks. All disk work goes through Enqueue to one writer
 * thread. Failures and unwritten masks come back through two concurrent queues that Report empties
 * on the main thread. The Harmony patches call Final, so changed masks are queued and briefly
 * waited for when the world is saved or the server stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using static Valheim_Serverside.ServersidePlugin;

namespace Valheim_Serverside.Features
{
    /// <summary>
    /// Tracks what each connected account has explored: a 2048x2048 mask, one bit per cell of 12 m,
    /// saved gzipped as one .bin per account in the "explored" folder of the world's .webmap folder.
    /// Live positions, portals, base squares and the known places are written there as JSON too
    /// (webMapDirectory and webMapPublicDirectory).
    ///
    /// Files are written on one background thread, one job at a time; the explored maps are handed
    /// over as copies, so the main thread may keep changing them.
    /// </summary>
    public class WebMap : FeaturesLib.IFeature
    {
        /// <summary>
        /// A world position maps to a cell by dividing by PixelMetres and adding Grid/2, so cell
        /// 1024 holds the origin and the grid spans about ±12 km.
        /// </summary>
        private const int Grid = 2048;                    // cells along each side, centred on the world origin
        private const float PixelMetres = 12f;            // a cell
        /// <summary>
        /// 2048 * 2048 / 8 = 524288 bytes, the exact uncompressed size ReadBitset demands.
        /// </summary>
        private const int BitsetBytes = Grid * Grid / 8;

        /// <summary>
        /// Periods in real seconds between player tracking, mask saving and places.json writes.
        /// </summary>
        private const float ExploreEvery = 2f;
        private const float SaveEvery = 60f;
        private const float PlacesEvery = 300f;

        public bool FeatureEnabled() { return PluginConfiguration.Configuration.webMapEnabled.Value; }

        /// <summary>
        /// The output folders, set once by Resolve; they stay null while it has not succeeded.
        /// </summary>
        private static string s_dir;
        private static string s_publicDir;
        /// <summary>
        /// Set when creating the folders threw, so Resolve stops retrying until the process
        /// restarts.
        /// </summary>
        private static bool s_failed;
        private static bool s_loaded;
        private static bool s_announced;   // said in the log that it has started
        /// <summary>
        /// Set whenever the index text would differ from the last one queued; SaveExplored clears
        /// it after queuing a new index.
        /// </summary>
        private static bool s_indexDirty;

        private static readonly Dictionary<string, Account> s_accounts = new Dictionary<string, Account>();
        /// <summary>
        /// These start at zero, so the first Tick that gets past its guards runs every timed step
        /// at once.
        /// </summary>
        private static float s_nextExplore, s_nextLive, s_nextPlaces, s_nextSave;
        private static float s_nextBases;
        private const float BasesEvery = 300f;
        /// <summary>
        /// Index entries looked at per call of CountBases, which caps the work a single frame does.
        /// </summary>
        private const int BasesPerFrame = 20000;
        /// <summary>Null until the first count of the pieces is done.</summary>
        private static Dictionary<long, int> s_bases;
        /// <summary>
        /// Non-null only while a counting round is in progress; s_scanPos is how far it has got,
        /// and s_scanCells holds the partial counts that replace s_bases at the end.
        /// </summary>
        private static List<ZDOID> s_scanList;
        private static int s_scanPos;
        private static Dictionary<long, int> s_scanCells;
        private static readonly Stopwatch s_scanWatch = new Stopwatch();
        private static double s_scanWorstMs, s_scanTotalMs;
        private static bool s_scanLogged;          // said in the log when the first round is done
        /// <summary>
        /// Counts every message taken from s_messages; only the first five are logged for the life
        /// of the process.
        /// </summary>
        private static int s_errors;

        /// <summary>
        /// One per account key; bits is null while the mask is not in memory, and cells and last
        /// remain valid then.
        /// </summary>
        sealed class Account
        {
            public string id;
            public string name = "";
            public byte[] bits;
            public int cells;
            public long last;
            /// <summary>
            /// True when bits has changes not yet copied for the writer; such a mask stays in
            /// memory even after its player leaves.
            /// </summary>
            public bool dirty;
            public int seen;  // the TrackPlayers() round it was last online in
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Increments once per TrackPlayers call, so comparing Account.seen with it shows who was
        /// online in the latest round.
        /// </summary>
        private static int s_pass;   // counts the TrackPlayers() rounds

        // --- writer thread -------------------------------------------------- //

        private static BlockingCollection<Action> s_jobs;
        /// <summary>
        /// Masks whose write failed, returned by the writer for Report to merge back on the main
        /// thread.
        /// </summary>
        private static readonly ConcurrentQueue<KeyValuePair<string, byte[]>> s_unwritten = new ConcurrentQueue<KeyValuePair<string, byte[]>>();
        private static readonly ConcurrentQueue<string> s_messages = new ConcurrentQueue<string>();

        /// <summary>
        /// Starts the single writer thread on first use. It runs jobs in the order they were added,
        /// and an exception ends only that job. TryAdd with no timeout never blocks the main
        /// thread: at 256 waiting jobs the new job is discarded and only a message is queued.
        /// </summary>
        private static void Enqueue(Action job)
        {
            if (s_jobs == null)
            {
                s_jobs = new BlockingCollection<Action>(256);
                new Thread(() =>
                {
                    // GetConsumingEnumerable waits for jobs, and as a background thread it does
                    // not keep the process alive at exit.
                    foreach (Action queued in s_jobs.GetConsumingEnumerable())
                        try { queued(); }
                        catch (Exception e) { s_messages.Enqueue(e.GetType().Name + ": " + e.Message); }
                }) { IsBackground = true, Name = "Web map writer" }.Start();
            }
            if (!s_jobs.TryAdd(job))
                s_messages.Enqueue("the writer is behind (" + s_jobs.BoundedCapacity + " jobs waiting); this one is dropped");
        }

        /// <summary>
        /// Adds a marker job that signals an event. Because jobs run in order, the signal means
        /// every earlier job has finished. The wait is capped at the given seconds and is skipped
        /// if the marker cannot be queued.
        /// </summary>
        private static void Drain(float seconds)
        {
            if (s_jobs == null) return;
            using (ManualResetEvent done = new ManualResetEvent(false))
                if (s_jobs.TryAdd(() => done.Set())) done.WaitOne(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>Results of jobs come back here, on the main thread, and show up in the log there.</summary>
        private static void Report()
        {
            while (s_messages.TryDequeue(out string message))
                if (s_errors++ < 5) logger.LogWarning("Web map: " + message);
            // A failed mask is ORed into the live one rather than replacing it, so cells explored
            // since the copy was taken stay. If the mask was unloaded meanwhile, the copy becomes
            // the mask. Marking dirty makes the next SaveExplored write it again.
            while (s_unwritten.TryDequeue(out KeyValuePair<string, byte[]> kv))
            {
                if (!s_accounts.TryGetValue(kv.Key, out Account a)) continue;
                if (a.bits == null) a.bits = kv.Value;
                else for (int i = 0; i < BitsetBytes; i++) a.bits[i] |= kv.Value[i];
                a.cells = Count(a.bits);
                a.dirty = true;
            }
        }

        // --- files ---------------------------------------------------------- //

        private static void Replace(string temporary, string path)
        {
            // Attempts 0 and 1 swallow an IOException and wait 100 ms; the third attempt lets it
            // propagate, so a path fails after three tries.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Writing to a .tmp first and swapping it in means a reader only ever opens a
                    // whole old file or a whole new one.
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                    return;
                }
                catch (IOException) when (attempt < 2) { Thread.Sleep(100); }  // somebody has the old one open for a moment
            }
        }

        /// <summary>No BOM: the website reads these with JSON.parse, which does not skip one.</summary>
        private static void WriteText(string path, string text)
        {
            // The text is encoded fully before the temporary file is opened.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(text));
            Replace(tmp, path);
        }

        /// <summary>
        /// Writes the raw 524288-byte mask through gzip into a .tmp file. The using blocks close
        /// the gzip stream and file before Replace, so the trailer is on disk when the file is
        /// swapped in.
        /// </summary>
        private static void WriteBitset(string path, byte[] bits)
        {
            string tmp = path + ".tmp";
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (GZipStream gz = new GZipStream(fs, CompressionLevel.Fastest))
                gz.Write(bits, 0, bits.Length);
            Replace(tmp, path);
        }


        private static long Unix() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// Returns true once both folders exist. Without a configured folder it uses "&lt;world
        /// name&gt;.webmap" beside the world saves, and "public" inside it when no public folder is
        /// configured. ZNet.World must be set first, otherwise it returns false and is asked again
        /// next Tick.
        /// </summary>
        private static bool Resolve()
        {
            if (s_dir != null) return true;
            if (s_failed || ZNet.World == null) return false;
            try
            {
                string dir = PluginConfiguration.Configuration.webMapDirectory.Value;
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource), ZNet.World.m_name + ".webmap");
                string pub = PluginConfiguration.Configuration.webMapPublicDirectory.Value;
                if (string.IsNullOrWhiteSpace(pub)) pub = Path.Combine(dir, "public");
                Directory.CreateDirectory(Path.Combine(dir, "explored"));
                Directory.CreateDirectory(pub);
                s_dir = dir;
                s_publicDir = pub;
                return true;
            }
            catch (Exception e)
            {
                s_failed = true;
                logger.LogWarning("Web map: the folders cannot be used (" + e.Message + "); nothing is written until the next start.");
                return false;
            }
        }

        // --- exploring ------------------------------------------------------ //

        private static string KeyOf(ZNetPeer peer)
        {
            string h = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            if (string.IsNullOrEmpty(h)) return null;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in h)
            {
                sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') ? ch : '_');
                if (sb.Length >= 64) break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts set bits by clearing the lowest one per step (b &amp;= b - 1): 0b1011 takes three
        /// steps.
        /// </summary>
        private static int Count(byte[] bits)
        {
            int n = 0;
            for (int i = 0; i < bits.Length; i++)
                for (byte b = bits[i]; b != 0; b &= (byte)(b - 1)) n++;
            return n;
        }

        /// <summary>Control characters in player names would break the lines of the TSV index; JSON strings are escaped separately in Quote.</summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            // Tab is below ' ', so a name such as "a\tb" becomes "a b" and cannot add a column to
            // index.tsv; 133 and 0x2028/0x2029 are the other line breaks.
            foreach (char ch in text) sb.Append(ch < ' ' || ch == 127 || ch == 133 || ch == 0x2028 || ch == 0x2029 ? ' ' : ch);
            return sb.ToString();
        }

        /// <summary>Keys become file names, so only short names of letters, digits, '_' and '-' are accepted.</summary>
        private static bool SafeKey(string key)
        {
            // Refusing '.', '/' and '\' keeps a key from leaving the explored folder when it is
            // joined into a path.
            if (string.IsNullOrEmpty(key) || key.Length > 64) return false;
            foreach (char ch in key)
                if (ch >= 128 || (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-')) return false;
            return true;
        }

        private static byte[] ReadBitset(string file)
        {
            byte[] buffer = new byte[BitsetBytes];
            using (FileStream fs = File.OpenRead(file))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            {
                // GZipStream.Read may return fewer bytes than asked, so the loop keeps reading
                // until the buffer is full or the stream ends.
                int done = 0, n;
                while (done < BitsetBytes && (n = gz.Read(buffer, done, BitsetBytes - done)) > 0) done += n;
                // Exactly BitsetBytes with nothing after them is accepted; a shorter or longer
                // stream throws, and Ensure treats that as unreadable.
                if (done != BitsetBytes || gz.ReadByte() != -1) throw new InvalidDataException("not " + BitsetBytes + " bytes");
            }
            return buffer;
        }

        /// <summary>Read once for every start: the index gives the accounts, and a mask that is not in the index is read once to count its cells and then added to the index.</summary>
        private static void Load()
        {
            if (s_loaded) return;
            s_loaded = true;
            string folder = Path.Combine(s_dir, "explored");
            string index = Path.Combine(folder, "index.tsv");
            if (File.Exists(index))
                foreach (string line in File.ReadAllLines(index))
                {
                    string[] f = line.Split('\t');
                    // Lines that are comments, have fewer than four tab-separated fields, an
                    // unusable key, unparsable numbers or no .bin beside them are skipped. A later
                    // duplicate key overwrites the earlier one.
                    if (f.Length < 4 || line.StartsWith("#") || !SafeKey(f[0])
                        || !File.Exists(Path.Combine(folder, f[0] + ".bin"))
                        || !int.TryParse(f[2], NumberStyles.Integer, Inv, out int cells)
                        || !long.TryParse(f[3], NumberStyles.Integer, Inv, out long last)) continue;
                    s_accounts[f[0]] = new Account { id = f[0], name = f[1], cells = cells, last = last };
                }
            // Masks with no index line get their last seen time from the file's write time.
            foreach (string file in Directory.GetFiles(folder, "*.bin"))
            {
                string key = Path.GetFileNameWithoutExtension(file);
                if (s_accounts.ContainsKey(key) || !SafeKey(key)) continue;
                Account a = new Account { id = key, last = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds() };
                s_accounts[key] = a;
                Ensure(a);  // counts it
                a.bits = null;  // only the count of it is needed here
                s_indexDirty = true;
            }
        }

        /// <summary>Reads one account's mask when it is needed; one that cannot be read is renamed and its account starts again.</summary>
        private static void Ensure(Account account)
        {
            // Masks are loaded lazily and only once; TrackPlayers drops them again when no longer
            // needed.
            if (account.bits != null) return;
            string file = Path.Combine(s_dir, "explored", account.id + ".bin");
            byte[] bits = null;
            if (File.Exists(file))
            {
                try { bits = ReadBitset(file); }
                catch (Exception e)
                {
                    // Any old .bad file is removed so the move can succeed; if either step fails,
                    // the broken file stays in place and is overwritten at the next save.
                    try { File.Delete(file + ".bad"); File.Move(file, file + ".bad"); } catch (Exception) { }
                    logger.LogWarning("Web map: " + Path.GetFileName(file) + " cannot be read (" + e.Message + "); that account starts again, the file is kept as .bad");
                }
            }
            // A new or unreadable mask starts empty, and its zero count has to reach the index.
            if (bits == null) { bits = new byte[BitsetBytes]; account.cells = 0; s_indexDirty = true; }
            else account.cells = Count(bits);
            account.bits = bits;
        }

        /// <summary>
        /// Marks a filled disc of cells around a position and returns whether any new cell was set.
        /// With a 100 m radius setting the radius is ceil(100/12) = 9 cells. At x = 600, z = 0 the
        /// centre is (600/12 + 1024, 1024) = (1074, 1024).
        /// </summary>
        private static bool Explore(Account account, Vector3 at, int radius)
        {
            float fx = at.x / PixelMetres + Grid / 2, fz = at.z / PixelMetres + Grid / 2;
            // Positions whose disc cannot touch the grid are rejected early; the negated
            // comparisons also reject NaN coordinates.
            if (!(fx > -radius - 1) || !(fx < Grid + radius + 1) || !(fz > -radius - 1) || !(fz < Grid + radius + 1)) return false;
            int cx = Mathf.RoundToInt(fx), cz = Mathf.RoundToInt(fz);
            bool changed = false;
            for (int z = cz - radius; z <= cz + radius; z++)
            {
                if (z < 0 || z >= Grid) continue;
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    // Cells outside the grid or farther than radius from the centre (squared
                    // distance above radius²) are skipped.
                    if (x < 0 || x >= Grid || (x - cx) * (x - cx) + (z - cz) * (z - cz) > radius * radius) continue;
                    // Row-major bit index, low bit first: cell (1074, 1024) is bit 1024 * 2048 +
                    // 1074 = 2098226, which is byte 262278, bit 2.
                    int i = z * Grid + x;
                    byte bit = (byte)(1 << (i & 7));
                    // Already-explored cells neither change the mask nor raise the count, so cells
                    // stays equal to the number of set bits.
                    if ((account.bits[i >> 3] & bit) != 0) continue;
                    account.bits[i >> 3] |= bit;
                    account.cells++;
                    changed = true;
                }
            }
            return changed;
        }

        private static Vector3 PositionOf(ZNetPeer peer) { return peer.GetRefPos(); }

        /// <summary>
        /// Only peers that are ready and have a character are tracked. Each gets an account on
        /// first sight, has its mask loaded before Explore writes into it, and has its name and
        /// last-online time refreshed.
        /// </summary>
        private static void TrackPlayers()
        {
            int radius = Mathf.Max(1, Mathf.CeilToInt(PluginConfiguration.Configuration.webMapExploreRadius.Value / PixelMetres));
            s_pass++;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                string key = KeyOf(peer);
                if (key == null) continue;
                if (!s_accounts.TryGetValue(key, out Account account))
                {
                    s_accounts[key] = account = new Account { id = key };
                    s_indexDirty = true;
                }
                account.seen = s_pass;
                Ensure(account);
                string name = Clean(peer.m_playerName);
                if (account.name != name) { account.name = name; s_indexDirty = true; }
                account.last = Unix();
                // last changes every round, so the index is rewritten at every save while anyone
                // is online.
                s_indexDirty = true;
                if (Explore(account, PositionOf(peer), radius)) account.dirty = true;
            }
            // Masks of accounts not online this round are unloaded once their changes have been
            // copied for the writer; dirty ones wait for the next save.
            foreach (Account account in s_accounts.Values)
                if (account.bits != null && account.seen != s_pass && !account.dirty) account.bits = null;
        }

        /// <summary>
        /// Sorted by key with ordinal comparison, so the file's order does not depend on the
        /// dictionary. The header begins with '#', which Load skips.
        /// </summary>
        private static string IndexText()
        {
            StringBuilder sb = new StringBuilder("# account\tname\tcells explored\tlast seen online (unix s)\n");
            foreach (Account account in s_accounts.Values.OrderBy(a => a.id, StringComparer.Ordinal))
                sb.Append(account.id).Append('\t').Append(account.name).Append('\t')
                  .Append(account.cells.ToString(Inv)).Append('\t').Append(account.last.ToString(Inv)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Copies every changed mask and the index text on the main thread, so the writer never
        /// touches s_accounts or a mask that is still changing. Clearing dirty at copy time is
        /// undone by Report if a write fails. With last set, it waits up to 10 s for the writer to
        /// finish this job and all earlier ones.
        /// </summary>
        private static void SaveExplored(bool last)
        {
            List<KeyValuePair<string, byte[]>> changed = null;
            foreach (Account account in s_accounts.Values)
                if (account.dirty)
                {
                    (changed ?? (changed = new List<KeyValuePair<string, byte[]>>()))
                        .Add(new KeyValuePair<string, byte[]>(account.id, (byte[])account.bits.Clone()));
                    account.dirty = false;
                }
            // Nothing is queued when no mask changed and the index is unchanged.
            if (changed == null && !s_indexDirty) return;
            s_indexDirty = false;
            string folder = Path.Combine(s_dir, "explored");
            string index = IndexText();
            Enqueue(() =>
            {
                if (changed != null)
                    foreach (KeyValuePair<string, byte[]> kv in changed)
                        try { WriteBitset(Path.Combine(folder, kv.Key + ".bin"), kv.Value); }
                        catch (Exception e) { s_unwritten.Enqueue(kv); s_messages.Enqueue("could not write the map of an account (" + e.Message + "); tried again at the next write"); }
                // The index is written after the masks in the same job, even when some of them
                // failed.
                WriteText(Path.Combine(folder, "index.tsv"), index);
            });
            if (last)
            {
                Drain(10);
                if (changed != null) logger.LogInfo("Web map: written before the world is saved or the server stops: " + changed.Count + " explored map(s) that had changed");
            }
        }

        // --- websites ------------------------------------------------------- //

        private static void Number(StringBuilder text, float value, string format) { text.Append(value.ToString(format, Inv)); }

        private static void Quote(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char ch in value ?? "")
                switch (ch)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (ch < ' ' || ch == '\u2028' || ch == '\u2029') text.Append("\\u").Append(((int)ch).ToString("x4", Inv));
                        else text.Append(ch);
                        break;
                }
            text.Append('"');
        }

        /// <summary>
        /// Builds live.json with the time, world id and server time, the online players, the tagged
        /// portals and the base squares. Numbers are formatted with the invariant culture so
        /// decimals always use '.'.
        /// </summary>
        private static string LiveJson()
        {
            bool publicOnly = PluginConfiguration.Configuration.webMapOnlyPublicPositions.Value;
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("{\"v\":1,\"t\":").Append(Unix().ToString(Inv)).Append(",\"world\":\"").Append(ZNet.World.m_uid.ToString(Inv)).Append('"');
            sb.Append(",\"time\":"); Number(sb, (float)ZNet.instance.GetTimeSeconds(), "0.0");

            int online = 0;
            StringBuilder players = new StringBuilder();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                // online counts every ready player, including those left out of the list because
                // they hide their position.
                online++;
                if (publicOnly && !peer.m_publicRefPos) continue;
                Vector3 p = PositionOf(peer);
                players.Append(players.Length > 0 ? ",{" + "\"n\":" : "{" + "\"n\":");
                Quote(players, peer.m_playerName);
                players.Append(",\"x\":"); Number(players, p.x, "0.0");
                players.Append(",\"y\":"); Number(players, p.y, "0.0");
                players.Append(",\"z\":"); Number(players, p.z, "0.0");
                players.Append('}');
            }
            sb.Append(",\"online\":").Append(online.ToString(Inv)).Append(",\"players\":[").Append(players).Append("],\"portals\":[");

            string prefix = PluginConfiguration.Configuration.webMapPortalPrefix.Value;
            bool first = true;
            // An empty prefix writes an empty portal list; otherwise only portals whose tag starts
            // with the prefix, compared by ordinal, are listed, with positions rounded to whole
            // metres.
            if (!string.IsNullOrEmpty(prefix))
                foreach (ZDOID id in WorldIndex.Portals)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    string tag = zdo != null ? zdo.GetString(ZDOVars.s_tag, "") : "";
                    if (string.IsNullOrEmpty(tag) || !tag.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    Vector3 q = zdo.GetPosition();
                    sb.Append(first ? "{\"t\":" : ",{\"t\":"); first = false;
                    Quote(sb, tag);
                    sb.Append(",\"x\":").Append(Mathf.RoundToInt(q.x).ToString(Inv))
                      .Append(",\"z\":").Append(Mathf.RoundToInt(q.z).ToString(Inv)).Append('}');
                }
            sb.Append("],\"bases\":");
            // bases is null while the feature is off or before the first counting round has
            // finished.
            if (!PluginConfiguration.Configuration.webMapBases.Value || s_bases == null) { sb.Append("null"); }
            else
            {
                int min = PluginConfiguration.Configuration.webMapBaseMinPieces.Value;
                sb.Append("{\"cell\":").Append(PluginConfiguration.Configuration.webMapBaseCell.Value.ToString(Inv))
                  .Append(",\"min\":").Append(min.ToString(Inv)).Append(",\"cells\":[");
                first = true;
                // Only squares with at least min pieces are written, in key order, i.e. by i and
                // then by j taken as unsigned.
                foreach (KeyValuePair<long, int> c in s_bases.Where(c => c.Value >= min).OrderBy(c => c.Key))
                {
                    sb.Append(first ? "{\"i\":" : ",{\"i\":").Append(CellI(c.Key).ToString(Inv))
                      .Append(",\"j\":").Append(CellJ(c.Key).ToString(Inv))
                      .Append(",\"n\":").Append(c.Value.ToString(Inv)).Append('}');
                    first = false;
                }
                sb.Append("]}");
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Packs two signed square coordinates into one long: i in the high 32 bits, and j through
        /// uint so a negative j cannot spill into them. For i = -1, j = -2 the key is
        /// 0xFFFFFFFFFFFFFFFE, and CellI and CellJ give back -1 and -2.
        /// </summary>
        private static long CellKey(int i, int j) { return ((long)i << 32) | (uint)j; }
        private static int CellI(long key) { return (int)(key >> 32); }
        private static int CellJ(long key) { return (int)(key & 0xFFFFFFFF); }

        /// <summary>The index's entries, split over frames: one round walks them in chunks of BasesPerFrame and counts the pieces that have a creator into squares of webMapBaseCell metres.</summary>
        private static void CountBases(float now)
        {
            if (!PluginConfiguration.Configuration.webMapBases.Value) return;
            if (s_scanList == null)
            {
                // A new round starts only when its time has come and WorldIndex reports ready;
                // until the round ends, every call continues it regardless of time.
                if (now < s_nextBases || !WorldIndex.Ready()) return;
                s_scanList = WorldIndex.Built;
                s_scanPos = 0;
                s_scanCells = new Dictionary<long, int>();
            }
            // Square size of at least 1 m; a piece at x = -10 with 64 m squares falls in square
            // -1, because FloorToInt rounds down.
            float cell = Mathf.Max(1, PluginConfiguration.Configuration.webMapBaseCell.Value);
            int end = Math.Min(s_scanList.Count, s_scanPos + BasesPerFrame);
            s_scanWatch.Restart();
            for (; s_scanPos < end; s_scanPos++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(s_scanList[s_scanPos]);
                // Entries that no longer resolve to a ZDO, or whose creator is 0, are not counted.
                if (zdo == null || zdo.GetLong(ZDOVars.s_creator, 0) == 0) continue;
                Vector3 p = zdo.GetPosition();
                long key = CellKey(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.z / cell));
                s_scanCells.TryGetValue(key, out int c);
                s_scanCells[key] = c + 1;
            }
            double ms = s_scanWatch.Elapsed.TotalMilliseconds;
            s_scanTotalMs += ms;
            s_scanWorstMs = Math.Max(s_scanWorstMs, ms);
            // Counts are published only when the round is complete, so LiveJson never sees a
            // half-counted map.
            if (s_scanPos >= s_scanList.Count)
            {
                s_bases = s_scanCells;
                s_scanCells = null;
                s_nextBases = now + BasesEvery;
                if (!s_scanLogged)   // the first round, not every 300 s
                {
                    s_scanLogged = true;
                    int min = PluginConfiguration.Configuration.webMapBaseMinPieces.Value;
                    logger.LogInfo("Web map: counted " + s_scanList.Count + " index entries; " + s_bases.Sum(c => c.Value)
                        + " pieces have a builder, in " + s_bases.Count + " square(s) of " + cell.ToString("0") + " m, "
                        + s_bases.Count(c => c.Value >= min) + " of them with " + min + " or more; "
                        + s_scanTotalMs.ToString("0") + " ms in all, the worst frame " + s_scanWorstMs.ToString("0.0") + " ms.");
                }
                s_scanList = null;
                s_scanTotalMs = 0;
                s_scanWorstMs = 0;
            }
        }

        /// <summary>
        /// Builds places.json from the generated location instances: world id and seed, the sorted
        /// "defeated_" global keys, and for each place its name, rounded position and four 0/1
        /// flags. It returns null when no instance has a location.
        /// </summary>
        private static string PlacesJson()
        {
            List<ZoneSystem.LocationInstance> places = ZoneSystem.instance.m_locationInstances.Values.Where(li => li.m_location != null).ToList();
            if (places.Count == 0) return null;   // nothing has been generated yet; keep the last file
            StringBuilder sb = new StringBuilder(places.Count * 70 + 512);
            sb.Append("{\"v\":1,\"t\":").Append(Unix().ToString(Inv)).Append(",\"world\":\"").Append(ZNet.World.m_uid.ToString(Inv))
              .Append("\",\"seed\":").Append(ZNet.World.m_seed.ToString(Inv)).Append(",\"defeated\":[");
            bool first = true;
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith("defeated_", StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal))
            {
                sb.Append(first ? "" : ","); first = false; Quote(sb, key);
            }
            sb.Append("],\"places\":[");
            first = true;
            foreach (ZoneSystem.LocationInstance li in places)
            {
                sb.Append(first ? "{\"n\":" : ",{\"n\":"); first = false;
                Quote(sb, li.m_location.m_prefabName);
                sb.Append(",\"x\":").Append(Mathf.RoundToInt(li.m_position.x).ToString(Inv))
                  .Append(",\"z\":").Append(Mathf.RoundToInt(li.m_position.z).ToString(Inv));
                sb.Append(",\"p\":").Append(li.m_placed ? '1' : '0')
                  .Append(",\"u\":").Append(li.m_location.m_unique ? '1' : '0')
                  .Append(",\"i\":").Append(li.m_location.m_iconPlaced ? '1' : '0')
                  .Append(",\"a\":").Append(li.m_location.m_iconAlways ? '1' : '0').Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // --- ticking -------------------------------------------------------- //

        public static void Tick()
        {
            // Every step needs the server's network, zone and ZDO systems and usable folders; on a
            // client or before the world exists the whole Tick does nothing.
            if (!PluginConfiguration.Configuration.webMapEnabled.Value
                || !ZNet.instance || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || !ZoneSystem.instance
                || !Resolve()) return;

            float now = Time.realtimeSinceStartup;
            // Load must run before Report, which looks accounts up to merge masks returned by the
            // writer.
            Load();
            Report();
            if (!s_announced)
            {
                s_announced = true;
                float radius = PluginConfiguration.Configuration.webMapExploreRadius.Value;
                logger.LogInfo("Web map: writing " + s_publicDir + Path.DirectorySeparatorChar
                    + "live.json every " + PluginConfiguration.Configuration.webMapInterval.Value + " s"
                    + (PluginConfiguration.Configuration.webMapPlaces.Value ? ", places.json" : "")
                    + " and the explored maps (" + s_accounts.Count + " account(s) so far) in " + s_dir + "; "
                    + "a player explores a disc of " + Mathf.Max(1, Mathf.CeilToInt(radius / PixelMetres)) + " cells (" + radius.ToString("0") + " m), "
                    + (PluginConfiguration.Configuration.webMapOnlyPublicPositions.Value ? "only players who show their position are listed" : "every player online is listed")
                    + (string.IsNullOrEmpty(PluginConfiguration.Configuration.webMapPortalPrefix.Value) ? ", no portals" : ", the portals tagged " + PluginConfiguration.Configuration.webMapPortalPrefix.Value)
                    + (PluginConfiguration.Configuration.webMapBases.Value ? ", base squares of " + PluginConfiguration.Configuration.webMapBaseCell.Value + " m" : ", no base squares") + ".");
            }
            if (now >= s_nextExplore)
            {
                s_nextExplore = now + ExploreEvery;
                TrackPlayers();
            }
            // Runs every Tick so an active counting round advances by one chunk per call.
            CountBases(now);
            if (now >= s_nextLive)
            {
                s_nextLive = now + PluginConfiguration.Configuration.webMapInterval.Value;
                string json = LiveJson();
                string path = Path.Combine(s_publicDir, "live.json");
                // The JSON is built here on the main thread; the writer only writes the finished
                // string.
                Enqueue(() => WriteText(path, json));
            }
            if (PluginConfiguration.Configuration.webMapPlaces.Value && now >= s_nextPlaces)
            {
                string json = PlacesJson();
                // With nothing generated yet, the check is repeated after 30 s instead of the
                // usual 300 s.
                s_nextPlaces = now + (json == null ? 30f : PlacesEvery);
                if (json != null)
                {
                    // places.json goes into the main folder, not the public one.
                    string path = Path.Combine(s_dir, "places.json");
                    Enqueue(() => WriteText(path, json));
                }
            }
            if (now >= s_nextSave)
            {
                s_nextSave = now + SaveEvery;
                SaveExplored(false);
            }
        }

        /// <summary>
        /// Does nothing unless the folders were resolved and the index loaded. Report first merges
        /// any masks the writer returned, so they are included in this last save. Exceptions are
        /// logged so they never reach the patched game methods.
        /// </summary>
        private static void Final()
        {
            if (!PluginConfiguration.Configuration.webMapEnabled.Value || s_dir == null || !s_loaded) return;
            try { Report(); SaveExplored(true); }
            catch (Exception e) { logger.LogWarning("Web map: the last write failed: " + e.Message); }
        }

        /// <summary>Saves the explored maps whenever the world is saved.</summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        public static class ZNet_SaveWorld_Patch
        {
            static void Postfix() { Final(); }
        }

        /// <summary>Saves the explored maps when the server shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        public static class ZNet_Shutdown_Patch
        {
            static void Prefix() { Final(); }
        }
    }
}
