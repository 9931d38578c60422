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
        }
    }
}
