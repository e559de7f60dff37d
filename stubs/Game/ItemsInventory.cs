// Stand-in for the game's inventories (Sons.Inventory, Sons.Player): item stores, the player's
// inventory with its backpack layout and held props, and the store of items given to actors.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Endnight.Types;
using Sons.Ai.Vail;
using Sons.Item;
using Sons.Items.Core;
using Sons.Player;
using UnityEngine;

namespace Sons.Inventory
{
    /// <summary>A store of item instances: an actor's items, or the player's.</summary>
    public class ItemInstanceManager : MonoBehaviour
    {
        readonly List<ItemInstance> _instances = new List<ItemInstance>();

        /// <summary>The instances held, oldest first.</summary>
        internal IReadOnlyList<ItemInstance> Instances => _instances;

        /// <summary>Adds the instance; false for an unknown item, one already held, or one over the
        /// item's most unless <paramref name="ignoreMax"/>.</summary>
        public bool TryAddItem(ItemInstance item, bool ignoreMax)
        {
            ItemData data = item?.Data;

            if (data == null || _instances.Contains(item) || (!ignoreMax && GetItemCount(data.Id) >= data.MaxAmount))
            {
                return false;
            }

            _instances.Add(item);
            return true;
        }

        /// <summary>Takes out that very instance; false when it is not held.</summary>
        public bool TryRemoveItem(ItemInstance item) => item != null && _instances.Remove(item);

