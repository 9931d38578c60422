/*
 * Runs, on the server only, a trade stand beside each dwarf-camp ward that a player is within
 * range of. A periodic scan collects ward ZDOs; a stand pass finds or creates a tagged chest and
 * sign beside each nearby ward and keeps the sign's text current; a trade pass takes the chest
 * back from players and weighs its saved contents against the parsed offers. A paid offer either
 * swaps price items for reward items in the chest, or moves the ward's switched-off time forward
 * in a ZDO long that a ward pass enforces and later clears. The static caches for ward ids,
 * stands, chest states and switched-off wards live for the whole process. Harmony patches read
 * them to refuse opening a freshly written chest, keep switched-off wards undamaged and disabled,
 * and stop creatures near them from being aggravated. Tick drives all of this, and nothing runs
 * until Ready has found the game's prefabs.
 */
using BepInEx;
using BepInEx.Configuration;
using FeaturesLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;
using UnityEngine;

/*
DvergrTrade: a trade stand at the dvergr guardstones

Next to each dvergr guardstone that a player is near, the server puts up a treasure chest and a sign.
The sign lists the offers of the config (another list for the Ashlands, when one is set). Items put into
the chest that pay an offer's whole price are taken out and its reward is put in; a Ward:<hours> reward
instead switches the guardstone off for that long, added to what is left, up to a week, and calms the
aggravated dvergr of the camp. A player opening the chest is shown the offers and the ward's state.
*/
namespace Valheim_Serverside.Features
{
    /// <summary>
    /// All state and logic are static; an instance only answers whether the feature is on. Tick is
    /// the entry point and throttles its own passes by Time.time.
    /// </summary>
    public class DvergrTrade : IFeature
    {
        // the game's prefabs the stand is made of
        private const string WardPrefab = "dverger_guardstone";
        private const string ChestPrefab = "TreasureChest_dvergrtown";
        private const string SignPrefab = "sign";

        /// <summary>
        /// Trade uses this as the least time a player's hold on the chest lasts before the server
        /// takes it back; Ground reads the same value as its height tolerance.
        /// </summary>
        private const float SettleSeconds = 1.5f;
        /// <summary>
        /// Seconds after a player opens the chest during which Trade leaves it to them; OnOpened
        /// sets this through ChestState.openUntil.
        /// </summary>
        private const float OpenGraceSeconds = 5f;
        /// <summary>
        /// Ten minutes: the wait before a lost stand part is replaced, and before a ward with no
        /// free spot is tried again.
        /// </summary>
        private const float RetrySeconds = 600f;

        // how much protection-off time a ward may have at once
        private const float WardCapDays = 7f;

        /// <summary>
        /// Seconds after the server writes a chest's items during which the Container open patch
        /// refuses players.
        /// </summary>
        private const float WriteLockSeconds = 2.5f;
        private const float SignOffset = 1.3f; // the sign's distance to the side of the chest
        /// <summary>
        /// Height the sign is raised above its ground point; PutUpMissing takes it off again when
        /// it puts a chest back beside a surviving sign.
        /// </summary>
        private const float SignLift = 0.26f;

        // the ZDO keys: the stand's objects (1 chest, 2 sign) and the time a ward is off until
        private static readonly int s_keyTrade = StringExtensionMethods.GetStableHashCode("sgg_trade");
        /// <summary>
        /// Holds a ZNet time in ticks; 0 or absent means the ward is not switched off by this
        /// feature, and every check tests against 0 first.
        /// </summary>
        private static readonly int s_keyOff = StringExtensionMethods.GetStableHashCode("sgg_ward_off_until");

        /// <summary>
        /// Fallbacks only until Ready copies the real sizes from the chest prefab's Container and
        /// the ward prefab's PrivateArea; the camp radius is always twice the ward radius.
        /// </summary>
        private static int s_chestWidth = 3;
        private static int s_chestHeight = 2;
        private static float s_wardRadius = 32f;
        private static float s_campRadius = 64f;

        // the dvergrs themselves, all kinds read at this world's prefabs
        private static readonly HashSet<int> s_dvergr = new HashSet<int>();

        // the offers of the trade, parsed from the config; a camp in the Ashlands takes the offers of it own
        private static readonly Prices s_prices = new Prices();

        /// <summary>
        /// Used only when it has at least one offer; otherwise PricesOf gives every camp s_prices.
        /// </summary>
        private static readonly Prices s_pricesAshlands = new Prices();

        // the stone ZDOs of the world, and the cache of the camps around them
        private static readonly List<ZDOID> s_wardIds = new List<ZDOID>();
        /// <summary>
        /// Scratch of ScanStep: the ward ZDOs filled over several frames, the ids kept from them,
        /// and a set that drops duplicates.
        /// </summary>
        private static readonly List<ZDOID> s_scanIds = new List<ZDOID>();
        private static readonly List<ZDO> s_scanList = new List<ZDO>();
        private static readonly HashSet<ZDOID> s_scanSeen = new HashSet<ZDOID>();
        /// <summary>
        /// One Stand per ward id, created the first time a player comes near and never removed.
        /// </summary>
        private static readonly Dictionary<ZDOID, Stand> s_stands = new Dictionary<ZDOID, Stand>();
        /// <summary>
        /// One ChestState per trade chest, created on first use by StateOf, from Trade or from
        /// OnOpened.
        /// </summary>
        private static readonly Dictionary<ZDOID, ChestState> s_chests = new Dictionary<ZDOID, ChestState>();
        /// <summary>
        /// Switched-off wards and their positions. WardTick, the damage patch and the aggravation
        /// patch all read it, and its Count serves them as an early exit.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector3> s_off = new Dictionary<ZDOID, Vector3>();
        /// <summary>
        /// A copy of s_off's keys, because WardTick removes entries from s_off while it walks them.
        /// </summary>
        private static readonly List<ZDOID> s_offIds = new List<ZDOID>();

        /// <summary>
        /// s_ready is set once Ready succeeds. s_broken is set when Ready finds a prefab or
        /// component missing, and after that Ready never tries again in this process.
        /// </summary>
        private static bool s_ready;
        private static bool s_broken;
        private static int s_wardHash;
        private static int s_chestHash;
        private static int s_signHash;

        // one pass over the ward ZDOs of the world, spread over several frames
        private static int s_scanIndex;
        /// <summary>
        /// True while a scan is partway through; s_nextScan holds the Time.time before which no new
        /// scan starts.
        /// </summary>
        private static bool s_scanning;
        private static float s_nextScan;

        /// <summary>
        /// Scratch collections reused every pass so no new lists are made each tick.
        /// </summary>
        private static readonly List<Vector3> s_peerPositions = new List<Vector3>();
        private static readonly List<ZDO> s_near = new List<ZDO>();
        private static readonly List<ItemDrop.ItemData> s_items = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Item counts of the chest being weighed, by drop prefab name; Recount rebuilds it after
        /// every change to the inventory.
        /// </summary>
        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>();

        // item names as a player reads them, by prefab, updated when the language is
        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>();
        /// <summary>
        /// The SignLanguage value the s_names cache was built for; a different value clears the
        /// cache.
        /// </summary>
        private static string s_namesLanguage = "";

        /// <summary>
        /// Keys of the warnings WarnOnce has already logged.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        /// <summary>
        /// Null when no SignLanguage is set or its words cannot be read; ServerName then falls back
        /// to the server's own localization.
        /// </summary>
        private static Dictionary<string, string> s_signWords;
        private static float s_nextWardTick;
        private static float s_nextStandTick;
        /// <summary>
        /// Fault's budget: how many exceptions were logged since s_errorsSince (realtime seconds).
        /// </summary>
        private static int s_errors;
        private static float s_errorsSince;

        // where a stand may go: the layers, the room the chest and the sign need, and the distances tried
        private static int s_rayMask = -1;
        private static int s_boxMask = -1;
        /// <summary>
        /// Half extents of the free space checked for the chest and for the sign.
        /// </summary>
        private static readonly Vector3 s_chestHalf = new Vector3(0.9f, 0.5f, 0.7f);
        private static readonly Vector3 s_signHalf = new Vector3(0.45f, 0.6f, 0.15f);
        /// <summary>
        /// Distances from the ward tried in order, so the nearest free spot wins.
        /// </summary>
        private static readonly float[] s_distances = new float[] { 2.5f, 3f, 3.5f, 4f, 5f };

        /// <summary>
        /// One parsed offer. priceNames and priceCounts are parallel and hold no duplicate names. A
        /// ward reward has hours above 0, its rewardName is Ward in any case, and its rewardCount
        /// is 1.
        /// </summary>
        private class Offer
        {
            public string[] priceNames;
            public int[] priceCounts;
            public string rewardName;
            public int rewardCount;
            public double hours; // > 0: Ward:<hours>, the reward names what it buys
        }

