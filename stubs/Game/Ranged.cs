// Stand-in for the game's ranged weapon (Sons.Weapon.RangedWeapon) in the plainest form its callers need: loaded with
// an ammunition type, a shot spends a round and flies straight and at once along the aim from the projectile point;
// the first body on its line takes the impact (VailActor.ServerProcessImpact).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Ai.Vail;
using Sons.Items.Core;
using UnityEngine;

namespace Sons.Weapon
{
    /// <summary>A bow, crossbow, gun or thrown weapon: the model part that shoots.</summary>
    public class RangedWeapon : MonoBehaviour
    {
        /// <summary>How far a shot reaches, in metres.</summary>
        public float _range = 60f;
        /// <summary>The damage of a shot.</summary>
        public float _damage = 25f;
        /// <summary>The weight of a shot.</summary>
        public float _impactWeight = 1f;
        /// <summary>An AI (Kelvin) holds and fires it.</summary>
        public bool _controlledByAI;
        /// <summary>The item it is the model of.</summary>
        public ItemData _itemData;
        /// <summary>Where the projectile leaves from.</summary>
        public Transform _projectileTransform;
        /// <summary>Its model is loaded.</summary>
        public bool _renderableIsLoaded = true;
        /// <summary>Its ammunition, or null.</summary>
        Ammo _ammo;

        /// <summary>The last projectile it fired, or null.</summary>
        public GameObject LastFiredProjectile { get; private set; }

        /// <summary>Its ammunition, or null.</summary>
        public Ammo GetAmmo() => _ammo;

        /// <summary>Loads an ammunition.</summary>
        public void SetAmmo(Ammo ammo) => _ammo = ammo;

        /// <summary>Finds the projectile point in its model: the first child whose name holds "Projectile".</summary>
        public void FindProjectileTransformInRenderable()
        {
            Transform found = Find(transform);
            if (found != null) _projectileTransform = found;
        }

        static Transform Find(Transform at)
        {
            for (int i = 0; i < at.childCount; i++)
            {
                Transform child = at.GetChild(i);
                if (child.name.Contains("Projectile")) return child;
                Transform deeper = Find(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Fires at <paramref name="target"/> along <paramref name="direction"/>: a round is spent, the shot is heard,
        /// and the first collider on the line that is not the shooter's own takes it. The shot is instant, so the
        /// inherited velocity <paramref name="velocity"/> and the shooter's <paramref name="right"/> change nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Sons_Ai_Vail_IVailRangedWeapon_Shoot(Vector3 target, Vector3 velocity, Vector3 direction, Vector3 right)
        {
            if (_ammo == null || _ammo._properties == null || _ammo._currentCount <= 0)
            {
                Console.WriteLine($"[sound] {name}: click, no ammunition");
                return;
            }
            _ammo._currentCount--;
            Vector3 from = _projectileTransform != null ? _projectileTransform.position : transform.position;
            direction = direction.sqrMagnitude > 1e-8f ? direction.normalized : transform.forward;
            var projectile = new GameObject($"Projectile ({_ammo._properties._name})");
            projectile.transform.position = from;
            LastFiredProjectile = projectile;
            Console.WriteLine($"[sound] {name} fires");

            VailActor shooter = GetComponentInParent<VailActor>();
            var hits = new Il2CppStructArray<RaycastHit>(16);
            int count = Physics.RaycastNonAlloc(new Ray(from, direction), hits, _range, -1, QueryTriggerInteraction.Ignore);
            RaycastHit nearest = default;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || (shooter != null && hit.transform.root == shooter.transform.root)) continue;
                if (!found || hit.distance < nearest.distance) { nearest = hit; found = true; }
            }
            if (!found) return;
            projectile.transform.position = nearest.point;
            VailActor struck = nearest.collider.GetComponentInParent<VailActor>();
            if (struck == null) return;
            struck.ServerProcessImpact(nearest.collider, projectile, _damage, shooter != null ? shooter._actorStimuli : null, 0f,
                ImpactType.Projectile, false, direction, nearest.point, _impactWeight, struck.Blocks(from), false, false, false);
        }

        /// <summary>A weapon's ammunition: its type and the rounds loaded.</summary>
        public class Ammo : Il2CppSystem.Object
        {
            /// <summary>The rounds loaded.</summary>
            public int _currentCount;
            /// <summary>What the loaded type is, or null while its type is unknown.</summary>
            public AmmoProperties _properties;
            /// <summary>The ammunition item's id.</summary>
            int _itemType;

            /// <summary>Sets the ammunition's item; false when the item database does not know it.</summary>
            public bool SetItemType(int itemId)
            {
                _itemType = itemId;
                return ItemDatabaseManager.ItemById(itemId) != null;
            }

            /// <summary>Reads the properties of its item type again (none for an unknown item).</summary>
            public void Refresh()
            {
                ItemData data = ItemDatabaseManager.ItemById(_itemType);
                _properties = data != null ? new AmmoProperties { _itemId = _itemType, _name = data.Name } : null;
            }
        }

        /// <summary>What an ammunition type is: its item.</summary>
        public class AmmoProperties : Il2CppSystem.Object
        {
            /// <summary>The ammunition item's id.</summary>
            public int _itemId;
            /// <summary>Its name.</summary>
            public string _name;
        }
    }
}
