// Stand-in for Photon Bolt (global namespace, as in the game): whether this process is the server or a client, the
// network entity of an object with the id every machine shares for it, and the player setup that runs when a player
// arrives. The host sets the flags and attaches the entities; there is no network, each process keeps its own.
using System;
using System.Runtime.CompilerServices;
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
