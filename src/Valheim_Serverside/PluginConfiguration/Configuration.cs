/*
 * The plugin's settings, bound from its config file at start; each feature reads its own here.
 */
using BepInEx.Configuration;
using Valheim_Serverside.Features;

namespace Valheim_Serverside.PluginConfiguration
{
    public static class Configuration
    {
        public static ConfigEntry<int> maxPlayers;
        public static ConfigEntry<bool> publicWithoutPassword;
        public static ConfigEntry<int> messageLineLength;
        public static ConfigEntry<float> messageSecondsPerLine;
        public static ConfigEntry<bool> deathLogEnabled;
        public static ConfigEntry<bool> fixStatCredit;
        public static ConfigEntry<bool> dvergrTradeEnabled;
        public static ConfigEntry<string> dvergrTradeOffers;
        public static ConfigEntry<string> dvergrTradeOffersAshlands;
        public static ConfigEntry<float> dvergrTradeStandRange;
        public static ConfigEntry<string> dvergrTradeSignTitle;
        public static ConfigEntry<string> dvergrTradeSignLanguage;
        public static ConfigEntry<int> dvergrTradeSignTextSize;
        public static ConfigEntry<string> dvergrTradeWardOffText;
        public static ConfigEntry<string> dvergrTradeWardStateOn;
        public static ConfigEntry<string> dvergrTradeWardStateOff;
        public static ConfigEntry<string> dvergrTradeMessageOpen;
        public static ConfigEntry<string> dvergrTradeMessageTrade;
        public static ConfigEntry<string> dvergrTradeMessageMissing;
        public static ConfigEntry<string> dvergrTradeMessageFull;
        public static ConfigEntry<string> dvergrTradeMessageWardOn;
        public static ConfigEntry<string> dvergrTradeMessageWardOff;
        public static ConfigEntry<string> dvergrTradeMessageWardMax;
        public static ConfigEntry<bool> activityLogEnabled;
        public static ConfigEntry<int> activityLogDays;
        public static ConfigEntry<float> activityLogMaxMegabytes;
        public static ConfigEntry<float> activityLogPositionSeconds;
        public static ConfigEntry<bool> rpcCensusEnabled;
        public static ConfigEntry<bool> portalLockEnabled;
        public static ConfigEntry<bool> portalLockExemptAdmins;
        public static ConfigEntry<float> portalLockExtraReach;
        public static ConfigEntry<string> portalLockPublicPrefix;
        public static ConfigEntry<string> portalLockMessage;
        public static ConfigEntry<string> portalLockPairingMessage;
        public static ConfigEntry<string> portalLockKeepClear;
        public static ConfigEntry<float> portalLockKeepClearRadius;
        public static ConfigEntry<string> portalLockKeepClearMessage;
        public static ConfigEntry<bool> portalLockProtect;
        public static ConfigEntry<string> portalLockProtectMessage;
        public static ConfigEntry<bool> wardGuardEnabled;
        public static ConfigEntry<bool> wardGuardExemptAdmins;
        public static ConfigEntry<WardGuard.Mode> wardGuardStructures;
        public static ConfigEntry<WardGuard.Mode> wardGuardInteractions;
        public static ConfigEntry<WardGuard.Mode> wardGuardSpoofing;
        public static ConfigEntry<WardGuard.Mode> wardGuardDestroyRequests;
        public static ConfigEntry<bool> wardGuardDestroyLog;
        public static ConfigEntry<WardGuard.Mode> wardGuardClaims;
        public static ConfigEntry<WardGuard.Mode> wardGuardTerrain;
        public static ConfigEntry<float> wardGuardTerrainMargin;
        public static ConfigEntry<WardGuard.Mode> wardGuardVehicles;
        public static ConfigEntry<WardGuard.Mode> wardGuardTamedAnimals;
        public static ConfigEntry<WardGuard.Mode> wardGuardTombstones;
        public static ConfigEntry<string> wardGuardTombstonesMessage;
        public static ConfigEntry<WardGuard.Mode> wardGuardOutsideWards;
        public static ConfigEntry<string> wardGuardOutsideWardsMessage;
        public static ConfigEntry<bool> wardGuardOwnPieces;
        public static ConfigEntry<WardGuard.Mode> wardGuardIndirectHits;
        public static ConfigEntry<int> wardGuardMaxActiveWards;
        public static ConfigEntry<string> wardGuardMaxActiveWardsMessage;
        public static ConfigEntry<string> wardGuardMessage;
        public static ConfigEntry<bool> wardGuardFlash;
        public static ConfigEntry<bool> webMapEnabled;
        public static ConfigEntry<string> webMapDirectory;
        public static ConfigEntry<string> webMapPublicDirectory;
        public static ConfigEntry<float> webMapInterval;
        public static ConfigEntry<float> webMapExploreRadius;
        public static ConfigEntry<bool> webMapOnlyPublicPositions;
        public static ConfigEntry<bool> webMapPlaces;
        public static ConfigEntry<string> webMapPortalPrefix;
        public static ConfigEntry<bool> webMapBases;
        public static ConfigEntry<int> webMapBaseCell;
        public static ConfigEntry<int> webMapBaseMinPieces;
        public static ConfigEntry<Valheim_Serverside.Features.Decay.Mode> decayMode;
        public static ConfigEntry<float> decayWardGraceDays;
        public static ConfigEntry<float> decayWardFadeDays;
        public static ConfigEntry<float> decayWorkbenchGraceDays;
        public static ConfigEntry<float> decayWorkbenchFadeDays;
        public static ConfigEntry<float> decayNoneGraceDays;
        public static ConfigEntry<float> decayNoneFadeDays;
        public static ConfigEntry<float> decayWorkbenchRadius;
        public static ConfigEntry<float> decayActiveMinutes;
        public static ConfigEntry<float> decayScanMinutes;
        public static ConfigEntry<int> decayMaxRemovals;
        public static ConfigEntry<bool> decayExemptAdmins;
        public static ConfigEntry<bool> decayLoginMessage;
        public static ConfigEntry<bool> antiCheatEnabled;
        public static ConfigEntry<AntiCheat.Action> antiCheatAction;
        public static ConfigEntry<bool> antiCheatExemptAdmins;
        public static ConfigEntry<AntiCheat.Mode> antiCheatUnknownPrefabs;
        public static ConfigEntry<AntiCheat.Mode> antiCheatNotBuildable;
        public static ConfigEntry<AntiCheat.Mode> antiCheatCreator;
        public static ConfigEntry<AntiCheat.Mode> antiCheatDistance;
        public static ConfigEntry<AntiCheat.Mode> antiCheatRate;
        public static ConfigEntry<AntiCheat.Mode> antiCheatItems;
        public static ConfigEntry<AntiCheat.Mode> antiCheatCheatMarks;
        public static ConfigEntry<AntiCheat.Mode> antiCheatCheatMarksOther;
        public static ConfigEntry<AntiCheat.Mode> antiCheatFly;
        public static ConfigEntry<AntiCheat.Mode> antiCheatWards;
        public static ConfigEntry<AntiCheat.Mode> antiCheatNoBuild;
        public static ConfigEntry<AntiCheat.Mode> antiCheatBiome;
        public static ConfigEntry<AntiCheat.Mode> antiCheatDungeon;
        public static ConfigEntry<AntiCheat.Mode> antiCheatCultivated;
        public static ConfigEntry<AntiCheat.Mode> antiCheatBurst;
        public static ConfigEntry<AntiCheat.Mode> antiCheatHealth;
        public static ConfigEntry<AntiCheat.Mode> antiCheatRotation;
        public static ConfigEntry<AntiCheat.Mode> antiCheatFields;
        public static ConfigEntry<AntiCheat.Mode> antiCheatTeleport;
        public static ConfigEntry<AntiCheat.Mode> antiCheatSpeed;
        public static ConfigEntry<AntiCheat.Mode> antiCheatForged;
        public static ConfigEntry<AntiCheat.Mode> antiCheatIdentity;
        public static ConfigEntry<AntiCheat.Mode> antiCheatFlood;
        public static ConfigEntry<AntiCheat.Mode> antiCheatLevel;
        public static ConfigEntry<AntiCheat.Mode> antiCheatUnhurt;
        public static ConfigEntry<AntiCheat.Mode> antiCheatStamina;
        public static ConfigEntry<AntiCheat.Mode> antiCheatDamage;
        public static ConfigEntry<AntiCheat.Mode> antiCheatSkills;
        public static ConfigEntry<float> antiCheatMaxDistance;
        public static ConfigEntry<float> antiCheatMinInterval;
        public static ConfigEntry<int> antiCheatRatePlants;
        public static ConfigEntry<bool> antiCheatPaidPlanting;
        public static ConfigEntry<float> antiCheatPlantStamina;
        public static ConfigEntry<int> antiCheatBurstPieces;
        public static ConfigEntry<int> antiCheatMaxQuality;
        public static ConfigEntry<int> antiCheatMaxLevel;
        public static ConfigEntry<float> antiCheatTeleportMetres;
        public static ConfigEntry<float> antiCheatSpeedLimit;
        public static ConfigEntry<int> antiCheatUnhurtHits;
        public static ConfigEntry<int> antiCheatStaminaAttacks;
        public static ConfigEntry<float> antiCheatMaxDamage;
        public static ConfigEntry<float> antiCheatSkillGainFactor;
        public static ConfigEntry<float> antiCheatSkillAllowance;
        public static ConfigEntry<int> antiCheatSoftStrikes;
        public static ConfigEntry<string> antiCheatMessage;
        public static ConfigEntry<string> antiCheatWarnMessage;
        public static ConfigEntry<float> itemLedgerGraceHours;

