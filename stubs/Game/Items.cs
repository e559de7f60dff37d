// Stand-in for the game's item core (Sons.Items.Core): the item database, item data and
// instances, item models (ItemRenderable), and the item catalog it is built from (Sons.Item).
// The catalog is a handful of items in code: the game's art and its thousand items can't be had.
using System.Collections.Generic;
using Sons.Gameplay.GrabBag;
using Sons.Items.Core;
using UnityEngine;

namespace Sons.Items.Core
{
    /// <summary>The game's item-type flags, as the AcceptedItemTypes setting names them.</summary>
    [System.Flags]
    public enum Types
    {
        NONE = 0,
        Weapon = 1,
        RangedWeapon = 2,
        Ammo = 4,
        Plant = 8,
        Material = 16,
        Clothing = 32,
        Armour = 64,
    }

    /// <summary>What dealt an impact.</summary>
    public enum ImpactType
    {
        Melee,
        Projectile,
        Explosion,
        Fire,
    }

    /// <summary>An ammunition a ranged weapon takes: the ammo item's id.</summary>
    public class AmmoType : Il2CppSystem.Object
    {
        /// <summary>Item id of the ammunition.</summary>
        public int _itemId;
    }

    /// <summary>The numbers of a melee weapon.</summary>
    public class MeleeWeaponData : ScriptableObject
    {
        /// <summary>Damage of a normal swing.</summary>
        public float Damage { get; set; }

        /// <summary>Damage of a charged (heavy) swing.</summary>
        public float ChargeAttackDamage { get; set; }
    }

    /// <summary>What the game knows of an item: id, name, type, models, weapon numbers.</summary>
    public class ItemData : ScriptableObject
    {
        /// <summary>Model shown in a hand; null when the item has none.</summary>
        public Transform _heldPrefab;

        /// <summary>Model lying in the world.</summary>
        public Transform _pickupPrefab;

        /// <summary>Item id.</summary>
        public int Id { get; set; }

        /// <summary>Name shown to the player.</summary>
        public string Name { get; set; }

        /// <summary>Type flags.</summary>
        public Types Type { get; set; }

        /// <summary>How many of it one inventory holds at most.</summary>
        public int MaxAmount { get; set; }

        /// <summary>Melee numbers; null for an item that is no melee weapon.</summary>
        public MeleeWeaponData MeleeWeaponData { get; set; }

        /// <summary>The ammunition a ranged weapon takes; empty for other items.</summary>
        public Il2CppSystem.Collections.Generic.List<AmmoType> CompatibleAmmo { get; } = new Il2CppSystem.Collections.Generic.List<AmmoType>();

        /// <summary>Model lying in the world.</summary>
        public Transform PickupPrefab => _pickupPrefab;
    }

    /// <summary>One item a player, an actor or a store owns.</summary>
    public class ItemInstance : Il2CppSystem.Object
    {
        /// <summary>Item id.</summary>
        public int _itemId;

        /// <summary>A new instance of item <paramref name="itemId"/>.</summary>
        public ItemInstance(int itemId)
        {
            _itemId = itemId;
        }

        /// <summary>The item's data, null for an id the database does not know.</summary>
        public ItemData Data => ItemDatabaseManager.ItemById(_itemId);
    }

    /// <summary>An item instance as a Bolt event carries it.</summary>
    public class ItemInstanceBoltDataToken : Il2CppSystem.Object
    {
        /// <summary>The instance carried.</summary>
        public ItemInstance ItemInstance;
    }

    /// <summary>Shows an item's model: built from the renderable it names when it wakes with none.</summary>
    public class ItemRenderable : MonoBehaviour
    {
        /// <summary>Item shown.</summary>
        public int _itemId;

        /// <summary>The model asset shown.</summary>
        public GameObject _baseRenderable;

        /// <summary>Whether the item has other looks.</summary>
        public bool _hasVariations;

        /// <summary>Whether one of the other looks is shown.</summary>
        public bool _useVariations;

        /// <summary>The other looks.</summary>
        public Il2CppSystem.Collections.Generic.List<GameObject> _renderableVariations;

        /// <summary>Whether the animated model is shown instead of the base one.</summary>
        public bool _useAnimated;

        /// <summary>The animated model asset.</summary>
        public GameObject _animatedRenderable;

        /// <summary>Whether <see cref="_scale"/> is applied to the model.</summary>
        public bool _applyScale;

        /// <summary>Scale of the model.</summary>
        public Vector3 _scale = Vector3.one;

