using Sons.Multiplayer;
using Steamworks;
using System;

namespace KelvinFights;

/// <summary>
/// The host's version (and "Host Only") through the Steam lobby data of Sons multiplayer:
/// a guest with the mod reads it, and shows the Fight entry only when the host agrees.
/// </summary>
internal static class HostInfo
{
    /// <summary>
    /// Lobby id and data of the last write Steam accepted. It is set only on success, so a refused
    /// write is tried again on the next call.
    /// </summary>
    private static string _written;

    /// <summary>
    /// The lobby key the host's advert stands under; a guest's own version stands under the same
    /// key in its member data.
    /// </summary>
    internal const string Key = Logic.HostAdvert.Key;

    internal static void Advertise()
    {
        try
        {
            if (Plugin.IsGuest)
                return;
            var lobby = CoopLobbyManager.GetActiveInstance();
            if (lobby == null)
            {
                Plugin.Logger.LogWarning("Multiplayer host without a Steam lobby: guests with the mod will not show the Fight entry");
                return;
            }
            // A host with the mod switched off is advertised as host-only, the same as one with
            // HostOnly set.
            var data = Logic.HostAdvert.Format(Plugin.Version, Plugin.HostOnly || !Plugin.Enabled.Value);
            // The lobby id is part of the key, so a new lobby gets the data again even when the
            // text is unchanged.
            var advert = $"{lobby.LobbyId.m_SteamID} {data}";
            if (advert == _written)
                return;
            var ok = SteamMatchmaking.SetLobbyData(lobby.LobbyId, Key, data);
            if (ok)
                _written = advert;
            var line = $"Multiplayer: guests told '{data}' through the lobby {lobby.LobbyId.m_SteamID} ({(ok ? "done" : "refused by Steam")})";
            if (ok)
                Plugin.Logger.LogInfo(line);
            else
                Plugin.Logger.LogWarning(line);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Multiplayer: guests not told: {e}");
        }
    }

    /// <summary>
    /// Null when there is no lobby or the read throws; otherwise whatever Parse makes of the lobby
    /// value.
    /// </summary>
    internal static (string Mod, bool HostOnly)? HostSays()
    {
        try
        {
            var lobby = CoopLobbyManager.GetActiveInstance();
            return lobby != null
                ? Logic.HostAdvert.Parse(SteamMatchmaking.GetLobbyData(lobby.LobbyId, Key))
                : null;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Multiplayer: host's lobby data not read: {e}");
            return null;
        }
    }
}
