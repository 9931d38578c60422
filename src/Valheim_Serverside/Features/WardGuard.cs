/*
 * Screens routed RPCs on the server through a Harmony prefix on ZRoutedRpc.RPC_RoutedRPC. The
 * prefix reads each packet's header and hands it to Decide, which checks the method hash and the
 * target's prefab and picks one handler: destroy lists, tamed animals, vehicles, catapults,
 * terrain operations, ward switches, hits and removals, tombstones, or gated interactions. Prefab
 * tables are built lazily by Ready and Build, and ward cover is worked out by scanning
 * WorldIndex.Wards against a radius kept for each prefab. Patches on RPC_ZDOData,
 * SetOwnerInternal, Deserialize and CreateNewZDO share static sender fields that only hold a value
 * while one client data packet is processed. Tick flushes summaries of destroyed pieces and
 * switches off wards above the per-player limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    // Server-side checks on what clients ask of warded objects: routed RPCs are read before the
    // game handles them, and a request is refused or logged when the sender's player is not on
    // the list of an enabled ward that covers the target. Claims on other games' objects, terrain
    // changes, destroy requests and the number of wards a player keeps switched on are held to
    // the same lists.
    public class WardGuard : FeaturesLib.IFeature
    {
        /// <summary>
        /// Only reports the flag; Tick and every patch below read wardGuardEnabled again on their
        /// own each time they run.
        /// </summary>
        public bool FeatureEnabled() { return PluginConfiguration.Configuration.wardGuardEnabled.Value; }

        /// <summary>
        /// Ward prefab hash to radius, for player-faction wards only. It stays null until Build
        /// finishes, and Ready treats null as "tables not built". A ward whose prefab is missing
        /// here is ignored by every coverage check.
        /// </summary>
        static Dictionary<int, float> s_wardRadius;
        /// <summary>
        /// Warnings Fault has written in the current window, and the real time that window began.
        /// </summary>
        static int s_errors;
        static float s_errorsSince;
        /// <summary>
        /// s_limitSeeded says whether EnforceWardLimit has taken its snapshot of the wards that
        /// stay on; s_nextLimit is the game time before which Tick does nothing, which spaces runs
        /// five seconds apart.
        /// </summary>
        static bool s_limitSeeded;
        static float s_nextLimit;

        // A method only means something on the kind of object that declares it, which is what keeps
        // "Remove" from being a name that happens to be spelled the same somewhere else entirely.
        static void Gate(int prefab, params string[] methods)
        {
            foreach (string m in methods)
            {
                // Hashed the same way as the method hash in a routed RPC header, so Decide can
                // look a request up by the hash it reads. The readable name is kept beside it for
                // report lines.
                int hash = StringExtensionMethods.GetStableHashCode(m);
                // Each request hash gets a set of prefab hashes, so a repeated Gate call for the
                // same pair adds nothing. A container prefab, for example, ends up under three
                // request hashes.
                if (!s_gate.TryGetValue(hash, out HashSet<int> on)) s_gate[hash] = on = new HashSet<int>();
                on.Add(prefab);
                s_names[hash] = m;
            }
        }

        // The prefab tables are built once the scene's prefabs are there; until then nothing is checked.
        static bool Ready()
        {
            // Build is tried only once the scene lists at least one prefab. Because s_wardRadius
            // is assigned at the very end of Build, a finished Build is never run again.
            if (s_wardRadius == null && ZNetScene.instance != null
                && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0) Build();
            // Coverage checks read ward ZDOs through ZDOMan and WorldIndex, so all three have to
            // be present before anything is judged.
            return s_wardRadius != null && ZDOMan.instance != null && WorldIndex.Ready();
        }

        // Reads every networked prefab once: ward radii, the requests each kind of piece is gated on,
        // and the tables for tombstones, tamed animals, terrain, catapults, vehicles and crops.
        static void Build()
        {
            // Radii are collected in a local and published last, so Ready cannot report true while
            // the table is half filled.
            var radius = new Dictionary<int, float>();
            int prefabs = 0;
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                // Only networked prefabs have ZDOs that RPCs can target, so all others are
                // skipped.
                if (p == null || p.GetComponent<ZNetView>() == null) continue;

                // The hash of the prefab name is the value ZDO.GetPrefab returns, and every table
                // below is keyed by it.
                int hash = StringExtensionMethods.GetStableHashCode(p.name);
                var area = p.GetComponent<PrivateArea>();
                // Wards of any other faction get no radius, so they never cover anything here.
                if (area != null && area.m_ownerFaction == Character.Faction.Players) radius[hash] = area.m_radius;
                var chest = p.GetComponent<Container>();
                // prefabs counts gated components, not distinct prefabs; a prefab that is both a
                // guarded container and a guarded door adds two.
                if (chest != null && chest.m_checkGuardStone) { Gate(hash, "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll"); prefabs++; }
                var door = p.GetComponent<Door>();
                if (door != null && door.m_checkGuardStone) { Gate(hash, "UseDoor"); prefabs++; }

                // Picking a sapling's crops is gated on the crop's prefab; the sapling's reach is kept
                // so that a new crop can be matched to the sapling it grew from.
                var plant = p.GetComponent<Plant>();
                // Only grown prefabs that can be picked count as crops, and RPC_Pick is gated on
                // them.
                if (plant != null && plant.m_grownPrefabs != null)
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                        {
                            Gate(StringExtensionMethods.GetStableHashCode(grown.name), "RPC_Pick");
                            s_crops.Add(StringExtensionMethods.GetStableHashCode(grown.name));
                            // Every crop of the same sapling writes the same value. The reach is
                            // the attach distance plus half a metre, never below 0.3: an attach
                            // distance of 0.2 gives 0.7 m, and one of -0.4 gives 0.3.
                            s_saplings[hash] = Mathf.Max(0.3f, plant.m_attachDistance + 0.5f);
                        }

                // Membership tables that Decide and the terrain and tombstone checks read to
                // recognise a target's kind.
                if (p.GetComponent<TombStone>() != null) s_tombstones.Add(hash);
                if (p.GetComponent<Tameable>() != null) s_tameable.Add(hash);
                if (p.GetComponent<TerrainComp>() != null) s_terrainComps.Add(hash);
                if (p.GetComponent<Catapult>() != null) s_catapults.Add(hash);

                // Ships and carts. A vehicle has storage of its own only when a container in the
                // prefab belongs to the vehicle's own ZNetView.
                bool isShip = p.GetComponent<Ship>() != null;
                // Carts are recorded with ship false; only ships are held to the steering requests
                // in s_shipControls.
                if (isShip || p.GetComponent<Vagon>() != null)
                {
                    // A container counts as the vehicle's own storage only when the nearest
                    // ZNetView above it is the hull's. A container under its own child ZNetView
                    // does not count. Inactive children are searched too.
                    var hull = p.GetComponent<ZNetView>(); bool mine = false;
                    if (hull != null)
                        foreach (var c in p.GetComponentsInChildren<Container>(true))
                            mine |= c.GetComponentInParent<ZNetView>(true) == hull;
                    // storage decides whether open, stack and take-all requests on this vehicle go
                    // through VehicleDecision.
                    s_vehicles[hash] = new Vehicle { ship = isShip, storage = mine };
                }

                // Workstation-style interactions are gated only on prefabs that are also build
                // pieces.
                if (p.GetComponent<Piece>() != null)
                {
                    // Each matching component adds its own request names, so a piece with several
                    // of these components is gated on all of them.
                    if (p.GetComponent<Smelter>() != null) { Gate(hash, "RPC_EmptyProcessed"); prefabs++; }
                    if (p.GetComponent<CookingStation>() != null) { Gate(hash, "RPC_RemoveDoneItem"); prefabs++; }
                    if (p.GetComponent<Fireplace>() != null) { Gate(hash, "RPC_ToggleOn"); prefabs++; }
                    if (p.GetComponent<Fermenter>() != null) { Gate(hash, "RPC_Tap"); prefabs++; }
                    if (p.GetComponent<Beehive>() != null || p.GetComponent<SapCollector>() != null) { Gate(hash, "RPC_Extract"); prefabs++; }
                    if (p.GetComponent<Incinerator>() != null) { Gate(hash, "RPC_RequestIncinerate"); prefabs++; }
                    if (p.GetComponent<ItemStand>() != null) { Gate(hash, "RPC_DropItem", "RPC_DestroyAttachment", "RPC_RequestOwn"); prefabs++; }
                    if (p.GetComponent<ArmorStand>() != null) { Gate(hash, "RPC_DropItem", "RPC_DropItemByName", "RPC_DestroyAttachment", "RPC_SetPose", "RPC_RequestOwn"); prefabs++; }
                    if (p.GetComponent<Bed>() != null) { Gate(hash, "SetOwner"); prefabs++; }
                    if (p.GetComponent<MapTable>() != null) { Gate(hash, "MapData"); prefabs++; }
                }
            }

            // Maps each container request to the reply Refuse sends with false, so a refused
            // client gets a negative answer.
            s_answer[StringExtensionMethods.GetStableHashCode("RPC_RequestOpen")] = "RPC_OpenResponse";
            s_answer[StringExtensionMethods.GetStableHashCode("RPC_RequestStack")] = "RPC_StackResponse";
            s_answer[StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll")] = "RPC_TakeAllResponse";
            // Unsubscribing first keeps exactly one subscription of each handler even if Build
            // were to run again.
            WorldIndex.OnMade -= CropMade; WorldIndex.OnMade += CropMade;
            WorldIndex.OnGone -= SaplingGone; WorldIndex.OnGone += SaplingGone;
            // From here on Ready can return true.
            s_wardRadius = radius;
            // One summary line of the settings and table sizes. Every prefab named in it came from
            // the scene's prefab list, so GetPrefab finds it.
            ServersidePlugin.logger.LogInfo(String.Format("Ward guard: structures {0}, outside wards {1}, own pieces {2}, ", PluginConfiguration.Configuration.wardGuardStructures.Value, PluginConfiguration.Configuration.wardGuardOutsideWards.Value, PluginConfiguration.Configuration.wardGuardOwnPieces.Value)
                + String.Format("tombstones {0} ({1} prefab(s)), crops of {2} sapling(s) carry their planter, interactions {3}, ", PluginConfiguration.Configuration.wardGuardTombstones.Value, s_tombstones.Count, s_saplings.Count, PluginConfiguration.Configuration.wardGuardInteractions.Value)
                + String.Format("spoofing {0}, destroy requests {1}. ", PluginConfiguration.Configuration.wardGuardSpoofing.Value, PluginConfiguration.Configuration.wardGuardDestroyRequests.Value)
                + String.Format("destroy log {0}, claims {1}, indirect hits {2}, tamed animals {3} ({4} prefab(s)), ", PluginConfiguration.Configuration.wardGuardDestroyLog.Value, PluginConfiguration.Configuration.wardGuardClaims.Value, PluginConfiguration.Configuration.wardGuardIndirectHits.Value, PluginConfiguration.Configuration.wardGuardTamedAnimals.Value, s_tameable.Count)
                + String.Format("vehicles {0} ({1}), terrain {2} ({3} prefab(s)). ", PluginConfiguration.Configuration.wardGuardVehicles.Value, string.Join(", ", s_vehicles.Select(kv => ZNetScene.instance.GetPrefab(kv.Key).name + (kv.Value.storage ? " +storage" : ""))), PluginConfiguration.Configuration.wardGuardTerrain.Value, s_terrainComps.Count)
                + "Wards: " + String.Join(", ", radius.Select(kv => ZNetScene.instance.GetPrefab(kv.Key).name + " " + kv.Value.ToString("0.#") + " m"))
                + "; " + String.Format("{0} kinds of request on {1} prefab(s) ({2} component(s)) are held to the ward's list.", s_gate.Count, s_gate.Values.SelectMany(s => s).Distinct().Count(), prefabs));
        }

        /// <summary>
        /// Returns 0 while the peer has no character or the character's ZDO is unknown. Every check
        /// treats 0 as a player on no list.
        /// </summary>
        static long PlayerId(ZNetPeer peer)
        {
            // The player id is read from the character's ZDO, not from the connection.
            if (peer == null || peer.m_characterID.IsNone()) return 0;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID, 0);
        }

        /// <summary>
        /// Admins are exempt only while the exemption setting is on. The socket's host name is
        /// looked up in ZNet's admin list.
        /// </summary>
        static bool IsAdmin(ZNetPeer peer)
        {
            return PluginConfiguration.Configuration.wardGuardExemptAdmins.Value
                && peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// Hashes of "pu_id" plus an index are made on demand and cached. Asking for index 2 on an
        /// empty cache adds the keys for 0, 1 and 2.
        /// </summary>
        static int PermittedKey(int i)
        {
            while (s_permittedKeys.Count <= i) s_permittedKeys.Add(StringExtensionMethods.GetStableHashCode("pu_id" + s_permittedKeys.Count));
            return s_permittedKeys[i];
        }

        // The creator is on the list too.
        static bool OnList(ZDO ward, long player)
        {
            if (ward.GetLong(ZDOVars.s_creator, 0) == player) return true;
            // At most 512 list entries are read; a negative count reads none.
            int n = Mathf.Min(ward.GetInt(ZDOVars.s_permitted, 0), 512);
            for (int i = 0; i < n; i++) if (ward.GetLong(PermittedKey(i), 0) == player) return true;
            return false;
        }

        // True if no enabled ward covers this spot, or one that does has the player on its list.
        static bool Allowed(Vector3 at, long player, out ZDO denying)
        {
            bool covered;
            // Overload for callers that do not need to know whether any ward covered the spot.
            return Allowed(at, player, out denying, out covered);
        }
        static bool Allowed(Vector3 at, long player, out ZDO denying, out bool covered)
        {
            denying = null;
            covered = false;
            // Every indexed ward is checked. Missing ZDOs, prefabs without a radius and disabled
            // wards are skipped.
            foreach (ZDOID id in WorldIndex.Wards)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !s_wardRadius.TryGetValue(zdo.GetPrefab(), out float radius) || !zdo.GetBool(ZDOVars.s_enabled, false)) continue;

                var p = zdo.GetPosition();
                float dx = p.x - at.x, dz = p.z - at.z;
                // Distance is measured on the ground plane only, and a ward covers points strictly
                // inside its radius. For a ward at 0,0 with radius 32, the point 20,25 gives 400 +
                // 625 = 1025, which is not below 1024, so it is not covered.
                if (dx * dx + dz * dz >= radius * radius) continue;

                covered = true;
                // Overlapping wards: one covering ward that lists the player is enough, even if an
                // earlier one refused. Player 0 is never on a list.
                if (player != 0 && OnList(zdo, player)) { denying = null; return true; }
                // The first covering ward that refused is the one named in reports.
                if (denying == null) denying = zdo;
            }
            // With no covering ward, denying stays null and the result is true.
            return denying == null;
        }

        static bool FriendOf(long builder, long player)
        {
            // Any player ward the builder created counts, wherever it stands and whether it is on
            // or off.
            foreach (ZDOID id in WorldIndex.Wards)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && s_wardRadius.ContainsKey(zdo.GetPrefab())
                    && zdo.GetLong(ZDOVars.s_creator, 0) == builder && OnList(zdo, player)) return true;
            }
            return false;
        }

        // The builder, or somebody on the list of one of the builder's wards.
        static bool BuildersSide(long builder, long player)
        {
            // A player with id 0 is never on anybody's side.
            return player != 0 && (player == builder || FriendOf(builder, player));
        }

        // True unless a ward that has the builder on its list covers the spot; covering is the
        // ward there that does not have them.
        static bool BuildersOwn(Vector3 at, long builder, out ZDO covering)
        {
            // The result is false only when some enabled ward at the spot lists the builder. It is
            // true when no ward covers the spot, or when every covering ward leaves the builder
            // out; in that last case covering is the first such ward, otherwise null.
            ZDO denying;
            bool covered;
            bool allowed = Allowed(at, builder, out denying, out covered);
            covering = allowed ? null : denying;
            return !covered || !allowed;
        }

        static long Builder(ZDO zdo)
        {
            // Crops carry no creator, so the planter recorded for them stands in as their builder.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0);
            return creator == 0 ? zdo.GetLong(s_planter, 0) : creator;
        }

        // A refused container request gets the game's own negative answer, so the client does not wait for one.
        static bool Refuse(ZNetPeer peer, Header h)
        {
            string answer;
            // The answer goes only to the refused peer and only for container requests. The return
            // value is always false, so the RPC is dropped.
            if (s_answer.TryGetValue(h.method, out answer)) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, h.zdo, answer, new object[] { false });
            return false;
        }

        // While a guarded client's ZDO data packet is being read, s_terrainFrom and s_claimsFrom
        // are its sender, and every ZDO that packet creates is collected in s_made.
        static ZNetPeer s_terrainFrom;
        static ZNetPeer s_claimsFrom;
        /// <summary>
        /// Set by the WearNTear patches while RPC_Damage or RPC_Remove runs, so the destroy log can
        /// tell who sent it.
        /// </summary>
        static bool s_inDamage, s_inRemove;
        static long s_damageSender, s_removeSender;
        static readonly HashSet<int> s_tameable = new HashSet<int>();
        // Prefabs with a terrain compiler.
        static readonly HashSet<int> s_terrainComps = new HashSet<int>();

        /// <summary>
        /// Method-name hashes compared against Header.method.
        /// </summary>
        static readonly int s_damage = StringExtensionMethods.GetStableHashCode("RPC_Damage");
        static readonly int s_remove = StringExtensionMethods.GetStableHashCode("RPC_Remove");
        static readonly int s_repair = StringExtensionMethods.GetStableHashCode("RPC_Repair");
        static readonly int s_toggleEnabled = StringExtensionMethods.GetStableHashCode("ToggleEnabled");
        static readonly int s_togglePermitted = StringExtensionMethods.GetStableHashCode("TogglePermitted");
        static readonly int s_destroy = StringExtensionMethods.GetStableHashCode("DestroyZDO");
        static readonly int s_player = StringExtensionMethods.GetStableHashCode("Player");
        static readonly int s_requestControl = StringExtensionMethods.GetStableHashCode("RequestControl");
        static readonly int s_requestOwn = StringExtensionMethods.GetStableHashCode("RPC_RequestOwn");
        static readonly int s_shoot = StringExtensionMethods.GetStableHashCode("RPC_Shoot");

        /// <summary>
        /// Catapult requests; CatapultAllowed holds them to the catapult's builder.
        /// </summary>
        static readonly HashSet<int> s_catapultCalls = new HashSet<int> { s_shoot, StringExtensionMethods.GetStableHashCode("RPC_SetLoadedVisual"), StringExtensionMethods.GetStableHashCode("RPC_OnLegUse") };
        static readonly int s_applyOperation = StringExtensionMethods.GetStableHashCode("RPC_ApplyOperation");
        static readonly HashSet<int> s_catapults = new HashSet<int>();
        static readonly Dictionary<int, Vehicle> s_vehicles = new Dictionary<int, Vehicle>();

        /// <summary>
        /// Requests on tamed creatures, with the verb used in reports. Being in this table is also
        /// what sends a request to TamedDecision.
        /// </summary>
        static readonly Dictionary<int, string> s_tamedNames = new Dictionary<int, string> {
            { StringExtensionMethods.GetStableHashCode("RPC_Damage"), "hit" },
            { StringExtensionMethods.GetStableHashCode("Command"), "give orders to" },
            { StringExtensionMethods.GetStableHashCode("SetName"), "rename" },
            { StringExtensionMethods.GetStableHashCode("AddSaddle"), "saddle" },
            { StringExtensionMethods.GetStableHashCode("SetSaddle"), "saddle" },
            { StringExtensionMethods.GetStableHashCode("RequestControl"), "ride" },
            { StringExtensionMethods.GetStableHashCode("RemoveSaddle"), "unsaddle" },
            { StringExtensionMethods.GetStableHashCode("Controls"), "ride" }
        };

        // Requests that steer a ship; a cart only answers to RPC_RequestOwn.
        static readonly HashSet<int> s_shipControls = new HashSet<int> {
            StringExtensionMethods.GetStableHashCode("RequestControl"),
            StringExtensionMethods.GetStableHashCode("Forward"), StringExtensionMethods.GetStableHashCode("Backward"),
            StringExtensionMethods.GetStableHashCode("Stop"), StringExtensionMethods.GetStableHashCode("Rudder")
        };

        /// <summary>
        /// Verbs for vehicle and catapult requests. Decide sends a request to VehicleDecision only
        /// if it is listed here.
        /// </summary>
        static readonly Dictionary<int, string> s_vehicleNames = new Dictionary<int, string> {
            { StringExtensionMethods.GetStableHashCode("RequestControl"), "take the helm of" },
            { StringExtensionMethods.GetStableHashCode("Forward"), "set the sail of" },
            { StringExtensionMethods.GetStableHashCode("Backward"), "set the sail of" },
            { StringExtensionMethods.GetStableHashCode("Stop"), "set the sail of" },
            { StringExtensionMethods.GetStableHashCode("Rudder"), "steer" },
            { StringExtensionMethods.GetStableHashCode("RPC_RequestOwn"), "take" },
            { StringExtensionMethods.GetStableHashCode("RPC_Shoot"), "fire" },
            { StringExtensionMethods.GetStableHashCode("RPC_SetLoadedVisual"), "load" },
            { StringExtensionMethods.GetStableHashCode("RPC_OnLegUse"), "use the leg of" },
            { StringExtensionMethods.GetStableHashCode("RPC_RequestOpen"), "open the storage of" },
            { StringExtensionMethods.GetStableHashCode("RPC_RequestStack"), "put into the storage of" },
            { StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll"), "take everything from the storage of" }
        };

        // Request hash to the prefabs it is gated on, and the answer sent back when one is refused.
        static readonly Dictionary<int, HashSet<int>> s_gate = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Filled once by Build. A container request with no entry here gets no answer when
        /// refused.
        /// </summary>
        static readonly Dictionary<int, string> s_answer = new Dictionary<int, string>();
        /// <summary>
        /// CatapultAllowed compares modes with &gt;, so the order Off &lt; LogOnly &lt; On matters.
        /// </summary>
        public enum Mode { Off, LogOnly, On }

        // Tombstones are held to their owner and whoever is on the list of the owner's wards.
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        /// <summary>
        /// Tombstone prefabs. Container requests on them are decided by their owner before the
        /// general gate is checked.
        /// </summary>
        static readonly HashSet<int> s_tombstones = new HashSet<int>();
        static readonly HashSet<int> s_containerRequests = new HashSet<int> {
            StringExtensionMethods.GetStableHashCode("RPC_RequestOpen"),
            StringExtensionMethods.GetStableHashCode("RPC_RequestStack"),
            StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll")
        };

        /// <summary>
        /// ZDOs whose claim or data write was refused during the current client data packet, mapped
        /// to the position the server holds for them. The packet's finalizer uses this to resend
        /// the server's copy, then clears it.
        /// </summary>
        static readonly Dictionary<ZDOID, Vector3> s_claimed = new Dictionary<ZDOID, Vector3>();

        // Who planted a crop, written into the crop's ZDO when a planted sapling that went and a
        // crop that appeared are matched by place.
        internal static readonly int s_planter = StringExtensionMethods.GetStableHashCode("CyveVex_planter");
        /// <summary>
        /// Sapling prefab hash to the reach within which a crop is matched to it.
        /// </summary>
        static readonly Dictionary<int, float> s_saplings = new Dictionary<int, float>();

        // The prefabs a sapling grows into; picking them is gated.
        static readonly HashSet<int> s_crops = new HashSet<int>();

        // Saplings that went and crops that appeared, each waiting for the other.
        static readonly List<Pending> s_goneSaplings = new List<Pending>();
        static readonly List<Pending> s_newCrops = new List<Pending>();

        /// <summary>
        /// Cache for PermittedKey; index i holds the hash of the key of the i-th list entry.
        /// </summary>
        static readonly List<int> s_permittedKeys = new List<int>();

        /// <summary>
        /// Crops fill id, at and time; saplings fill at, planter, reach and time.
        /// </summary>
        struct Pending { public ZDOID id; public Vector3 at; public long planter; public float reach; public float time; }

        // Drops what is older than a minute and keeps the list bounded.
        static void Prune(List<Pending> list, float now)
        {
            // Entries older than a minute are dropped, and so are entries stamped later than now,
            // which can only happen if Time.time ran backwards.
            list.RemoveAll(p => now - p.time > 60f || now < p.time);
            // Entries are appended, so the oldest are at the front. A list of 2003 loses its first
            // three.
            if (list.Count > 2000) list.RemoveRange(0, list.Count - 2000);
        }

        // A new crop takes the planter of the nearest sapling that went within its reach; without
        // one it waits for a sapling to go.
        static void CropMade(ZDO zdo, int prefab)
        {
            try
            {
                // Crops that already carry a planter are left alone, so a crop is never assigned a
                // second one.
                if (!s_crops.Contains(prefab) || zdo.GetLong(s_planter, 0) != 0) return;
                float now = Time.time;
                Prune(s_goneSaplings, now);

                var at = zdo.GetPosition();
                int best = -1; float bestD = float.MaxValue;
                for (int i = 0; i < s_goneSaplings.Count; i++)
                {
                    // Each sapling is held to its own reach, compared squared: a reach of 0.7
                    // allows a squared distance of up to 0.49. The nearest qualifying sapling
                    // wins.
                    float d = (s_goneSaplings[i].at - at).sqrMagnitude;
                    if (d <= s_goneSaplings[i].reach * s_goneSaplings[i].reach && d < bestD) { best = i; bestD = d; }
                }
                // The matched sapling is consumed, so one sapling hands its planter to one crop at
                // most.
                if (best >= 0) { zdo.Set(s_planter, s_goneSaplings[best].planter); s_goneSaplings.RemoveAt(best); return; }

                Prune(s_newCrops, now);
                // A crop reported twice waits only once.
                if (!s_newCrops.Exists(p => p.id == zdo.m_uid))
                    s_newCrops.Add(new Pending { id = zdo.m_uid, at = at, time = now });
            }
            catch (Exception e) { if (s_cropErrors++ < 5) ServersidePlugin.logger.LogWarning("Ward guard: crop planter: " + e.Message); }
        }

        // A planted sapling that goes hands its builder to the nearest waiting crop within its
        // reach; without one it waits for a crop to appear.
        static void SaplingGone(ZDO zdo)
        {
            try
            {
                // Only prefabs that grow crops, and only ones a player placed (creator not 0), are
                // tracked.
                if (!s_saplings.TryGetValue(zdo.GetPrefab(), out float reach)) return;
                long builder = zdo.GetLong(ZDOVars.s_creator, 0);
                if (builder == 0) return;

                float now = Time.time;
                Prune(s_newCrops, now);

                var at = zdo.GetPosition();
                int best = -1; float bestD = float.MaxValue;
                for (int i = 0; i < s_newCrops.Count; i++)
                {
                    // Here the reach of the sapling that went is used for every waiting crop.
                    var d = (s_newCrops[i].at - at).sqrMagnitude;
                    if (d <= reach * reach && d < bestD) { best = i; bestD = d; }
                }
                if (best >= 0)
                {
                    var crop = ZDOMan.instance.GetZDO(s_newCrops[best].id);
                    // The crop's entry is removed even when its ZDO is gone or already has a
                    // planter; in those cases the sapling goes on to wait itself.
                    s_newCrops.RemoveAt(best);
                    if (crop != null && crop.GetLong(s_planter, 0) == 0) { crop.Set(s_planter, builder); return; }
                }

                Prune(s_goneSaplings, now);
                s_goneSaplings.Add(new Pending { at = at, planter = builder, reach = reach, time = now });
            }
            catch (Exception e) { if (s_cropErrors++ < 5) ServersidePlugin.logger.LogWarning("Ward guard: crop planter: " + e.Message); }
        }

        /// <summary>
        /// Shared by both crop handlers. It is never reset, so at most five warnings are ever
        /// written.
        /// </summary>
        static int s_cropErrors;

        static string PlayerName(long player)
        {
            // Online peers are tried first; after that the creator name stored on any ward the
            // player made; otherwise "?".
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (PlayerId(peer) == player) return Clean(peer.m_playerName);
            foreach (ZDOID id in WorldIndex.Wards)
            {
                var z = ZDOMan.instance.GetZDO(id);
                string name = z != null && z.GetLong(ZDOVars.s_creator, 0) == player ? z.GetString(ZDOVars.s_creatorName, "") : "";
                if (name.Length > 0) return Clean(name);
            }
            return "?";
        }

        // Whether a player may build at a spot; always true until the guard is ready.
        internal static bool MayBuildAt(Vector3 at, long player, out ZDO denying)
        {
            denying = null;
            return !Ready() || Allowed(at, player, out denying);
        }

        static string NameOf(ZDO zdo)
        {
            if (zdo == null) return "?";
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // An unknown prefab shows as # followed by its hash.
            return prefab != null ? prefab.name : "#" + zdo.GetPrefab();
        }

        static string Where(ZDO zdo)
        {
            var p = zdo.GetPosition();
            // Ground-plane coordinates, rounded to whole units.
            return String.Format("{0:0},{1:0}", p.x, p.z);
        }

        static bool Rate(string key, float seconds)
        {
            // Past 4000 keys the table is emptied, which also resets every window.
            if (s_rate.Count > 4000) s_rate.Clear();
            // The stamp changes only when true is returned. With 60 seconds and a first use at 10
            // s, a call at 30 s gets false and one at 71 s gets true.
            if (s_rate.TryGetValue(key, out float last) && Time.time - last < seconds) return false;
            s_rate[key] = Time.time;
            return true;
        }

        // At most 20 warnings every 15 minutes.
        static void Fault(Exception e)
        {
            // The window runs on real time, so it keeps moving even when game time is paused or
            // reset.
            if (Time.realtimeSinceStartup - s_errorsSince > 900f) { s_errorsSince = Time.realtimeSinceStartup; s_errors = 0; }
            if (s_errors++ >= 20) return;
            ServersidePlugin.logger.LogWarning(String.Format("Ward guard: {0}", e));
        }

        static readonly Dictionary<string, float> s_rate = new Dictionary<string, float>();

        // The same refusal several times a second on a client that does not understand
        // it is one line and a note to say how often it came back.
        static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>();

        /// <summary>
        /// Control characters become spaces, so a name holding a line break stays on one log line.
        /// A null or empty name becomes "?".
        /// </summary>
        static string Clean(string name)
        {
            if (String.IsNullOrEmpty(name)) return "?";
            var c = name.ToCharArray();
            for (int i = 0; i < c.Length; i++) if (Char.IsControl(c[i])) c[i] = ' ';
            return new string(c);
        }

        // Decides on one routed RPC from a client: false drops it, a replacement is passed on instead of it.
        static bool Decide(ZNetPeer peer, Header h, ZPackage pkg, out ZPackage replacement)
        {
            replacement = null;
            Mode spoofing = PluginConfiguration.Configuration.wardGuardSpoofing.Value;
            // The sender field in the header is compared with the uid of the connection that
            // delivered the packet. With LogOnly the request goes on to the checks below.
            if (spoofing != Mode.Off && h.sender != peer.m_uid)
            {
                Report(peer, null, null, "spoofing", String.Format("sent an RPC as {0} on the connection of {1}", h.sender, peer.m_uid), spoofing == Mode.On);
                if (spoofing == Mode.On) return false;
            }

            // A destroy request names many objects rather than one target, so it is handled before
            // any target lookup.
            if (h.method == s_destroy) return DestroyRequest(peer, h, pkg, out replacement);
            if (h.zdo.IsNone()) return true;
            var target = ZDOMan.instance.GetZDO(h.zdo);
            // Requests for ZDOs the server does not know are let through unchecked.
            if (target == null) return true;
            int prefab = target.GetPrefab();

            // Only a creature whose tamed flag is set goes to TamedDecision; wild ones fall
            // through to the later checks.
            if (s_tamedNames.ContainsKey(h.method) && PluginConfiguration.Configuration.wardGuardTamedAnimals.Value != Mode.Off
                && s_tameable.Contains(prefab) && target.GetBool(ZDOVars.s_tamed, false))
                return TamedDecision(peer, h, pkg, target);

            Vehicle vehicle;
            // A ship answers for its steering requests, a cart for RPC_RequestOwn, and a vehicle
            // with storage of its own for the three container requests.
            if (s_vehicleNames.ContainsKey(h.method) && PluginConfiguration.Configuration.wardGuardVehicles.Value != Mode.Off && s_vehicles.TryGetValue(prefab, out vehicle)
                && (vehicle.ship && s_shipControls.Contains(h.method) || !vehicle.ship && h.method == s_requestOwn || vehicle.storage && s_containerRequests.Contains(h.method)))
                return VehicleDecision(peer, h, target);

            // Only a refusal ends the decision here; an allowed catapult request goes on to the
            // checks below.
            if (s_catapultCalls.Contains(h.method) && s_catapults.Contains(prefab) && !CatapultAllowed(peer, h, target)) return false;

            if (h.method == s_applyOperation && PluginConfiguration.Configuration.wardGuardTerrain.Value != Mode.Off && s_terrainComps.Contains(prefab))
                return TerrainDecision(peer, pkg);

            // Switching a ward off and on counts against the limit. Changing a ward's list has
            // limit 0 here, so it is only checked for spoofing.
            if (h.method == s_toggleEnabled || h.method == s_togglePermitted)
            {
                int limit = h.method == s_toggleEnabled ? PluginConfiguration.Configuration.wardGuardMaxActiveWards.Value : 0;
                if (!s_wardRadius.ContainsKey(prefab) || spoofing == Mode.Off && limit <= 0) return true;
                // The first value in the parameters is the player id the client claims. Reading it
                // moves the position in pkg, which the routed RPC prefix resets afterwards.
                long claimed = pkg.ReadPackage().ReadLong();
                long player = PlayerId(peer);
                if (player == 0 || claimed != player)
                {
                    if (spoofing == Mode.Off) return true;
                    Report(peer, target, null, "spoofing", String.Format("asked a ward to {0} as player {1}, theirs is {2}", h.method == s_toggleEnabled ? "switch itself" : "change its list", claimed, player), spoofing == Mode.On);
                    return spoofing != Mode.On;
                }
                // Admins are not held to the limit.
                return limit <= 0 || IsAdmin(peer) || WithinWardLimit(peer, target, player, limit);
            }

            if (h.method == s_damage || h.method == s_remove || h.method == s_repair)
            {
                Mode structures = PluginConfiguration.Configuration.wardGuardStructures.Value;
                Mode outside = PluginConfiguration.Configuration.wardGuardOutsideWards.Value;
                long builder = target.GetLong(ZDOVars.s_creator, 0);
                // Everything passes when both modes are off, when an unbuilt object is not a ward,
                // or when the sender is an admin.
                if (structures == Mode.Off && outside == Mode.Off || builder == 0 && !s_wardRadius.ContainsKey(prefab) || IsAdmin(peer)) return true;
                long player = PlayerId(peer);
                if (player != 0 && player == builder && PluginConfiguration.Configuration.wardGuardOwnPieces.Value) return true;

                var at = target.GetPosition();
                bool read = false;
                HitInfo hit = default(HitInfo);
                ZDO beside;
                // Repairs skip the builder check. Example: B hits a piece A built inside A's own
                // ward. A's ward lists A, so BuildersOwn is false and the ward check below
                // decides. If the piece stands outside every ward, BuildersOwn is true and this
                // branch reports it.
                if (outside != Mode.Off && builder != 0 && h.method != s_repair && !BuildersSide(builder, player) && BuildersOwn(at, builder, out beside))
                {
                    string what = h.method == s_damage ? "hit" : "take down";
                    if (h.method == s_damage)
                    {
                        // The hit is read once and remembered, because reading moves the package
                        // position and the ward check below may need it again.
                        hit = ReadHit(peer, pkg);
                        read = true;
                        if (hit.indirect)
                        {
                            Mode indirect = PluginConfiguration.Configuration.wardGuardIndirectHits.Value;
                            // With indirect hits Off, such hits pass both checks untouched.
                            if (indirect == Mode.Off) return true;
                            what = "hit (" + hit.text + ")";
                            if (indirect == Mode.LogOnly)
                            {
                                Report(peer, target, null, "indirect", what, false, builder, beside, BuilderText(builder, beside));
                                return true;
                            }
                        }
                    }
                    Report(peer, target, null, "build", what, outside == Mode.On, builder, beside);
                    if (outside == Mode.On) return false;
                }

                ZDO denying;
                // The ward check uses the sender's player id; a player id of 0 is on no list.
                if (structures == Mode.Off || Allowed(at, player, out denying)) return true;
                string act = h.method == s_damage ? "hit" : h.method == s_remove ? "take down" : "repair";
                if (h.method == s_damage)
                {
                    if (!read) hit = ReadHit(peer, pkg);
                    if (hit.indirect)
                    {
                        Mode indirect = PluginConfiguration.Configuration.wardGuardIndirectHits.Value;
                        if (indirect == Mode.Off) return true;
                        act = "hit (" + hit.text + ")";
                        if (indirect == Mode.LogOnly)
                        {
                            Report(peer, target, denying, "indirect", act, false);
                            return true;
                        }
                    }
                }
                Report(peer, target, denying, "structure", act, structures == Mode.On);
                return structures != Mode.On;
            }

            if (s_tombstones.Contains(prefab) && s_containerRequests.Contains(h.method))
            {
                Mode tombstones = PluginConfiguration.Configuration.wardGuardTombstones.Value;
                long owner = target.GetLong(ZDOVars.s_owner, 0);
                // The owner and anyone on one of the owner's ward lists may open the tombstone; so
                // may everyone when it has no owner.
                if (tombstones == Mode.Off || owner == 0 || IsAdmin(peer) || BuildersSide(owner, PlayerId(peer))) return true;
                string name;
                Report(peer, target, null, "tombstone", s_names.TryGetValue(h.method, out name) ? name : "open", tombstones == Mode.On, owner);
                if (tombstones != Mode.On) return true;
                return Refuse(peer, h);
            }

            HashSet<int> on;
            // Gated requests are tied to the prefab Build recorded them for, so the same name on
            // another kind of object is not checked here.
            if (s_gate.TryGetValue(h.method, out on) && on.Contains(prefab))
            {
                Mode interactions = PluginConfiguration.Configuration.wardGuardInteractions.Value;
                Mode outside = PluginConfiguration.Configuration.wardGuardOutsideWards.Value;
                if (interactions == Mode.Off && outside == Mode.Off || IsAdmin(peer)) return true;
                long player = PlayerId(peer);
                // Builder(target) also finds the planter of a crop.
                long builder = Builder(target);
                if (player != 0 && player == builder && PluginConfiguration.Configuration.wardGuardOwnPieces.Value) return true;

                var at = target.GetPosition();
                ZDO beside;
                if (outside != Mode.Off && builder != 0 && !BuildersSide(builder, player) && BuildersOwn(at, builder, out beside))
                {
                    Report(peer, target, null, "use", s_names[h.method], outside == Mode.On, builder, beside);
                    // A refused gated container request is also answered by Refuse.
                    if (outside == Mode.On) return Refuse(peer, h);
                }
                ZDO denying;
                if (interactions == Mode.Off || Allowed(at, player, out denying)) return true;
                Report(peer, target, denying, "interaction", s_names[h.method], interactions == Mode.On);
                if (interactions != Mode.On) return true;
                return Refuse(peer, h);
            }
            return true;
        }

        // Switching on one more of a player's own wards is allowed while fewer than the limit are on.
        static bool WithinWardLimit(ZNetPeer peer, ZDO ward, long player, int limit)
        {
            // If the ward is still in s_switchedOn, this request switches it back off and is
            // allowed. The limit also does not apply to another player's ward or to a ward that is
            // already on, since that request switches it off.
            if (s_switchedOn.Remove(ward.m_uid) || ward.GetLong(ZDOVars.s_creator, 0) != player || ward.GetBool(ZDOVars.s_enabled, false)) return true;

            // Entries older than ten seconds are dropped; by then the switch should show in the
            // ward's own data.
            foreach (ZDOID stale in s_switchedOn.Where(kv => Time.time - kv.Value > 10f).Select(kv => kv.Key).ToList())
                s_switchedOn.Remove(stale);

            var on = new HashSet<ZDOID>();
            foreach (ZDOID id in WorldIndex.Wards)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // The ward being switched is left out of the count.
                if (zdo != null && id != ward.m_uid && zdo.GetLong(ZDOVars.s_creator, 0) == player && zdo.GetBool(ZDOVars.s_enabled, false)) on.Add(id);
            }
            // Wards switched on recently but not yet shown as enabled still count, and the set
            // keeps them from being counted twice.
            foreach (ZDOID id in s_switchedOn.Keys)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (id != ward.m_uid && zdo != null && zdo.GetLong(ZDOVars.s_creator, 0) == player) on.Add(id);
            }
            // With a limit of 2, one enabled ward plus one switched on four seconds ago makes a
            // count of 2, so the request is refused.
            if (on.Count < limit) { s_switchedOn[ward.m_uid] = Time.time; return true; }

            if (Rate(String.Format("log/limit/{0}", peer.m_uid), 60))
            {
                string line = String.Format("{0} ({1}) tried to switch on a ward at {2} with {3} of {4} already on -- refused", Clean(peer.m_playerName), player, Where(ward), on.Count, limit);
                ServersidePlugin.logger.LogInfo("Ward guard: " + line); GuardLog.Write("ward guard: " + line);
            }
            string text = PluginConfiguration.Configuration.wardGuardMaxActiveWardsMessage.Value;
            if (!String.IsNullOrEmpty(text) && Rate(String.Format("say/limit/{0}", peer.m_uid), 3))
            {
                string shown;
                // The message may take the limit as {0}; if it cannot be formatted it is shown
                // unchanged.
                try { shown = String.Format(text, limit); } catch (FormatException) { shown = text; }
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, shown);
            }
            return false;
        }

        public static void Tick()
        {
            // Ticks closer than five seconds apart return before any work is done.
            if (!PluginConfiguration.Configuration.wardGuardEnabled.Value || Time.time < s_nextLimit
                || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            s_nextLimit = Time.time + 5f;
            // Nothing is flushed or enforced until the tables are built.
            if (!Ready()) return;
            FlushDestroyed();
            EnforceWardLimit();
        }

        // Wards that were on when the limit was first seen or last changed stay on; of the rest, the
        // ones switched on last are switched off while their creator is online and over the limit.
        static void EnforceWardLimit()
        {
            int limit = PluginConfiguration.Configuration.wardGuardMaxActiveWards.Value;
            var byCreator = new Dictionary<long, List<ZDO>>();
            foreach (ZDOID id in WorldIndex.Wards)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // An enabled ward gets a first-seen time once; the time is forgotten when the ward
                // goes off or its ZDO disappears.
                if (zdo == null || !zdo.GetBool(ZDOVars.s_enabled, false)) { s_firstOn.Remove(id); continue; }
                if (!s_firstOn.ContainsKey(id)) s_firstOn[id] = Time.time;
                long creator = zdo.GetLong(ZDOVars.s_creator, 0);
                List<ZDO> list;
                if (!byCreator.TryGetValue(creator, out list)) byCreator[creator] = list = new List<ZDO>();
                list.Add(zdo);
            }

            // On the first run, and whenever the limit changes, every ward that is on now is
            // marked as standing. That run switches nothing off.
            if (!s_limitSeeded || limit != s_lastLimit)
            {
                bool first = !s_limitSeeded;
                s_limitSeeded = true;
                s_lastLimit = limit;
                foreach (List<ZDO> wards in byCreator.Values)
                    foreach (ZDO zdo in wards) s_standing.Add(zdo.m_uid);
                if (first)
                {
                    string over = String.Join(", ", byCreator.Where(kv => limit > 0 && kv.Value.Count > limit).Select(kv => kv.Key + " has " + kv.Value.Count));
                    ServersidePlugin.logger.LogInfo(String.Format("Ward guard: {0} ward(s) are switched on at the start; they stay on whatever MaxActiveWards is", s_standing.Count)
                        + (over.Length > 0 ? String.Format(" (above the limit of {0}: {1})", limit, over) : ""));
                }
                else ServersidePlugin.logger.LogInfo(String.Format("Ward guard: MaxActiveWards is {0} now; the {1} ward(s) that are on stay on", limit, s_standing.Count));
                return;
            }
            // A limit of zero or below means no limit.
            if (limit <= 0) return;

            var online = new Dictionary<long, ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only peers that are ready and have a player id count as online.
                long player = peer.IsReady() ? PlayerId(peer) : 0;
                if (player != 0) online[player] = peer;
            }

            foreach (var entry in byCreator)
            {
                ZNetPeer peer;
                // Wards are switched off only while their creator is online and not an exempt
                // admin. Wards with no creator are never touched.
                if (entry.Key == 0 || !online.TryGetValue(entry.Key, out peer) || IsAdmin(peer)) continue;
                // room is how many non-standing wards may stay on. Example: limit 3, one standing
                // ward, and four others first seen at 10, 20, 30 and 40 s gives room 2, so the
                // wards seen at 30 and 40 s are switched off. If standing wards exceed the limit,
                // room is negative and every non-standing ward goes off.
                int room = limit - entry.Value.Count(w => s_standing.Contains(w.m_uid));
                foreach (ZDO ward in entry.Value.Where(w => !s_standing.Contains(w.m_uid)).OrderBy(w => s_firstOn[w.m_uid]).ThenBy(w => w.m_uid).Skip(Math.Max(0, room)))
                {
                    // The server takes ownership of the ward before writing its enabled flag.
                    ward.SetOwner(ZDOMan.GetSessionID());
                    ward.Set(ZDOVars.s_enabled, false);
                    s_firstOn.Remove(ward.m_uid);
                    s_switchedOn.Remove(ward.m_uid);
                    if (Rate(String.Format("log/limit/{0}/{1}", entry.Key, ward.m_uid), 60))
                    {
                        string line = String.Format("{0} ({1}) has more than {2} ward(s) switched on: the ward at {3} was switched off", Clean(peer.m_playerName), entry.Key, limit, Where(ward));
                        ServersidePlugin.logger.LogInfo("Ward guard: " + line); GuardLog.Write("ward guard: " + line);
                    }
                    string text = PluginConfiguration.Configuration.wardGuardMaxActiveWardsMessage.Value;
                    if (!String.IsNullOrEmpty(text) && Rate(String.Format("say/limit/{0}", peer.m_uid), 3))
                    {
                        string shown;
                        try { shown = String.Format(text, limit); } catch (FormatException) { shown = text; }
                        PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, shown);
                    }
                }
            }
        }

        // A hit is indirect when it has no attacker, or when its attacker is a creature the sender's own game runs.
        static HitInfo ReadHit(ZNetPeer peer, ZPackage pkg)
        {
            // If parsing fails, the result is the default: not indirect, with null text.
            var hit = new HitInfo { text = "?" };
            try
            {
                ZPackage data = pkg.ReadPackage();
                var hitData = new HitData();
                hitData.Deserialize(ref data);
                if (hitData.m_attacker.IsNone())
                {
                    hit.indirect = true;
                    hit.text = hitData.m_hitType + ", no attacker";
                    return hit;
                }
                var attacker = ZDOMan.instance.GetZDO(hitData.m_attacker);
                // An attacker with no ZDO is not counted as indirect, and neither is a player or a
                // creature some other game runs.
                hit.indirect = attacker != null && attacker.GetPrefab() != s_player && attacker.GetOwner() == peer.m_uid;
                hit.text = hitData.m_hitType + ", " + (attacker == null ? "an attacker that is not known"
                    : attacker.GetPrefab() == s_player ? "a player"
                    : NameOf(attacker) + (hit.indirect ? " run by the sender's own game" : " run by another game"));
                return hit;
            }
            catch (Exception e)
            {
                Fault(e);
                return default(HitInfo);
            }
        }

        // A request to destroy objects another game owns: logged, and with On the foreign ones are
        // taken out of the list that is passed on.
        static bool DestroyRequest(ZNetPeer peer, Header h, ZPackage pkg, out ZPackage replacement)
        {
            replacement = null;
            Mode mode = PluginConfiguration.Configuration.wardGuardDestroyRequests.Value;
            bool log = PluginConfiguration.Configuration.wardGuardDestroyLog.Value;
            if (mode == Mode.Off && !log) return true;

            // The list of ids sits two packages deep in the parameters.
            ZPackage list = pkg.ReadPackage().ReadPackage();
            int count = list.ReadInt();
            // As read here, each id takes 12 bytes, so 100 ids need 1200 bytes left in the stream.
            // Counts out of range, or longer than the stream, pass untouched.
            if (count < 0 || count > 50000 || count * 12L > list.m_stream.Length - list.GetPos()) return true;

            var keep = new List<ZDOID>(count);
            var foreign = new List<ZDO>();
            // The sender's player id is looked up only when the destroy log is on.
            long player = log ? PlayerId(peer) : 0;
            for (int i = 0; i < count; i++)
            {
                ZDOID id = list.ReadZDOID();
                var zdo = ZDOMan.instance.GetZDO(id);
                long owner = zdo != null ? zdo.GetOwner() : 0;
                if (log && zdo != null)
                {
                    long builder = zdo.GetLong(ZDOVars.s_creator, 0);
                    // Pieces the sender built are not logged.
                    if (builder != 0 && builder != player)
                    {
                        bool own = owner == peer.m_uid;
                        float health = zdo.GetFloat(ZDOVars.s_health, -1f);
                        NoteDestroyed(builder, NameOf(zdo), zdo.GetPosition(), "request/" + peer.m_uid + (own ? "/own" : "/other"),
                            String.Format("{0} ({1}) ({2}) asked for {{it}} to be destroyed", Clean(peer.m_playerName), player, own ? "whose game owns it" : owner == ZDOMan.GetSessionID() ? "which the server owns" : "which another game owns"),
                            health >= 0f ? health.ToString("0.#") : null);
                    }
                }
                // An object counts as foreign when it exists and another nonzero game owns it.
                // Unknown ids and the sender's own objects are kept.
                if (zdo != null && owner != 0 && owner != peer.m_uid) foreign.Add(zdo);
                else keep.Add(id);
            }
            if (mode == Mode.Off) return true;

            DestroyTally tally;
            if (!s_destroyTally.TryGetValue(peer.m_uid, out tally))
                s_destroyTally[peer.m_uid] = tally = new DestroyTally { since = Time.time, name = Clean(peer.m_playerName) };
            tally.requests++;
            tally.foreign += foreign.Count;
            foreach (ZDO zdo in foreign)
            {
                string name = NameOf(zdo);
                int n;
                tally.prefabs[name] = tally.prefabs.TryGetValue(name, out n) ? n + 1 : 1;
            }
            FlushTallies(mode);
            // With LogOnly, or with nothing foreign, the request passes as it came.
            if (mode != Mode.On || foreign.Count == 0) return true;
            // If every object named is foreign, the whole request is dropped.
            if (keep.Count == 0) return false;

            var ids = new ZPackage();
            ids.Write(keep.Count);
            foreach (ZDOID id in keep) ids.Write(id);
            var parameters = new ZPackage();
            parameters.Write(ids);
            parameters.SetPos(0);
            // The header fields are copied unchanged, so only the id list differs from what the
            // client sent.
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = h.msg,
                m_senderPeerID = h.sender,
                m_targetPeerID = h.target,
                m_targetZDO = h.zdo,
                m_methodHash = h.method,
                m_parameters = parameters
            };
            var rebuilt = new ZPackage();
            data.Serialize(rebuilt);
            // The position is reset so the game reads the replacement from its start.
            rebuilt.SetPos(0);
            replacement = rebuilt;
            return true;
        }

        static void FlushTallies(Mode mode)
        {
            // Runs only when a destroy request is handled, so tallies are written then and not on
            // a timer.
            foreach (long uid in s_destroyTally.Keys.ToList())
            {
                var tally = s_destroyTally[uid];
                // A tally stays open while its peer is connected and it is under five minutes old.
                if (ZNet.instance.GetPeer(uid) != null && Time.time - tally.since <= 300f) continue;
                s_destroyTally.Remove(uid);
                // Tallies with nothing foreign are dropped without a line.
                if (tally.foreign == 0) continue;
                string line = String.Format("{0} asked in {1} request(s) for {2} object(s) that it does not own to be destroyed: ", tally.name, tally.requests, tally.foreign)
                    + String.Join(", ", tally.prefabs.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " x" + kv.Value))
                    + (mode == Mode.On ? " -- taken out" : " -- LogOnly: left in");
                ServersidePlugin.logger.LogInfo("Ward guard: " + line); GuardLog.Write("ward guard: " + line);
            }
        }

        static string BuilderText(long builder, ZDO beside)
        {
            // beside is the ward at the spot that does not list the builder; null means no ward
            // covers the spot.
            return String.Format("; built by {0} ({1}), ", PlayerName(builder), builder)
                + (beside != null ? "in the ward of " + Clean(beside.GetString(ZDOVars.s_creatorName, "?")) + " at " + Where(beside) + ", whose list does not have them" : "no ward there");
        }

        static void Answer(ZNetPeer peer, ZDOID zdo, string method, params object[] parameters)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, zdo, method, parameters);
        }

        /// <summary>
        /// Decides only for tamed creatures; a sender on a covering ward's list, or where no ward
        /// covers, is let through.
        /// </summary>
        static bool TamedDecision(ZNetPeer peer, Header h, ZPackage pkg, ZDO target)
        {
            Mode mode = PluginConfiguration.Configuration.wardGuardTamedAnimals.Value;
            if (IsAdmin(peer)) return true;
            ZDO denying;
            if (Allowed(target.GetPosition(), PlayerId(peer), out denying)) return true;

            string what = s_tamedNames[h.method];
            if (h.method == s_damage)
            {
                HitInfo hit = ReadHit(peer, pkg);
                if (hit.indirect)
                {
                    Mode indirect = PluginConfiguration.Configuration.wardGuardIndirectHits.Value;
                    if (indirect == Mode.Off) return true;
                    what = "hit (" + hit.text + ")";
                    if (indirect == Mode.LogOnly)
                    {
                        Report(peer, target, denying, "indirect", what, false);
                        return true;
                    }
                }
            }
            Report(peer, target, denying, "tamed", what, mode == Mode.On);
            if (mode != Mode.On) return true;
            // A refused ride attempt gets the game's negative reply.
            if (h.method == s_requestControl) Answer(peer, h.zdo, "RequestRespons", false);
            return false;
        }

        static bool MayUseVehicle(ZNetPeer peer, ZDO vehicle, out long builder)
        {
            // Objects with neither a creator nor a planter may be used by anyone.
            builder = Builder(vehicle);
            return builder == 0 || IsAdmin(peer) || BuildersSide(builder, PlayerId(peer));
        }

        static bool CatapultAllowed(ZNetPeer peer, Header h, ZDO target)
        {
            if (IsAdmin(peer)) return true;
            Mode mode = PluginConfiguration.Configuration.wardGuardVehicles.Value;
            long builder = 0;
            // With vehicles Off, builder stays 0 because MayUseVehicle is not called.
            bool may = mode == Mode.Off || MayUseVehicle(peer, target, out builder);
            if (!may && mode == Mode.On)
            {
                Report(peer, target, null, "vehicle", s_vehicleNames[h.method], true, builder);
                return false;
            }
            // A shot from a catapult the server owns is judged by the stricter of the vehicle and
            // indirect-hit modes. Vehicles LogOnly with indirect On, for example, gives On, so the
            // shot is dropped.
            if (h.method == s_shoot && target.GetOwner() == ZDOMan.GetSessionID())
            {
                Mode indirect = PluginConfiguration.Configuration.wardGuardIndirectHits.Value;
                Mode strictest = mode > indirect ? mode : indirect;
                if (strictest != Mode.Off)
                {
                    Report(peer, target, null, "vehicle", "fire (the server owns it, so the shot would be the server's own)", strictest == Mode.On, builder != 0 ? builder : Builder(target));
                    return strictest != Mode.On;
                }
            }
            // A refusal under LogOnly is reported here and let through.
            if (!may) Report(peer, target, null, "vehicle", s_vehicleNames[h.method], false, builder);
            return true;
        }

        static bool VehicleDecision(ZNetPeer peer, Header h, ZDO target)
        {
            Mode mode = PluginConfiguration.Configuration.wardGuardVehicles.Value;
            long builder;
            if (MayUseVehicle(peer, target, out builder)) return true;
            Report(peer, target, null, "vehicle", s_vehicleNames[h.method], mode == Mode.On, builder);
            if (mode != Mode.On) return true;
            // Helm and cart requests get the reply the client is waiting for; container requests
            // go through Refuse.
            if (h.method == s_requestControl) { Answer(peer, h.zdo, "RequestRespons", false); return false; }
            if (h.method == s_requestOwn) { Answer(peer, h.zdo, "RPC_RequestDenied"); return false; }
            return Refuse(peer, h);
        }

        static void Nearby(Vector3 centre, float radius, List<ZDO> into)
        {
            // Collects the ZDOs of every zone that the square from centre minus radius to centre
            // plus radius touches. A radius of 0 gives the centre's own zone.
            into.Clear();
            Vector2s from = ZoneSystem.GetZone(new Vector3(centre.x - radius, 0f, centre.z - radius));
            Vector2s to = ZoneSystem.GetZone(new Vector3(centre.x + radius, 0f, centre.z + radius));
            var distance = new SimulationDistance(0, 0, false);
            for (int x = from.x; x <= to.x; x++)
                for (int y = from.y; y <= to.y; y++)
                    ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), distance, into, null);
        }

        static bool TerrainDecision(ZNetPeer peer, ZPackage pkg)
        {
            Mode mode = PluginConfiguration.Configuration.wardGuardTerrain.Value;
            if (PluginConfiguration.Configuration.wardGuardStructures.Value == Mode.Off && PluginConfiguration.Configuration.wardGuardOutsideWards.Value == Mode.Off || IsAdmin(peer)) return true;

            // The operation sits two packages deep: its position, an optional second vector that
            // is skipped, then its settings.
            ZPackage op = pkg.ReadPackage().ReadPackage();
            Vector3 at = op.ReadVector3();
            if (op.ReadBool()) op.ReadVector3();
            TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(op);
            // Operations whose settings cannot be read are let through.
            if (settings == null) return true;

            ZDO ward;
            string why, place;
            if (TerrainRefused(peer, at, settings.GetRadius(), out ward, out why, out place))
            {
                Report(peer, null, ward, "terrain", "tried to change the ground at " + place + ", " + why, mode == Mode.On);
                return mode != Mode.On;
            }
            return true;
        }

        // A change of the ground within reach of a ward that does not have the player, or near a
        // piece whose builder's own wards do not cover it.
        static bool TerrainRefused(ZNetPeer peer, Vector3 pos, float r, out ZDO ward, out string why, out string place)
        {
            ward = null;
            why = null;
            Mode structures = PluginConfiguration.Configuration.wardGuardStructures.Value;
            Mode outside = PluginConfiguration.Configuration.wardGuardOutsideWards.Value;
            long player = PlayerId(peer);
            place = String.Format("{0:0},{1:0} (radius {2:0.#} m)", pos.x, pos.z, r);

            // Any enabled ward that does not list the player refuses a change whose own radius
            // overlaps the ward. Example: ward radius 10 at 0,0 and an operation at 12,0 with
            // radius 3 give a reach of 13; 144 is below 169, so it is refused.
            if (structures != Mode.Off)
                foreach (ZDOID id in WorldIndex.Wards)
                {
                    var zdo = ZDOMan.instance.GetZDO(id);
                    float radius;
                    if (zdo == null || !s_wardRadius.TryGetValue(zdo.GetPrefab(), out radius) || !zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                    var p = zdo.GetPosition();
                    float reach = radius + r, dx = p.x - pos.x, dz = p.z - pos.z;
                    if (dx * dx + dz * dz >= reach * reach || player != 0 && OnList(zdo, player)) continue;
                    ward = zdo;
                    why = "within reach of the ward of " + Clean(zdo.GetString(ZDOVars.s_creatorName, "?")) + " at " + Where(zdo) + " whose list does not have them";
                    return true;
                }

            if (outside != Mode.Off)
            {
                // The builder check widens the operation's radius by the configured margin.
                float reach = r + PluginConfiguration.Configuration.wardGuardTerrainMargin.Value;
                Nearby(pos, reach, s_nearby);
                ZDO found = null;
                foreach (ZDO zdo in s_nearby)
                {
                    long builder = zdo.GetLong(ZDOVars.s_creator, 0);
                    if (builder == 0) continue;
                    var p = zdo.GetPosition();
                    float dx = p.x - pos.x, dz = p.z - pos.z;
                    ZDO beside;
                    // Only pieces that someone built count. The test is the same builder test that
                    // hits and interactions use.
                    if (dx * dx + dz * dz < reach * reach && !BuildersSide(builder, player) && BuildersOwn(p, builder, out beside)) { found = zdo; break; }
                }
                // s_nearby is a shared buffer and is emptied after every use.
                s_nearby.Clear();
                if (found != null)
                {
                    why = String.Format("within {0:0.#} m of {1} at {2} built by {3} ({4})", reach, NameOf(found), Where(found), PlayerName(Builder(found)), Builder(found));
                    return true;
                }
            }
            return false;
        }

        // Terrain compilers a client's packet created: a second one in a zone, or one whose ground
        // changes reach where the client may not change it, is reported and with On destroyed. The
        // rest are taken over by the server.
        static void TerrainMade(ZNetPeer from)
        {
            Mode mode = PluginConfiguration.Configuration.wardGuardTerrain.Value;
            if (mode == Mode.Off || !Ready()) return;
            long server = ZDOMan.GetSessionID();
            // The list is copied and emptied first, so creations during this loop are not mixed
            // in.
            var made = new List<ZDO>(s_made);
            s_made.Clear();
            foreach (ZDO zdo in made)
            {
                // Skips entries whose ZDO was replaced or destroyed since, and anything that is
                // not a terrain compiler.
                if (zdo == null || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || !s_terrainComps.Contains(zdo.GetPrefab())) continue;

                Vector3 at = zdo.GetPosition();
                string why = null;
                ZDO ward = null;
                Vector2s zone = ZoneSystem.GetZone(at);
                var near = new List<ZDO>();
                Nearby(at, 0f, near);
                // A second compiler in a zone that already has one is reported without its data
                // being read.
                if (near.Any(o => o != zdo && o.m_uid != zdo.m_uid && s_terrainComps.Contains(o.GetPrefab()) && ZoneSystem.GetZone(o.GetPosition()) == zone))
                    why = String.Format("made a second terrain compiler in a zone that has one, at {0:0},{1:0}", at.x, at.z);
                else
                {
                    byte[] data = zdo.GetByteArray(ZDOVars.s_TCData, null);
                    if (data != null && data.Length != 0)
                    {
                        try
                        {
                            var pkg = new ZPackage(Utils.Decompress(data));
                            // The first int is read past. The next values are the operation count
                            // and the position and radius of the last operation, which is checked
                            // first.
                            pkg.ReadInt();
                            int operations = pkg.ReadInt();
                            Vector3 last = pkg.ReadVector3();
                            float lastRadius = pkg.ReadSingle();
                            string reason, place;
                            if (TerrainRefused(from, last, lastRadius, out ward, out reason, out place))
                                why = String.Format("made a new terrain compiler ({0} operation(s)) with an operation at {1}, {2}", operations, place, reason);
                            else
                            {
                                int heights = pkg.ReadInt();
                                // Heights must form a square grid: 4225 heights give a side of 65
                                // vertices and 64 cells, each a 64th of the zone's size.
                                int side = Mathf.RoundToInt(Mathf.Sqrt(heights));
                                if (heights <= 0 || side * side != heights) throw new FormatException(String.Format("{0} heights", heights));
                                int cells = side - 1;
                                float step = ZoneSystem.c_ZoneSize / cells;
                                Vector3 corner = ZoneSystem.GetZonePos(zone);
                                var changed = new HashSet<int>();
                                for (int v = 0; v < heights; v++)
                                {
                                    if (!pkg.ReadBool()) continue;
                                    float level = pkg.ReadSingle();
                                    float smooth = pkg.ReadSingle();
                                    if (Mathf.Abs(level) + Mathf.Abs(smooth) > 0.01f)
                                        changed.Add(Mathf.FloorToInt(v % side * step / 2f) * 1000 + Mathf.FloorToInt(v / side * step / 2f));
                                }
                                foreach (int cell in changed)
                                {
                                    // The spot is the centre of its 2-unit square, measured from
                                    // the zone position minus half the grid's span, and checked
                                    // with radius 1.5.
                                    var spot = new Vector3(corner.x - cells * step / 2f + cell / 1000 * 2f + 1f, 0f, corner.z - cells * step / 2f + cell % 1000 * 2f + 1f);
                                    if (TerrainRefused(from, spot, 1.5f, out ward, out reason, out place))
                                    {
                                        why = String.Format("made a new terrain compiler ({0} operation(s), the last at {1:0},{2:0}) whose ground is changed at {3}, {4}", operations, last.x, last.z, place, reason);
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Data that cannot be parsed counts as a refused compiler.
                            why = String.Format("made a new terrain compiler at {0:0},{1:0} whose data cannot be read ({2})", at.x, at.z, e.GetType().Name);
                        }
                    }
                }

                if (why != null)
                {
                    Report(from, null, ward, "terrain", why, mode == Mode.On, subject: "new/" + zdo.m_uid);
                    if (mode == Mode.On)
                    {
                        // The server takes ownership before destroying it.
                        zdo.SetOwner(server);
                        ZDOMan.instance.DestroyZDO(zdo);
                        continue;
                    }
                }
                // Compilers that are let through, including those reported under LogOnly, are
                // taken over by the server.
                zdo.SetOwner(server);
            }
        }

        /// <summary>
        /// Checks in order: admin, own piece, builder outside their own ward, a ward that does not
        /// list the player, then a vehicle not on the builder's side. The first failing check
        /// decides.
        /// </summary>
        static bool MayActOn(ZNetPeer peer, ZDO zdo, long builder, out ZDO denying, out ZDO beside)
        {
            denying = null;
            beside = null;
            if (IsAdmin(peer)) return true;
            long player = PlayerId(peer);
            if (player != 0 && player == builder && PluginConfiguration.Configuration.wardGuardOwnPieces.Value) return true;
            var at = zdo.GetPosition();
            if (PluginConfiguration.Configuration.wardGuardOutsideWards.Value != Mode.Off && !BuildersSide(builder, player) && BuildersOwn(at, builder, out beside)) return false;
            if (PluginConfiguration.Configuration.wardGuardStructures.Value != Mode.Off && !Allowed(at, player, out denying)) return false;
            if (PluginConfiguration.Configuration.wardGuardVehicles.Value != Mode.Off && s_vehicles.ContainsKey(zdo.GetPrefab()) && !BuildersSide(builder, player)) return false;
            return true;
        }

        static bool TerrainTakeOver(ZNetPeer from, ZDO zdo)
        {
            // Only existing terrain compilers are held here; anything else is let through.
            if (!s_terrainComps.Contains(zdo.GetPrefab()) || !Ready()) return true;
            Mode mode = PluginConfiguration.Configuration.wardGuardTerrain.Value;
            var at = zdo.GetPosition();
            Report(from, null, null, "terrain", String.Format("tried to take over the terrain compiler at {0:0},{1:0}", at.x, at.z), mode == Mode.On, subject: "takeover");
            if (mode != Mode.On) return true;
            // The refused compiler is recorded so that Deserialize skips it and the finalizer
            // resends the server's copy.
            s_claimed[zdo.m_uid] = at;
            return false;
        }

        sealed class Destroyed
        {
            public long builder;
            public string how;
            public string builderName;
            public string at, health, first;
            public int count;
            /// <summary>
            /// Starting far in the past makes the first note for a key written at once.
            /// </summary>
            public float lastWrite = -1000;
            public readonly Dictionary<string, int> prefabs = new Dictionary<string, int>();
        }

        // Who has destroyed which structures, accumulated between lines so that one pass of a
        // hammer is one line and not one for every plank it drags loose behind it.
        static readonly Dictionary<string, Destroyed> s_destroyed = new Dictionary<string, Destroyed>();

        static void NoteDestroyed(long builder, string prefab, Vector3 at, string key, string how, string health)
        {
            // Keys include the builder, so one destroyer's pieces of different builders stay on
            // separate lines.
            string full = key + "/" + builder;
            if (s_destroyed.Count > 2000) s_destroyed.Clear();
            Destroyed d;
            if (!s_destroyed.TryGetValue(full, out d)) s_destroyed[full] = d = new Destroyed { builder = builder, how = how };
            // Place, health and first prefab are taken from the first note after each written
            // line.
            if (d.count == 0)
            {
                d.at = String.Format("{0:0},{1:0}", at.x, at.z);
                d.health = health;
                d.first = prefab;
                d.builderName = PlayerName(builder);
            }
            d.how = how;
            d.count++;
            int n;
            d.prefabs[prefab] = d.prefabs.TryGetValue(prefab, out n) ? n + 1 : 1;
            // The first note writes at once and later ones pile up. Thirty planks in one second
            // give one line for the first and a line for the other 29 once Tick sees a minute has
            // passed.
            if (Time.time - d.lastWrite >= 60f) WriteDestroyed(d);
        }

        static void WriteDestroyed(Destroyed d)
        {
            string what = d.count == 1 ? d.first
                : String.Format("{0} pieces ({1})", d.count, String.Join(", ", d.prefabs.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " x" + kv.Value)));
            string line = String.Format("{0} ({1})'s {2} at {3}{4}{5}: {6}", d.builderName, d.builder, what, d.at,
                d.count > 1 ? " (the first)" : "",
                d.health != null && d.count == 1 ? " (health " + d.health + ")" : "",
                d.how.Replace("{it}", d.count == 1 ? "it" : "them"));
            ServersidePlugin.logger.LogInfo("Ward guard: destroyed: " + line);
            GuardLog.Write("ward guard: destroyed: " + line);
            d.count = 0;
            d.prefabs.Clear();
            d.lastWrite = Time.time;
        }

        static void FlushDestroyed()
        {
            if (s_destroyed.Count == 0) return;
            foreach (string key in s_destroyed.Keys.ToList())
            {
                var d = s_destroyed[key];
                // Summaries a minute or older are written. Entries idle for over five minutes are
                // dropped.
                if (d.count > 0 && Time.time - d.lastWrite >= 60f) WriteDestroyed(d);
                else if (d.count == 0 && Time.time - d.lastWrite > 300f) s_destroyed.Remove(key);
            }
        }

        static ZNetPeer PeerOfCharacter(ZDOID character)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_characterID == character) return peer;
            return null;
        }

        static string Label(ZNetPeer peer)
        {
            return String.Format("{0} ({1})", Clean(peer.m_playerName), PlayerId(peer));
        }

        // One log line a minute per kind of refusal, with how often it came since; an enforced
        // refusal also flashes the ward and tells the player why.
        static void Report(ZNetPeer peer, ZDO target, ZDO ward, string kind, string what, bool enforced, long builder = 0, ZDO beside = null, string detail = null, bool tell = true, string subject = null)
        {
            // Refusals tied to a builder are grouped by builder; all others by subject, ward or
            // target.
            bool owned = kind == "build" || kind == "use" || kind == "tombstone";
            string key = owned || kind == "vehicle" || kind == "claim"
                ? String.Format("{0}/{1}/{2}", peer.m_uid, kind, builder)
                : String.Format("{0}/{1}/{2}", peer.m_uid, kind, subject ?? (ward != null ? ward.m_uid.ToString() : target != null ? target.m_uid.ToString() : "-"));
            if (s_counts.Count > 4000) s_counts.Clear();
            int seen;
            int count = (s_counts.TryGetValue(key, out seen) ? seen : 0) + 1;
            // The count is reset to zero each time a line is written, so the line shows the
            // repeats since the last one.
            s_counts[key] = count;

            if (Rate("log/" + key, 60f))
            {
                s_counts[key] = 0;
                string who = String.Format("{0} ({1})", Clean(peer.m_playerName), PlayerId(peer));
                string about = detail != null ? detail
                    : ward != null ? "; ward of " + Clean(ward.GetString(ZDOVars.s_creatorName, "?")) + " at " + Where(ward)
                    : kind == "tombstone" ? String.Format("; tombstone of {0} ({1})", Clean(target.GetString(ZDOVars.s_ownerName, "?")), builder)
                    : owned ? BuilderText(builder, beside)
                    : kind == "vehicle" || kind == "claim" ? String.Format("; built by {0} ({1})", PlayerName(builder), builder)
                    : "";
                // Spoofed packets are described as dropped, all other enforced refusals as
                // refused.
                string outcome = enforced ? (kind == "spoofing" ? "dropped" : "refused") : "LogOnly: let through";
                string line;
                if (target == null)
                    line = String.Format("{0} {1} [{2}x since the last line] -- {3}", who, what, count, outcome);
                else if (kind == "spoofing")
                    line = String.Format("{0} {1}: {2} at {3} [{4}x since the last line] -- {5}", who, what, NameOf(target), Where(target), count, outcome);
                else
                    line = String.Format("{0} tried to {1} {2} at {3}{4} [{5}x since the last line] -- {6}", who, what, NameOf(target), Where(target), about, count, outcome);
                ServersidePlugin.logger.LogInfo("Ward guard: " + line); GuardLog.Write("ward guard: " + line);
            }

            // Flashing the ward and telling the player happen only for enforced refusals that are
            // not spoofing, and only when tell is set.
            if (!enforced || kind == "spoofing" || !tell) return;

            if (PluginConfiguration.Configuration.wardGuardFlash.Value && ward != null && Rate("flash/" + ward.m_uid, 3f))
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, ward.m_uid, "FlashShield");

            string text;
            // Builder, vehicle, and wardless claim or terrain refusals use the outside-wards
            // message; the rest use the ward message. One message per player every fifteen seconds
            // at most.
            if (kind == "tombstone") text = PluginConfiguration.Configuration.wardGuardTombstonesMessage.Value;
            else if (owned || kind == "vehicle" || (kind == "claim" || kind == "terrain") && ward == null) text = PluginConfiguration.Configuration.wardGuardOutsideWardsMessage.Value;
            else text = PluginConfiguration.Configuration.wardGuardMessage.Value;
            if (!String.IsNullOrEmpty(text) && Rate("say/" + peer.m_uid, 15f))
                PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, text);
        }

        sealed class DestroyTally
        {
            public string name;
            public float since;
            public int requests;
            public int foreign;
            public readonly Dictionary<string, int> prefabs = new Dictionary<string, int>();
        }

        /// <summary>
        /// Foreign-destroy tallies for each peer, written by FlushTallies.
        /// </summary>
        static readonly Dictionary<long, DestroyTally> s_destroyTally = new Dictionary<long, DestroyTally>();

        // Wards switched on recently through this guard, counted against the limit until the switch
        // shows in their data; when each enabled ward was first seen on; and the wards that were on
        // when the limit was set, which stay on.
        static readonly Dictionary<ZDOID, float> s_switchedOn = new Dictionary<ZDOID, float>();
        static readonly Dictionary<ZDOID, float> s_firstOn = new Dictionary<ZDOID, float>();
        static readonly HashSet<ZDOID> s_standing = new HashSet<ZDOID>();
        static int s_lastLimit = -1;
        static readonly List<ZDO> s_nearby = new List<ZDO>();

        /// <summary>
        /// ZDOs created during the current guarded data packet, filled by the CreateNewZDO postfix.
        /// </summary>
        static readonly List<ZDO> s_made = new List<ZDO>();

        /// <summary>
        /// Fields in the order the prefix reads them from a routed RPC.
        /// </summary>
        struct Header { public long msg, sender, target; public ZDOID zdo; public int method; }

        struct HitInfo { public bool indirect; public string text; }

        struct Vehicle { public bool ship, storage; }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        public static class ZRoutedRpc_RPC_RoutedRPC_Patch
        {
            static bool Prefix(ZRpc rpc, ref ZPackage pkg)
            {
                if (!PluginConfiguration.Configuration.wardGuardEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return true;

                // The position is saved so that a packet that passes can be read again from here
                // by the game.
                int start = pkg.GetPos();
                ZPackage replacement = null;
                bool pass = true;
                try
                {
                    // After these reads, pkg holds only the parameters, which the handlers read on
                    // their own.
                    var h = new Header { msg = pkg.ReadLong(), sender = pkg.ReadLong(), target = pkg.ReadLong(), zdo = pkg.ReadZDOID(), method = pkg.ReadInt() };
                    ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                    // Packets from unknown peers, or sent before the tables are ready, pass
                    // unchecked.
                    if (peer != null && Ready()) pass = Decide(peer, h, pkg, out replacement);
                }
                catch (Exception e)
                {
                    // Any error in a check lets the packet through unchanged.
                    Fault(e);
                    pass = true;
                    replacement = null;
                }
                if (pass)
                {
                    // pkg is passed by ref, so the game's handler reads the rebuilt packet in
                    // place of the original.
                    if (replacement != null) pkg = replacement;
                    else pkg.SetPos(start);
                }
                // Returning false skips the game's handler, which drops the RPC.
                return pass;
            }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwner")]
        public static class ZDO_SetOwner_Vehicles_Patch
        {
            static bool Prefix(ZDO __instance, long uid)
            {
                // Handing a vehicle to the server, or to nobody, is never checked, so the call at
                // the end of this prefix does not run into this check again.
                if (uid == 0 || s_vehicles.Count == 0 || PluginConfiguration.Configuration.wardGuardVehicles.Value == Mode.Off
                    || !PluginConfiguration.Configuration.wardGuardEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                    || uid == ZDOMan.GetSessionID() || !s_vehicles.ContainsKey(__instance.GetPrefab())) return true;
                try
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(uid);
                    long builder;
                    if (peer == null || !Ready() || MayUseVehicle(peer, __instance, out builder)) return true;
                    Mode mode = PluginConfiguration.Configuration.wardGuardVehicles.Value;
                    // The receiver is not told, since they may not have asked for the vehicle.
                    Report(peer, __instance, null, "vehicle", "be given", mode == Mode.On, builder, tell: false);
                    if (mode != Mode.On) return true;
                    // The server keeps or takes ownership in place of the client.
                    if (__instance.GetOwner() != ZDOMan.GetSessionID()) __instance.SetOwner(ZDOMan.GetSessionID());
                    return false;
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        public static class ZDOMan_CreateNewZDO_Terrain_Patch
        {
            static void Postfix(ZDO __result)
            {
                // ZDOs are collected only while a guarded packet is being read.
                if (s_terrainFrom != null && __result != null) s_made.Add(__result);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class ZDOMan_RPC_ZDOData_Claims_Patch
        {
            static void Prefix(ZDOMan __instance, ZRpc rpc)
            {
                bool claims = PluginConfiguration.Configuration.wardGuardClaims.Value != Mode.Off;
                bool terrain = PluginConfiguration.Configuration.wardGuardTerrain.Value != Mode.Off;
                // The sender is looked up only when the guard, the server and at least one of the
                // two checks are on.
                ZNetPeer peer = PluginConfiguration.Configuration.wardGuardEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer() && (claims || terrain)
                    ? __instance.FindPeer(rpc)?.m_peer : null;
                s_claimsFrom = claims ? peer : null;
                // Admins' terrain changes are not collected. Claims still record admins; MayActOn
                // exempts them there.
                s_terrainFrom = terrain && peer != null && !IsAdmin(peer) ? peer : null;
                s_made.Clear();
            }

            /// <summary>
            /// Runs even when the game's handler throws, so the sender fields never outlive their
            /// packet.
            /// </summary>
            static void Finalizer()
            {
                // The sender fields are cleared before TerrainMade runs, so ZDOs it creates or
                // destroys are not judged as the client's.
                ZNetPeer from = s_terrainFrom;
                s_claimsFrom = null;
                s_terrainFrom = null;
                if (from != null && s_made.Count > 0)
                {
                    try { TerrainMade(from); }
                    catch (Exception e) { Fault(e); }
                }
                s_made.Clear();
                if (s_claimed.Count == 0) return;

                // What was refused is sent back as the server has it.
                try
                {
                    foreach (var claim in s_claimed)
                    {
                        var zdo = ZDOMan.instance.GetZDO(claim.Key);
                        if (zdo == null) continue;
                        // Raising the revisions makes the server's copy newer than the client's,
                        // and the position is put back to the one held when the claim was refused.
                        zdo.OwnerRevision++;
                        zdo.InternalSetPosition(claim.Value);
                        zdo.IncreaseDataRevision();
                    }
                }
                catch (Exception e) { Fault(e); }
                s_claimed.Clear();
            }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        public static class ZDO_SetOwnerInternal_Claims_Patch
        {
            static bool Prefix(ZDO __instance, long uid)
            {
                ZNetPeer terrainFrom = s_terrainFrom;
                // A terrain compiler the client did not create in this packet cannot change hands
                // to that client unchecked.
                if (terrainFrom != null && uid == terrainFrom.m_uid && __instance.GetOwner() != uid && !s_made.Contains(__instance))
                {
                    try
                    {
                        if (!TerrainTakeOver(terrainFrom, __instance)) return false;
                    }
                    catch (Exception e) { Fault(e); }
                }

                ZNetPeer from = s_claimsFrom;
                if (from == null) return true;
                try
                {
                    long owner = __instance.GetOwner();
                    // Unowned ZDOs, ones the sender already owns, and no-change calls pass.
                    if (owner == 0 || owner == from.m_uid || owner == uid) return true;
                    long builder = __instance.GetLong(ZDOVars.s_creator, 0);
                    ZDO denying, beside;
                    // Objects no one built, and calls made before the tables are ready, pass.
                    if (builder == 0 || !Ready() || MayActOn(from, __instance, builder, out denying, out beside)) return true;
                    Mode mode = PluginConfiguration.Configuration.wardGuardClaims.Value;
                    Report(from, __instance, denying, "claim", "take over", mode == Mode.On, builder, beside, denying == null && beside != null ? BuilderText(builder, beside) : null);
                    if (mode != Mode.On) return true;
                    // Refused claims are remembered for the finalizer and for Deserialize.
                    s_claimed[__instance.m_uid] = __instance.GetPosition();
                    return false;
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        public static class ZDO_Deserialize_Claims_Patch
        {
            static bool Prefix(ZDO __instance)
            {
                // Once a claim on a ZDO is refused, the rest of the packet's data for it is
                // ignored.
                if (s_claimed.Count > 0 && s_claimed.ContainsKey(__instance.m_uid)) return false;
                ZNetPeer from = s_terrainFrom;
                // Data for compilers the sender owns, or created in this packet, is accepted.
                if (from == null || __instance.GetOwner() == from.m_uid || s_made.Contains(__instance)) return true;
                try
                {
                    if (!s_terrainComps.Contains(__instance.GetPrefab()) || !Ready()) return true;
                    Mode mode = PluginConfiguration.Configuration.wardGuardTerrain.Value;
                    var at = __instance.GetPosition();
                    // Ground data sent for a compiler the sender does not own is refused under On.
                    Report(from, null, null, "terrain", String.Format("sent the ground data of the terrain compiler at {0:0},{1:0}, which it does not own", at.x, at.z), mode == Mode.On, subject: "write");
                    if (mode != Mode.On) return true;
                    s_claimed[__instance.m_uid] = at;
                    return false;
                }
                catch (Exception e)
                {
                    Fault(e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WearNTear_RPC_Damage_Patch
        {
            /// <summary>
            /// Records the sender of the hit being applied, so the destroy patch can say who sent a
            /// hit with no attacker.
            /// </summary>
            static void Prefix(long sender)
            {
                s_inDamage = true;
                s_damageSender = sender;
            }

            /// <summary>
            /// Runs even when the hit throws, so a later destroy is not blamed on this sender.
            /// </summary>
            static void Finalizer()
            {
                s_inDamage = false;
                s_damageSender = 0;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        public static class WearNTear_RPC_Remove_Patch
        {
            /// <summary>
            /// Same as for hits, for removal requests.
            /// </summary>
            static void Prefix(long sender)
            {
                s_inRemove = true;
                s_removeSender = sender;
            }

            static void Finalizer()
            {
                s_inRemove = false;
                s_removeSender = 0;
            }
        }

        // Who or what brought down a piece somebody built, unless it was the builder.
        [HarmonyPatch(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
        public static class WearNTear_Destroy_Patch
        {
            static void Prefix(WearNTear __instance, HitData hitData)
            {
                if (!PluginConfiguration.Configuration.wardGuardDestroyLog.Value || !PluginConfiguration.Configuration.wardGuardEnabled.Value
                    || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                try
                {
                    ZNetView view = __instance.m_nview;
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    long builder = zdo != null ? zdo.GetLong(ZDOVars.s_creator, 0) : 0;
                    // Only pieces someone built are logged.
                    if (builder == 0) return;

                    string key, how;
                    long server = ZDOMan.GetSessionID();
                    if (hitData != null && !hitData.m_attacker.IsNone())
                    {
                        ZDO attacker = ZDOMan.instance.GetZDO(hitData.m_attacker);
                        ZNetPeer peer = PeerOfCharacter(hitData.m_attacker);
                        // A player is found either through a connected peer's character or through
                        // a player ZDO.
                        if (peer != null || attacker != null && attacker.GetPrefab() == s_player)
                        {
                            long player = peer != null ? PlayerId(peer) : attacker.GetLong(ZDOVars.s_playerID, 0);
                            // A builder destroying their own piece is not logged.
                            if (player == builder) return;
                            key = "player/" + player;
                            how = "hit by " + (peer != null ? Label(peer) : Clean(attacker.GetString(ZDOVars.s_playerName, "?")) + " (" + player + ")");
                        }
                        else if (attacker != null)
                        {
                            ZNetView attackerView = ZNetScene.instance.FindInstance(attacker);
                            BaseAI ai = attackerView != null ? attackerView.GetComponent<BaseAI>() : null;
                            Player prey = ai != null ? ai.GetTargetCreature() as Player : null;
                            string name = NameOf(attacker);
                            // Creatures are grouped by prefab and by the player they were chasing,
                            // if any.
                            key = "creature/" + name + "/" + (prey != null ? prey.GetPlayerID() : 0L);
                            how = "hit by a " + name + (prey != null ? String.Format(" that was after {0} ({1})", Clean(prey.GetPlayerName()), prey.GetPlayerID()) : "");
                        }
                        else
                        {
                            key = "attacker/unknown";
                            how = "hit by an attacker that is not in the world any more";
                        }
                    }
                    else if (hitData != null)
                    {
                        string type = hitData.m_hitType.ToString();
                        // A hit with no attacker is blamed on the client that sent RPC_Damage, if
                        // that is not the server.
                        if (s_inDamage && s_damageSender != 0 && s_damageSender != server)
                        {
                            ZNetPeer peer = ZNet.instance.GetPeer(s_damageSender);
                            if (peer != null && PlayerId(peer) == builder) return;
                            key = "hit/" + type + "/" + s_damageSender;
                            how = "hit of type " + type + " with no attacker, sent by " + (peer != null ? Label(peer) : "the game " + s_damageSender);
                        }
                        else
                        {
                            key = "hit/" + type;
                            how = "hit of type " + type + " with no attacker, made by the server";
                        }
                    }
                    else if (s_inRemove && s_removeSender != 0 && s_removeSender != server)
                    {
                        ZNetPeer peer = ZNet.instance.GetPeer(s_removeSender);
                        if (peer != null && PlayerId(peer) == builder) return;
                        key = "removed/" + s_removeSender;
                        how = (peer != null ? Label(peer) : "the game " + s_removeSender) + " took {it} down";
                    }
                    else
                    {
                        // Anything else is put down to the server itself, such as a collapse.
                        key = "server";
                        how = "collapsed or removed by the server";
                    }
                    NoteDestroyed(builder, NameOf(zdo), zdo.GetPosition(), key, how, null);
                }
                catch (Exception e) { Fault(e); }
            }
        }
    }
}