        void Start()
        {
            // A place whose model was taken away (or never made) builds its model from the fields.
            if (transform.childCount > 0)
            {
                return;
            }

            GameObject asset = _useVariations && _renderableVariations != null && _renderableVariations.Count > 0
                ? _renderableVariations[0]
                : _useAnimated && _animatedRenderable != null ? _animatedRenderable : _baseRenderable;

            if (asset == null)
            {
                return;
            }

            GameObject model = UnityEngine.Object.Instantiate(asset, transform, false);
            model.SetActive(true);

            if (_applyScale)
            {
                model.transform.localScale = _scale;
            }
        }
    }

    /// <summary>The item database: every item by id, with its models.</summary>
    public class ItemDatabaseManager : MonoBehaviour
    {
        /// <summary>The database of the running game; null until it wakes.</summary>
        public static ItemDatabaseManager _instance;

        readonly Il2CppSystem.Collections.Generic.List<ItemData> _items = new Il2CppSystem.Collections.Generic.List<ItemData>();
        readonly Dictionary<int, ItemData> _byId = new Dictionary<int, ItemData>();

        /// <summary>The model assets by item id, for the places of the bag and the backpack.</summary>
        readonly Dictionary<int, GameObject> _models = new Dictionary<int, GameObject>();

        /// <summary>Every item, in id order; null before the database wakes.</summary>
        public static Il2CppSystem.Collections.Generic.List<ItemData> Items => _instance != null ? _instance._items : null;

        /// <summary>The item of that id, or null.</summary>
        public static ItemData ItemById(int id) =>
            _instance != null && _instance._byId.TryGetValue(id, out ItemData data) ? data : null;

        /// <summary>The model asset of an item (a mesh of the item's size), or null.</summary>
        internal static GameObject ModelOf(int id) =>
            _instance != null && _instance._models.TryGetValue(id, out GameObject model) ? model : null;

        void Awake()
        {
            _instance = this;

            // Prefabs and model assets are assets, outside every scene: a copy of one is made in
            // the world.
            GameObject assets = new GameObject("ItemAssets");
            assets.MarkAsPrefab();

            foreach (Sons.Item.ItemCatalog.Entry entry in Sons.Item.ItemCatalog.All)
            {
                ItemData data = new ItemData
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    Type = entry.Type,
                    MaxAmount = entry.MaxAmount,
                    MeleeWeaponData = entry.Damage > 0f ? new MeleeWeaponData { Damage = entry.Damage, ChargeAttackDamage = entry.ChargeDamage } : null,
                };

                if (entry.AmmoId > 0)
                {
                    data.CompatibleAmmo.Add(new AmmoType { _itemId = entry.AmmoId });
                }

                GameObject model = Model(entry, assets.transform);
                _models[entry.Id] = model;
                data._pickupPrefab = Prefab(entry, "Pickup", model, assets.transform).transform;

                if (entry.Held)
                {
                    GameObject held = Prefab(entry, "Held", model, assets.transform);
                    data._heldPrefab = held.transform;

                    // A gun's held model is the part that shoots, from a projectile point at its
                    // muzzle.
                    if ((entry.Type & Types.RangedWeapon) != 0)
                    {
                        Sons.Weapon.RangedWeapon weapon = held.AddComponent<Sons.Weapon.RangedWeapon>();
                        weapon._itemData = data;
                        Transform muzzle = new GameObject("ProjectileSpawn").transform;
                        muzzle.SetParent(held.transform, false);
                        muzzle.localPosition = new Vector3(0f, entry.Size.y, entry.Size.z * 0.5f);
                    }
                }

                _items.Add(data);
                _byId[data.Id] = data;
            }
        }

        /// <summary>The item's model asset: a mesh as large as the item.</summary>
        static GameObject Model(Sons.Item.ItemCatalog.Entry entry, Transform under)
        {
            GameObject model = new GameObject(Sons.Item.ItemCatalog.Plain(entry.Name) + "Model");
            model.transform.SetParent(under, false);
            Mesh mesh = new Mesh { name = entry.Name };
            // The grip is at the model's origin and the item runs up its y axis from there.
            mesh.bounds = new Bounds(new Vector3(0f, entry.Size.y * 0.5f, 0f), entry.Size);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            return model;
        }

        /// <summary>A prefab of the item: its renderable with a copy of the model under it.</summary>
        static GameObject Prefab(Sons.Item.ItemCatalog.Entry entry, string kind, GameObject model, Transform under)
        {
            GameObject prefab = new GameObject(Sons.Item.ItemCatalog.Plain(entry.Name) + kind);
            prefab.transform.SetParent(under, false);
            ItemRenderable renderable = prefab.AddComponent<ItemRenderable>();
            renderable._itemId = entry.Id;
            renderable._baseRenderable = model;
            UnityEngine.Object.Instantiate(model, prefab.transform, false).name = model.name;
            return prefab;
        }
    }
}

