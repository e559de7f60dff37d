// Stand-in for the game's multiplayer item events (global namespace, as Bolt's): a guest giving an
// actor an item or asking for one back, and his orders to Kelvin; the host's handling of them
// (CoopServerCallbacks), and the guest's of what the host hands him back (CoopClientCallbacks).
// They travel as Bolt's messages: "give ENTITY ITEM", "request ENTITY ITEM", "order ENTITY ORDER SUB"
// to the host, "item ENTITY ITEM" back to the guest.
using System;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Utils;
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

    /// <summary>On the host: the guest who gave it.</summary>
    public BoltConnection RaisedBy;

    /// <summary>On a guest: sends the event to the host.</summary>
    public void Send() => BoltNetwork.SendToServer($"give {Actor.networkId.PackedValue} {ItemId}");
}

/// <summary>Bolt event: a guest asks an actor for an item back.</summary>
public class PlayerRequestActorItem : Il2CppSystem.Object
{
    /// <summary>The actor's network entity.</summary>
    public BoltEntity Actor;

    /// <summary>Item asked for.</summary>
    public int ItemId;

    /// <summary>On the host: the guest who asked.</summary>
    public BoltConnection RaisedBy;

    /// <summary>On a guest: sends the event to the host.</summary>
    public void Send() => BoltNetwork.SendToServer($"request {Actor.networkId.PackedValue} {ItemId}");
}

/// <summary>The host's handling of the guests' events.</summary>
public class CoopServerCallbacks : MonoBehaviour
{
    /// <summary>Each frame, the guests' messages that came are handled, each from that guest's player.</summary>
    void Update()
    {
        foreach ((BoltConnection guest, string[] w) in BoltNetwork.Receive())
        {
            BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(ulong.Parse(w[1])));
            // The item, or the order.
            int number = int.Parse(w[2]);

            if (w[0] == "give")
            {
                OnEvent(new PlayerGiveActorItem { Actor = entity, ItemId = number, ItemInstance = new ItemInstanceBoltDataToken { ItemInstance = new ItemInstance(number) }, RaisedBy = guest });
            }
            else if (w[0] == "request")
            {
                OnEvent(new PlayerRequestActorItem { Actor = entity, ItemId = number, RaisedBy = guest });
            }
            else if (entity != null && entity.GetComponent<Robby>() is Robby robby)
            {
                robby.ServerReceiveOrder((Robby.OrderType)number, int.Parse(w[3]), guest.Player.transform, true);
            }
        }
    }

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
    /// back goes to the guest.</summary>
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
            HandBack(actor, returned, evnt.RaisedBy);
        }
        else
        {
            // Refused: the guest's item is not lost, it goes back to him.
            HandBack(actor, item, evnt.RaisedBy);
        }
    }

    /// <summary>A guest asks an actor for an item back: when the actor lets go of it, it leaves his
    /// store for the guest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEvent(PlayerRequestActorItem evnt)
    {
        if (!TryGetVailActor(evnt.Actor, out VailActor actor, nameof(PlayerRequestActorItem)) || !actor.TryRequestItemBack(evnt.ItemId, out int returned) || returned <= 0)
        {
            return;
        }

        HandBack(actor, NpcItemManager.TryGetInstance(out NpcItemManager manager) ? manager.TakeFromStore(actor, returned) : new ItemInstance(returned), evnt.RaisedBy);
    }

    /// <summary>The actor hands the item to the guest; nothing for null.</summary>
    static void HandBack(VailActor actor, ItemInstance item, BoltConnection guest)
    {
        if (item?.Data != null)
        {
            Console.WriteLine($"[actor] {actor.name} hands the {item.Data.Name} back to {guest.Player.name}");
            BoltNetwork.SendTo(guest, $"item {actor.GetComponent<BoltEntity>().networkId.PackedValue} {item._itemId}");
        }
    }
}

/// <summary>A guest's handling of what the host hands him.</summary>
public class CoopClientCallbacks : MonoBehaviour
{
    /// <summary>Each frame, an item an actor handed back on the host comes into the player's inventory (or falls at
    /// his feet when it is full).</summary>
    void Update()
    {
        foreach ((BoltConnection _, string[] w) in BoltNetwork.Receive())
        {
            BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(ulong.Parse(w[1])));
            ItemData data = ItemDatabaseManager.ItemById(int.Parse(w[2]));
            Console.WriteLine($"[actor] {(entity != null ? entity.name : "someone")} hands the {data.Name} back");

            if (!LocalPlayer.Inventory.AddItem(data.Id, 1, true, false, null))
            {
                VailActor.InstantiateDroppedItem(data.PickupPrefab.gameObject, LocalPlayer.Transform.position, LocalPlayer.Transform.rotation);
            }
        }
    }
}
