// Stand-in for the game's spawning: makes the player and the actors the way the game puts them in the world. The host
// (example, tests) builds its world with it and then runs the frame loop (UnityEngine.EngineLoop.Step), which runs
// each actor's Start (patched) once and then its Update/OnAnimatorMove/LateUpdate every frame.
//
// The API:
//   VailWorld.SpawnPlayer(Vector3 at)            -> the player's GameObject: a body collider on layer "Player", his
//                                                   stimulus, his inventory (the item database must be awake first);
//                                                   sets LocalPlayer.Transform and LocalPlayer.Inventory.
//   VailWorld.Spawn(VailActorTypeId type, Vector3 at, string name = null)
//                                                -> the actor: a GameObject with an Animator (its states' hit and guard
//                                                   windows on it), the skeleton (Skeleton.Build: Kelvin's or a
//                                                   cannibal's, mapped on the Animator), a body capsule, a melee hitbox
//                                                   "RightHand" on the right hand (trigger SphereCollider + MeleeWeapon,
//                                                   off; Kelvin's cuts as an axe does), a network entity, the VailActor
//                                                   with its kind, id and health, and for Robby the Robby component,
//                                                   attached at once (Robby.Attached), and the give interaction
//                                                   (ReceiveItemsInteractionTrigger).
//   VailWorld.Bone(VailActor actor, string path) -> a bone of the skeleton by its path, or null.
using System;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.StatSystem;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>Puts the player and the actors into the world.</summary>
    public static class VailWorld
    {
        /// <summary>The layer the player's body is on.</summary>
        public const int PlayerLayer = 8;

        /// <summary>The hitbox id of the right hand.</summary>
        public const string RightHandHitbox = "RightHand";

        static int s_nextUniqueId = 1;

        /// <summary>Makes the player at <paramref name="at"/> and makes him the local player.</summary>
        public static GameObject SpawnPlayer(Vector3 at)
        {
            if (LayerMask.NameToLayer("Player") < 0) LayerMask.NameLayer(PlayerLayer, "Player");
            var player = new GameObject("Player");
            player.layer = LayerMask.NameToLayer("Player");
            player.transform.position = at;
            Body(player);
            player.AddComponent<MonoBehaviourStimuli>();
            LocalPlayer.Transform = player.transform;
            LocalPlayer.Inventory = player.AddComponent<PlayerInventory>();
            return player;
        }

        /// <summary>Makes an actor of <paramref name="type"/> at <paramref name="at"/>, facing +z, as the game spawns it.</summary>
        public static VailActor Spawn(VailActorTypeId type, Vector3 at, string name = null)
        {
            int id = s_nextUniqueId++;
            var root = new GameObject(name ?? (type == VailActorTypeId.Robby ? "Kelvin" : type.ToString()));
            root.transform.position = at;
            Animator animator = root.AddComponent<Animator>();
            Skeleton.Build(root.transform, type == VailActorTypeId.Robby);
            Body(root);
            bool kelvin = type == VailActorTypeId.Robby;
            GameObject hitbox = Hitbox(Skeleton.RightHand(root.transform, kelvin), kelvin ? 0.2f : 0.45f, kelvin ? 0f : 0.4f, DamageOf(type));
            // Kelvin's own hitbox cuts as an axe does.
            if (kelvin) hitbox.GetComponent<MeleeWeapon>()._dismember = 1f;
            root.AddComponent<BoltEntity>().Attach((ulong)id);

            VailActor actor = root.AddComponent<VailActor>();
            actor._typeId = type;
            actor._classId = ClassOf(type);
            actor._uniqueId = id;
            actor._meleeWeapons.Add(new VailMeleeWeaponInfo { _id = RightHandHitbox, _gameObject = hitbox });
            actor._statsManager._statsManager.Stats.Add(new HealthStat(HealthOf(type)));
            actor._stateSet = StateSet.For(actor);
            Windows(animator, actor._stateSet);
            if (kelvin) root.AddComponent<Robby>().Attached();
            // The give interaction sits on Kelvin, as in the game.
            if (kelvin) root.AddComponent<ReceiveItemsInteractionTrigger>();
            return actor;
        }

        /// <summary>A bone of an actor's skeleton by its path under the actor, or null.</summary>
        public static Transform Bone(VailActor actor, string path) => actor != null ? actor.transform.Find(path) : null;

        /// <summary>A standing body's collider: a capsule from the feet to the head.</summary>
        static void Body(GameObject root)
        {
            var body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.35f;
        }

        /// <summary>A melee hitbox on a hand: a trigger sphere, off, carrying a MeleeWeapon of the given damage.</summary>
        static GameObject Hitbox(Transform hand, float radius, float ahead, float damage)
        {
            var box = new GameObject("Hitbox " + RightHandHitbox);
            box.transform.SetParent(hand, false);
            box.transform.localPosition = new Vector3(0f, 0f, ahead);
            var sphere = box.AddComponent<SphereCollider>();
            sphere.radius = radius;
            sphere.isTrigger = true;
            sphere.enabled = false;
            box.AddComponent<MeleeWeapon>()._damage = damage;
            return box;
        }

        /// <summary>The animator states' windows, as the game's controller carries them: hit windows on the attacks, a guard window on the block.</summary>
        static void Windows(Animator animator, StateSet set)
        {
            foreach (Group group in set._groups)
            {
                if (group._kind != GroupKind.Attack && group._kind != GroupKind.Block) continue;
                var events = new VailStateMachineEvents();
                if (group._kind == GroupKind.Block)
                    events._eventList.Add(new VailStateMachineEvents.EventEntry { _type = VailAnimStateTag.DodgePeriod, _startEnd = new Vector2(0f, 100f) });
                for (int i = 0; i + 1 < group._windows.Length; i += 2)
                    events._eventList.Add(new VailStateMachineEvents.EventEntry
                    {
                        _type = VailAnimStateTag.EnableHitDamageSender,
                        _startEnd = new Vector2(group._windows[i] * 100f, group._windows[i + 1] * 100f),
                        _stringParam = group._weaponId,
                    });
                animator.AddBehaviour(0, group._stateName, events);
            }
        }

        /// <summary>The kind of a creature.</summary>
        static VailActorClassId ClassOf(VailActorTypeId type) => type switch
        {
            VailActorTypeId.None or VailActorTypeId.Robby or VailActorTypeId.Virginia => VailActorClassId.Other,
            VailActorTypeId.Cannibal or VailActorTypeId.HeavyMale or VailActorTypeId.FatMale => VailActorClassId.Cannibal,
            _ => VailActorClassId.Creepy,
        };

        /// <summary>A creature's full health.</summary>
        static float HealthOf(VailActorTypeId type) => type switch
        {
            VailActorTypeId.Robby or VailActorTypeId.Virginia => 100f,
            VailActorTypeId.Cannibal => 80f,
            VailActorTypeId.Creepy => 150f,
            _ => 250f,
        };

        /// <summary>The damage of a creature's own blow.</summary>
        static float DamageOf(VailActorTypeId type) => type switch
        {
            VailActorTypeId.Robby or VailActorTypeId.Virginia => 10f,
            VailActorTypeId.Cannibal => 12f,
            VailActorTypeId.Creepy => 20f,
            _ => 30f,
        };
    }
}
