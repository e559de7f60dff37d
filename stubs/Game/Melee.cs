// Stand-ins for the game's melee hits (Sons.Gameplay: MeleeWeapon, MeleeImpactData) and NPC armour
// (Sons.Wearable.Armour). A blade is a trigger collider with a MeleeWeapon on an actor's hand: its owner turns it on
// and off (VailActor.SetMeleeWeaponEnabled); while on, the frame loop calls OnTriggerEnter for each body it starts to
// overlap, and the weapon hands the hit actor the impact (VailActor.ServerProcessImpact).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Items.Core;
using Sons.Wearable.Armour;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Gameplay
{
    /// <summary>What one melee blow carries to the body it hits.</summary>
    public class MeleeImpactData : Il2CppSystem.Object
    {
        /// <summary>The weapon's damage when the blow was made, before anything changed it.</summary>
        public float OriginalRawDamage;
        /// <summary>The damage the blow deals.</summary>
        public float _damage;
        /// <summary>How hard the blow pushes: a body reacts to it from its min hit weight up.</summary>
        public float _weight;
        /// <summary>How much the blow cuts (0 for a blunt one; 1 and more takes a limb off).</summary>
        public float _dismember;
        /// <summary>A heavy (charged) blow.</summary>
        public bool _isPowerAttack;
        /// <summary>The last blow of a combination.</summary>
        public bool _isComboEnder;

        /// <summary>How much the blow cuts.</summary>
        public float Dismember
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _dismember;
        }

        /// <summary>Whether the blow cuts a limb off at once: a heavy blow of a cutting weapon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CriticalDismember() => _isPowerAttack && Dismember > 0f;
    }

    /// <summary>A melee hitbox: a trigger collider on the same object, owned by the actor that swings it.</summary>
    public class MeleeWeapon : MonoBehaviour
    {
        /// <summary>The damage of each blow.</summary>
        public float _damage = 10f;
        /// <summary>The weight of each blow.</summary>
        public float _impactWeight = 1f;
        /// <summary>How much each blow cuts (0 = blunt).</summary>
        public float _dismember;
        /// <summary>The swing now is a heavy one.</summary>
        public bool _powerAttack;
        /// <summary>The swing now ends a combination.</summary>
        public bool _comboEnder;
        /// <summary>The actor swinging it, set each time he turns it on.</summary>
        public VailActor _owner;
        /// <summary>Bodies already hit in this swing: a swing hits each body once.</summary>
        readonly HashSet<System.IntPtr> _hitThisSwing = new HashSet<System.IntPtr>();

        /// <summary>Turned on for a new swing by <paramref name="owner"/>: the bodies hit by the last one may be hit again.</summary>
        internal void BeginSwing(VailActor owner)
        {
            _owner = owner;
            _hitThisSwing.Clear();
        }

        /// <summary>The impact of a blow of this weapon as it is now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MeleeImpactData GetNewImpactData() => new MeleeImpactData
        {
            OriginalRawDamage = _damage,
            _damage = _damage,
            _weight = _impactWeight,
            _dismember = _dismember,
            _isPowerAttack = _powerAttack,
            _isComboEnder = _comboEnder,
        };

        /// <summary>The blade starts to overlap a collider: a body of another living actor takes the blow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (_owner == null || _owner.IsDead() || _owner.IsDying() || other == null || other.isTrigger) return;
            VailActor hit = other.GetComponentInParent<VailActor>();
            if (hit == null)
            {
                // The player has no actor: he is told he is hit, once per swing.
                Transform player = LocalPlayer.Transform;
                if (player != null && other.transform.root == player.root && _hitThisSwing.Add(player.Pointer))
                    System.Console.WriteLine($"[player] you are hit by {_owner.name} ({_damage:0.#} damage)");
                return;
            }
            // Hostiles' blows pass through one another, as the game's cannibals do.
            if (hit == _owner || (_owner.IsHostile && hit.IsHostile) || hit.IsDead() || !_hitThisSwing.Add(hit.Pointer)) return;

            MeleeImpactData data = GetNewImpactData();
            NpcArmourPiece armour = other.GetComponent<NpcArmourPiece>();
            bool byArmour = armour != null && armour.DamageNode != null && !armour.DamageNode.IsBroken;
            if (byArmour) armour.DamageNode.TakeHit(data._damage, armour.name);
            Vector3 point = other.ClosestPoint(transform.position);
            Vector3 direction = point - _owner.transform.position;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : _owner.transform.forward;
            hit.ServerProcessImpact(other, gameObject, data._damage, _owner._actorStimuli, data.Dismember, ImpactType.Melee,
                data.CriticalDismember(), direction, point, data._weight, hit.Blocks(_owner.transform.position), byArmour,
                data._isPowerAttack, data._isComboEnder);
        }
    }
}

namespace Sons.Wearable.Armour
{
    /// <summary>What an armour piece can take before it breaks.</summary>
    public class DamageNode : Il2CppSystem.Object
    {
        /// <summary>Damage it still takes; broken at 0.</summary>
        public float _health;

        /// <summary>A node that breaks after <paramref name="health"/> damage.</summary>
        public DamageNode(float health) { _health = health; }

        /// <summary>Broken: it no longer covers anything.</summary>
        public bool IsBroken => _health <= 0f;

        /// <summary>A blow on the piece wears it; the one that breaks it is heard.</summary>
        public void TakeHit(float damage, string piece)
        {
            if (IsBroken) return;
            _health -= damage;
            if (IsBroken) System.Console.WriteLine($"[sound] armour breaks: {piece}");
        }
    }

    /// <summary>An armour piece worn by an NPC: a collider that a blow meets before the body.</summary>
    public class NpcArmourPiece : MonoBehaviour
    {
        /// <summary>What the piece can still take.</summary>
        public DamageNode DamageNode { get; set; } = new DamageNode(30f);

        /// <summary>The piece's collider (on the same object).</summary>
        public Collider GetCollider => GetComponent<Collider>();
    }
}
