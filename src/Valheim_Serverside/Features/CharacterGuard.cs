/*
 * The character guard: the account (the platform id the server knows a peer by, which
 * ZNet.IsAdmin takes) and the name of each character's player id, learnt from the characters of
 * the peers online and remembered across restarts in the footprint, a file beside the world save
 * that is read once each time a world starts.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    public static class CharacterGuard
    {
        class Seen
        {
            public string account, name;
            /// <summary>
            /// The connection the character was first seen on, in this run; null for one the
            /// footprint already held.
            /// </summary>
            public ZNetPeer peer;
        }

        static readonly Dictionary<long, Seen> s_seen = new Dictionary<long, Seen>();
        static ZNet s_loadedFor;
        static string s_path;
        static int s_lookedAt = -1;

        /// <summary>The account a character's player id was seen with, or null when unknown.</summary>
        public static string AccountOf(long playerId) => Find(playerId)?.account;

        /// <summary>The name a character's player id was seen with, or null when unknown.</summary>
        public static string NameOfCharacter(long playerId) => Find(playerId)?.name;

        static Seen Find(long playerId)
        {
            EnsureFootprint();
            return s_seen.TryGetValue(playerId, out Seen seen) ? seen : null;
        }

        /// <summary>
        /// Reads the footprint once for each world started, then notes the characters of the peers
        /// online, at most once a frame.
        /// </summary>
        public static void EnsureFootprint()
        {
            if (!ZNet.instance || ZNet.World == null || ZDOMan.instance == null)
                return;
            if (s_loadedFor != ZNet.instance)
                Load();
            if (s_lookedAt == Time.frameCount)
                return;
            s_lookedAt = Time.frameCount;
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null)
                    Note(peer, character, character.GetLong(ZDOVars.s_playerID, 0L));
            }
        }

        /// <summary>
        /// True when the footprint first met the character on this connection: it held nothing of
        /// it before, so it comes here new. After the player reconnects, or the server restarts,
        /// it is false.
        /// </summary>
        public static bool IsBrandNew(ZNetPeer peer, ZDO character, long id)
        {
            EnsureFootprint();
            Seen seen = Note(peer, character, id);
            return seen != null && seen.peer == peer;
        }

        /// <summary>Records the character's account and name, adding a line to the footprint when either is new.</summary>
        static Seen Note(ZNetPeer peer, ZDO character, long id)
        {
            if (id == 0L || s_path == null)
                return null;
            string account = peer.m_socket?.GetHostName();
            string name = character.GetString(ZDOVars.s_playerName, peer.m_playerName);
            if (!s_seen.TryGetValue(id, out Seen seen))
                s_seen[id] = seen = new Seen { peer = peer };
            else if (seen.account == account && seen.name == name)
                return seen;
            seen.account = account;
            seen.name = name;
            if (!File.Exists(s_path))
                File.WriteAllText(s_path, "# character guard footprint: player id, account, name (tab separated; a later line for an id replaces an earlier one)\n");
            File.AppendAllText(s_path, id + "\t" + account + "\t" + name + "\n");
            return seen;
        }

        static void Load()
        {
            s_loadedFor = ZNet.instance;
            s_lookedAt = -1;
            s_seen.Clear();
            string dir = SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource);
            Directory.CreateDirectory(dir);
            s_path = Path.Combine(dir, ZNet.World.m_name + ".footprint.txt");
            if (!File.Exists(s_path))
                return;
            foreach (string line in File.ReadAllLines(s_path))
            {
                string[] fields = line.Split('\t', 3);
                if (fields.Length == 3 && long.TryParse(fields[0], out long id))
                    s_seen[id] = new Seen { account = fields[1], name = fields[2] };
            }
        }
    }
}