        /// <summary>
        /// What the server remembers of one ward's stand; the float times are Time.time values, and
        /// 0 means unset.
        /// </summary>
        private class Stand
        {
            public ZDOID ward;
            public string location;
            public bool madeBefore;
            public bool noSpotLogged;
            public bool waitLogged;
            public ZDOID chest = ZDOID.None;
            public ZDOID sign = ZDOID.None;
            public float missingSince;
            public float retryAt;
            public float nextSearch;
            public float waitingSince;
        }

        // the chest of a camp while watched: who, when it was worked on, and a short write lock
        private class ChestState
        {
            /// <summary>
            /// hasDone and done record the chest DataRevision already weighed, so an unchanged
            /// chest is never weighed twice.
            /// </summary>
            public bool hasDone;
            public uint done;
            public long lastUser;
            public float ownerSince;
            public float openUntil;
            public float lockedUntil;
            /// <summary>
            /// takenAt and takenRevision record when the server last took the chest from a player
            /// and the owner revision it had then; Trade reads them once on the next pass.
            /// </summary>
            public float takenAt;
            public ushort takenRevision;
        }

        // what the trade offers right now, from the config, for one climate
        private class Prices
        {
            /// <summary>
            /// from is the config text last parsed. version goes up on every change so the cached
            /// signKey no longer matches and signText is built again.
            /// </summary>
            public string from;
            public int version;
            public string signKey;
            public string signText;
            public List<Offer> offers = new List<Offer>();
        }

        public bool FeatureEnabled()
        {
            return PluginConfiguration.Configuration.dvergrTradeEnabled.Value;
        }

        /// <summary>
        /// Must keep being called. WardTick runs every 2 s and StandTick every 1 s, and both are
        /// paced by Time.time.
        /// </summary>
        public static void Tick()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            bool enabled = PluginConfiguration.Configuration.dvergrTradeEnabled.Value;
            // With the feature turned off, Tick still runs while wards are switched off, so their
            // time can run out and WardTick switches them on again; the scan and the stands stop.
            if (!enabled && s_off.Count == 0) return;
            if (!Ready()) return;
            if (enabled) ScanStep();

            float now = Time.time;
            if (now >= s_nextWardTick)
            {
                s_nextWardTick = now + 2f;
                WardTick();
            }

            if (enabled && now >= s_nextStandTick)
            {
                s_nextStandTick = now + 1f;
                StandTick();
            }
        }

        // the prefabs and the containers and their size, once they all exist
        private static bool Ready()
        {
            if (s_broken) return false;
            if (s_ready) return true;
            // Before the scene and the item database are filled, Ready returns false without
            // giving up, and the next Tick tries again.
            if (!ZNetScene.instance || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0
            || ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return false;

            GameObject wardPrefab = ZNetScene.instance.GetPrefab(WardPrefab);
            GameObject chestPrefab = ZNetScene.instance.GetPrefab(ChestPrefab);
            GameObject signPrefab = ZNetScene.instance.GetPrefab(SignPrefab);
            Container chest = chestPrefab != null ? chestPrefab.GetComponentInChildren<Container>(true) : null;
            PrivateArea privateArea = wardPrefab != null ? wardPrefab.GetComponent<PrivateArea>() : null;
            if (wardPrefab == null || chestPrefab == null || signPrefab == null
            || chest == null || privateArea == null
            || wardPrefab.GetComponent<ZNetView>() == null || chestPrefab.GetComponent<ZNetView>() == null
            || signPrefab.GetComponent<ZNetView>() == null)
            {
                // A missing prefab or component turns the feature off for good. Every later Ready
                // call returns false at once.
                s_broken = true;
                ServersidePlugin.logger.LogError("DvergrTrade: the game has no " + WardPrefab + ", " + ChestPrefab + " or " + SignPrefab + " as expected (ward " + (wardPrefab != null) + ", chest " + (chestPrefab != null) + ", its container " + (chest != null) + ", sign " + (signPrefab != null) + "); the feature is off");
                return false;
            }

            s_wardHash = StringExtensionMethods.GetStableHashCode(WardPrefab);
            s_chestHash = StringExtensionMethods.GetStableHashCode(ChestPrefab);
            s_signHash = StringExtensionMethods.GetStableHashCode(SignPrefab);
            s_chestWidth = chest.m_width;
            s_chestHeight = chest.m_height;
            s_wardRadius = privateArea.m_radius;
            // The calming radius used by Calm and by the aggravation patch is twice the ward's
            // protection radius.
            s_campRadius = privateArea.m_radius * 2f;

            // every creature of the dvergr faction, calmed around a ward that is switched off
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                Character character = prefab.GetComponent<Character>();
                // Stored as the stable hash of the prefab name, the same value a ZDO's GetPrefab
                // returns, so Calm can match creature ZDOs directly.
                if (character != null && character.m_faction == Character.Faction.Dverger) s_dvergr.Add(prefab.name.GetStableHashCode());
            }

            s_ready = true;
            ServersidePlugin.logger.LogInfo("DvergrTrade: ward " + WardPrefab + " " + s_wardRadius.ToString("0.#") + " m, chest " + ChestPrefab + " " + s_chestWidth + "x" + s_chestHeight + ", " + s_dvergr.Count + " kind(s) of dvergr creature are calmed with the ward");
            return true;
        }

        // the offers of the trade, as the config names them, and another for the Ashlands
        private static void RefreshOffers()
        {
            // Called every stand tick. Each list is parsed again only when its config text has
            // changed.
            RefreshOffers(s_prices, PluginConfiguration.Configuration.dvergrTradeOffers.Value, "Offers", "offer(s)");
            RefreshOffers(s_pricesAshlands, PluginConfiguration.Configuration.dvergrTradeOffersAshlands.Value, "OffersAshlands", "offer(s) for the Ashlands");
        }

        private static Prices PricesOf(ZDO ward)
        {
            // Without an Ashlands list every camp uses the main one, and no biome lookup is done.
            if (s_pricesAshlands.offers.Count == 0) return s_prices;
            Vector3 at = ward.GetPosition();
            ZoneSystem.LocationInstance location;
            // Uses the biome of the game location registered for the ward's zone, and otherwise
            // the world generator's biome at the ward's position.
            bool ashlands = ZoneSystem.instance.m_locationInstances.TryGetValue(ZoneSystem.GetZone(at), out location) && location.m_location != null
                ? location.m_location.m_biome == Heightmap.Biome.AshLands
                : WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.AshLands;
            return ashlands ? s_pricesAshlands : s_prices;
        }

        private static void RefreshOffers(Prices prices, string config, string setting, string what)
        {
            string line = config ?? "";
            // A config that has not changed returns at once. A null config is read as empty, which
            // gives zero offers.
            if (prices.from == line) return;
            prices.from = line;
            // The version bump makes SignText's cache key differ, so every sign is rewritten with
            // the new offers.
            prices.version++;

            List<Offer> offers = new List<Offer>();
            HashSet<string> takenNow = new HashSet<string>();
            // Grammar: offers split by commas, then "price>reward", with price items joined by
            // '+'. For example "Stone:5+Wood:2>Coins:10, Coins:100>Ward:24" gives two offers.
            foreach (string offerPart in line.Split(','))
            {
                string offer = offerPart.Trim();
                if (offer.Length == 0) continue;
                int separator = offer.IndexOf('>');
                if (separator < 0) { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "' has no '>' between its price and its reward; skipped"); continue; }

                Offer parsed = new Offer();
                List<string> priceNames = new List<string>();
                List<int> priceCounts = new List<int>();
                bool good = true;
                // A bad price item drops the whole offer. Repeated items are merged, so
                // "Stone:2+Stone:3" becomes one entry of Stone 5.
                foreach (string sidePart in offer.Substring(0, separator).Split('+'))
                {
                    string name;
                    int count;
                    if (!SplitCount(sidePart, out name, out count) || !IsItem(name)) { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "': '" + sidePart.Trim() + "' is not an item with a count; skipped"); good = false; break; }
                    int seen = priceNames.IndexOf(name);
                    if (seen >= 0) priceCounts[seen] += count; else { priceNames.Add(name); priceCounts.Add(count); }
                }
                if (!good) continue;