namespace Sons.Item
{
    /// <summary>The items of the stand-in game, from which <see cref="ItemDatabaseManager"/> builds
    /// its database: a few weapons, a gun and its ammunition, and things that are no weapon.</summary>
    public static class ItemCatalog
    {
        /// <summary>One item.</summary>
        public sealed class Entry
        {
            /// <summary>Item id.</summary>
            public int Id;
            /// <summary>Name shown to the player.</summary>
            public string Name;
            /// <summary>Type flags.</summary>
            public Types Type;
            /// <summary>How many one inventory holds.</summary>
            public int MaxAmount = 1;
            /// <summary>The give bag page with a place for it; null when the game's bag has none.</summary>
            public GrabBagCategory? BagPage;
            /// <summary>Whether it has a model to hold in a hand.</summary>
            public bool Held;
            /// <summary>Size of its model, in metres (length along y).</summary>
            public Vector3 Size;
            /// <summary>Melee damage, normal and charged; 0 for no melee weapon.</summary>
            public float Damage, ChargeDamage;
            /// <summary>Item id of the ammunition it takes; 0 for none.</summary>
            public int AmmoId;
            /// <summary>Where the player's hand holds it: position and turn of the held locator. The hand's fingers hang
            /// along its −y with the thumb at +z; a turn of (90, 0, 0) lays a model's +y (a blade's length) along +z, ahead
            /// of the fist, as the pistol's barrel points.</summary>
            public Vector3 Grip, GripEuler;
        }

        /// <summary>Every item, in id order.</summary>
        public static readonly Entry[] All =
        {
            new Entry { Id = 1, Name = "Katana", Type = Types.Weapon, Held = true, Size = new Vector3(0.03f, 1.0f, 0.01f), Damage = 30f, ChargeDamage = 55f, Grip = new Vector3(0f, 0.02f, 0.01f), GripEuler = new Vector3(90f, 0f, 0f) },
            new Entry { Id = 2, Name = "Machete", Type = Types.Weapon, Held = true, Size = new Vector3(0.05f, 0.6f, 0.01f), Damage = 24f, ChargeDamage = 40f, Grip = new Vector3(0f, 0.02f, 0.01f), GripEuler = new Vector3(90f, 0f, 0f) },
            new Entry { Id = 3, Name = "Stick", Type = Types.Weapon | Types.Material, MaxAmount = 10, BagPage = GrabBagCategory.MeleeWeapons, Held = true, Size = new Vector3(0.04f, 1.2f, 0.04f), Damage = 10f, ChargeDamage = 16f, Grip = new Vector3(0f, 0.03f, 0f), GripEuler = new Vector3(90f, 0f, 0f) },
            new Entry { Id = 4, Name = "Crafted Axe", Type = Types.Weapon, BagPage = GrabBagCategory.MeleeWeapons, Held = true, Size = new Vector3(0.2f, 0.7f, 0.03f), Damage = 20f, ChargeDamage = 34f, Grip = new Vector3(0f, 0.03f, 0.01f), GripEuler = new Vector3(90f, 0f, 0f) },
            new Entry { Id = 5, Name = "Pistol", Type = Types.RangedWeapon, Held = true, Size = new Vector3(0.03f, 0.15f, 0.2f), AmmoId = 6, Grip = new Vector3(0f, 0.01f, 0.02f) },
            new Entry { Id = 6, Name = "Pistol Ammo", Type = Types.Ammo, MaxAmount = 30, BagPage = GrabBagCategory.RangedWeapons, Size = new Vector3(0.01f, 0.02f, 0.01f) },
            new Entry { Id = 7, Name = "Aloe Vera", Type = Types.Plant, MaxAmount = 10, BagPage = GrabBagCategory.Medicine, Size = new Vector3(0.1f, 0.2f, 0.1f) },
            new Entry { Id = 8, Name = "Cloth", Type = Types.Material, MaxAmount = 20, BagPage = GrabBagCategory.Tinker, Size = new Vector3(0.2f, 0.02f, 0.2f) },
            new Entry { Id = 9, Name = "Hoodie", Type = Types.Clothing, BagPage = GrabBagCategory.Clothes, Size = new Vector3(0.5f, 0.6f, 0.2f) },
            new Entry { Id = 10, Name = "Leaf Armour", Type = Types.Armour, MaxAmount = 10, BagPage = GrabBagCategory.Clothes, Size = new Vector3(0.2f, 0.3f, 0.05f) },
        };

        /// <summary>A name without spaces, as the game names objects ("Crafted Axe" → "CraftedAxe").</summary>
        public static string Plain(string name) => name.Replace(" ", "");
    }
}
