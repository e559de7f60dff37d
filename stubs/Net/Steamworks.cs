// Stand-in for Steamworks.NET (namespace Steamworks): the lobby and P2P calls the plug-in makes, carried out through
// SteamStandIn's shared folder, so a host and a guest process of this machine really exchange data and packets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks
{
    /// <summary>A Steam user or lobby id.</summary>
    public struct CSteamID
    {
        /// <summary>The 64-bit id.</summary>
        public ulong m_SteamID;

        /// <summary>Wraps a 64-bit id.</summary>
        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    /// <summary>How a P2P packet is sent.</summary>
    public enum EP2PSend
    {
        /// <summary>Delivered, in order (every packet through the folder is).</summary>
        k_EP2PSendReliable = 2,
    }

    /// <summary>Steam's view of a P2P session with one user.</summary>
    public struct P2PSessionState_t
    {
        /// <summary>1 when packets flow both ways.</summary>
        public byte m_bConnectionActive;
        /// <summary>1 while packets were sent but none came back.</summary>
        public byte m_bConnecting;
        /// <summary>The last error; 0 for none (a folder has none).</summary>
        public byte m_eP2PSessionError;
        /// <summary>1 when going through Steam's relay (never, here).</summary>
        public byte m_bUsingRelay;
        /// <summary>Packets sent that the other side has not read yet.</summary>
        public int m_nPacketsQueuedForSend;
    }

    /// <summary>The local user.</summary>
    public static class SteamUser
    {
        /// <summary>This process's SteamID.</summary>
        public static CSteamID GetSteamID() => new CSteamID(SteamStandIn.Me);
    }

    /// <summary>Lobby data, member data and the member list.</summary>
    public static class SteamMatchmaking
    {
        /// <summary>A lobby value; empty when the lobby has none under that key.</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
            => SteamStandIn.ReadPairs(SteamStandIn.DataFile(steamIDLobby.m_SteamID)).TryGetValue(pchKey, out string value) ? value : "";

        /// <summary>Sets a lobby value; only the lobby's owner may, otherwise false.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            ulong lobby = steamIDLobby.m_SteamID;
            if (SteamStandIn.Me == 0 || SteamStandIn.Owner(lobby) != SteamStandIn.Me)
            {
                return false;
            }
            Dictionary<string, string> data = SteamStandIn.ReadPairs(SteamStandIn.DataFile(lobby));
            data[pchKey] = pchValue;
            SteamStandIn.WritePairs(SteamStandIn.DataFile(lobby), data);
            return true;
        }

        /// <summary>Removes a lobby value; only the lobby's owner may, otherwise false.</summary>
        public static bool DeleteLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            ulong lobby = steamIDLobby.m_SteamID;
            if (SteamStandIn.Me == 0 || SteamStandIn.Owner(lobby) != SteamStandIn.Me)
            {
                return false;
            }
            Dictionary<string, string> data = SteamStandIn.ReadPairs(SteamStandIn.DataFile(lobby));
            if (data.Remove(pchKey))
            {
                SteamStandIn.WritePairs(SteamStandIn.DataFile(lobby), data);
            }
            return true;
        }

        /// <summary>Sets one of the local user's own values in the lobby, when the user is a member.</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            string file = SteamStandIn.MemberFile(steamIDLobby.m_SteamID, SteamStandIn.Me);
            if (!File.Exists(file))
            {
                return;
            }
            Dictionary<string, string> data = SteamStandIn.ReadPairs(file);
            data[pchKey] = pchValue;
            SteamStandIn.WritePairs(file, data);
        }

        /// <summary>A member's value; empty when the member has none under that key.</summary>
        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
            => SteamStandIn.ReadPairs(SteamStandIn.MemberFile(steamIDLobby.m_SteamID, steamIDUser.m_SteamID)).TryGetValue(pchKey, out string value) ? value : "";

        /// <summary>The lobby's owner; id 0 when there is no such lobby.</summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(SteamStandIn.Owner(steamIDLobby.m_SteamID));

        /// <summary>How many members the lobby has.</summary>
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => SteamStandIn.Members(steamIDLobby.m_SteamID).Count;

        /// <summary>The member at <paramref name="iMember"/> (members ordered by id); id 0 past the end.</summary>
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            List<ulong> members = SteamStandIn.Members(steamIDLobby.m_SteamID);
            return new CSteamID(iMember >= 0 && iMember < members.Count ? members[iMember] : 0);
        }
    }

    /// <summary>P2P packets: a packet is a file in the receiver's inbox for its channel, read oldest first.</summary>
    public static class SteamNetworking
    {
        // Users this process sent a packet to, and users it read one from: the sessions it has.
        private static readonly HashSet<ulong> SentTo = new HashSet<ulong>();
        private static readonly HashSet<ulong> HeardFrom = new HashSet<ulong>();
        // The time stamp of the last packet sent, kept rising so this sender's packets keep their order.
        private static long _lastStamp;

        /// <summary>Puts <paramref name="cubData"/> bytes of <paramref name="pubData"/> in the user's inbox for the channel; false when not logged on or to id 0.</summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, Il2CppStructArray<byte> pubData, uint cubData, EP2PSend eP2PSendType, int nChannel)
        {
            ulong to = steamIDRemote.m_SteamID;
            if (SteamStandIn.Me == 0 || to == 0)
            {
                return false;
            }
            var bytes = new byte[cubData];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = pubData[i];
            }
            string inbox = SteamStandIn.Inbox(to, nChannel);
            Directory.CreateDirectory(inbox);
            _lastStamp = Math.Max(_lastStamp + 1, DateTime.UtcNow.Ticks);
            string name = Path.Combine(inbox, $"{_lastStamp:D19}-{SteamStandIn.Me}");
            // Written under another name first, so the receiver never reads half a packet.
            File.WriteAllBytes(name + ".tmp", bytes);
            File.Move(name + ".tmp", name + ".pkt");
            SentTo.Add(to);
            return true;
        }

        /// <summary>Whether a packet waits on the channel, and its size.</summary>
        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel)
        {
            string next = Oldest(nChannel);
            pcubMsgSize = next != null ? (uint)new FileInfo(next).Length : 0;
            return next != null;
        }

        /// <summary>
        /// Takes the oldest packet of the channel: up to <paramref name="cubDest"/> of its bytes go
        /// into <paramref name="pubDest"/>; its full size and its sender are given back.
        /// </summary>
        public static bool ReadP2PPacket(Il2CppStructArray<byte> pubDest, uint cubDest, ref uint pcubMsgSize, ref CSteamID psteamIDRemote, int nChannel)
        {
            string next = Oldest(nChannel);
            if (next == null)
            {
                return false;
            }
            byte[] bytes = File.ReadAllBytes(next);
            File.Delete(next);
            for (int i = 0; i < Math.Min(bytes.Length, (int)cubDest); i++)
            {
                pubDest[i] = bytes[i];
            }
            pcubMsgSize = (uint)bytes.Length;
            ulong from = Sender(next);
            psteamIDRemote = new CSteamID(from);
            HeardFrom.Add(from);
            return true;
        }

        /// <summary>
        /// The session with a user this process sent to or heard from: active once a packet came
        /// back, connecting before; queued = this process's packets the user has not read yet.
        /// False when there is no session.
        /// </summary>
        public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
        {
            ulong remote = steamIDRemote.m_SteamID;
            pConnectionState = default;
            if (!SentTo.Contains(remote) && !HeardFrom.Contains(remote))
            {
                return false;
            }
            bool heard = HeardFrom.Contains(remote);
            pConnectionState.m_bConnectionActive = (byte)(heard ? 1 : 0);
            pConnectionState.m_bConnecting = (byte)(heard ? 0 : 1);
            string inboxes = Path.Combine(SteamStandIn.Folder, "p2p", remote.ToString());
            pConnectionState.m_nPacketsQueuedForSend = Directory.Exists(inboxes)
                ? Directory.GetFiles(inboxes, "*.pkt", SearchOption.AllDirectories).Count(f => Sender(f) == SteamStandIn.Me)
                : 0;
            return true;
        }

        /// <summary>The oldest packet in this process's inbox for the channel, or null.</summary>
        private static string Oldest(int channel)
        {
            string inbox = SteamStandIn.Inbox(SteamStandIn.Me, channel);
            return Directory.Exists(inbox)
                ? Directory.GetFiles(inbox, "*.pkt").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault()
                : null;
        }

        /// <summary>The sender's id from a packet's file name.</summary>
        private static ulong Sender(string packet)
        {
            string name = Path.GetFileNameWithoutExtension(packet);
            return ulong.Parse(name.Substring(name.IndexOf('-') + 1));
        }
    }
}
