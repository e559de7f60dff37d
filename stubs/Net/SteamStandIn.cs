// Stand-in for Steam itself (namespace Steamworks, stand-in only): a host run and a guest run of the example are two
// processes of this machine, and Steam's lobby data, member data and P2P packets pass between them through a folder.
// Layout under Folder:
//   lobby-<id>/owner            the owner's SteamID
//   lobby-<id>/data             the lobby data, one "key=value" a line
//   lobby-<id>/members/<id>     one file per member, holding that member's data as "key=value" lines
//   p2p/<receiver>/<channel>/   the receiver's inbox: one file per packet, "<time>-<sender>.pkt", read oldest first
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    /// <summary>Stand-in only: the shared folder, this process's SteamID and the lobby it is in.</summary>
    public static class SteamStandIn
    {
        /// <summary>The folder the processes share; from KF_STEAM_DIR, else kf-steam in the temp folder.</summary>
        public static string Folder { get; set; } =
            Environment.GetEnvironmentVariable("KF_STEAM_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "kf-steam");

        /// <summary>This process's SteamID; 0 until LogOn.</summary>
        public static ulong Me { get; private set; }

        /// <summary>The lobby this process is in; 0 for none.</summary>
        public static ulong Lobby { get; private set; }

        /// <summary>Makes this process the Steam user <paramref name="steamId"/>; packets left from an earlier run of that user are dropped.</summary>
        public static void LogOn(ulong steamId)
        {
            Me = steamId;
            string inbox = Path.Combine(Folder, "p2p", steamId.ToString());
            if (Directory.Exists(inbox))
            {
                Directory.Delete(inbox, true);
            }
        }

        /// <summary>Opens a new, empty lobby owned by this user, who is its first member.</summary>
        public static void CreateLobby(ulong lobbyId)
        {
            string dir = LobbyDir(lobbyId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(Path.Combine(dir, "members"));
            WriteAtomically(Path.Combine(dir, "owner"), Me.ToString());
            WritePairs(MemberFile(lobbyId, Me), new Dictionary<string, string>());
            Lobby = lobbyId;
        }

        /// <summary>Joins an open lobby as a member with no data yet; false when no such lobby was created.</summary>
        public static bool JoinLobby(ulong lobbyId)
        {
            if (!File.Exists(Path.Combine(LobbyDir(lobbyId), "owner")))
            {
                return false;
            }
            WritePairs(MemberFile(lobbyId, Me), new Dictionary<string, string>());
            Lobby = lobbyId;
            return true;
        }

        /// <summary>Leaves the lobby: this user is no longer one of its members; the last one to leave closes it.</summary>
        public static void LeaveLobby()
        {
            if (Lobby != 0)
            {
                File.Delete(MemberFile(Lobby, Me));
                if (Members(Lobby).Count == 0)
                {
                    Directory.Delete(LobbyDir(Lobby), true);
                }
            }
            Lobby = 0;
        }

        internal static string LobbyDir(ulong lobby) => Path.Combine(Folder, "lobby-" + lobby);

        internal static string DataFile(ulong lobby) => Path.Combine(LobbyDir(lobby), "data");

        internal static string MemberFile(ulong lobby, ulong member) => Path.Combine(LobbyDir(lobby), "members", member.ToString());

        internal static string Inbox(ulong receiver, int channel) => Path.Combine(Folder, "p2p", receiver.ToString(), channel.ToString());

        /// <summary>The lobby's owner, 0 when the lobby does not exist.</summary>
        internal static ulong Owner(ulong lobby)
        {
            string file = Path.Combine(LobbyDir(lobby), "owner");
            return File.Exists(file) ? ulong.Parse(File.ReadAllText(file)) : 0;
        }

        /// <summary>The lobby's members, by SteamID.</summary>
        internal static List<ulong> Members(ulong lobby)
        {
            string dir = Path.Combine(LobbyDir(lobby), "members");
            if (!Directory.Exists(dir))
            {
                return new List<ulong>();
            }
            // Files being written carry a ".tmp" name, which does not parse as an id.
            return Directory.GetFiles(dir)
                .Select(f => ulong.TryParse(Path.GetFileName(f), out ulong id) ? id : 0)
                .Where(id => id != 0)
                .OrderBy(id => id)
                .ToList();
        }

        /// <summary>The "key=value" lines of a file; empty when it does not exist.</summary>
        internal static Dictionary<string, string> ReadPairs(string file)
        {
            var pairs = new Dictionary<string, string>();
            if (!File.Exists(file))
            {
                return pairs;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    pairs[line.Substring(0, equals)] = line.Substring(equals + 1);
                }
            }
            return pairs;
        }

        /// <summary>Replaces a file with "key=value" lines.</summary>
        internal static void WritePairs(string file, Dictionary<string, string> pairs)
            => WriteAtomically(file, string.Concat(pairs.Select(p => $"{p.Key}={p.Value}\n")));

        // Written beside the file, then renamed over it: the other process reads either the old
        // file or the new one, never half of one.
        private static void WriteAtomically(string file, string text)
        {
            string temp = $"{file}.{Environment.ProcessId}.tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, file, true);
        }
    }
}
