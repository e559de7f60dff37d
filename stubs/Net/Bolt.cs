// Stand-in for Photon Bolt (global namespace, as in the game): whether this process is the server or a client, the
// network entity of an object with the id every machine shares for it, the player setup that runs when a player
// arrives, and the messages a guest and its host send each other. The host sets the flags and attaches the entities;
// the messages ride Steam P2P (SteamStandIn's folder) as text, a guest's headed by where its player is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using TheForest.Utils;
using UnityEngine;

/// <summary>This process's role in the multiplayer game.</summary>
public static class BoltNetwork
{
    /// <summary>True on a guest (set by the host).</summary>
    public static bool isClient { get; set; }

    /// <summary>True on the machine that hosts the game (set by the host).</summary>
    public static bool isServer { get; set; }

    /// <summary>True while a multiplayer game runs (set by the host).</summary>
    public static bool isRunning { get; set; }

    /// <summary>The Steam P2P channel Bolt's messages take.</summary>
    const int Channel = 1;

    /// <summary>On the host: each guest that sent something, by SteamID.</summary>
    static readonly Dictionary<ulong, BoltConnection> s_connections = new Dictionary<ulong, BoltConnection>();

    /// <summary>The attached entity with that id, or null.</summary>
    public static BoltEntity FindEntity(NetworkId id)
        => UnityEngine.Object.FindObjectsOfType<BoltEntity>().FirstOrDefault(e => e.isAttached && e.networkId.PackedValue == id.PackedValue);

    /// <summary>Stand-in only: on a guest, sends the lobby's owner (the host) <paramref name="message"/>, headed by where this guest's player is.</summary>
    internal static void SendToServer(string message)
    {
        Vector3 at = LocalPlayer.Transform != null ? LocalPlayer.Transform.position : Vector3.zero;
        Send(SteamStandIn.Owner(SteamStandIn.Lobby), FormattableString.Invariant($"{at.x} {at.y} {at.z} {message}"));
    }

    /// <summary>Stand-in only: on the host, sends a guest <paramref name="message"/>.</summary>
    internal static void SendTo(BoltConnection guest, string message) => Send(guest.SteamId, message);

    static void Send(ulong to, string message)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(message);
        SteamNetworking.SendP2PPacket(new CSteamID(to), bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendReliable, Channel);
    }

    /// <summary>
    /// Stand-in only: the messages that came, oldest first, as words. On the host each comes with its guest's
    /// connection (made, with his player, for his first message), his player moved to where he said he is; on a
    /// guest only the host's are taken, with no connection.
    /// </summary>
    internal static List<(BoltConnection From, string[] Words)> Receive()
    {
        var messages = new List<(BoltConnection, string[])>();
        uint size = 0;
        CSteamID from = default;
        while (SteamNetworking.IsP2PPacketAvailable(out uint available, Channel))
        {
            var buffer = new byte[available];
            SteamNetworking.ReadP2PPacket(buffer, available, ref size, ref from, Channel);
            string[] words = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)size).Split(' ');
            if (isClient)
            {
                if (from.m_SteamID == SteamStandIn.Owner(SteamStandIn.Lobby)) messages.Add((null, words));
                continue;
            }
            if (!s_connections.TryGetValue(from.m_SteamID, out BoltConnection guest))
            {
                guest = s_connections[from.m_SteamID] = new BoltConnection(from.m_SteamID);
                guest.Player.AddComponent<BoltPlayerSetup>().Attached();
            }
            guest.Player.transform.position = new Vector3(Number(words[0]), Number(words[1]), Number(words[2]));
            messages.Add((guest, words[3..]));
        }
        return messages;
    }

    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}

/// <summary>A guest's connection, as the host knows it: who he is, and his player in the host's world.</summary>
public class BoltConnection
{
    /// <summary>Stand-in only: a guest's connection, with his player at the world's origin until he says where he is.</summary>
    public BoltConnection(ulong steamId)
    {
        SteamId = steamId;
        Player = new GameObject("Guest " + steamId);
    }

    /// <summary>Stand-in only: the guest's SteamID.</summary>
    public ulong SteamId { get; }

    /// <summary>Stand-in only: the guest's player in this world, where the guest last said he is.</summary>
    public GameObject Player { get; }
}

/// <summary>The id of a network entity, the same on every machine.</summary>
public struct NetworkId
{
    /// <summary>The id as one number.</summary>
    public ulong PackedValue;

    /// <summary>Wraps an id.</summary>
    public NetworkId(ulong packedValue)
    {
        PackedValue = packedValue;
    }
}

/// <summary>The network side of a game object.</summary>
public class BoltEntity : MonoBehaviour
{
    /// <summary>True once the entity is attached to the network, and so has its id.</summary>
    public bool isAttached { get; private set; }

    /// <summary>The entity's network id; meaningful once attached.</summary>
    public NetworkId networkId { get; private set; }

    /// <summary>Stand-in only: attaches the entity under the id that names it on every machine.</summary>
    public void Attach(ulong packedValue)
    {
        networkId = new NetworkId(packedValue);
        isAttached = true;
    }
}

/// <summary>A player's network setup; Attached runs when the player arrives.</summary>
public class BoltPlayerSetup : MonoBehaviour
{
    /// <summary>The player has arrived in the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attached() => Console.WriteLine($"[bolt] player {name} joined");
}