        public static void Bind(ConfigFile config)
        {
            maxPlayers = config.Bind("PlayerLimit", "MaxPlayers", 10,
                "How many players may be in the game at once, from 1 to 64 (the game's own limit is 10, and 10 leaves the game's check as it is)");
            publicWithoutPassword = config.Bind("PublicWithoutPassword", "Enabled", false,
                "Lets a public server start with an empty password, so it is listed with no lock");
            messageLineLength = config.Bind("PlayerMessages", "LineLength", 40,
                "Messages to players are wrapped at this many characters a line (top-left messages at twice as many); 0 or less does not wrap");
            messageSecondsPerLine = config.Bind("PlayerMessages", "SecondsPerLine", 2f,
                "A centre message is shown again each second until this many seconds a line have passed (at most 30); 0 shows it once");
            deathLogEnabled = config.Bind("DeathLog", "Enabled", false,
                "Writes one JSON line for each player death, with its cause, to <world>.deaths.log beside the world save");
            fixStatCredit = config.Bind("StatCredit", "Fix", false,
                "Hits on trees, logs and rocks the server owns are handed to the attacking player's game, so that player gets the skill credit for them");
            dvergrTradeEnabled = config.Bind("DvergrTrade", "Enabled", false,
                "Puts up a trade chest and a sign beside each dwarf-camp ward that a player comes near, and trades what is put in the chest");
            dvergrTradeOffers = config.Bind("DvergrTrade", "Offers", "Stone:5+Wood:2>Coins:10, Coins:100>Ward:24",
                "The offers, split by commas: price>reward, price items joined by '+', each Item:count (an item of the game's database); a reward Ward:<hours> switches the camp's ward off for that long (up to 7 days)");
            dvergrTradeOffersAshlands = config.Bind("DvergrTrade", "OffersAshlands", "",
                "The offers of the camps in the Ashlands, written as Offers; empty: they take Offers");
            dvergrTradeStandRange = config.Bind("DvergrTrade", "StandRange", 50f,
                "A ward's stand is put up and its trades weighed while a player is within this many metres of it");
            dvergrTradeSignTitle = config.Bind("DvergrTrade", "SignTitle", "Dvergr trade",
                "The first line of the sign, above the offers");
            dvergrTradeSignLanguage = config.Bind("DvergrTrade", "SignLanguage", "",
                "The language of the item names on the sign (English, German, ...); empty: the server's own");
            dvergrTradeSignTextSize = config.Bind("DvergrTrade", "SignTextSize", 100,
                "The size of the sign's text, in percent");
            dvergrTradeWardOffText = config.Bind("DvergrTrade", "WardOffText", "ward off for {hours} h",
                "How a Ward reward reads on the sign and to players ({hours}: the hours it buys)");
            dvergrTradeWardStateOn = config.Bind("DvergrTrade", "WardStateOn", "The ward is on.",
                "The ward's state shown on opening the chest while the ward is on");
            dvergrTradeWardStateOff = config.Bind("DvergrTrade", "WardStateOff", "The ward is off for {hours} h more.",
                "The ward's state shown on opening the chest while the ward is off ({hours}: the hours left)");
            dvergrTradeMessageOpen = config.Bind("DvergrTrade", "MessageOpen", "{ward} {offers}",
                "Shown to a player who opens the chest ({offers}: the offers, one a line; {ward}: the ward's state); empty: nothing");
            dvergrTradeMessageTrade = config.Bind("DvergrTrade", "MessageTrade", "You paid {paid} and got {got}",
                "Told after a trade ({paid}, {got}: the items)");
            dvergrTradeMessageMissing = config.Bind("DvergrTrade", "MessageMissing", "Still missing: {missing}",
                "Told when the chest holds part of a price ({missing}: what is lacking)");
            dvergrTradeMessageFull = config.Bind("DvergrTrade", "MessageFull", "No room in the chest for {got}",
                "Told when the reward does not fit in the chest ({got}: the reward)");
            dvergrTradeMessageWardOn = config.Bind("DvergrTrade", "MessageWardOn", "The ward is on again",
                "Told to players near a ward whose switched-off time is up");
            dvergrTradeMessageWardOff = config.Bind("DvergrTrade", "MessageWardOff", "The ward is off for {hours} h",
                "Told to players near a ward that was switched off ({hours}: the hours it is off for)");
            dvergrTradeMessageWardMax = config.Bind("DvergrTrade", "MessageWardMax", "The ward is off for {hours} h, at most {max} h",
                "Told when a Ward offer would pass the cap ({hours}: the hours it would be off for; {max}: the cap)");
            activityLogEnabled = config.Bind("ActivityLog", "Enabled", false,
                "Records player and creature activity, one JSON line an event, to one file a UTC day in <world>.activity beside the world save");
            activityLogDays = config.Bind("ActivityLog", "Days", 0,
                "Day files older than this many days are removed; 0 or less keeps every day");
            activityLogMaxMegabytes = config.Bind("ActivityLog", "MaxMegabytes", 5f,
                "A day's file stops growing at this many megabytes (only session edges, deaths and creature endings are still written); 0 or less has no cap");
            activityLogPositionSeconds = config.Bind("ActivityLog", "PositionSeconds", 10f,
                "Seconds between a player's position lines (an idle player's at most once a minute)");
            rpcCensusEnabled = config.Bind("RpcCensus", "Enabled", false,
                "Counts the RPCs players' games send that the server's game does not have, per player, and keeps the table in <world>.rpcs.txt beside the world");
            portalLockEnabled = config.Bind("PortalLock", "Enabled", false,
                "A portal is used and managed only by its builder and the people on the lists of the player wards over it (at either end of a pair); others are sent it without its connection, and their renames and take-overs are dropped");
            portalLockExemptAdmins = config.Bind("PortalLock", "ExemptAdmins", false,
                "Admins (the server's admin list) may use and manage every portal");
            portalLockExtraReach = config.Bind("PortalLock", "ExtraReach", 0f,
                "Metres added to every ward's radius when finding the wards over a portal (negative counts as 0)");
            portalLockPublicPrefix = config.Bind("PortalLock", "PublicPrefix", "",
                "A portal whose name starts with this (case counts) is used by anyone, both ends named so; empty: no name makes a portal public");
            portalLockMessage = config.Bind("PortalLock", "Message", "This portal is private: only its builder and the people on the ward over it may use it",
                "Shown to a player at a portal they may not use, or whose change to it was refused; empty shows nothing");
            portalLockPairingMessage = config.Bind("PortalLock", "PairingMessage", "No portal of this name shares a person (builder or ward list) with this one; not connected",
                "Shown to the people who manage a portal whose pairing was refused; empty shows nothing");
            portalLockKeepClear = config.Bind("PortalLock", "KeepClear", "",
                "Comma-separated location names (exact, case counts): a portal near one of them may not have a public name");
            portalLockKeepClearRadius = config.Bind("PortalLock", "KeepClearRadius", 50f,
                "Metres around each KeepClear place, on the ground; 0 or less turns the rule off");
            portalLockKeepClearMessage = config.Bind("PortalLock", "KeepClearMessage", "A portal within {0} m of this place may not have a public name",
                "Shown to a player whose public name was refused near a KeepClear place; {0} is the radius; empty shows nothing");
            portalLockProtect = config.Bind("PortalLock", "Protect", false,
                "Hits and removals of a portal (either end of a pair) by anyone not on the ward list over it are refused and written to the guard log");
            portalLockProtectMessage = config.Bind("PortalLock", "ProtectMessage", "The ward over this portal protects it",
                "Shown to a player whose hit or removal of a protected portal was refused; empty shows nothing");
            wardGuardEnabled = config.Bind("WardGuard", "Enabled", false,
                "Holds what players' games ask of warded objects to the ward's list (the modes below: Off, LogOnly or On)");
            wardGuardExemptAdmins = config.Bind("WardGuard", "ExemptAdmins", false,
                "Admins are not held to the ward guard's rules");
            wardGuardStructures = config.Bind("WardGuard", "Structures", WardGuard.Mode.Off,
                "Hits on, removal and repair of pieces inside a ward by a player who is not on its list");
            wardGuardInteractions = config.Bind("WardGuard", "Interactions", WardGuard.Mode.Off,
                "Opening chests, doors, stations, picking crops and the like inside a ward by a player who is not on its list");
            wardGuardSpoofing = config.Bind("WardGuard", "Spoofing", WardGuard.Mode.Off,
                "Routed calls sent under another game's id, and ward switches asked as another player");
            wardGuardDestroyRequests = config.Bind("WardGuard", "DestroyRequests", WardGuard.Mode.Off,
                "Requests to destroy objects another game owns: with On those objects are taken out of the request");
            wardGuardDestroyLog = config.Bind("WardGuard", "DestroyLog", false,
                "Logs who or what brought down pieces somebody else built");
            wardGuardClaims = config.Bind("WardGuard", "Claims", WardGuard.Mode.Off,
                "Taking over the ownership of pieces the player may not act on");
            wardGuardTerrain = config.Bind("WardGuard", "Terrain", WardGuard.Mode.Off,
                "Changes of the ground within reach of a ward that does not have the player on its list; with On they are undone");
            wardGuardTerrainMargin = config.Bind("WardGuard", "TerrainMargin", 0f,
                "Metres added to a ground change's radius when looking for pieces of other builders near it (OutsideWards)");
            wardGuardVehicles = config.Bind("WardGuard", "Vehicles", WardGuard.Mode.Off,
                "Steering, taking and using the storage of ships, carts and catapults by players not on their builder's side");
            wardGuardTamedAnimals = config.Bind("WardGuard", "TamedAnimals", WardGuard.Mode.Off,
                "Hitting, ordering, renaming, saddling and riding tamed animals inside a ward by a player who is not on its list");
            wardGuardTombstones = config.Bind("WardGuard", "Tombstones", WardGuard.Mode.Off,
                "Opening another player's tombstone, unless on the list of one of its owner's wards");
            wardGuardTombstonesMessage = config.Bind("WardGuard", "TombstonesMessage", "This tombstone is not yours",
                "Shown to a player whose request on a tombstone was refused; empty shows nothing");
            wardGuardOutsideWards = config.Bind("WardGuard", "OutsideWards", WardGuard.Mode.Off,
                "Pieces outside any ward are held to their builder and the lists of the builder's wards");
            wardGuardOutsideWardsMessage = config.Bind("WardGuard", "OutsideWardsMessage", "This was built by another player",
                "Shown to a player refused by OutsideWards, Vehicles, Claims or Terrain outside a ward; empty shows nothing");
            wardGuardOwnPieces = config.Bind("WardGuard", "OwnPieces", false,
                "A player may always hit, take down and use the pieces they built themselves");
            wardGuardIndirectHits = config.Bind("WardGuard", "IndirectHits", WardGuard.Mode.Off,
                "Hits with no attacker, or by a creature the sender's own game runs, on guarded pieces and animals");
            wardGuardMaxActiveWards = config.Bind("WardGuard", "MaxActiveWards", 0,
                "How many wards a player may keep switched on; 0 or less sets no limit");
            wardGuardMaxActiveWardsMessage = config.Bind("WardGuard", "MaxActiveWardsMessage", "You may have at most {0} ward(s) switched on",
                "Shown to a player whose ward was kept off by MaxActiveWards ({0} is the limit); empty shows nothing");
            wardGuardMessage = config.Bind("WardGuard", "Message", "This place is warded and you are not on the ward's list",
                "Shown to a player whose request inside a ward was refused; empty shows nothing");
            wardGuardFlash = config.Bind("WardGuard", "Flash", false,
                "A refused request inside a ward flashes the ward's shield");
            webMapEnabled = config.Bind("WebMap", "Enabled", false,
                "Records the cells each account has walked near and writes JSON files for a website (live.json, places.json, explored/<account>.bin)");
            webMapDirectory = config.Bind("WebMap", "Directory", "",
                "Folder for places.json and the explored maps; empty uses <world>.webmap beside the world saves");
            webMapPublicDirectory = config.Bind("WebMap", "PublicDirectory", "",
                "Folder for live.json; empty uses \"public\" inside the web map folder");
            webMapInterval = config.Bind("WebMap", "Interval", 10f,
                "Seconds between writes of live.json");
            webMapExploreRadius = config.Bind("WebMap", "ExploreRadius", 100f,
                "Metres around a player that count as explored (cells of 12 m; at least one cell)");
            webMapOnlyPublicPositions = config.Bind("WebMap", "OnlyPublicPositions", true,
                "live.json lists only the players who show their position on the map; off lists every player online");
            webMapPlaces = config.Bind("WebMap", "Places", true,
                "Writes places.json with the world's places (location instances) and the defeated bosses");
            webMapPortalPrefix = config.Bind("WebMap", "PortalPrefix", "",
                "live.json lists the portals whose names start with this text; empty lists none");
            webMapBases = config.Bind("WebMap", "Bases", true,
                "live.json lists the squares with many built pieces (bases)");
            webMapBaseCell = config.Bind("WebMap", "BaseCell", 64,
                "Size in metres of the squares that built pieces are counted in");
            webMapBaseMinPieces = config.Bind("WebMap", "BaseMinPieces", 10,
                "Built pieces a square needs to be listed as a base");
            decayMode = config.Bind("Decay", "Mode", Valheim_Serverside.Features.Decay.Mode.Off,
                "Off, DryRun (only logs what it would take down) or On: the buildings of players who stopped playing decay and go");
            decayWardGraceDays = config.Bind("Decay", "WardGraceDays", 30f,
                "Days a base under a player's ward stands after its keepers (the ward's builder and permitted players) were last active");
            decayWardFadeDays = config.Bind("Decay", "WardFadeDays", 10f,
                "Days over which a decaying ward base is taken down, its ward first");
            decayWorkbenchGraceDays = config.Bind("Decay", "WorkbenchGraceDays", 14f,
                "Days a builder's pieces near their own workbench stand after the builder was last active");
            decayWorkbenchFadeDays = config.Bind("Decay", "WorkbenchFadeDays", 7f,
                "Days over which a decaying workbench base is taken down");
            decayNoneGraceDays = config.Bind("Decay", "NoneGraceDays", 7f,
                "Days loose pieces (under no ward and near no workbench of their builder) stand after the builder was last active");
            decayNoneFadeDays = config.Bind("Decay", "NoneFadeDays", 3f,
                "Days over which decaying loose pieces are taken down");
            decayWorkbenchRadius = config.Bind("Decay", "WorkbenchRadius", 20f,
                "Metres around a workbench within which its builder's pieces make a workbench base (at least 1)");
            decayActiveMinutes = config.Bind("Decay", "ActiveMinutes", 10f,
                "Minutes a player must stay in one session to count as active");
            decayScanMinutes = config.Bind("Decay", "ScanMinutes", 10f,
                "Minutes between passes over the world's pieces (at least 1)");
            decayMaxRemovals = config.Bind("Decay", "MaxRemovals", 20,
                "At most this many due pieces are taken down in a pass (at least 1)");
            decayExemptAdmins = config.Bind("Decay", "ExemptAdmins", true,
                "The pieces of the server's admins never decay");
            decayLoginMessage = config.Bind("Decay", "LoginMessage", true,
                "A player joining is told which of their bases decay or soon will");
            antiCheatEnabled = config.Bind("AntiCheat", "Enabled", false,
                "Judges the objects, calls and characters players' games send against the game's own data (the rules below: Off, LogOnly or On)");
            antiCheatAction = config.Bind("AntiCheat", "Action", AntiCheat.Action.Log,
                "What a finding of a rule set On does: Log, Revert (takes the object away) or Kick (also warns and kicks the player)");
            antiCheatExemptAdmins = config.Bind("AntiCheat", "ExemptAdmins", false,
                "Admins are not held to the anti-cheat's rules");
            antiCheatUnknownPrefabs = config.Bind("AntiCheat", "UnknownPrefabs", AntiCheat.Mode.LogOnly,
                "Objects of prefabs the server's game does not have");
            antiCheatNotBuildable = config.Bind("AntiCheat", "NotBuildable", AntiCheat.Mode.LogOnly,
                "Pieces that no tool of the game places");
            antiCheatCreator = config.Bind("AntiCheat", "Creator", AntiCheat.Mode.LogOnly,
                "Pieces whose creator is not the character of the player who sent them");
            antiCheatDistance = config.Bind("AntiCheat", "Distance", AntiCheat.Mode.LogOnly,
                "Pieces placed farther from the player than MaxDistance");
            antiCheatRate = config.Bind("AntiCheat", "Rate", AntiCheat.Mode.LogOnly,
                "Plants planted faster than the cultivator allows");
            antiCheatItems = config.Bind("AntiCheat", "Items", AntiCheat.Mode.LogOnly,
                "Items above the game's maximum stack, quality or durability, and items with the game's cheat mark");
            antiCheatCheatMarks = config.Bind("AntiCheat", "CheatMarks", AntiCheat.Mode.LogOnly,
                "Creatures marked by the game as spawned by cheating");
            antiCheatCheatMarksOther = config.Bind("AntiCheat", "CheatMarksOther", AntiCheat.Mode.LogOnly,
                "Other objects marked by the game as made by cheating");
            antiCheatFly = config.Bind("AntiCheat", "Fly", AntiCheat.Mode.LogOnly,
                "A character with fly mode on");
            antiCheatWards = config.Bind("AntiCheat", "Wards", AntiCheat.Mode.LogOnly,
                "Pieces built in a ward that does not have the player on its list");
            antiCheatNoBuild = config.Bind("AntiCheat", "NoBuild", AntiCheat.Mode.LogOnly,
                "Pieces built where the game lets nothing be built");
            antiCheatBiome = config.Bind("AntiCheat", "Biome", AntiCheat.Mode.LogOnly,
                "Pieces built outside the biome they are limited to");
            antiCheatDungeon = config.Bind("AntiCheat", "Dungeon", AntiCheat.Mode.LogOnly,
                "Pieces built in a dungeon that may not be built there");
            antiCheatCultivated = config.Bind("AntiCheat", "Cultivated", AntiCheat.Mode.LogOnly,
                "Plants planted on ground that is not cultivated");
            antiCheatBurst = config.Bind("AntiCheat", "Burst", AntiCheat.Mode.LogOnly,
                "Many pieces of one player at once (BurstPieces within 3 s)");
            antiCheatHealth = config.Bind("AntiCheat", "Health", AntiCheat.Mode.LogOnly,
                "Pieces with more health than they can have");
            antiCheatRotation = config.Bind("AntiCheat", "Rotation", AntiCheat.Mode.LogOnly,
                "Pieces turned in a way the build mode does not offer");
            antiCheatFields = config.Bind("AntiCheat", "Fields", AntiCheat.Mode.LogOnly,
                "Objects with the field overrides of an admin tool");
            antiCheatTeleport = config.Bind("AntiCheat", "Teleport", AntiCheat.Mode.LogOnly,
                "A character that moves farther than TeleportMetres in a moment with no portal");
            antiCheatSpeed = config.Bind("AntiCheat", "Speed", AntiCheat.Mode.LogOnly,
                "A character that moves faster than SpeedLimit");
            antiCheatForged = config.Bind("AntiCheat", "Forged", AntiCheat.Mode.LogOnly,
                "Objects made under the name of another game");
            antiCheatIdentity = config.Bind("AntiCheat", "Identity", AntiCheat.Mode.LogOnly,
                "A game that has no character of its own, or names another's");
            antiCheatFlood = config.Bind("AntiCheat", "Flood", AntiCheat.Mode.LogOnly,
                "A flood of objects from one game");
            antiCheatLevel = config.Bind("AntiCheat", "Level", AntiCheat.Mode.LogOnly,
                "Creatures of a level above MaxLevel");
            antiCheatUnhurt = config.Bind("AntiCheat", "Unhurt", AntiCheat.Mode.LogOnly,
                "A character that a lethal hit leaves at exactly 1 health, or that hits do not hurt");
            antiCheatStamina = config.Bind("AntiCheat", "Stamina", AntiCheat.Mode.LogOnly,
                "Attacks that use no stamina");
            antiCheatDamage = config.Bind("AntiCheat", "Damage", AntiCheat.Mode.LogOnly,
                "Hits stronger than anything in the game deals (or than MaxDamage)");
            antiCheatSkills = config.Bind("AntiCheat", "Skills", AntiCheat.Mode.LogOnly,
                "Skill levels the character cannot have earned on this server (the ledger in <world>.skills.txt)");
            antiCheatMaxDistance = config.Bind("AntiCheat", "MaxDistance", 24f,
                "Metres from the player beyond which a placed piece is found by Distance; 0 or less turns it off");
            antiCheatMinInterval = config.Bind("AntiCheat", "MinInterval", 0.3f,
                "Seconds within which plants of one player follow each other too fast (Rate)");
            antiCheatRatePlants = config.Bind("AntiCheat", "RatePlants", 5,
                "How many too-fast plants in a row Rate needs (at least 2)");
            antiCheatPaidPlanting = config.Bind("AntiCheat", "PaidPlanting", false,
                "Rate also holds groups of plants to the stamina the game charges for planting");
            antiCheatPlantStamina = config.Bind("AntiCheat", "PlantStamina", 5f,
                "Stamina one plant costs when PaidPlanting is on");
            antiCheatBurstPieces = config.Bind("AntiCheat", "BurstPieces", 30,
                "How many pieces within 3 s Burst needs (at least 2)");
            antiCheatMaxQuality = config.Bind("AntiCheat", "MaxQuality", 4,
                "Items above the larger of this and the item's own maximum quality are found; 0 or less turns the quality check off");
            antiCheatMaxLevel = config.Bind("AntiCheat", "MaxLevel", 3,
                "Creatures above this level are found (Level)");
            antiCheatTeleportMetres = config.Bind("AntiCheat", "TeleportMetres", 100f,
                "Metres moved in 1 to 8 s with no portal that Teleport finds");
            antiCheatSpeedLimit = config.Bind("AntiCheat", "SpeedLimit", 20f,
                "Metres a second faster than which Speed finds a character");
            antiCheatUnhurtHits = config.Bind("AntiCheat", "UnhurtHits", 5,
                "Hits in a row that leave health where it was before Unhurt finds them");
            antiCheatStaminaAttacks = config.Bind("AntiCheat", "StaminaAttacks", 5,
                "Attacks without stamina within a short time before Stamina finds them");
            antiCheatMaxDamage = config.Bind("AntiCheat", "MaxDamage", 0f,
                "A hit above this is found by Damage; 0 or less takes the strongest hit of the game's weapons (automatic)");
            antiCheatSkillGainFactor = config.Bind("AntiCheat", "SkillGainFactor", 1f,
                "Times the experience counted here that a skill level may rest on (Skills)");
            antiCheatSkillAllowance = config.Bind("AntiCheat", "SkillAllowance", 5f,
                "Experience a skill level may rest on beyond what was counted (Skills)");
            antiCheatSoftStrikes = config.Bind("AntiCheat", "SoftStrikes", 2,
                "Strikes of a soft rule before Kick kicks (the ones before warn)");
            antiCheatMessage = config.Bind("AntiCheat", "Message", "You were kicked by the anti-cheat: {0}",
                "Shown to a player before the kick ({0}: why); empty shows nothing");
            antiCheatWarnMessage = config.Bind("AntiCheat", "WarnMessage", "The anti-cheat found {0}; the next time you are kicked",
                "Shown to a player warned by a soft rule ({0}: the rule); empty shows nothing");
            itemLedgerGraceHours = config.Bind("AntiCheat", "ItemLedgerGraceHours", 24f,
                "Hours the skills ledger counts before a brand-new character's skills are held to it exactly");
        }
    }
}
