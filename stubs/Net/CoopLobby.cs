// Stand-in for the game's co-op lobby (Sons.Multiplayer): the Steam lobby this process is in, as SteamStandIn says.
using Steamworks;

namespace Sons.Multiplayer
{
    /// <summary>A multiplayer game's Steam lobby.</summary>
    public class CoopLobby : Il2CppSystem.Object
    {
        /// <summary>Names the lobby <paramref name="lobbyId"/>.</summary>
        public CoopLobby(CSteamID lobbyId)
        {
            LobbyId = lobbyId;
        }

        /// <summary>The lobby's Steam id.</summary>
        public CSteamID LobbyId { get; }
    }

    /// <summary>The lobby of the game being played.</summary>
    public static class CoopLobbyManager
    {
        private static CoopLobby _active;

        /// <summary>The lobby this process is in, or null when it is in none; the same object while it stays in it.</summary>
        public static CoopLobby GetActiveInstance()
        {
            ulong lobby = SteamStandIn.Lobby;
            if (lobby == 0)
            {
                return null;
            }
            if (_active == null || _active.LobbyId.m_SteamID != lobby)
            {
                _active = new CoopLobby(new CSteamID(lobby));
            }
            return _active;
        }
    }
}
