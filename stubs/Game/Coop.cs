// Stand-in for the game's multiplayer item events (global namespace, as Bolt's): a guest giving an
// actor an item or asking for one back, and the host's handling of them (CoopServerCallbacks).
using System;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Inventory;
using Sons.Items.Core;
using UnityEngine;

/// <summary>Bolt event: a guest gives an actor an item.</summary>
public class PlayerGiveActorItem : Il2CppSystem.Object
{
    /// <summary>The actor's network entity.</summary>
    public BoltEntity Actor;

    /// <summary>Item given.</summary>
    public int ItemId;

    /// <summary>The guest's instance of it (an <see cref="ItemInstanceBoltDataToken"/>), or null.</summary>
    public Il2CppSystem.Object ItemInstance;
}

/// <summary>Bolt event: a guest asks an actor for an item back.</summary>
public class PlayerRequestActorItem : Il2CppSystem.Object
{
    /// <summary>The actor's network entity.</summary>
    public BoltEntity Actor;

    /// <summary>Item asked for.</summary>
    public int ItemId;
}

/// <summary>The host's handling of the guests' events.</summary>
public class CoopServerCallbacks : MonoBehaviour
{
    /// <summary>The actor of a network entity; false (and a line naming <paramref name="caller"/>)
    /// when the entity has none.</summary>
    public static bool TryGetVailActor(BoltEntity entity, out VailActor actor, string caller)
    {
        actor = entity != null ? entity.GetComponent<VailActor>() : null;

        if (actor == null)
        {
            Console.WriteLine($"[coop] {caller}: no actor for that entity");
            return false;
        }

        return true;
    }

    /// <summary>A guest gives an actor an item: he is given it as if by the host. What he hands
    /// back falls at his feet, since the guest's inventory is on another machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEvent(PlayerGiveActorItem evnt)
    {
        if (!TryGetVailActor(evnt.Actor, out VailActor actor, nameof(PlayerGiveActorItem)) || !NpcItemManager.TryGetInstance(out NpcItemManager manager))
        {
            return;
        }

        ItemInstance item = evnt.ItemInstance?.TryCast<ItemInstanceBoltDataToken>()?.ItemInstance ?? new ItemInstance(evnt.ItemId);

        if (manager.TryGiveActorItem(actor, item, out ItemInstance returned, null))
        {
            Drop(actor, returned);
        }
        else
        {
            // Refused: the guest's item is not lost, it falls at the actor's feet.
            Drop(actor, item);
        }
    }

    /// <summary>A guest asks an actor for an item back: when the actor lets go of it, it leaves his
    /// store and falls at his feet for the guest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEvent(PlayerRequestActorItem evnt)
    {
        if (!TryGetVailActor(evnt.Actor, out VailActor actor, nameof(PlayerRequestActorItem)) || !actor.TryRequestItemBack(evnt.ItemId, out int returned) || returned <= 0)
        {
            return;
        }

        Drop(actor, NpcItemManager.TryGetInstance(out NpcItemManager manager) ? manager.TakeFromStore(actor, returned) : new ItemInstance(returned));
    }

    /// <summary>Puts the item as a pickup at the actor's feet; nothing for null.</summary>
    static void Drop(VailActor actor, ItemInstance item)
    {
        ItemData data = item?.Data;

        if (data?.PickupPrefab != null)
        {
            VailActor.InstantiateDroppedItem(data.PickupPrefab.gameObject, actor.transform.position, actor.transform.rotation);
        }
    }
}