        /// <summary>Takes out up to <paramref name="count"/> of the item, the newest first; with
        /// <paramref name="allOrNothing"/> nothing unless that many are held. Returns how many went.</summary>
        public int RemoveItems(int itemId, int count, bool allOrNothing)
        {
            if (allOrNothing && GetItemCount(itemId) < count)
            {
                return 0;
            }

            int removed = 0;

            for (int i = _instances.Count - 1; i >= 0 && removed < count; i--)
            {
                if (_instances[i]._itemId == itemId)
                {
                    _instances.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>How many of the item are held.</summary>
        public int GetItemCount(int itemId)
        {
            int count = 0;

            foreach (ItemInstance item in _instances)
            {
                if (item._itemId == itemId)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>The oldest instance of the item, or null.</summary>
        public ItemInstance GetSingleInstance(int itemId) => _instances.Find(item => item._itemId == itemId);
    }

    /// <summary>The items given to actors: one store per actor, keyed by the actor's unique id.</summary>
    public class NpcItemManager : SingletonBehaviour<NpcItemManager>
    {
        /// <summary>Each actor's store, by <see cref="VailActor.UniqueId"/>.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager> _actorItems = new Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager>();

        /// <summary>The stores read from a save, made into stores at <see cref="OnPostLoad"/>.</summary>
        Dictionary<int, List<int>> _loaded;

        /// <summary>The item ids in an actor's store, for the save; empty for none.</summary>
        internal List<int> ItemsOf(int uniqueId)
        {
            List<int> ids = new List<int>();

            if (_actorItems.TryGetValue(uniqueId, out ItemInstanceManager store) && store != null)
            {
                foreach (ItemInstance item in store.Instances)
                {
                    ids.Add(item._itemId);
                }
            }

            return ids;
        }

        /// <summary>Takes one of the item out of the actor's store, for whoever asked it back: that
        /// very instance, or a fresh one when the store holds none.</summary>
        internal ItemInstance TakeFromStore(VailActor actor, int itemId)
        {
            ItemInstance item = null;

            if (_actorItems.TryGetValue(actor.UniqueId, out ItemInstanceManager store) && store != null)
            {
                item = store.GetSingleInstance(itemId);
                store.TryRemoveItem(item);
            }

            return item ?? new ItemInstance(itemId);
        }

        /// <summary>The stores of a loaded save, by actor unique id; they replace the current ones
        /// at <see cref="OnPostLoad"/>.</summary>
        internal void SetLoaded(Dictionary<int, List<int>> stores)
        {
            _loaded = stores;
        }

        /// <summary>An actor is given an item: it goes into his store. An item held in a hand (a
        /// weapon) replaces the one he held, which comes back in <paramref name="returnedItem"/>.</summary>
        /// <returns>True when he took it.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGiveActorItem(VailActor actor, ItemInstance item, out ItemInstance returnedItem, MonoBehaviourStimuli stimuli)
        {
            returnedItem = null;
            ItemData data = item?.Data;

            if (actor == null || data == null)
            {
                return false;
            }

            if (!_actorItems.TryGetValue(actor.UniqueId, out ItemInstanceManager store) || store == null)
            {
                store = gameObject.AddComponent<ItemInstanceManager>();
                _actorItems[actor.UniqueId] = store;
            }

            ItemInstance previous = InHand(data) ? HeldBy(store) : null;

            if (!store.TryAddItem(item, false))
            {
                return false;
            }

            if (previous != null && store.TryRemoveItem(previous))
            {
                returnedItem = previous;
            }

            ActorReactions(actor, data.Id, stimuli);
            return true;
        }

        /// <summary>How the actor takes a given item: what the player sees him do.</summary>
        public void ActorReactions(VailActor actor, int itemId, MonoBehaviourStimuli stimuli)
        {
            ItemData data = ItemDatabaseManager.ItemById(itemId);
            string giver = stimuli != null ? " from " + stimuli.name : "";
            Console.WriteLine($"[actor] {actor.name} takes the {(data != null ? data.Name : "item " + itemId)}{giver} and nods");
        }

        /// <summary>After a save loaded: the stores it held replace the current ones.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPostLoad()
        {
            if (_loaded == null)
            {
                return;
            }

            foreach (ItemInstanceManager old in GetComponents<ItemInstanceManager>())
            {
                UnityEngine.Object.Destroy(old);
            }

            _actorItems = new Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager>();

            foreach (KeyValuePair<int, List<int>> pair in _loaded)
            {
                ItemInstanceManager store = gameObject.AddComponent<ItemInstanceManager>();

                foreach (int itemId in pair.Value)
                {
                    store.TryAddItem(new ItemInstance(itemId), true);
                }

                _actorItems[pair.Key] = store;
            }

            _loaded = null;
        }

        /// <summary>Whether the item is one held in a hand, one at a time.</summary>
        static bool InHand(ItemData data) => (data.Type & (Types.Weapon | Types.RangedWeapon)) != 0;

        /// <summary>The item in the store's hand, or null.</summary>
        static ItemInstance HeldBy(ItemInstanceManager store)
        {
            foreach (ItemInstance held in store.Instances)
            {
                if (held.Data != null && InHand(held.Data))
                {
                    return held;
                }
            }

            return null;
        }
    }

    /// <summary>The player's inventory: his items, the backpack that shows them and his held props.
    /// Needs the item database awake first.</summary>
    public class PlayerInventory : MonoBehaviour
    {
        ItemInstanceManager _items;

        /// <summary>Where each item sits in the player's hand.</summary>
        public InventoryProps InventoryProps { get; private set; }

        void Awake()
        {
            _items = gameObject.AddComponent<ItemInstanceManager>();

            GameObject props = new GameObject("InventoryProps");
            props.transform.SetParent(transform, false);
            InventoryProps = props.AddComponent<InventoryProps>();

            // The backpack's layout: a place per item with its model, as the inventory screen shows it.
            GameObject backpack = new GameObject("Backpack");
            backpack.transform.SetParent(transform, false);

            foreach (ItemCatalog.Entry entry in ItemCatalog.All)
            {
                GameObject place = new GameObject(ItemCatalog.Plain(entry.Name) + "InventoryLayoutGroup");
                place.transform.SetParent(backpack.transform, false);
                place.AddComponent<InventoryLayoutItemGroup>()._itemId = entry.Id;

                GameObject shown = new GameObject("Model");
                shown.transform.SetParent(place.transform, false);
                ItemRenderable renderable = shown.AddComponent<ItemRenderable>();
                renderable._itemId = entry.Id;
                renderable._baseRenderable = ItemDatabaseManager.ModelOf(entry.Id);

                if (entry.Held)
                {
                    Transform locator = new GameObject(ItemCatalog.Plain(entry.Name) + "HeldLocator").transform;
                    locator.SetParent(props.transform, false);
                    locator.localPosition = entry.Grip;
                    locator.localRotation = Quaternion.Euler(entry.GripEuler);
                    InventoryProps._propDefinitions.Add(new InventoryProps.PropDefinition { _itemId = entry.Id, _heldLocator = locator });
                }
            }
        }

        /// <summary>Adds <paramref name="amount"/> of the item (<paramref name="instance"/> for the first
        /// when given); false, adding nothing, when that goes over the item's most unless
        /// <paramref name="ignoreMax"/>. With <paramref name="showMessage"/> the HUD says so.</summary>
        public bool AddItem(int itemId, int amount, bool showMessage, bool ignoreMax, ItemInstance instance)
        {
            ItemData data = ItemDatabaseManager.ItemById(itemId);

            if (data == null || amount <= 0 || (!ignoreMax && _items.GetItemCount(itemId) + amount > data.MaxAmount))
            {
                return false;
            }

            for (int i = 0; i < amount; i++)
            {
                _items.TryAddItem(i == 0 && instance != null && instance._itemId == itemId ? instance : new ItemInstance(itemId), true);
            }

            if (showMessage)
            {
                Console.WriteLine($"[hud] +{amount} {data.Name}");
            }

            return true;
        }

        /// <summary>Takes out up to <paramref name="amount"/> of the item; how many went.</summary>
        public int RemoveItem(int itemId, int amount) => _items.RemoveItems(itemId, amount, false);

        /// <summary>Takes out that very instance; false when the player does not have it.</summary>
        public bool RemoveItem(ItemInstance item) => _items.TryRemoveItem(item);

        /// <summary>How many of the item the player has.</summary>
        public int AmountOf(int itemId) => _items.GetItemCount(itemId);

        /// <summary>One of the player's instances of the item, or null.</summary>
        public ItemInstance GetInstance(int itemId) => _items.GetSingleInstance(itemId);

        /// <summary>Every instance the player has, oldest first.</summary>
        internal IReadOnlyList<ItemInstance> Instances => _items.Instances;
    }

    /// <summary>A place of the backpack's layout: the model of one item.</summary>
    public class InventoryLayoutItemGroup : MonoBehaviour
    {
        /// <summary>Item shown.</summary>
        public int _itemId;

        /// <summary>Item shown.</summary>
        public int ItemId => _itemId;
    }
}

namespace Sons.Player
{
    /// <summary>The player's held props: for each item, the locator it sits at in his hand.</summary>
    public class InventoryProps : MonoBehaviour
    {
        /// <summary>One prop per item held in the hand.</summary>
        public Il2CppSystem.Collections.Generic.List<PropDefinition> _propDefinitions = new Il2CppSystem.Collections.Generic.List<PropDefinition>();

        /// <summary>An item and where the hand holds it.</summary>
        public class PropDefinition : Il2CppSystem.Object
        {
            /// <summary>Item held.</summary>
            public int _itemId;

            /// <summary>Its place in the hand, under the props.</summary>
            public Transform _heldLocator;
        }
    }
}
