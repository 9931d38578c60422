/*
 * The plugin's settings, bound from its config file at start; each feature reads its own here.
 */
using BepInEx.Configuration;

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
        }
    }
}
