/*
 * keeps, for four kinds of networked object, a set of ids current through a postfix on
 * ZDOMan.AddIfPortal and the m_onZDODestroyed event, and hands out list copies that are made again
 * only when a set changed. Ready fills everything from m_objectsByID the first time, after a load,
 * or when a new ZDOMan appears, giving each prefab hash a bit mask of kinds once and caching it.
 * Each Tick does one slice of an audit every ten minutes: a walk over sectors and portal objects,
 * then a kind-by-kind comparison that adds what was missed and removes what is gone, then a log
 * line. Without the hook confirmed no audit runs, and the sets are rebuilt whole once they are
 * FallbackSeconds old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using FeaturesLib;

namespace Valheim_Serverside.Features
{
    //Searching the whole world for an object of one kind (wards, portals, guardian stones, built pieces) means going
    //through every live object each time.  This keeps a list of each of those kinds instead, updated as objects are made
    //(a patch on ZDOMan.AddIfPortal) and taken away (ZDOMan.m_onZDODestroyed).  A check against the whole world, done
    //in slices over several frames, notices anything that makes or takes away objects another way and puts the lists right.
    //Every feature here gets the same lists, so the check happens once rather than once each.

    public class WorldIndex : IFeature
    {
        /// <summary>
        /// the index has no setting of its own, so it is always on.
        /// </summary>
        public bool FeatureEnabled()
        {
            return true;
        }

        /// <summary>
        /// the values are bit positions and array indices at once, so a prefab's kinds fit in one
        /// int: Ward 1, Portal 2, BossStone 4, Built 8, and a portal that is also a piece gets 2|8
        /// = 10.
        /// </summary>
        public enum Kind { Ward, Portal, BossStone, Built }
        /// <summary>
        /// must match the number of Kind values and the four entries in every per-kind array and in
        /// s_kindNames.
        /// </summary>
        private const int Kinds = 4;
        private const float AuditSeconds = 600f;
        /// <summary>
        /// the budget for one Tick, but the walk counts whole sectors, so a slice goes over it by
        /// up to the size of the last sector taken.
        /// </summary>
        private const int AuditPerFrame = 20000;
        private const float FallbackSeconds = 5f;  //and how old the lists may be, for when the methods it hooks can't be

        /// <summary>
        /// phases in order: idle until s_nextAudit, walking sectors, comparing kind by kind,
        /// finished for the one Tick that logs and goes back to idle.
        /// </summary>
        private const int AuditIdle = 0;
        private const int AuditWalking = 1;
        private const int AuditComparing = 2;
        private const int AuditFinished = 3;

        /// <summary>
        /// each getter may rebuild first and returns the shared snapshot, not a copy of its own; a
        /// snapshot is replaced, never changed, so callers must not modify it.
        /// </summary>
        public static List<ZDOID> Wards { get { return Get(Kind.Ward); } }
        public static List<ZDOID> Portals { get { return Get(Kind.Portal); } }
        public static List<ZDOID> BossStones { get { return Get(Kind.BossStone); } }
        public static List<ZDOID> Built { get { return Get(Kind.Built); } }

        //the current lists, rebuilt from the whole world if there are none yet or they're suspect.  The order in them
        //changes when something is taken away from the middle; everything that searches them compares distances or
        //takes the lowest id, so that's fine.
        public static bool Ready()
        {
            // before the scene has prefabs nothing can be classified, so the getters hand back the
            // empty list.
            if (ZDOMan.instance == null || !ZNetScene.instance || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0)
                return false;
            // rebuilds when never built or a load cleared s_built, when the manager is not the one
            // hooked, or when unhooked and at least FallbackSeconds old: built at 100 s with no
            // hook, a call at 105 s rebuilds.
            if (!s_built || s_man != ZDOMan.instance || (!s_hooked && Time.time - s_builtAt >= FallbackSeconds))
                Build();
            return true;
        }

        private static List<ZDOID> Get(Kind kind)
        {
            if (!Ready())
                return s_empty;
            return Snapshot((int)kind);
        }

        //copied out only when objects of that kind were made or taken away since the last copy, so the copy stays valid
        //while somebody searches it and everything else asking gets the same list back
        private static List<ZDOID> Snapshot(int k)
        {
            // Build marks every kind dirty, so the first call after a build always copies.
            if (s_dirty[k])
            {
                s_lists[k] = new List<ZDOID>(s_sets[k]);
                s_dirty[k] = false;
            }
            return s_lists[k];
        }

        //every prefab's kinds, worked out one by one if something is made that didn't exist when the index was built
        private static int KindsOf(int prefab)
        {
            if (s_kindsOf.TryGetValue(prefab, out int kinds))
                return kinds;
            // with no scene, null is passed and Classify counts the object as built.
            kinds = Classify(ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null);
            // cached even when no prefab was found, so each unknown hash is classified only once.
            s_kindsOf[prefab] = kinds;
            return kinds;
        }

        private static int Bit(Kind kind)
        {
            return 1 << (int)kind;
        }

        //a prefab that is unknown or has no ZNetView counts as built, so it is never left out of that list
        private static int Classify(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<ZNetView>())
                return Bit(Kind.Built);
            var kinds = 0;
            // includeInactive true also finds a Piece on a disabled child.
            if (prefab.GetComponentInChildren<Piece>(true))
                kinds |= Bit(Kind.Built);
            var area = prefab.GetComponent<PrivateArea>();
            // only a PrivateArea owned by the player faction counts as a ward.
            if (area && area.m_ownerFaction == Character.Faction.Players)
                kinds |= Bit(Kind.Ward);
            if (prefab.GetComponent<TeleportWorld>())
                kinds |= Bit(Kind.Portal);
            if (prefab.GetComponent<BossStone>())
                kinds |= Bit(Kind.BossStone);
            return kinds;
        }

        //adds the object to every one of the kinds it's wanted for
        private static void Add(HashSet<ZDOID>[] sets, int kinds, ZDOID id, bool dirty)
        {
            // shifts the mask one bit per kind and stops once no bits remain: for 10 (binary 1010)
            // k runs 0 to 3 and the id goes into sets 1 and 3. Only kinds whose set really gained
            // the id are marked dirty.
            for (var k = 0; kinds != 0; kinds >>= 1, k++)
                if ((kinds & 1) != 0 && sets[k].Add(id) && dirty)
                    s_dirty[k] = true;
        }

        private static void Build()
        {
            var timer = Stopwatch.StartNew();
            // prefabs are classified once for the process and kept across rebuilds, keyed by the
            // stable hash of the prefab name, the key KindsOf is asked with.
            if (!s_classified)
            {
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                    if (prefab)
                        s_kindsOf[prefab.name.GetStableHashCode()] = Classify(prefab);
                s_classified = true;
            }

            // the destroy handler is attached only when the manager changes, so rebuilding for the
            // same manager does not subscribe twice; the hook is checked at the same moment.
            if (s_man != ZDOMan.instance)
            {
                s_man = ZDOMan.instance;
                s_man.m_onZDODestroyed += OnDestroyed;
                s_hooked = HooksInPlace();
            }
            for (var k = 0; k < Kinds; k++)
            {
                s_sets[k].Clear();
                s_dirty[k] = true;
            }
            // dirty is false here because the loop above already marked every kind.
            foreach (var zdo in s_man.m_objectsByID.Values)
                Add(s_sets, KindsOf(zdo.GetPrefab()), zdo.m_uid, false);
            //the audit's seen-sets and copy array are sized for the lists with some room to grow
            if (s_hooked)
            {
                var capacity = 0;
                for (var k = 0; k < Kinds; k++)
                {
                    // a quarter more plus 64: 400 wards give 400 + 100 + 64 = 564, and the copy
                    // array takes the largest of the four sizes.
                    var size = s_sets[k].Count + s_sets[k].Count / 4 + 64;
                    s_seen[k] = new HashSet<ZDOID>(size);
                    capacity = Math.Max(capacity, size);
                }
                s_auditIds = new ZDOID[capacity];
            }
            s_built = true;
            s_builtAt = Time.time;
            s_nextAudit = Time.time + AuditSeconds;
            // an audit in progress is dropped, since its seen-sets and copy belong to the lists
            // just replaced; the next one starts AuditSeconds after this build.
            s_auditPhase = AuditIdle;
            s_auditCount = -1;
            // logged only for the first build of the process.
            if (!s_logged)
            {
                s_logged = true;
                ServersidePlugin.logger.LogInfo($"World index: {Counts()} among {s_man.m_objectsByID.Count} objects, found in {timer.Elapsed.TotalMilliseconds:0.0} ms; " +
                                 (s_hooked ? "kept up to date as objects are made and taken away, and checked against the whole world every 10 min"
                                           : $"the game's methods it hooks are not patched, so it is made again from the whole world when it is more than {FallbackSeconds:0} s old"));
            }
        }

        private static string Counts()
        {
            return string.Join(", ", Enumerable.Range(0, Kinds).Select(k => $"{s_sets[k].Count} {s_kindNames[k]}"));
        }

        //does Harmony confirm the TrackMade patch below is on ZDOMan.AddIfPortal?  Checked at runtime so a patch that
        //didn't apply shows too.
        private static bool HooksInPlace()
        {
            // a lookup that throws counts as not hooked, which leaves the index on timed rebuilds
            // instead of audits.
            try
            {
                var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "AddIfPortal"));
                return patches != null && patches.Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(TrackMade));
            }
            catch (Exception)
            {
                return false;
            }
        }

        //an object has been made
        private static void Made(ZDO zdo, int prefab)
        {
            // objects reported before the first build or by another manager are ignored; the next
            // build finds them in m_objectsByID.
            if (!s_built || s_man != ZDOMan.instance || zdo == null || prefab == 0)
                return;
            Add(s_sets, KindsOf(prefab), zdo.m_uid, true);
            // raised after the sets change, so a handler that reads the lists already sees the new
            // object.
            OnMade?.Invoke(zdo, prefab);
        }

        //any object made or taken away anywhere, for other features to follow
        internal static event Action<ZDO, int> OnMade;
        internal static event Action<ZDO> OnGone;

        //an object has been taken away
        private static void OnDestroyed(ZDO zdo)
        {
            try
            {
                if (!s_built || zdo == null)
                    return;
                // the kinds come from the prefab, so the id is removed only from the sets that
                // prefab belongs to.
                var kinds = KindsOf(zdo.GetPrefab());
                for (var k = 0; kinds != 0; kinds >>= 1, k++)
                    if ((kinds & 1) != 0 && s_sets[k].Remove(zdo.m_uid))
                        s_dirty[k] = true;

                OnGone?.Invoke(zdo);
            }
            catch (Exception e)
            {
                // logged rather than thrown, so the code raising m_onZDODestroyed carries on.
                ServersidePlugin.logger.LogWarning("World index: " + e.Message);
            }
        }

        //does nothing unless the methods it checks against were hooked and the audit's timer is up
        public static void Tick()
        {
            if (!s_built || !s_hooked || s_man == null || s_man != ZDOMan.instance)
                return;
            // between audits this check is all a call costs.
            if (s_auditPhase == AuditIdle && Time.time < s_nextAudit)
                return;

            var timestamp = Stopwatch.GetTimestamp();
            if (s_auditPhase == AuditIdle)
            {
                s_auditPhase = AuditWalking;
                s_auditObjects = s_auditFrames = s_auditPos = s_auditKind = s_auditSector = 0;
                s_auditCount = -1; //-1: nothing copied yet for the kind about to be looked at
                s_auditMs = s_auditWorstMs = 0;
                for (var k = 0; k < Kinds; k++)
                {
                    s_seen[k].Clear();
                    s_missing[k].Clear();
                    s_missingCount[k] = s_staleCount[k] = 0;
                }
            }

            // one slice of one phase per call; after the walk ends, comparing starts on the next
            // call.
            if (s_auditPhase == AuditWalking)
                LookThrough();
            else
                Compare();

            //last pass: empty the seen-sets between audits
            if (s_auditPhase == AuditFinished)
                for (var k = 0; k < Kinds; k++)
                {
                    s_seen[k].Clear();
                    s_missing[k].Clear();
                }

            // ticks to milliseconds: 30000 ticks at a frequency of 10000000 per second is 3 ms.
            var ms = (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency;
            s_auditMs += ms;
            s_auditWorstMs = Math.Max(s_auditWorstMs, ms);
            s_auditFrames++;
            // ends only after timing, so the finishing slice counts in the totals.
            if (s_auditPhase == AuditFinished)
                EndAudit();
        }

        //looks at a slice of the world's sectors each frame, then at the objects kept outside them, noting every
        //object of a kind the lists should hold and which of those the lists missed
        private static void LookThrough()
        {
            var sectors = s_man.m_objectsBySector;
            var amount = 0;
            // at 15000 and 8000 objects in two sectors, one slice looks at 23000 before the budget
            // stops it.
            while (s_auditSector < sectors.Length && amount < AuditPerFrame)
            {
                var sector = sectors[s_auditSector++];
                if (sector == null)
                    continue;
                foreach (var zdo in sector)
                    Saw(zdo);
                amount += sector.Count;
            }
            if (s_auditSector >= sectors.Length)
            {
                // the objects kept outside sectors are all walked in the slice that finishes the
                // sectors, whatever the budget.
                foreach (var zdos in s_man.m_objectsBeyondGrid.Values)
                {
                    foreach (var zdo in zdos)
                        Saw(zdo);
                    amount += zdos.Count;
                }
                s_auditPhase = AuditComparing;
            }
            s_auditObjects += amount;
        }

        private static void Saw(ZDO zdo)
        {
            var kinds = KindsOf(zdo.GetPrefab());
            for (var k = 0; kinds != 0; kinds >>= 1, k++)
                if ((kinds & 1) != 0 && s_seen[k].Add(zdo.m_uid) && !s_sets[k].Contains(zdo.m_uid))
                    s_missing[k].Add(zdo.m_uid);
        }

        //kind by kind: what the walk found missing is put in if the world still has it as that kind, then the list is
        //walked a bit each frame and an id the walk didn't see, and that the world no longer has as that kind, is taken out
        private static void Compare()
        {
            // one budget shared across kinds, so a slice may finish one kind and start the next.
            var spent = 0;
            while (s_auditKind < Kinds && spent < AuditPerFrame)
            {
                var kind = s_auditKind;
                var bit = 1 << kind;
                // -1 marks the first slice of a kind; later slices go straight to the walk through
                // the copy.
                if (s_auditCount < 0)
                {
                    //first everything the walk found that the list lacked
                    foreach (var id in s_missing[kind])
                    {
                        var zdo = s_man.GetZDO(id);
                        // an id the manager no longer returns, one whose prefab is not this kind,
                        // or one a hook already added is not counted.
                        if (zdo != null && (KindsOf(zdo.GetPrefab()) & bit) != 0 && s_sets[kind].Add(id))
                        {
                            s_missingCount[kind]++;
                            s_dirty[kind] = true;
                        }
                    }
                    // the missing ids are handled in one go and charged afterwards, so they can
                    // push spent past the budget.
                    spent += s_missing[kind].Count;

                    //a copy of the list is walked, so changes to the list meanwhile don't disturb it; the copy goes into
                    //one array that's used again for every list
                    var list = s_sets[kind];
                    if (s_auditIds.Length < list.Count)
                        s_auditIds = new ZDOID[list.Count + list.Count / 4 + 64];
                    list.CopyTo(s_auditIds);
                    s_auditCount = list.Count;
                    s_auditPos = 0;
                }

                //then the list itself: anything the world doesn't have as this kind any more is taken out
                while (s_auditPos < s_auditCount && spent < AuditPerFrame)
                {
                    var id = s_auditIds[s_auditPos++];
                    spent++;
                    // an id the walk didn't see is looked up before removal, so an object made
                    // after its sector was walked stays.
                    if (s_seen[kind].Contains(id))
                        continue;
                    var zdo = s_man.GetZDO(id);
                    if (zdo == null || (KindsOf(zdo.GetPrefab()) & bit) == 0)
                        if (s_sets[kind].Remove(id))
                        {
                            s_staleCount[kind]++;
                            s_dirty[kind] = true;
                        }
                }
                // only when the copy is used up does the kind advance and -1 force a new copy for
                // the next one.
                if (s_auditPos >= s_auditCount)
                {
                    s_auditKind++;
                    s_auditCount = -1;
                }
            }
            if (s_auditKind >= Kinds)
                s_auditPhase = AuditFinished;
        }

        private static void EndAudit()
        {
            var lines = new List<string>();
            // only kinds that were wrong are reported; a clean audit is logged only the first
            // time.
            for (var k = 0; k < Kinds; k++)
                if (s_missingCount[k] > 0 || s_staleCount[k] > 0)
                    lines.Add($"{s_kindNames[k]}: {s_missingCount[k]} not in the index, {s_staleCount[k]} in it of no such object");

            s_audits++;
            s_auditPhase = AuditIdle;
            s_auditCount = -1;
            s_nextAudit = Time.time + AuditSeconds;

            var cost = $"{s_auditObjects} objects in {s_auditFrames} frames, {s_auditMs:0.0} ms in all, at most {s_auditWorstMs:0.00} ms in a frame";
            if (lines.Count > 0)
                ServersidePlugin.logger.LogWarning($"World index: the check against the whole world ({cost}) found the index wrong ({string.Join("; ", lines)}), put right: " +
                                 "something makes or takes away objects past the game's ZDOMan.AddIfPortal and m_onZDODestroyed");
            else if (s_audits == 1)
                ServersidePlugin.logger.LogInfo($"World index: checked against the whole world ({cost}): right ({Counts()})");
        }

        private static readonly string[] s_kindNames = { "ward(s)", "portal(s)", "guardian stone(s)", "object(s) that can have a builder" };
        /// <summary>
        /// prefab hash to its bit mask of kinds.
        /// </summary>
        private static readonly Dictionary<int, int> s_kindsOf = new Dictionary<int, int>();
        private static readonly HashSet<ZDOID>[] s_sets = { new HashSet<ZDOID>(), new HashSet<ZDOID>(), new HashSet<ZDOID>(), new HashSet<ZDOID>() };
        /// <summary>
        /// the snapshots handed out; s_dirty says which no longer match s_sets.
        /// </summary>
        private static readonly List<ZDOID>[] s_lists = { new List<ZDOID>(), new List<ZDOID>(), new List<ZDOID>(), new List<ZDOID>() };
        private static readonly bool[] s_dirty = new bool[Kinds];
        private static readonly List<ZDOID> s_empty = new List<ZDOID>();
        //one array kept between audits for the copy of a list, grown only when a list outgrows it
        private static ZDOID[] s_auditIds = new ZDOID[0];
        //everything the walk met, by kind, and what of it the lists lacked
        private static readonly HashSet<ZDOID>[] s_seen = { new HashSet<ZDOID>(), new HashSet<ZDOID>(), new HashSet<ZDOID>(), new HashSet<ZDOID>() };
        private static readonly List<ZDOID>[] s_missing = { new List<ZDOID>(), new List<ZDOID>(), new List<ZDOID>(), new List<ZDOID>() };
        private static readonly int[] s_missingCount = new int[Kinds];
        private static readonly int[] s_staleCount = new int[Kinds];
        /// <summary>
        /// the manager the sets and destroy handler belong to; a different one forces a rebuild.
        /// </summary>
        private static ZDOMan s_man;
        private static bool s_built, s_hooked, s_classified, s_logged;
        private static float s_builtAt, s_nextAudit;
        private static int s_auditPhase, s_auditSector, s_auditKind, s_auditPos, s_auditCount;
        private static int s_auditFrames, s_auditObjects, s_audits;
        private static double s_auditMs, s_auditWorstMs;

        /// <summary>
        /// HooksInPlace looks for a postfix declared in this class, so moving Postfix elsewhere
        /// turns audits off and timed rebuilds on.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        public static class TrackMade
        {
            private static void Postfix(ZDO zdo, int prefabHash) { Made(zdo, prefabHash); }
        }

        [HarmonyPatch(typeof(ZDOMan), "LoadChunks")]
        public static class LoadedChunks
        {
            /// <summary>
            /// clearing s_built makes the next Ready rebuild from every object, chunk-loaded ones
            /// included.
            /// </summary>
            private static void Postfix() { s_built = false; }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
        public static class Loaded
        {
            /// <summary>
            /// same as after loading chunks: the next Ready rebuilds from the loaded world.
            /// </summary>
            private static void Postfix() { s_built = false; }
        }
    }
}
