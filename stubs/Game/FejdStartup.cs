/*
 * Stand-in for the game's start screen, whose ParseServerArguments reads a dedicated server's
 * command line (-name, -world, -password, -public, -savedir, -port) and refuses a public server
 * whose password IsPublicPasswordValid does not accept.
 */
using System;

public class FejdStartup
{
    public static string s_serverName = "Dedicated";
    public static string s_worldName = "Dedicated";
    public static string s_password = "";
    public static bool s_public = true;
    public static int s_port = 2456;
    public static string s_saveDir;
    public static string s_error;

    /// <summary>Reads the server's arguments; false when the server must not start (s_error says why).</summary>
    public static bool ParseServerArguments()
    {
        var args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i].ToLowerInvariant())
            {
                case "-name": if (value != null) s_serverName = value; i++; break;
                case "-world": if (value != null) s_worldName = value; i++; break;
                case "-password": s_password = value != null && !value.StartsWith("-") ? args[++i] : ""; break;
                case "-public": if (value != null) s_public = value == "1"; i++; break;
                case "-port": if (int.TryParse(value, out var port)) s_port = port; i++; break;
                case "-savedir": if (value != null) s_saveDir = value; i++; break;
            }
        }
        if (s_public && !IsPublicPasswordValid(s_password, s_worldName))
        {
            s_error = "Error bad password because: " + GetPublicPasswordError(s_password, s_worldName);
            return false;
        }
        return true;
    }

    /// <summary>The game's rule for a public server's password: five characters or more, and not the world's name.</summary>
    public static bool IsPublicPasswordValid(string password, string worldName) => GetPublicPasswordError(password, worldName) == "";

    static string GetPublicPasswordError(string password, string worldName)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 5) return "Password too short";
        if (worldName != null && password.Contains(worldName, StringComparison.OrdinalIgnoreCase)) return "Password can't contain world name";
        return "";
    }
}

/// <summary>Stand-in for the game's matchmaking: registering the server lists it with the game's own player limit.</summary>
public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance = new();
    public bool m_registered;

    public void RegisterServer(string name, bool password, string gameVersion, bool publicServer, string worldName)
    {
        m_registered = true;
        Steamworks.SteamGameServer.SetMaxPlayerCount(10);
    }
}

/// <summary>Stand-in for the game's on-screen messages; on the server only the message types and the RPC's name are used.</summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public void ShowMessage(MessageType type, string text) { }
}
