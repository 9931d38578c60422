/*
 * Stand-in for Steamworks.NET's game server interface: the listing's player maximum is kept so it
 * can be read back.
 */
namespace Steamworks
{
    public static class SteamGameServer
    {
        public static int MaxPlayerCount { get; private set; }
        public static void SetMaxPlayerCount(int cPlayersMax) => MaxPlayerCount = cPlayersMax;
    }
}