                string reward = offer.Substring(separator + 1).Trim();
                string rewardName;
                int rewardCount;
                if (!SplitCount(reward, out rewardName, out rewardCount, true)) { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "': the reward '" + reward + "' is not an item with a count, nor Ward:<hours>; skipped"); continue; }
                // For a ward reward, the hours come from after the last colon. "Ward:1.5" gives
                // 1.5 hours; "Ward", "Ward:0", "Ward:-2" and infinite values are rejected.
                if (string.Equals(rewardName, "Ward", StringComparison.OrdinalIgnoreCase))
                {
                    int colon = reward.LastIndexOf(':');
                    double hours;
                    if (colon < 0 || !double.TryParse(reward.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hours) || hours <= 0d || double.IsInfinity(hours))
                    { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "': Ward needs hours above 0 (Ward:24, Ward:1.5); skipped"); continue; }
                    parsed.hours = hours;
                }
                else if (!IsItem(rewardName)) { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "': the game has no item '" + rewardName + "'; skipped"); continue; }

                parsed.priceNames = priceNames.ToArray();
                parsed.priceCounts = priceCounts.ToArray();
                parsed.rewardName = rewardName;
                parsed.rewardCount = rewardCount;

                // An item may be priced by only one offer, the first in the list. With
                // "Stone:5>Coins:1, Stone:2>Wood:1" the second offer is skipped, so a chest's
                // items can never pay for two offers at once.
                string taken = null;
                foreach (string name in parsed.priceNames) if (takenNow.Contains(name)) { taken = name; break; }
                if (taken != null) { WarnOnce("offer/" + setting + "/" + offer, "DvergrTrade: " + setting + ": the offer '" + offer + "' takes " + taken + ", which an offer before it already takes; the first in the list wins, this one is skipped"); continue; }
                foreach (string name in parsed.priceNames) takenNow.Add(name);
                offers.Add(parsed);
            }

            // The new list replaces the old one whole, so a bad entry only removes that offer and
            // the rest keep working.
            prices.offers = offers;
            ServersidePlugin.logger.LogInfo("DvergrTrade: " + offers.Count + " " + what + ": " + string.Join("; ", offers.ConvertAll(o => DescribePlain(o))));
        }

        // "Stone:5", "Stone" -> name and count; when the reward, Ward:<hours>
        private static bool SplitCount(string part, out string name, out int count, bool allowWard = false)
        {
            // "Stone" gives count 1 and "Stone:5" gives 5. An empty name, a count outside 1 to
            // 10000, or a count that is not an integer gives false.
            name = null; count = 1;
            string trimmed = part.Trim();
            int colon = trimmed.LastIndexOf(':');
            name = colon < 0 ? trimmed : trimmed.Substring(0, colon).Trim();
            if (name.Length == 0) return false;
            // With allowWard, a Ward reward returns here with count 1, before its number is read,
            // because hours may have decimals.
            if (allowWard && string.Equals(name, "Ward", StringComparison.OrdinalIgnoreCase)) return true; // the hours are its own reading
            if (colon >= 0 && (!int.TryParse(trimmed.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1 || count > 10000)) return false;
            return true;
        }

        private static bool IsItem(string prefab)
        {
            // An item counts only if the item database knows the name and its prefab has an
            // ItemDrop, which Token, Add and the reward rely on later.
            GameObject found = ObjectDB.instance.GetItemPrefab(prefab);
            return found != null && found.GetComponent<ItemDrop>() != null;
        }

        // the item's name token, which each player's game localizes
        private static string Token(string prefab)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            // An unknown prefab gives its own name back, so a description still shows something
            // readable.
            return item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefab;
        }

        // the item's name in the sign's language, for the sign the camps show their offers on
        private static string ServerName(string prefab)
        {
            // The cache is cleared whenever SignLanguage changes, and the new language's words are
            // loaded at that moment, not on every call.
            string language = (PluginConfiguration.Configuration.dvergrTradeSignLanguage.Value ?? "").Trim();
            if (language != s_namesLanguage)
            {
                s_names.Clear();
                s_signWords = language.Length > 0 ? Words(language) : null;
                s_namesLanguage = language;
            }

            string name;
            if (s_names.TryGetValue(prefab, out name)) return name;

            // the sign's text is the same for every player: the configured language's words, else the server's
            string token = Token(prefab);
            string found = null;
            // Tokens start with '$'; the configured language's table is keyed without it. If that
            // lookup fails, the server's Localization is tried.
            if (s_signWords != null && token.StartsWith("$", StringComparison.Ordinal)) s_signWords.TryGetValue(token.Substring(1), out found);
            try { found = string.IsNullOrEmpty(found) && Localization.instance != null ? Localization.instance.Localize(token) : found; }
            catch (Exception) { }
            // When neither lookup gives a real name, a "$item_" token is turned into words, so
            // "$item_iron_nails" reads "iron nails". Any other token falls back to the prefab
            // name.
            if (string.IsNullOrEmpty(found) || found == token || found[0] == '[' || found[0] == '$') found = token.StartsWith("$item_", StringComparison.Ordinal) ? token.Substring(6).Replace('_', ' ') : prefab;
            s_names[prefab] = found;
            return found;
        }

        // the game's localized texts in one language, read from its localization files;
        // null when it cannot be read
        private static Dictionary<string, string> Words(string language)
        {
            Dictionary<string, string> words = new Dictionary<string, string>();
            try
            {
                // Makes a Localization without running its constructor and points its
                // m_translations field at the local dictionary, so LoadCSV fills that dictionary
                // with every localization file's entries for the language.
                Localization localization = (Localization)FormatterServices.GetUninitializedObject(typeof(Localization));
                AccessTools.Field(typeof(Localization), "m_translations").SetValue(localization, words);
                foreach (TextAsset csv in Resources.Load<LocalizationSettings>("LocalizationSettings").Localizations) localization.LoadCSV(csv, language);
            }
            catch (Exception e) { ServersidePlugin.logger.LogWarning("DvergrTrade: the game's words in SignLanguage " + language + " could not be read (" + e.Message + "); the sign keeps the server's names"); return null; }
            // An empty table means the language is not known. That is logged once per language
            // change, and the sign keeps the server's names.
            if (words.Count == 0) { ServersidePlugin.logger.LogWarning("DvergrTrade: the game has no language " + language + " (SignLanguage); the sign keeps the server's names"); return null; }
            return words;
        }

        private static string Hours(double hours)
        {
            // Up to two decimals, invariant culture: 24 gives "24", 1.5 gives "1.5", 1/3 gives
            // "0.33".
            return hours.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Times(int count, string what)
        {
            // Joins the count and the name with a multiplication sign and a no-break space, so "5×
            // Stone" never wraps between the number and the name.
            return count.ToString(CultureInfo.InvariantCulture) + "\u00D7\u00A0" + what;
        }

        private static string WardText(double hours)
        {
            // The config's ward-off wording with {hours} filled in. It is used wherever an offer's
            // reward is the ward.
            return (PluginConfiguration.Configuration.dvergrTradeWardOffText.Value ?? "").Replace("{hours}", Hours(hours));
        }

        // how an offer reads to its taker and on the sign: name by token or server words, the same counts
        private static string DescribeToken(Offer offer)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < offer.priceNames.Length; i++) text.Append(i > 0 ? " + " : "").Append(Times(offer.priceCounts[i], Token(offer.priceNames[i])));
            text.Append(" → ");
            text.Append(offer.hours > 0d ? WardText(offer.hours) : Times(offer.rewardCount, Token(offer.rewardName)));
            return text.ToString();
        }

        /// <summary>
        /// Same layout as DescribeToken, but with names fixed in the sign's language and a colon in
        /// place of the arrow.
        /// </summary>
        private static string DescribeSign(Offer offer)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < offer.priceNames.Length; i++) text.Append(i > 0 ? " + " : "").Append(Times(offer.priceCounts[i], ServerName(offer.priceNames[i])));
            text.Append(": ");
            text.Append(offer.hours > 0d ? WardText(offer.hours) : Times(offer.rewardCount, ServerName(offer.rewardName)));
            return text.ToString();
        }

        // the same, for the log: prefab names and counts, nothing else
        private static string DescribePlain(Offer offer)
        {
            StringBuilder text = new StringBuilder();
            // For the log only: "Stone:5+Wood:2>Ward:24" is logged as "5x Stone+2x Wood > ward off
            // 24 h".
            for (int i = 0; i < offer.priceNames.Length; i++) text.Append(i > 0 ? "+" : "").Append(offer.priceCounts[i]).Append("x ").Append(offer.priceNames[i]);
            text.Append(" > ");
            text.Append(offer.hours > 0d ? "ward off " + Hours(offer.hours) + " h" : offer.rewardCount + "x " + offer.rewardName);
            return text.ToString();
        }

        private static string SignText(Prices prices)
        {
            // The cache key covers the offers' version and every config value the text uses, so
            // the text is rebuilt only when one of them changes. ServerName's own cache follows
            // the language.
            string key = prices.version + "|" + PluginConfiguration.Configuration.dvergrTradeSignTitle.Value + "|" + PluginConfiguration.Configuration.dvergrTradeSignLanguage.Value + "|" + PluginConfiguration.Configuration.dvergrTradeSignTextSize.Value + "|" + PluginConfiguration.Configuration.dvergrTradeWardOffText.Value;
            if (key == prices.signKey) return prices.signText;

            StringBuilder text = new StringBuilder();
            // The whole text is scaled by the configured percentage, and each line is wrapped in
            // nobr so an offer never breaks across lines.
            text.Append("<size=" + PluginConfiguration.Configuration.dvergrTradeSignTextSize.Value + "%><nobr>" + PluginConfiguration.Configuration.dvergrTradeSignTitle.Value + "</nobr>");
            foreach (Offer offer in prices.offers) text.Append("\n<nobr>" + DescribeSign(offer) + "</nobr>");
            text.Append("</size>");

            prices.signKey = key;
            prices.signText = text.ToString();
            ServersidePlugin.logger.LogInfo("DvergrTrade: the sign" + (prices == s_pricesAshlands ? " in the Ashlands" : "") + " reads: " + prices.signText.RemoveRichTextTags().Replace("\n", " / "));
            return prices.signText;
        }

        #region the stones of the world

        private static void ScanStep()
        {
            // A new scan starts at most every 30 s, counted from the end of the previous one, and
            // starts from an empty list.
            if (!s_scanning)
            {
                if (Time.time < s_nextScan) return;
                s_scanning = true;
                s_scanIndex = 0;
                s_scanList.Clear();
            }

            // Each call adds part of the world's ward ZDOs to s_scanList and returns false until
            // the walk through them is complete.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(WardPrefab, s_scanList, ref s_scanIndex)) return;

            s_scanning = false;
            s_nextScan = Time.time + 30f;
            s_scanSeen.Clear();
            s_scanIds.Clear();
            // the switched-off wards found now, and those of before that are still off
            Dictionary<ZDOID, Vector3> off = new Dictionary<ZDOID, Vector3>();
            foreach (ZDO ward in s_scanList)
            {
                // Entries that are invalid, of another prefab, or already seen are skipped, so
                // every ward id is kept once.
                if (!ward.IsValid() || ward.GetPrefab() != s_wardHash || !s_scanSeen.Add(ward.m_uid)) continue;
                s_scanIds.Add(ward.m_uid);
                // Any ward carrying the off key goes into the new off set. WardTick sorts out
                // those whose time has already run out.
                if (ward.GetLong(s_keyOff, 0L) != 0L) off[ward.m_uid] = ward.GetPosition();
            }
            s_scanList.Clear();

            s_wardIds.Clear();
            s_wardIds.AddRange(s_scanIds);
            // Wards switched off earlier are kept while their ZDO still exists and still carries
            // the key, even when this scan did not list them.
            foreach (KeyValuePair<ZDOID, Vector3> was in s_off)
            {
                ZDO ward = ZDOMan.instance.GetZDO(was.Key);
                if (ward != null && ward.GetLong(s_keyOff, 0L) != 0L) off[was.Key] = was.Value;
            }

            // Logged only when the number of switched-off wards changes, not on every scan.
            if (off.Count != s_off.Count) ServersidePlugin.logger.LogInfo("DvergrTrade: " + s_wardIds.Count + " ward(s) in the world, " + off.Count + " switched off");
            s_off.Clear();
            foreach (KeyValuePair<ZDOID, Vector3> item in off) s_off[item.Key] = item.Value;
        }

        // a switched-off ward is kept off until its time is up, and then switched on again
        private static void WardTick()
        {
            if (s_off.Count == 0) return;
            s_offIds.Clear();
            foreach (ZDOID id in s_off.Keys) s_offIds.Add(id);
            // Ticks of ZNet's time, the same clock SwitchOff writes with, so the stored until can
            // be compared directly.
            long now = ZNet.instance.GetTime().Ticks;
            foreach (ZDOID id in s_offIds)
            {
                try
                {
                    ZDO ward = ZDOMan.instance.GetZDO(id);
                    // A ward that no longer exists, has another prefab, or has lost its key is
                    // dropped from the off set and left as it is.
                    long until = ward != null && ward.GetPrefab() == s_wardHash ? ward.GetLong(s_keyOff, 0L) : 0L;
                    if (until == 0L) { s_off.Remove(id); continue; }

                    if (until > now)
                    {
                        // still paid for: off again if anything switched it on
                        if (ward.GetBool(ZDOVars.s_enabled)) SetWardEnabled(ward, false);
                        continue;
                    }

                    // the time is up: on again
                    SetWardEnabled(ward, true);
                    // The key is removed and the sector marked dirty, so a later scan or the Awake
                    // patch no longer sees this ward as off.
                    ward.RemoveLong(s_keyOff);
                    ZDOMan.instance.SetDirtySector(ward);
                    s_off.Remove(id);
                    ServersidePlugin.logger.LogInfo("DvergrTrade: the ward at " + Where(ward.GetPosition()) + " is switched on again");
                    // Passing 0 as the exception tells every ready player within stand range.
                    Announce(ward.GetPosition(), PluginConfiguration.Configuration.dvergrTradeMessageWardOn.Value, 0L);
                }
                catch (Exception ex) { Fault(ex); }
            }
        }

        // the server takes the ward's ZDO over to write its enabled flag
        private static void SetWardEnabled(ZDO ward, bool on)
        {
            // The server makes itself owner before writing, so the change is its own write.
            long me = ZDOMan.GetSessionID();
            if (ward.GetOwner() != me) ward.SetOwner(me);
            ward.Set(ZDOVars.s_enabled, on);
        }

        // switches the ward off for the hours bought, added to what is still left, up to the cap,
        // and calms the camp; returns the hours it is now off for
        private static double SwitchOff(ZDO ward, double hours)
        {
            // The hours bought are added to the later of now and the stored end. With 10 h left,
            // buying 24 h gives 34 h; with 160 h left, buying 24 h would give 184 h and is cut to
            // the 168 h cap.
            long now = ZNet.instance.GetTime().Ticks;
            long until = Math.Max(now, ward.GetLong(s_keyOff, 0L)) + (long)(hours * TimeSpan.TicksPerHour);
            long max = now + (long)(WardCapDays * TimeSpan.TicksPerDay);
            if (until > max) until = max;

            long me = ZDOMan.GetSessionID();
            if (ward.GetOwner() != me) ward.SetOwner(me);
            ward.Set(s_keyOff, until);
            ward.Set(ZDOVars.s_enabled, false);
            // Recorded straight away, so WardTick and the patches treat the ward as off before the
            // next scan.
            s_off[ward.m_uid] = ward.GetPosition();
            Calm(ward);
            // The hours actually granted, measured from now, after the cap. This is what the
            // player is told.
            return (until - now) / (double)TimeSpan.TicksPerHour;
        }

        // the aggravated dvergrs of the camp are calmed once the ward is off
        private static void Calm(ZDO ward)
        {
            Vector3 at = ward.GetPosition();
            long me = ZDOMan.GetSessionID();
            int calmed = 0;
            // Nearby collects whole zones, so each dvergr is also checked by flat distance against
            // the camp radius. Only aggravated creatures of a known dvergr prefab are taken over
            // and calmed.
            Nearby(at, s_campRadius, s_near);
            foreach (ZDO dvergr in s_near)
            {
                if (!s_dvergr.Contains(dvergr.GetPrefab())) continue;
                if (FlatSqr(dvergr.GetPosition(), at) > s_campRadius * s_campRadius) continue;
                if (!dvergr.GetBool(ZDOVars.s_aggravated)) continue;
                if (dvergr.GetOwner() != me) dvergr.SetOwner(me);
                dvergr.Set(ZDOVars.s_aggravated, false);
                calmed++;
            }

            s_near.Clear();
            if (calmed > 0) ServersidePlugin.logger.LogInfo("DvergrTrade: " + calmed + " dvergr at " + Where(at) + " calmed");
        }

        // the hours the ward is still switched off for
        private static double RemainingHours(ZDO ward)
        {
            long until = ward != null ? ward.GetLong(s_keyOff, 0L) : 0L;
            long now = ZNet.instance.GetTime().Ticks;
            // 0 for a null ward, a ward with no key, or an end already past; otherwise the hours
            // left as a fraction.
            return until <= now ? 0d : (until - now) / (double)TimeSpan.TicksPerHour;
        }

        private static string WardState(ZDO ward)
        {
            double left = RemainingHours(ward);
            // The off wording with {hours} filled in while time is left, otherwise the on wording.
            // A null config value gives an empty string.
            return left > 0d ? (PluginConfiguration.Configuration.dvergrTradeWardStateOff.Value ?? "").Replace("{hours}", Hours(left)) : PluginConfiguration.Configuration.dvergrTradeWardStateOn.Value ?? "";
        }

        #endregion

        #region putting the stand up

        private static void StandTick()
        {
            // The offers are re-read each stand tick, so config edits reach the signs and the
            // trade within a second.
            RefreshOffers();
            s_peerPositions.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only peers that are ready count, and their reference positions decide which
                // camps are handled.
                if (peer.IsReady()) s_peerPositions.Add(peer.GetRefPos());
            }

            // with nobody on the server the camps stay until somebody is
            if (s_peerPositions.Count == 0) return;
            float range = PluginConfiguration.Configuration.dvergrTradeStandRange.Value;
            foreach (ZDOID wardId in s_wardIds)
            {
                ZDO ward = ZDOMan.instance.GetZDO(wardId);
                if (ward == null || ward.GetPrefab() != s_wardHash) continue;
                Vector3 at = ward.GetPosition();
                bool loaded = false;
                foreach (Vector3 peerPosition in s_peerPositions)
                {
                    // The distance is measured flat, ignoring height. A ward is handled when any
                    // one player is within StandRange of it.
                    if (FlatSqr(peerPosition, at) > range * range) continue;
                    loaded = true;
                    break;
                }

                if (!loaded) continue;
                try
                {
                    Stand stand;
                    // A ward's Stand is made the first time any player is in range, and kept after
                    // that.
                    if (!s_stands.TryGetValue(wardId, out stand)) { stand = new Stand { ward = wardId }; s_stands[wardId] = stand; }
                    Maintain(ward, stand);
                    Trade(ward, stand);
                }
                catch (Exception ex) { Fault(ex); }
            }
        }

        /// <summary>
        /// True only for a set id whose ZDO exists and still has the expected prefab, so a removed
        /// or replaced object counts as gone.
        /// </summary>
        private static bool Exists(ZDOID id, int prefab)
        {
            if (id.IsNone()) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            return zdo != null && zdo.GetPrefab() == prefab;
        }

        // finds the chest and the sign, keeps the sign's text current and puts up what is missing
        private static void Maintain(ZDO ward, Stand stand)
        {
            float now = Time.time;
            bool hasChest = Exists(stand.chest, s_chestHash);
            bool hasSign = Exists(stand.sign, s_signHash);
            // The search near the ward runs at most every 5 s, and only while a part is missing.
            // It also picks up stands made before a server restart by their tags.
            if ((!hasChest || !hasSign) && now >= stand.nextSearch)
            {
                stand.nextSearch = now + 5f;
                FindMarkers(ward, stand);
                hasChest = Exists(stand.chest, s_chestHash);
                hasSign = Exists(stand.sign, s_signHash);
            }

            // With both parts present the sign is rewritten only when its text differs, so
            // unchanged signs cause no network writes.
            if (hasChest && hasSign)
            {
                stand.madeBefore = true;
                stand.missingSince = 0f;
                ZDO signZdo = ZDOMan.instance.GetZDO(stand.sign);
                Prices prices = PricesOf(ward);
                string text = SignText(prices);
                if (signZdo.GetString(ZDOVars.s_text, "") != text)
                {
                    long me = ZDOMan.GetSessionID();
                    if (signZdo.GetOwner() != me) signZdo.SetOwner(me);
                    signZdo.Set(ZDOVars.s_text, text);
                }

                return;
            }

            // Finding one part means the stand stood before, so its loss is waited out like any
            // other.
            if (hasChest || hasSign) stand.madeBefore = true;

            // a stand that stood before and has lost a part is put up again only after ten minutes
            if (stand.madeBefore)
            {
                if (stand.missingSince == 0f) stand.missingSince = now;
                if (now - stand.missingSince < RetrySeconds) return;
            }

            // Set by PutUp when no spot was free: no new attempt until then.
            if (now < stand.retryAt) return;

            // With both parts gone a whole new stand is placed. With one left, only the other part
            // is put back, beside it, once the camp is loaded.
            if (!hasChest && !hasSign)
            {
                PutUp(ward, stand);
                return;
            }

            if (CampLoaded(ward, stand)) PutUpMissing(ward, stand, hasChest);
        }

        private static void FindMarkers(ZDO ward, Stand stand)
        {
            Vector3 at = ward.GetPosition();
            Nearby(at, 8f, s_near);
            foreach (ZDO zdo in s_near)
            {
                int prefab = zdo.GetPrefab();
                if (prefab != s_chestHash && prefab != s_signHash) continue;
                // Only objects within 8 m (64 in squared metres) of the ward count; zones reach
                // farther.
                if ((zdo.GetPosition() - at).sqrMagnitude > 64f) continue;
                int kind = zdo.GetInt(s_keyTrade);
                // A chest tagged 1 or a sign tagged 2 is taken only when the stand has no live one
                // of that kind yet, so the first found wins.
                if (prefab == s_chestHash && kind == 1 && !Exists(stand.chest, s_chestHash)) stand.chest = zdo.m_uid;
                else if (prefab == s_signHash && kind == 2 && !Exists(stand.sign, s_signHash)) stand.sign = zdo.m_uid;
            }

            s_near.Clear();
        }

        // true when the ward and the persistent objects around it are instantiated, so the
        // ground and what stands on it can be checked
        private static bool CampLoaded(ZDO ward, Stand stand)
        {
            int missing = 0;
            string first = null;
            // The ward itself must be instantiated before anything else is checked.
            if (ZNetScene.instance.FindInstance(ward) == null)
            {
                missing = 1;
                first = WardPrefab;
            }
            else
            {
                Vector3 at = ward.GetPosition();
                Nearby(at, 12f, s_near);
                foreach (ZDO zdo in s_near)
                {
                    // Every persistent object within 12 m whose prefab the scene knows must be
                    // instantiated; otherwise the colliders the placement checks use may not exist
                    // yet.
                    if (!zdo.Persistent) continue;
                    if ((zdo.GetPosition() - at).sqrMagnitude > 144f) continue;
                    if (ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null) continue;
                    if (ZNetScene.instance.HaveInstance(zdo)) continue;
                    if (missing++ == 0) first = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name;
                }

                s_near.Clear();
            }

            if (missing == 0)
            {
                stand.waitingSince = 0f;
                return true;
            }

            // The wait starts on the first miss. After 120 s it is logged once per stand, and the
            // stand keeps waiting.
            if (stand.waitingSince == 0f) stand.waitingSince = Time.time;
            else if (!stand.waitLogged && Time.time - stand.waitingSince > 120f)
            {
                stand.waitLogged = true;
                ServersidePlugin.logger.LogWarning("DvergrTrade: the ward at " + Where(ward.GetPosition()) + " (" + LocationOf(ward.GetPosition(), stand) + ") has waited two minutes for " + missing + " object(s) of its camp to be made (first: " + first + "); the stand is put up when they are");
            }

            return false;
        }

        private static void PutUp(ZDO ward, Stand stand)
        {
            // Placement uses physics, so it waits until the camp's objects exist.
            if (!CampLoaded(ward, stand)) return;

            Vector3 at = ward.GetPosition();
            // The ward's facing is flattened to the ground plane; a vertical facing falls back to
            // world forward.
            Vector3 direction = ward.GetRotation() * Vector3.forward;
            direction.y = 0f;
            direction = direction.sqrMagnitude < 0.0001f ? Vector3.forward : direction.normalized;
            if (s_rayMask < 0)
            {
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                s_boxMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            }

            foreach (float distance in s_distances)
            {
                // 5 distances times 16 headings 22.5° apart, starting at the ward's facing: up to
                // 80 spots, the nearer ring first.
                for (int turns = 0; turns < 16; turns++)
                {
                    Vector3 heading = Quaternion.AngleAxis(turns * 22.5f, Vector3.up) * direction;
                    Vector3 chestAt, signAt;
                    Quaternion turned;
                    if (!TrySpot(at, heading, distance, out chestAt, out turned, out signAt)) continue;
                    // Both parts are tagged (1 chest, 2 sign) so FindMarkers can find them again
                    // after the server restarts.
                    ZDO chest = CreateObject(s_chestHash, chestAt, turned);
                    chest.Set(ZDOVars.s_addedDefaultItems, true);
                    chest.Set(ZDOVars.s_cheated, 1, false);
                    chest.Set(s_keyTrade, 1);
                    ZDO sign = CreateObject(s_signHash, signAt, turned);
                    sign.Set(ZDOVars.s_text, SignText(PricesOf(ward)));
                    sign.Set(s_keyTrade, 2);
                    stand.chest = chest.m_uid;
                    stand.sign = sign.m_uid;
                    stand.madeBefore = true;
                    stand.missingSince = 0f;
                    ServersidePlugin.logger.LogInfo("DvergrTrade: stand put up at " + LocationOf(at, stand) + ", ward " + Where(at) + ": chest " + Offset(chestAt - at) + ", sign " + Offset(signAt - at) + " from the ward");
                    return;
                }
            }

            // No spot in any of the 80: no retry for ten minutes, and the warning is logged once
            // per stand.
            stand.retryAt = Time.time + RetrySeconds;
            if (!stand.noSpotLogged)
            {
                stand.noSpotLogged = true;
                ServersidePlugin.logger.LogWarning("DvergrTrade: no free spot for a stand within 5 m of the ward at " + LocationOf(at, stand) + " " + Where(at) + "; trying again in ten minutes");
            }
        }

        // one of the two markers taken: only the missing one is put back, beside the other
        private static void PutUpMissing(ZDO ward, Stand stand, bool haveChest)
        {
            // The surviving part's rotation and position anchor the new one. The sign sits
            // SignOffset to the right of the chest and SignLift above it, and a chest is placed by
            // the inverse of that, matching TrySpot.
            ZDO standing = ZDOMan.instance.GetZDO(haveChest ? stand.chest : stand.sign);
            Quaternion turned = standing.GetRotation();
            Vector3 side = turned * Vector3.right * SignOffset;
            if (haveChest)
            {
                ZDO sign = CreateObject(s_signHash, standing.GetPosition() + side + Vector3.up * SignLift, turned);
                sign.Set(ZDOVars.s_text, SignText(PricesOf(ward)));
                sign.Set(s_keyTrade, 2);
                stand.sign = sign.m_uid;
            }
            else
            {
                ZDO chest = CreateObject(s_chestHash, standing.GetPosition() - side - Vector3.up * SignLift, turned);
                chest.Set(ZDOVars.s_addedDefaultItems, true);
                chest.Set(ZDOVars.s_cheated, 1, false);
                chest.Set(s_keyTrade, 1);
                stand.chest = chest.m_uid;
            }

            stand.missingSince = 0f;
            ServersidePlugin.logger.LogInfo("DvergrTrade: the " + (haveChest ? SignPrefab : "chest") + " of the stand at " + LocationOf(ward.GetPosition(), stand) + ", ward " + Where(ward.GetPosition()) + ", is put up again");
        }

        // a spot with flat ground and nothing solid in the way. The chest's spot and rotation are
        // taken first; the sign stands to the side of it.
        private static bool TrySpot(Vector3 ward, Vector3 direction, float distance, out Vector3 chestAt, out Quaternion rotation, out Vector3 signAt)
        {
            chestAt = signAt = default(Vector3);
            // Chest and sign both face along the tried direction.
            rotation = Quaternion.LookRotation(direction, Vector3.up);
            // The chest needs level ground near the ward's height and no solid box overlap,
            // measured 0.6 above its ground point.
            if (!Ground(ward + direction * distance, ward.y, out chestAt)) return false;
            if (Physics.CheckBox(chestAt + Vector3.up * 0.6f, s_chestHalf, rotation, s_boxMask, QueryTriggerInteraction.Ignore)) return false;
            // The sign's ground point, 1.3 to the chest's right, must exist and lie within 0.4 of
            // the chest's height before its own box is checked.
            if (!Ground(chestAt + rotation * Vector3.right * SignOffset, ward.y, out signAt) || Mathf.Abs(signAt.y - chestAt.y) > 0.4f) return false;
            if (Physics.CheckBox(signAt + Vector3.up * 0.7f, s_signHalf, rotation, s_boxMask, QueryTriggerInteraction.Ignore)) return false;
            // The sign is lifted only after the checks, so the checks use its ground point.
            signAt = signAt + Vector3.up * SignLift;
            return true;
        }

        // the ground under a point of the camp: near the ward's own level and flat enough
        private static bool Ground(Vector3 at, float wardY, out Vector3 ground)
        {
            ground = default(Vector3);
            RaycastHit hit;
            // The ray starts 4 above the ward and reaches 9, so only surfaces from 4 above to 5
            // below the ward's height can be hit.
            if (!Physics.Raycast(new Vector3(at.x, wardY + 4f, at.z), Vector3.down, out hit, 9f, s_rayMask, QueryTriggerInteraction.Ignore)) return false;
            // The hit must lie within the SettleSeconds value of the ward's height, and the
            // normal's y must be at least 0.85, that is a slope of at most about 32°.
            if (Mathf.Abs(hit.point.y - wardY) > SettleSeconds || hit.normal.y < 0.85f) return false;
            ground = hit.point;
            return true;
        }

        // a new ZDO with the prefab's network settings; the game instantiates it when it is in range
        private static ZDO CreateObject(int prefabHash, Vector3 position, Quaternion rotation)
        {
            // Persistence, type and distance are copied from the prefab's ZNetView so the object
            // behaves like one the game placed. Marking its sector dirty sends it to clients.
            ZNetView view = ZNetScene.instance.GetPrefab(prefabHash).GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(rotation);
            ZDOMan.instance.SetDirtySector(zdo);
            return zdo;
        }

        #endregion

        #region the trade

        /// <summary>
        /// Returns the chest's state, creating an empty one on first use.
        /// </summary>
        private static ChestState StateOf(ZDOID chest)
        {
            ChestState state;
            if (!s_chests.TryGetValue(chest, out state)) { state = new ChestState(); s_chests[chest] = state; }
            return state;
        }

        private static void Trade(ZDO ward, Stand stand)
        {
            // A missing chest or a camp with no offers is left alone.
            if (!Exists(stand.chest, s_chestHash) || PricesOf(ward).offers.Count == 0) return;
            ZDO chest = ZDOMan.instance.GetZDO(stand.chest);
            ChestState state = StateOf(stand.chest);
            long me = ZDOMan.GetSessionID();
            float now = Time.time;
            long owner = chest.GetOwner();
            ZNetPeer user = owner != 0L && owner != me ? ZNet.instance.GetPeer(owner) : null;
            // takenAt is read once and then cleared, so the back-and-forth check below runs only
            // on the pass right after a take-back, and only within 5 s of it.
            bool justTaken = state.takenAt > 0f && now - state.takenAt < 5f;
            state.takenAt = 0f;
            // The player owns the chest again, and its owner revision is below the one recorded at
            // the take-back. The player's claim crossed the server's, so ownership is set to the
            // server and then back to the player, and this pass weighs nothing.
            if (user != null && justTaken && chest.OwnerRevision < state.takenRevision)
            {
                chest.SetOwner(me);
                chest.SetOwner(owner);
                state.ownerSince = 0f;
                ServersidePlugin.logger.LogInfo("DvergrTrade: " + user.m_playerName + " opened the chest at " + LocationOf(ward.GetPosition(), stand) + " just as the server took it back; it is theirs again");
                return;
            }

            // In use by a player who owns it: remember them as the last user and wait. The hold
            // timers are reset, so the settle time starts again after they close it.
            if (chest.GetInt(ZDOVars.s_inUse) != 0)
            {
                if (user != null)
                {
                    state.lastUser = owner;
                    state.ownerSince = 0f;
                    state.openUntil = 0f;
                    return;
                }

                // The in-use flag is set while no player owns the chest: the server takes it and
                // clears the flag so the chest does not stay blocked.
                chest.SetOwner(me); // in use with no player holding it: the flag is cleared
                chest.Set(ZDOVars.s_inUse, 0);
            }

            // A player owns the chest but it is closed. The server takes it back only after
            // OnOpened's grace and SettleSeconds of holding, and records the moment and owner
            // revision for the crossing check above.
            if (user != null)
            {
                // a player holds the chest: it is taken back once the grace after opening and the settle time are over
                state.lastUser = user.m_uid;
                if (state.ownerSince == 0f) state.ownerSince = now;
                if (now < state.openUntil || now - state.ownerSince < SettleSeconds) return;
                state.ownerSince = 0f;
                chest.SetOwner(me);
                state.takenAt = now;
                state.takenRevision = chest.OwnerRevision;
                return;
            }

            // Only the server as owner weighs the chest. It skips the weighing while the data
            // revision equals the one last handled.
            if (chest.GetOwner() != me) chest.SetOwner(me);
            if (state.hasDone && state.done == chest.DataRevision) return;
            Process(ward, stand, chest, state);
        }

        /// <summary>
        /// Runs one weighing and always forgets the last user afterwards, even on an exception, so
        /// a later change is not put down to them.
        /// </summary>
        private static void Process(ZDO ward, Stand stand, ZDO chest, ChestState state)
        {
            state.hasDone = true; // before anything is written, so each change is seen once: ours, ours again, or the other's
            state.done = chest.DataRevision;
            try { Weigh(ward, stand, chest, state); }
            finally { state.lastUser = 0L; }
        }

        // every offer the chest pays for is bought, as often as it is paid, and the player is told
        private static void Weigh(ZDO ward, Stand stand, ZDO chest, ChestState state)
        {
            // The chest's items are loaded into a scratch Inventory of the chest's own size. Every
            // change is made there and written back as a whole only when something was bought.
            byte[] saved = chest.GetByteArray(ZDOVars.s_items);
            if (saved == null || saved.Length == 0) return;
            Inventory inventory = new Inventory("DvergrTrade", null, s_chestWidth, s_chestHeight);
            inventory.Load(new ZPackage(saved));
            Recount(inventory);
            List<Offer> offers = PricesOf(ward).offers;
            bool tookSomething = false;
            // True when any item in the chest belongs to any price. A chest with none of them
            // produces no message and is not written.
            foreach (Offer offer in offers)
            {
                foreach (string name in offer.priceNames)
                {
                    if (s_counts.ContainsKey(name)) tookSomething = true;
                }
            }

            // nothing in the chest is part of any price
            if (!tookSomething) return;

            Dictionary<string, int> paid = new Dictionary<string, int>();
            Dictionary<string, int> got = new Dictionary<string, int>();
            double wardHours = 0d;
            int bought = 0;
            Offer refused = null;
            bool capped = false;
            double had = RemainingHours(ward);
            double max = WardCapDays * 24d;
            // Offers are tried in config order, each bought again and again while the chest still
            // pays it. bought stops at 500 purchases per weighing.
            foreach (Offer offer in offers)
            {
                // After an item reward found no room, only ward offers are tried. They add nothing
                // to the chest, so room does not matter for them.
                while ((refused == null || offer.hours > 0d) && bought < 500 && PaidInFull(offer))
                {
                    // A ward offer is refused when it would push the ward past the cap. With 150 h
                    // left and a cap of 168 h, a 24 h offer stops here and the price stays.
                    if (offer.hours > 0d && had + wardHours + offer.hours > max + 0.001d) { capped = true; break; } // the ward is at its cap
                    byte[] unpaid = null;
                    // For an item reward the inventory is saved before the price is taken, so it
                    // can be restored exactly if the reward does not fit.
                    if (offer.hours <= 0d) { ZPackage pack = new ZPackage(); inventory.Save(pack); unpaid = pack.GetArray(); }
                    for (int i = 0; i < offer.priceNames.Length; i++) Remove(inventory, offer.priceNames[i], offer.priceCounts[i]);
                    if (offer.hours <= 0d && !Add(inventory, offer.rewardName, offer.rewardCount))
                    {
                        // Restored and recounted: the price is back in the chest, and later item
                        // offers are skipped by the loop's condition.
                        inventory.Load(new ZPackage(unpaid));
                        Recount(inventory);
                        refused = offer; // no room for the reward: the price stays in the chest
                        break;
                    }

                    // With "Stone:5>Coins:10" and 12 Stone in the chest, this runs twice: paid
                    // holds 10 Stone, got holds 20 Coins, and 2 Stone stay.
                    for (int i = 0; i < offer.priceNames.Length; i++) Count(paid, offer.priceNames[i], offer.priceCounts[i]);
                    if (offer.hours > 0d) wardHours += offer.hours;
                    else Count(got, offer.rewardName, offer.rewardCount);
                    bought++;
                }
            }

            // The player told is the one who last held or opened the chest, if still connected;
            // otherwise the messages go only to the log and to others nearby.
            ZNetPeer peer = state.lastUser != 0L ? ZNet.instance.GetPeer(state.lastUser) : null;
            List<string> lines = new List<string>();
            if (bought > 0)
            {
                ZPackage pack = new ZPackage();
                inventory.Save(pack);
                chest.Set(ZDOVars.s_items, pack.GetArray());
                // Read after the write, so Trade sees the server's own change as already handled.
                // The write lock keeps the chest closed to players for 2.5 s.
                state.done = chest.DataRevision;
                state.lockedUntil = Time.time + WriteLockSeconds;
                if (got.Count > 0) lines.Add(Format(PluginConfiguration.Configuration.dvergrTradeMessageTrade.Value, "{paid}", Listing(paid), "{got}", Listing(got)));
                StringBuilder log = new StringBuilder();
                log.Append("DvergrTrade: ").Append(peer != null ? peer.m_playerName : "somebody").Append(" at ").Append(LocationOf(ward.GetPosition(), stand)).Append(": paid ").Append(ListingPlain(paid));
                if (got.Count > 0) log.Append(", got ").Append(ListingPlain(got));
                if (wardHours > 0d) log.Append(", ward off for ").Append(Hours(wardHours)).Append(" h");
                ServersidePlugin.logger.LogInfo(log.ToString());
            }

            // The refusal and the cap are reported as they happened, next to any trade that did go
            // through.
            if (refused != null) lines.Add(Format(PluginConfiguration.Configuration.dvergrTradeMessageFull.Value, "{got}", Times(refused.rewardCount, Token(refused.rewardName)), null, null));
            if (capped) lines.Add(Format(PluginConfiguration.Configuration.dvergrTradeMessageWardMax.Value, "{hours}", Hours(had + wardHours), "{max}", Hours(max)));
            // Nothing was bought and nothing refused: the player is told what the first offer they
            // began to pay still lacks.
            if (refused == null && !capped && bought == 0)
            {
                // nothing bought: what the first offer begun in the chest still lacks
                string missing = Missing(offers);
                if (missing.Length > 0) lines.Add(Format(PluginConfiguration.Configuration.dvergrTradeMessageMissing.Value, "{missing}", missing, null, null));
            }

            string offText = null;
            // All ward hours of this weighing are granted in one SwitchOff, and the message gives
            // the hours actually granted after the cap.
            if (wardHours > 0d)
            {
                double granted = SwitchOff(ward, wardHours);
                offText = Format(PluginConfiguration.Configuration.dvergrTradeMessageWardOff.Value, "{hours}", Hours(granted), null, null);
                ServersidePlugin.logger.LogInfo("DvergrTrade: the ward at " + LocationOf(ward.GetPosition(), stand) + " " + Where(ward.GetPosition()) + " is off for " + Hours(granted) + " h");
                // Other nearby players are told. The buyer gets the text among their own lines,
                // and only while within stand range.
                Announce(ward.GetPosition(), offText, state.lastUser);
                if (peer != null && peer.IsReady() && FlatSqr(peer.GetRefPos(), ward.GetPosition()) <= PluginConfiguration.Configuration.dvergrTradeStandRange.Value * PluginConfiguration.Configuration.dvergrTradeStandRange.Value)
                    lines.Add(offText);
            }

            if (peer != null && peer.IsReady() && lines.Count > 0)
            {
                // Lines with empty config text are dropped, and each message is shown centred on
                // the buyer's screen.
                string text = string.Join("\n", lines.FindAll(l => !string.IsNullOrEmpty(l)));
                if (text.Length > 0) PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, text);
            }
        }

        /// <summary>
        /// Adds to a running total; a new name starts from 0.
        /// </summary>
        private static void Count(Dictionary<string, int> into, string name, int count)
        {
            int had;
            into.TryGetValue(name, out had);
            into[name] = had + count;
        }

        /// <summary>
        /// Counts by drop prefab name, the same names the offers use. Items with no drop prefab are
        /// not counted and cannot pay.
        /// </summary>
        private static void Recount(Inventory inventory)
        {
            s_counts.Clear();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_dropPrefab) Count(s_counts, item.m_dropPrefab.name, item.m_stack);
        }

        /// <summary>
        /// True only when every price item is present in at least its price count.
        /// </summary>
        private static bool PaidInFull(Offer offer)
        {
            for (int i = 0; i < offer.priceNames.Length; i++)
            {
                int have;
                if (!s_counts.TryGetValue(offer.priceNames[i], out have) || have < offer.priceCounts[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Takes count units of one item, stack by stack, from a copy of the item list, because
        /// RemoveItem changes the inventory's own list.
        /// </summary>
        private static void Remove(Inventory inventory, string name, int count)
        {
            s_items.Clear();
            s_items.AddRange(inventory.GetAllItems());
            foreach (ItemDrop.ItemData item in s_items)
            {
                if (count <= 0) break;
                if (!item.m_dropPrefab || item.m_dropPrefab.name != name) continue;
                int taken = Math.Min(item.m_stack, count);
                // A stack larger than what is still owed loses only the part owed: 7 taken from 4
                // + 6 removes the 4 and 3 of the 6.
                inventory.RemoveItem(item, taken);
                count -= taken;
            }

            s_items.Clear();
            Recount(inventory);
        }

        // the reward in stacks of the item's own size; false as soon as one does not fit
        private static bool Add(Inventory inventory, string name, int count)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // Splits the reward into stacks of the item's max stack size (at least 1): 120 of a
            // 50-stack item is added as 50, 50, 20.
            int each = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (count > 0)
            {
                int batch = Math.Min(count, each);
                // A stack that does not fit ends the attempt; Weigh then restores the inventory
                // saved before the price was taken.
                if (!inventory.AddItem(prefab, batch)) return false;
                count -= batch;
            }

            Recount(inventory);
            return true;
        }

        /// <summary>
        /// Player-facing listing by name token, so each client localizes it; ListingPlain gives the
        /// same pairs with prefab names for the log.
        /// </summary>
        private static string Listing(Dictionary<string, int> items)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> item in items) parts.Add(Times(item.Value, Token(item.Key)));
            return string.Join(", ", parts);
        }

        private static string ListingPlain(Dictionary<string, int> items)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> item in items) parts.Add(item.Value + "x " + item.Key);
            return string.Join(", ", parts);
        }

        // what is still lacking of the first offer that any item in the chest is part of
        private static string Missing(List<Offer> offers)
        {
            // Only the first offer that has any of its price items in the chest is described. For
            // "Stone:5+Wood:2>…" with 3 Stone and no Wood this gives "2× Stone, 2× Wood".
            foreach (Offer offer in offers)
            {
                bool taken = false;
                foreach (string name in offer.priceNames) if (s_counts.ContainsKey(name)) taken = true;
                if (!taken) continue;

                List<string> parts = new List<string>();
                for (int i = 0; i < offer.priceNames.Length; i++)
                {
                    int have;
                    s_counts.TryGetValue(offer.priceNames[i], out have);
                    if (have < offer.priceCounts[i]) parts.Add(Times(offer.priceCounts[i] - have, Token(offer.priceNames[i])));
                }

                return string.Join(", ", parts);
            }

            return "";
        }

        // a message of the config with one or two of its placeholders filled in
        private static string Format(string text, string key, string value, string key2 = null, string value2 = null)
        {
            // A null config text becomes empty. A second key is replaced only when one is given.
            text = (text ?? "").Replace(key, value);
            return key2 == null ? text : text.Replace(key2, value2);
        }

        // every other player within the stand's range of the ward is told
        private static void Announce(Vector3 at, string text, long except)
        {
            // Empty text sends nothing. The given player is left out because they hear it another
            // way.
            if (string.IsNullOrEmpty(text)) return;
            float range = PluginConfiguration.Configuration.dvergrTradeStandRange.Value;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || peer.m_uid == except) continue;
                if (FlatSqr(peer.GetRefPos(), at) <= range * range)
                    PlayerMessages.Show(peer.m_uid, MessageHud.MessageType.Center, text);
            }
        }

        // a player opened a chest of the camp: the offers and the ward's state are shown, and the
        // chest is left to them for a short grace
        private static void OnOpened(ZDO chest, long uid)
        {
            // Opening gives the player OnOpened's grace, during which Trade does not take the
            // chest back, and makes them the one told about the outcome.
            ChestState state = StateOf(chest.m_uid);
            state.lastUser = uid;
            state.ownerSince = 0f;
            state.openUntil = Time.time + OpenGraceSeconds;

            ZDO ward = null;
            // The ward is found by a linear search of the stands. A chest not known to any stand
            // shows the main offers and, with a null ward, the ward-on state.
            foreach (Stand camp in s_stands.Values)
            {
                if (camp.chest == chest.m_uid) { ward = ZDOMan.instance.GetZDO(camp.ward); break; }
            }

            StringBuilder asked = new StringBuilder();
            foreach (Offer offer in ward != null ? PricesOf(ward).offers : s_prices.offers) asked.Append(asked.Length > 0 ? "\n" : "").Append(DescribeToken(offer));
            string text = Format(PluginConfiguration.Configuration.dvergrTradeMessageOpen.Value, "{offers}", asked.ToString(), "{ward}", WardState(ward));
            if (!string.IsNullOrEmpty(text)) PlayerMessages.Show(uid, MessageHud.MessageType.TopLeft, text);
        }

        // the ZDOs of the zones a circle around a point touches
        private static void Nearby(Vector3 centre, float radius, List<ZDO> into)
        {
            // Covers every zone that the square around the circle touches. Callers filter by real
            // distance, since zones reach beyond the radius.
            into.Clear();
            Vector2s a = ZoneSystem.GetZone(new Vector3(centre.x - radius, 0f, centre.z - radius));
            Vector2s b = ZoneSystem.GetZone(new Vector3(centre.x + radius, 0f, centre.z + radius));
            SimulationDistance reach = new SimulationDistance(0, 0, false);
            for (int x = a.x; x <= b.x; x++) for (int y = a.y; y <= b.y; y++) ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), reach, into, null);
        }

        /// <summary>
        /// Squared distance on the ground plane, height ignored, so it can be compared with a
        /// squared radius without a square root.
        /// </summary>
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static string Where(Vector3 at)
        {
            return string.Format("{0:0},{1:0}", at.x, at.z);
        }

        private static string Offset(Vector3 d)
        {
            return string.Format("{0:0.0},{1:0.0},{2:0.0}", d.x, d.y, d.z);
        }

        // the name of the game's location nearest to the stand, kept once found
        private static string LocationOf(Vector3 at, Stand stand)
        {
            // The first result is kept in the stand, so the location list is searched once per
            // stand.
            if (stand != null && stand.location != null) return stand.location;
            string name = "?";
            // Only locations closer than 100 m (10000 squared) can be named; otherwise the name is
            // "?".
            float shortest = 10000f;
            if (ZoneSystem.instance != null)
                foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
                {
                    float sqr = FlatSqr(location.m_position, at);
                    if (location.m_location == null || sqr >= shortest) continue;
                    shortest = sqr;
                    name = location.m_location.m_prefabName;
                }

            if (stand != null) stand.location = name;
            return name;
        }

        private static void WarnOnce(string key, string message)
        {
            // Logs a warning the first time its key is seen and never again for that key.
            if (s_logged.Add(key)) ServersidePlugin.logger.LogWarning(message);
        }

        private static void Fault(Exception e)
        {
            // At most 20 exceptions are logged in each 15-minute window; the window starts again
            // after 900 real seconds.
            if (Time.realtimeSinceStartup - s_errorsSince > 900f) { s_errorsSince = Time.realtimeSinceStartup; s_errors = 0; }
            if (s_errors++ < 20) ServersidePlugin.logger.LogWarning("DvergrTrade: " + e);
        }

        #endregion

        #region patches

        // A trade chest is not opened while the server has just written it; a player who opens it is told what it wants
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        public static class Container_RPC_RequestOpen_Patch
        {
            private static bool Prefix(Container __instance, long uid)
            {
                // Does nothing unless the feature is on, Ready has succeeded, and this is the
                // server.
                if (!PluginConfiguration.Configuration.dvergrTradeEnabled.Value || !DvergrTrade.s_ready || !ZNet.instance || !ZNet.instance.IsServer()) return true;
                try
                {
                    ZNetView zdoView = __instance.GetComponent<ZNetView>();
                    ZDO chest = zdoView && zdoView.IsValid() ? zdoView.GetZDO() : null;
                    ChestState state;
                    // Refused only when the server's view owns a trade chest that was written
                    // within the last WriteLockSeconds. The requester gets a negative open
                    // response, and the game's own handler is skipped.
                    if (chest != null && zdoView.IsOwner() && chest.GetInt(s_keyTrade) == 1
                    && s_chests.TryGetValue(chest.m_uid, out state) && Time.time < state.lockedUntil)
                    {
                        zdoView.InvokeRPC(uid, "RPC_OpenResponse", false);
                        return false;
                    }
                }
                catch (Exception e) { Fault(e); }

                return true;
            }

            private static void Postfix(Container __instance, long uid)
            {
                if (!PluginConfiguration.Configuration.dvergrTradeEnabled.Value || !DvergrTrade.s_ready || !ZNet.instance || !ZNet.instance.IsServer()) return;
                try
                {
                    ZNetView zdoView = __instance.GetComponent<ZNetView>();
                    ZDO chest = zdoView ? zdoView.GetZDO() : null;
                    // After the game's handler, OnOpened runs only when the chest's owner now
                    // equals the requesting peer.
                    if (chest != null && chest.GetInt(s_keyTrade) == 1 && chest.GetOwner() == uid) OnOpened(chest, uid);
                }
                catch (Exception e) { Fault(e); }
            }
        }

        // A ward that loads while it is switched off is remembered, and kept off while its time runs
        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        public static class PrivateArea_Awake_Patch
        {
            private static void Postfix(PrivateArea __instance)
            {
                if (!ZNet.instance || !ZNet.instance.IsServer()) return;
                try
                {
                    ZNetView zdoView = __instance.GetComponent<ZNetView>();
                    ZDO ward = zdoView && zdoView.IsValid() ? zdoView.GetZDO() : null;
                    // Any ward with the off key is added to the off set when it loads, even one
                    // whose time has run out. WardTick then switches that one on and drops it.
                    if (ward == null || ward.GetLong(s_keyOff, 0L) == 0L) return;
                    s_off[ward.m_uid] = ward.GetPosition();
                    if (!zdoView.IsOwner()) return;
                    // Only the owner writes, and only while time is left, so the ward loads
                    // disabled without waiting for WardTick.
                    if (ward.GetLong(s_keyOff, 0L) > ZNet.instance.GetTime().Ticks) ward.Set(ZDOVars.s_enabled, false);
                }
                catch (Exception e) { Fault(e); }
            }
        }

        // A ward that is switched off takes no damage
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WearNTear_RPC_Damage_Patch
        {
            private static bool Prefix(WearNTear __instance)
            {
                if (s_off.Count == 0 || !ZNet.instance || !ZNet.instance.IsServer()) return true;
                try
                {
                    ZNetView zdoView = __instance.GetComponent<ZNetView>();
                    ZDO piece = zdoView && zdoView.IsValid() ? zdoView.GetZDO() : null;
                    // Damage goes through for everything except a ward that is in the off set and
                    // still has time left.
                    return piece == null || !s_off.ContainsKey(piece.m_uid) || piece.GetLong(s_keyOff, 0L) <= ZNet.instance.GetTime().Ticks;
                }
                catch (Exception e) { Fault(e); return true; }
            }
        }

        // A creature within the camp's reach of a ward that is off is not aggravated for reason 2
        [HarmonyPatch(typeof(BaseAI), "RPC_SetAggravated")]
        public static class BaseAI_RPC_SetAggravated_Patch
        {
            private static bool Prefix(BaseAI __instance, bool aggro, int reason)
            {
                // Only an attempt to aggravate with reason value 2 is looked at. Calming, and
                // every other reason, passes unchanged.
                if (!aggro || reason != 2 || s_off.Count == 0 || !ZNet.instance || !ZNet.instance.IsServer()) return true;
                try
                {
                    Vector3 at = __instance.transform.position;
                    foreach (Vector3 ward in s_off.Values)
                        if (FlatSqr(at, ward) <= s_campRadius * s_campRadius) return false;
                }
                catch (Exception e) { Fault(e); }
                return true;
            }
        }

        #endregion
    }
}
