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
        public static ConfigEntry<bool> rpcCensusEnabled;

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
            rpcCensusEnabled = config.Bind("RpcCensus", "Enabled", false,
                "Counts the RPCs players' games send that the server's game does not have, per player, and keeps the table in <world>.rpcs.txt beside the world");
        }
    }
}
