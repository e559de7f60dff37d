// Stand-in for the game's give bag (Sons.Gameplay.GrabBag, and the give interaction of
// Sons.Inventory): the bag's pages and places, opening it to give an actor something, greying what
// can't be given, and the give itself. What the bag shows is printed as "[bag] ..." lines.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Gameplay.GrabBag;
using Sons.Item;
using Sons.Items.Core;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Gameplay.GrabBag
{
    /// <summary>A page of the give bag. The usual weapon pages are 6 and 10.</summary>
    public enum GrabBagCategory
    {
        Clothes = 0,
        Food = 1,
        Medicine = 2,
        Materials = 3,
        Tinker = 4,
        Tools = 5,
        MeleeWeapons = 6,
        Throwables = 7,
        Explosives = 8,
        Ammo = 9,
        RangedWeapons = 10,
        VirginiaClothes = 11,
        VirginiaWeapons = 12,
    }

    /// <summary>A place on a bag page: where one item shows.</summary>
    public class GrabBagLayoutItemGroup : MonoBehaviour
    {
        /// <summary>Item shown.</summary>
        public int _itemId;

        /// <summary>Data of the item shown.</summary>
        public ItemData _itemData;

        /// <summary>The place's slot visuals; the stand-in's places have none, their model is their ItemRenderable.</summary>
        public Il2CppSystem.Collections.Generic.List<MonoBehaviour> _layoutItems = new Il2CppSystem.Collections.Generic.List<MonoBehaviour>();

        /// <summary>Item shown.</summary>
        public int ItemId => _itemId;
    }

    /// <summary>The give bag: its pages, which of them are open, and the give.</summary>
    public class GrabBagController : MonoBehaviour
    {
        /// <summary>Every page with its places; null until the bag is first opened.</summary>
        public Il2CppSystem.Collections.Generic.List<GrabBagCategoryGroup> _categoryGroups;

        /// <summary>The actor given to while the bag is open, else null.</summary>
        public VailActor _actor;

        /// <summary>The pages shown while the bag is open.</summary>
        readonly List<GrabBagCategory> _open = new List<GrabBagCategory>();

        /// <summary>One page: its root and its places.</summary>
        public class GrabBagCategoryGroup : Il2CppSystem.Object
        {
            /// <summary>Which page.</summary>
            public GrabBagCategory _categoryType;

            /// <summary>The page's root; places sit under it.</summary>
            public GameObject _layoutGroupRoot;

            /// <summary>The page's places.</summary>
            public Il2CppSystem.Collections.Generic.List<GrabBagLayoutItemGroup> _layoutItemGroups;
        }

        /// <summary>Makes the pages and the game's places once, from the item database: a place
        /// named "(item)LayoutGroup" for each item the catalog puts on a page.</summary>
        internal void Build()
        {
            if (_categoryGroups != null)
            {
                return;
            }

            _categoryGroups = new Il2CppSystem.Collections.Generic.List<GrabBagCategoryGroup>();

            foreach (GrabBagCategory page in Enum.GetValues<GrabBagCategory>())
            {
                GameObject root = new GameObject(page + "Page");
                root.transform.SetParent(transform, false);
                GrabBagCategoryGroup group = new GrabBagCategoryGroup
                {
                    _categoryType = page,
                    _layoutGroupRoot = root,
                    _layoutItemGroups = new Il2CppSystem.Collections.Generic.List<GrabBagLayoutItemGroup>(),
                };

                foreach (ItemCatalog.Entry entry in ItemCatalog.All)
                {
                    if (entry.BagPage != page)
                    {
                        continue;
                    }

                    GameObject place = new GameObject(ItemCatalog.Plain(entry.Name) + "LayoutGroup");
                    place.transform.SetParent(root.transform, false);
                    GrabBagLayoutItemGroup layout = place.AddComponent<GrabBagLayoutItemGroup>();
                    layout._itemId = entry.Id;
                    layout._itemData = ItemDatabaseManager.ItemById(entry.Id);

                    GameObject shown = new GameObject("Model");
                    shown.transform.SetParent(place.transform, false);
                    ItemRenderable renderable = shown.AddComponent<ItemRenderable>();
                    renderable._itemId = entry.Id;
                    renderable._baseRenderable = ItemDatabaseManager.ModelOf(entry.Id);
                    group._layoutItemGroups.Add(layout);
                }

                _categoryGroups.Add(group);
            }
        }

        /// <summary>Opens the bag on <paramref name="pages"/> to give <paramref name="actor"/>
        /// something, and shows it.</summary>
        internal void Open(VailActor actor, Il2CppSystem.Collections.Generic.List<GrabBagCategory> pages)
        {
            Build();
            _actor = actor;
            _open.Clear();

            for (int i = 0; i < pages.Count; i++)
            {
                if (!_open.Contains(pages[i]))
                {
                    _open.Add(pages[i]);
                }
            }

            Console.WriteLine($"[bag] open, giving to {actor.name}");
            Print();
        }

        /// <summary>Prints the open pages as the player sees them: on each, the items he has that
        /// a shown place holds, "x3" for several, "(greyed)" for those that can't be given.</summary>
        public void Print()
        {
            if (_actor == null)
            {
                Console.WriteLine("[bag] closed");
                return;
            }

            if (_open.Count == 0)
            {
                Console.WriteLine("[bag] no page");
                return;
            }

            foreach (GrabBagCategory page in _open)
            {
                List<string> shown = new List<string>();
                List<int> seen = new List<int>();

                foreach (GrabBagLayoutItemGroup place in Places(page))
                {
                    int count = LocalPlayer.Inventory != null ? LocalPlayer.Inventory.AmountOf(place.ItemId) : 0;

                    if (count <= 0 || seen.Contains(place.ItemId))
                    {
                        continue;
                    }

                    seen.Add(place.ItemId);
                    ItemData data = ItemDatabaseManager.ItemById(place.ItemId);
                    string name = data != null ? data.Name : "item " + place.ItemId;
                    shown.Add(name + (count > 1 ? " x" + count : "") + (CanDoGiveInteraction(LocalPlayer.Inventory.GetInstance(place.ItemId)) ? "" : " (greyed)"));
                }

                Console.WriteLine($"[bag] page {page}: {(shown.Count > 0 ? string.Join(", ", shown) : "(empty)")}");
            }
        }

        /// <summary>Whether the player can give this item now: the bag is open to an actor, the
        /// player has the item, and a shown place on an open page holds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDoGiveInteraction(ItemInstance item)
        {
            if (_actor == null || item?.Data == null || LocalPlayer.Inventory == null || LocalPlayer.Inventory.AmountOf(item._itemId) <= 0)
            {
                return false;
            }

            foreach (GrabBagCategory page in _open)
            {
                foreach (GrabBagLayoutItemGroup place in Places(page))
                {
                    if (place.ItemId == item._itemId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>The player clicks an item in the open bag: if it can be given, the actor is
        /// given it; it leaves the player's inventory, and what the actor hands back comes in
        /// (or falls at the player's feet when the inventory is full). A guest's give goes to the host.</summary>
        /// <returns>True when the actor took it (on a guest: when it went to the host).</returns>
        public bool Give(ItemInstance item)
        {
            string name = item?.Data != null ? item.Data.Name : "nothing";

            if (!CanDoGiveInteraction(item))
            {
                Console.WriteLine($"[bag] {name} can't be given");
                return false;
            }

            VailActor actor = _actor;

            // A guest's give is the host's to carry out: the item goes there, nothing is given here.
            if (BoltNetwork.isClient)
            {
                LocalPlayer.Inventory.RemoveItem(item);
                new PlayerGiveActorItem { Actor = actor.GetComponent<BoltEntity>(), ItemId = item._itemId, ItemInstance = new ItemInstanceBoltDataToken { ItemInstance = item } }.Send();
                Console.WriteLine($"[bag] you give the {name} to {actor.name} (sent to the host)");
                return true;
            }

            if (!Sons.Inventory.NpcItemManager.TryGetInstance(out Sons.Inventory.NpcItemManager manager))
            {
                return false;
            }

            MonoBehaviourStimuli giver = LocalPlayer.Transform != null ? LocalPlayer.Transform.GetComponentInChildren<MonoBehaviourStimuli>(true) : null;

            if (!manager.TryGiveActorItem(actor, item, out ItemInstance returned, giver))
            {
                Console.WriteLine($"[bag] {actor.name} does not take the {name}");
                return false;
            }

            LocalPlayer.Inventory.RemoveItem(item);
            Console.WriteLine($"[bag] you give the {name} to {actor.name}");

            if (returned?.Data != null && !LocalPlayer.Inventory.AddItem(returned._itemId, 1, true, false, returned))
            {
                VailActor.InstantiateDroppedItem(returned.Data.PickupPrefab.gameObject, LocalPlayer.Transform.position, LocalPlayer.Transform.rotation);
            }

            return true;
        }

        /// <summary>Closes the bag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            _actor = null;
            _open.Clear();
            Console.WriteLine("[bag] closed");
        }

        /// <summary>The shown places of a page.</summary>
        IEnumerable<GrabBagLayoutItemGroup> Places(GrabBagCategory page)
        {
            for (int i = 0; _categoryGroups != null && i < _categoryGroups.Count; i++)
            {
                GrabBagCategoryGroup group = _categoryGroups[i];

                if (group == null || group._categoryType != page || group._layoutItemGroups == null)
                {
                    continue;
                }

                for (int k = 0; k < group._layoutItemGroups.Count; k++)
                {
                    GrabBagLayoutItemGroup place = group._layoutItemGroups[k];

                    if (place != null && place.gameObject.activeSelf)
                    {
                        yield return place;
                    }
                }
            }
        }
    }
}

namespace Sons.Inventory
{
    /// <summary>The give interaction on an actor: the player starts giving him something.</summary>
    public class ReceiveItemsInteractionTrigger : MonoBehaviour
    {
        /// <summary>The actor this trigger belongs to (on his object or above it).</summary>
        public bool TryGetVailActor(out VailActor actor)
        {
            actor = GetComponentInParent<VailActor>();
            return actor != null;
        }

        /// <summary>The player starts giving: the give bag opens for the actor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginInteraction()
        {
            if (TryGetVailActor(out VailActor actor) && GiveItemsController._instance != null)
            {
                GiveItemsController._instance.Open(actor);
            }
        }

        /// <summary>The player asks the actor for an item back: when the actor lets go of it, it
        /// leaves his store for the player's inventory (or the ground at the player's feet when
        /// the inventory is full).</summary>
        /// <returns>True when the actor handed it over (on a guest: when it was asked of the host).</returns>
        public bool RequestItemBack(int itemId)
        {
            // A guest asks the host, whose actor hands it over (CoopClientCallbacks).
            if (BoltNetwork.isClient && TryGetVailActor(out VailActor asked))
            {
                new PlayerRequestActorItem { Actor = asked.GetComponent<BoltEntity>(), ItemId = itemId }.Send();
                Console.WriteLine($"[bolt] you ask {asked.name} for the {ItemDatabaseManager.ItemById(itemId)?.Name} back (sent to the host)");
                return true;
            }

            if (!TryGetVailActor(out VailActor actor) || !actor.TryRequestItemBack(itemId, out int returned) || returned <= 0
                || !NpcItemManager.TryGetInstance(out NpcItemManager manager))
            {
                Console.WriteLine($"[actor] {(actor != null ? actor.name : name)} keeps it");
                return false;
            }

            ItemInstance item = manager.TakeFromStore(actor, returned);
            string itemName = item.Data != null ? item.Data.Name : "item " + returned;
            Console.WriteLine($"[actor] {actor.name} hands the {itemName} back");

            if (LocalPlayer.Inventory == null || !LocalPlayer.Inventory.AddItem(returned, 1, true, false, item))
            {
                Transform at = LocalPlayer.Transform != null ? LocalPlayer.Transform : actor.transform;
                VailActor.InstantiateDroppedItem(item.Data.PickupPrefab.gameObject, at.position, at.rotation);
            }

            return true;
        }
    }

    /// <summary>Opens the give bag for an actor, on the pages the game offers him. Adds its
    /// <see cref="GrabBagController"/> beside itself when it has none.</summary>
    public class GiveItemsController : MonoBehaviour
    {
        /// <summary>The give controller of the running game.</summary>
        public static GiveItemsController _instance;

        /// <summary>The bag it opens.</summary>
        public GrabBagController _grabBagController;

        /// <summary>The actor given to.</summary>
        VailActor _actor;

        void Awake()
        {
            _instance = this;

            if (_grabBagController == null)
            {
                _grabBagController = gameObject.AddComponent<GrabBagController>();
            }
        }

        /// <summary>Opens the bag to give <paramref name="actor"/> something.</summary>
        internal void Open(VailActor actor)
        {
            _actor = actor;
            // Built first, so the pages are there when the valid ones are asked for.
            _grabBagController.Build();
            _grabBagController.Open(actor, GetValidGrabBagCategories());
        }

        /// <summary>The pages the bag shows for the actor given to: Kelvin is given only clothes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<GrabBagCategory> GetValidGrabBagCategories()
        {
            Il2CppSystem.Collections.Generic.List<GrabBagCategory> pages = new Il2CppSystem.Collections.Generic.List<GrabBagCategory>();

            if (_actor != null && _actor.TypeId == VailActorTypeId.Robby)
            {
                pages.Add(GrabBagCategory.Clothes);
            }

            return pages;
        }
    }
}
