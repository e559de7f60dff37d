// Stand-in for the game's actor AI (Sons.Ai.Vail): behaviours (Group) in a set per kind of creature (StateSet),
// scored every frame (StateSet.CalculateGroupScore) and run (Group.Run -> VailActor.PerformAction); stimuli (what
// actors see of each other), the actor manager, and the small records the plug-in reads (VailState, VailLookAt,
// VailMoveState, the animator state events). Also the Animator Events behaviour (Ashkatchap.AnimatorEvents.EventSMB),
// kept as the data it holds.
//
// A hostile (cannibal, mutant) aims at the nearest player or Kelvin, walks to him ("Move Closer"), attacks in reach
// ("Attack", every third one "Combo Attack Reaction": its blade is on in the group's blow windows), faces him between
// attacks ("Idle Face Enemy") and raises its guard against a melee-attack signal near it ("Block Anticipate"). Once it
// has attacked, it chooses as the game's cannibals do, with their distances, facings, chances, lengths and cooldowns:
// when its attack is due it may instead step back from him ("Back Away Reaction") or walk sideways around him ("Circle
// Enemy Reaction"), and out of reach it may stand and watch him ("Watch Enemy") rather than close in; a roll weighted by
// how often the game's cannibals pick each decides between those that hold.
// Kelvin and Virginia stand ("Robby Stand Idle"), follow the player ("Follow Player") and run from a hostile near them
// ("Flee From Enemies"). Every actor reacts to hits ("Got Hit Melee", "Got Hit Projectile") and dies ("Dying", "Dying
// Dismembered"); knocked down, a hostile falls in "Slip And Fall", Kelvin and Virginia in "Got Hit Melee" playing a fall.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Animation.Mae;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>The game's creatures.</summary>
    public enum VailActorTypeId
    {
        None,
        Robby,
        Virginia,
        Cannibal,
        Creepy,
        HeavyMale,
        FatMale,
        Fingers,
        Twins,
        Armsy,
        BossMutant,
        Demon,
        DemonBoss,
        MrPuffy,
        MissPuffy,
        PuffyBossMale,
        PuffyBossFemale,
    }

    /// <summary>The kinds of creatures.</summary>
    public enum VailActorClassId
    {
        Other,
        Cannibal,
        Creepy,
        Animal,
    }

    /// <summary>Why an action was stopped.</summary>
    public enum InterruptReason
    {
        None,
        GroupInterrupt,
        HitReaction,
        Knockdown,
        Death,
        Forced,
    }

    /// <summary>The tags of an animator state's event windows.</summary>
    public enum VailAnimStateTag
    {
        None,
        EnableHitDamageSender,
        DodgePeriod,
        DodgeForceIsolatedPeriod,
    }

    /// <summary>What a behaviour does.</summary>
    internal enum GroupKind
    {
        Idle,
        Follow,
        Flee,
        Approach,
        Attack,
        Block,
        HitReaction,
        ShotReaction,
        Down,
        Dying,
        DyingDismembered,
        BackAway,
        Circle,
        Watch,
    }

    /// <summary>One way a choosing behaviour may go (the game's table lists them in order): where it holds, how long it lasts and what ends it.</summary>
    internal sealed class Way
    {
        /// <summary>It holds with the target this near (flat, inclusive), in metres.</summary>
        internal float MinMeters, MaxMeters = float.MaxValue;
        /// <summary>It holds with the target no farther off the actor's eyes than this, in degrees.</summary>
        internal float MaxFacing = 180f;
        /// <summary>It holds only on this chance, rolled once a choice.</summary>
        internal float Chance = 1f;
        /// <summary>It lasts a roll between these, in seconds.</summary>
        internal float MinSeconds, MaxSeconds;
        /// <summary>It ends with the target nearer or farther than these, or farther off its eyes than this.</summary>
        internal float StopBelow, StopBeyond = float.MaxValue, StopFacing = 180f;
        /// <summary>For this long nothing but a hit or death cuts it short, in seconds.</summary>
        internal float RunDelay;
        /// <summary>Circling: to its left (1) or right (-1).</summary>
        internal float Side;
    }

    /// <summary>How an actor goes to its target: speed band, where to stop, and what to ignore.</summary>
    public struct MoveToParams
    {
        /// <summary>The speed band, in game units.</summary>
        public SpeedRangeSet Speeds;
        /// <summary>It stops no nearer than this.</summary>
        public float StopMinDistance;
        /// <summary>It goes on while farther than this.</summary>
        public float StopMaxDistance;
        /// <summary>The stop distances are measured flat.</summary>
        public bool StopIgnoreY;
        /// <summary>It may leave the walkable bounds (there are none here).</summary>
        public bool IgnorePathBounds;
    }

    /// <summary>One behaviour: what it does, the animator state it plays, and its timing.</summary>
    public class Group : Il2CppSystem.Object
    {
        /// <summary>How long a hostile waits after an attack before the next one, in seconds (the game's Attack cools down 2 s).</summary>
        internal const float AttackCooldown = 2f;
        /// <summary>How long a hostile waits after a block before it blocks again, in seconds (the game's Block Anticipate cools down 3 to 8 s).</summary>
        internal const float BlockCooldown = 5f;

        /// <summary>Its name, as the game logs it.</summary>
        public string _name;
        internal GroupKind _kind;
        /// <summary>The animator state it plays, or null.</summary>
        internal string _stateName;
        /// <summary>How long its action lasts (attacks, reactions), in seconds.</summary>
        internal float _seconds;
        /// <summary>An attack's blow windows, as start/end shares of its length.</summary>
        internal float[] _windows = Array.Empty<float>();
        /// <summary>The hitbox an attack swings.</summary>
        internal string _weaponId;
        /// <summary>A heavy attack.</summary>
        internal bool _heavy;
        /// <summary>An attack made only as every third one.</summary>
        internal bool _combo;
        /// <summary>A better behaviour may take over while it runs.</summary>
        internal bool _interruptible;
        /// <summary>Its move speed, in game units.</summary>
        internal float _speed;
        /// <summary>A choosing behaviour's ways, the first that holds taken.</summary>
        internal Way[] _ways = Array.Empty<Way>();
        /// <summary>Once chosen, it waits a roll between these before it is chosen again, in seconds.</summary>
        internal float _cooldownMin, _cooldownMax;
        /// <summary>Its weight in the roll between the choices of one tier: how often the game's cannibals pick it (the counts from real games KelvinFights' GroupWeights default records).</summary>
        internal float _weight = 1f;

        internal Group(string name, GroupKind kind, string stateName, bool interruptible)
        {
            _name = name;
            _kind = kind;
            _stateName = stateName;
            _interruptible = interruptible;
        }

        /// <summary>The animator state hash its blade switches report.</summary>
        internal int StateHash => _stateName != null ? Animator.StringToHash(_stateName) : 0;

        /// <summary>Runs the behaviour on the actor (<paramref name="next"/>: as the next step of a sequence); false when it has nothing to act on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Run(VailActor actor, bool next)
        {
            if (!TargetOf(actor, out MonoBehaviourStimuli stimuli, out Transform target)) return false;
            actor.PerformAction(this, stimuli, target, next);
            return true;
        }

        /// <summary>What the behaviour acts on: the player to follow, the hostile to run from, the signal to block, else the actor's target.</summary>
        bool TargetOf(VailActor actor, out MonoBehaviourStimuli stimuli, out Transform target)
        {
            stimuli = actor.TargetStimuli;
            target = actor.TargetTransform;
            switch (_kind)
            {
                case GroupKind.Follow:
                    target = LocalPlayer.Transform;
                    stimuli = target != null ? target.GetComponent<MonoBehaviourStimuli>() : null;
                    return target != null;
                case GroupKind.Flee:
                    VailActor hostile = VailActorManager.NearestHostile(actor, float.MaxValue, out _);
                    stimuli = hostile != null ? hostile._actorStimuli : null;
                    target = hostile != null ? hostile.transform : null;
                    return target != null;
                case GroupKind.Block:
                    stimuli = VailActorManager.SignalNear(actor, StateSet.BlockMeters);
                    target = stimuli != null ? stimuli.transform : null;
                    return stimuli != null;
                case GroupKind.Approach:
                case GroupKind.Attack:
                case GroupKind.BackAway:
                case GroupKind.Circle:
                case GroupKind.Watch:
                    return target != null;
                default:
                    return true;
            }
        }

        /// <summary>Its place in the weighted roll of the choice being made (0 to 1): the highest of those that hold wins, each by its share of the weights.</summary>
        internal float Draw(VailActor actor) => (float)Math.Pow(actor.Roll(this, -1), 1.0 / _weight);

        /// <summary>The first of its ways that holds for the actor and its target now (a way's chance rolled once a choice), or null.</summary>
        internal Way Holding(VailActor actor)
        {
            Transform target = actor.TargetTransform;
            if (target == null) return null;
            float distance = StateSet.Flat(actor.transform.position, target.position);
            float facing = actor.FacingOff(target.position);
            for (int i = 0; i < _ways.Length; i++)
            {
                Way way = _ways[i];
                if (distance >= way.MinMeters && distance <= way.MaxMeters && facing <= way.MaxFacing
                    && (way.Chance >= 1f || actor.Roll(this, i) < way.Chance))
                    return way;
            }
            return null;
        }

        /// <summary>The action starts.</summary>
        internal void Begin(VailActor actor, MonoBehaviourStimuli stimuli, Transform target)
        {
            switch (_kind)
            {
                case GroupKind.Follow:
                case GroupKind.Approach:
                    actor.Attend(stimuli, target);
                    float stop = _kind == GroupKind.Follow ? StateSet.FollowStopMeters : StateSet.AttackReach * 0.75f;
                    actor.MoveToTarget(new MoveToParams { Speeds = SpeedRangeSet.Convert(_speed), StopMinDistance = stop * 0.9f, StopMaxDistance = stop, StopIgnoreY = true });
                    break;
                case GroupKind.Flee:
                    FleeFrom(actor, target);
                    break;
                case GroupKind.Attack:
                    actor.ClearPath();
                    actor._bladeWindow = -1;
                    actor._bladeOn = false;
                    actor._attackCount++;
                    break;
                case GroupKind.Block:
                    actor.ClearPath();
                    actor._answeredSignal = stimuli != null ? stimuli.Pointer : IntPtr.Zero;
                    break;
                case GroupKind.BackAway:
                case GroupKind.Circle:
                case GroupKind.Watch:
                    // The way that won the choice, its length, and the group's cooldown, started with it.
                    actor._way = Holding(actor);
                    actor._actionSeconds = actor._way.MinSeconds + UnityEngine.Random.value * (actor._way.MaxSeconds - actor._way.MinSeconds);
                    actor._coolUntil[this] = Time.time + _cooldownMin + UnityEngine.Random.value * (_cooldownMax - _cooldownMin);
                    actor.ClearPath();
                    break;
                default:
                    actor.ClearPath();
                    break;
            }
        }

        /// <summary>One frame of the action; false when it is over.</summary>
        internal bool Tick(VailActor actor, float now)
        {
            float elapsed = now - actor._actionStartedAt;
            Transform target = actor.TargetTransform;
            switch (_kind)
            {
                case GroupKind.Idle:
                    if (actor.IsHostile && target != null) actor.Face(target.position, Time.deltaTime);
                    return true;
                case GroupKind.Follow:
                    Transform player = LocalPlayer.Transform;
                    return player != null && StateSet.Flat(actor.transform.position, player.position) > StateSet.FollowStopMeters;
                case GroupKind.Flee:
                    VailActor hostile = VailActorManager.NearestHostile(actor, StateSet.FleeEndMeters, out _);
                    if (hostile == null) return false;
                    FleeFrom(actor, hostile.transform);
                    return true;
                case GroupKind.Approach:
                    // A new target ends the run after the old one.
                    return target != null && actor.PathTarget == target && StateSet.Flat(actor.transform.position, target.position) > StateSet.AttackReach;
                case GroupKind.Attack:
                    if (target != null && elapsed < FirstBlowAt) actor.Face(target.position, Time.deltaTime);
                    SwingBlade(actor, elapsed / _seconds);
                    return elapsed < _seconds;
                case GroupKind.Dying:
                case GroupKind.DyingDismembered:
                    return actor.IsDying();
                case GroupKind.BackAway:
                case GroupKind.Circle:
                case GroupKind.Watch:
                    if (target == null) return false;
                    Way way = actor._way;
                    float distance = StateSet.Flat(actor.transform.position, target.position);
                    if (elapsed >= actor._actionSeconds || distance < way.StopBelow || distance > way.StopBeyond || actor.FacingOff(target.position) > way.StopFacing)
                        return false;
                    if (_kind == GroupKind.Watch) actor.Face(target.position, Time.deltaTime);
                    else StepFrom(actor, target);
                    return true;
                default:
                    return elapsed < _seconds;
            }
        }

        /// <summary>A step back from the target, or sideways around it, facing it all the while.</summary>
        void StepFrom(VailActor actor, Transform target)
        {
            Vector3 to = target.position - actor.transform.position;
            to.y = 0f;
            // Left of one facing the target is forward × up (Unity's axes).
            Vector3 step = _kind == GroupKind.BackAway ? -to : Vector3.Cross(to, Vector3.up) * actor._way.Side;
            if (step.sqrMagnitude < 1e-6f) return;
            actor.MoveToPoint(actor.transform.position + step.normalized, _speed, target);
        }

        /// <summary>The action ends: a reaction's state is left, a blade still on turns off, and after an attack or a block the next one waits.</summary>
        internal void End(VailActor actor)
        {
            if (_kind == GroupKind.Block) actor._nextBlockAt = Time.time + BlockCooldown;
            // A reaction's state exits with it, as the game's do: the animator goes back to standing.
            Group idle = actor._stateSet?.Find(GroupKind.Idle);
            if ((_kind == GroupKind.HitReaction || _kind == GroupKind.ShotReaction || _kind == GroupKind.Down) && idle != null && actor._animator != null)
                actor._animator.Play(idle._stateName, actor.ClipOf(idle), 0, 0.1f);
            if (_kind != GroupKind.Attack) return;
            if (actor._bladeOn)
            {
                actor.SetMeleeWeaponEnabled(_weaponId, false, StateHash);
                Throw(actor, false);
            }
            actor._bladeOn = false;
            actor._bladeWindow = -1;
            actor._nextAttackAt = Time.time + AttackCooldown;
        }

        /// <summary>When the first blow falls, in seconds from the attack's start.</summary>
        float FirstBlowAt => _windows.Length > 0 ? _windows[0] * _seconds : _seconds;

        /// <summary>The blade is on inside a blow window and off outside; the last blow of several ends the combination.</summary>
        void SwingBlade(VailActor actor, float at)
        {
            int window = -1;
            for (int i = 0; i + 1 < _windows.Length; i += 2)
                if (at >= _windows[i] && at < _windows[i + 1]) window = i / 2;
            if (window == actor._bladeWindow) return;
            if (actor._bladeOn)
            {
                actor.SetMeleeWeaponEnabled(_weaponId, false, StateHash);
                actor._bladeOn = false;
                Throw(actor, false);
            }
            actor._bladeWindow = window;
            if (window < 0) return;
            int blows = _windows.Length / 2;
            var weapon = actor.MeleeWeaponOf(_weaponId);
            if (weapon != null)
            {
                weapon._powerAttack = _heavy;
                weapon._comboEnder = blows > 1 && window == blows - 1;
            }
            Throw(actor, true);
            actor.SetMeleeWeaponEnabled(_weaponId, true, StateHash);
            actor._bladeOn = true;
        }

        /// <summary>
        /// The blow's swing: the blade is carried from the hanging hand to where the fist is with the arm thrown straight
        /// ahead at shoulder height, so it reaches as far as the attack is made from, as the game's swing clips carry
        /// it; and back when the blade turns off. (The animator keeps the bones in their pose.)
        /// </summary>
        void Throw(VailActor actor, bool thrown)
        {
            var weapon = actor.MeleeWeaponOf(_weaponId);
            Transform hand = weapon != null ? weapon.transform.parent : null;
            Transform arm = hand != null && hand.parent != null ? hand.parent.parent : null;
            if (arm == null) return;
            Vector3 fist = arm.position + actor.transform.forward * Vector3.Distance(arm.position, hand.position);
            Vector3 reach = hand.InverseTransformDirection(fist - hand.position);
            weapon.transform.localPosition += thrown ? reach : -reach;
        }

        /// <summary>Points the actor's run away from the one it flees.</summary>
        void FleeFrom(VailActor actor, Transform from)
        {
            if (from == null) return;
            Vector3 away = actor.transform.position - from.position;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : -actor.transform.forward;
            actor.MoveToPoint(actor.transform.position + away * StateSet.FleeStepMeters, _speed);
        }
    }

    /// <summary>The behaviours of one kind of creature, and how each scores for an actor now.</summary>
    public class StateSet : Il2CppSystem.Object
    {
        /// <summary>A hostile attacks a target this near (flat, root to root), in metres.</summary>
        internal const float AttackReach = 1.6f;
        /// <summary>A hostile sees targets this near, in metres.</summary>
        internal const float SightMeters = 30f;
        /// <summary>A hostile blocks a melee-attack signal this near, in metres.</summary>
        internal const float BlockMeters = 2.5f;
        /// <summary>A companion follows a player farther than this, and stops this near.</summary>
        internal const float FollowStartMeters = 6f, FollowStopMeters = 3f;
        /// <summary>A companion runs from a hostile this near, until it is this far, a step this long at a time.</summary>
        internal const float FleeStartMeters = 6f, FleeEndMeters = 10f, FleeStepMeters = 6f;

        static readonly Dictionary<bool, StateSet> s_byHostility = new Dictionary<bool, StateSet>();

        /// <summary>Its behaviours.</summary>
        internal readonly List<Group> _groups = new List<Group>();

        /// <summary>The set for an actor's kind: hostiles share one, companions another.</summary>
        internal static StateSet For(VailActor actor)
        {
            bool hostile = actor.IsHostile;
            if (s_byHostility.TryGetValue(hostile, out StateSet set)) return set;
            set = new StateSet();
            if (hostile)
            {
                set._groups.Add(new Group("Idle Face Enemy", GroupKind.Idle, "Idle", true));
                set._groups.Add(new Group("Move Closer", GroupKind.Approach, "Locomotion", true) { _speed = 0.6f, _weight = 19f });
                // Its attack in reach, whichever of the two is its turn, weighs as the game's attacks at hand together
                // (Attack Reaction, Combo Attack Reaction and Attack: 1006, 274 and 172 picks).
                set._groups.Add(new Group("Attack", GroupKind.Attack, "Attack Swing", false) { _seconds = 1.2f, _windows = new[] { 0.45f, 0.6f }, _weaponId = "RightHand", _weight = 1452f });
                set._groups.Add(new Group("Combo Attack Reaction", GroupKind.Attack, "Combo Swing", false) { _seconds = 1.8f, _windows = new[] { 0.3f, 0.4f, 0.65f, 0.75f }, _weaponId = "RightHand", _combo = true, _heavy = true, _weight = 1452f });
                set._groups.Add(new Group("Block Anticipate", GroupKind.Block, "Block", false) { _seconds = 0.8f });
                // The game's table's numbers: Back Away Reaction and Circle Enemy Reaction (high tier), Watch Enemy (low tier).
                set._groups.Add(new Group("Back Away Reaction", GroupKind.BackAway, "Walk Back", true)
                {
                    _speed = 0.2f, _weight = 99f,
                    _ways = new[] { new Way { MaxMeters = 2f, MaxFacing = 85f, MinSeconds = 1f, MaxSeconds = 3f, RunDelay = 1f } },
                });
                set._groups.Add(new Group("Circle Enemy Reaction", GroupKind.Circle, "Strafe", true)
                {
                    _speed = 0.3f, _cooldownMin = 6f, _cooldownMax = 12f, _weight = 175f,
                    _ways = new[]
                    {
                        new Way { MinMeters = 1.2f, MaxMeters = 3.8f, MaxFacing = 50f, Chance = 0.55f, MinSeconds = 5f, MaxSeconds = 9f,
                                  StopBelow = 1.2f, StopBeyond = 4f, StopFacing = 50f, RunDelay = 1.5f, Side = 1f },
                        new Way { MinMeters = 1f, MaxMeters = 3.6f, MaxFacing = 55f, MinSeconds = 5f, MaxSeconds = 9f,
                                  StopBelow = 1f, StopBeyond = 3.8f, StopFacing = 55f, RunDelay = 1.5f, Side = -1f },
                    },
                });
                set._groups.Add(new Group("Watch Enemy", GroupKind.Watch, "Watch", true)
                {
                    _cooldownMin = 1f, _cooldownMax = 1f, _weight = 10f,
                    _ways = new[]
                    {
                        new Way { MinMeters = 5.5f, MaxMeters = 60f, MaxFacing = 90f, Chance = 0.4f, MinSeconds = 6f, MaxSeconds = 12f, StopBelow = 5f, StopFacing = 90f },
                        new Way { MinMeters = 2.5f, MaxMeters = 60f, MinSeconds = 2f, MaxSeconds = 4f, StopBelow = 2.5f },
                    },
                });
                set._groups.Add(new Group("Slip And Fall", GroupKind.Down, "Fall OnBack", false) { _seconds = 2.5f });
            }
            else
            {
                set._groups.Add(new Group("Robby Stand Idle", GroupKind.Idle, "Idle", true));
                set._groups.Add(new Group("Follow Player", GroupKind.Follow, "Locomotion", true) { _speed = 0.6f });
                set._groups.Add(new Group("Flee From Enemies", GroupKind.Flee, "Locomotion", true) { _speed = 1f });
                // A companion is knocked down by his hit reaction playing a fall.
                set._groups.Add(new Group("Got Hit Melee", GroupKind.Down, "Fall OnBack", false) { _seconds = 2.5f });
            }
            set._groups.Add(new Group("Got Hit Melee", GroupKind.HitReaction, "Hit Front", false) { _seconds = 0.6f });
            set._groups.Add(new Group("Got Hit Projectile", GroupKind.ShotReaction, "Hit Shot", false) { _seconds = 0.5f });
            set._groups.Add(new Group("Dying", GroupKind.Dying, "Death", false));
            set._groups.Add(new Group("Dying Dismembered", GroupKind.DyingDismembered, "Death", false));
            s_byHostility[hostile] = set;
            return set;
        }

        /// <summary>The set's behaviour of a kind, or null.</summary>
        internal Group Find(GroupKind kind) => _groups.Find(g => g._kind == kind);

        /// <summary>Flat distance between two points.</summary>
        internal static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// How much the actor wants to run this behaviour now (0 = not at all): dying and a reaction a hit asked for
        /// come first, then blocking a signal, attacking in reach, backing away or circling, running from a hostile,
        /// closing in, watching or following, and idling last; the choices of one tier are rolled between, weighted (one
        /// roll a choice). A running behaviour keeps scoring until its end distance (following to 3 m, fleeing to 10 m).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateGroupScore(VailActor actor, Group eachGroup)
        {
            GroupKind kind = eachGroup._kind;
            if (actor.IsDying())
                return eachGroup == actor._pendingReaction ? 10f : kind == GroupKind.Dying ? 5f : 0f;
            if (eachGroup == actor._pendingReaction) return 9f;
            bool running = actor.GetActiveGroup() == eachGroup;
            Vector3 at = actor.transform.position;
            Transform target = actor.TargetTransform;
            switch (kind)
            {
                case GroupKind.Idle:
                    return 0.1f;
                case GroupKind.Follow:
                    Transform player = LocalPlayer.Transform;
                    return player != null && Flat(at, player.position) > (running ? FollowStopMeters : FollowStartMeters) ? 1f : 0f;
                case GroupKind.Flee:
                    return VailActorManager.NearestHostile(actor, running ? FleeEndMeters : FleeStartMeters, out _) != null ? 2f : 0f;
                case GroupKind.Approach:
                    return actor.IsHostile && target != null && Flat(at, target.position) > AttackReach ? 1f + 0.5f * eachGroup.Draw(actor) : 0f;
                case GroupKind.Attack:
                    bool comboTurn = actor._attackCount % 3 == 2;
                    return actor.IsHostile && target != null && Flat(at, target.position) <= AttackReach
                        && Time.time >= actor._nextAttackAt && eachGroup._combo == comboTurn ? 2f + 0.5f * eachGroup.Draw(actor) : 0f;
                case GroupKind.Block:
                    return actor.IsHostile && Time.time >= actor._nextBlockAt && VailActorManager.SignalNear(actor, BlockMeters) != null ? 3f : 0f;
                case GroupKind.BackAway:
                case GroupKind.Circle:
                case GroupKind.Watch:
                    // A running one goes on to its own end (Tick), unless an attack comes due or a high-tier choice takes over.
                    if (running) return 1.5f;
                    // It opens with an attack; after that, backing away and circling are chosen against its attack when
                    // that is due (while it cools down the hostile faces its target), watching against closing in.
                    if (!actor.IsHostile || actor._attackCount == 0 || (kind != GroupKind.Watch && Time.time < actor._nextAttackAt)
                        || Time.time < actor.CoolUntil(eachGroup) || eachGroup.Holding(actor) == null) return 0f;
                    return (kind == GroupKind.Watch ? 1f : 2f) + 0.5f * eachGroup.Draw(actor);
                default:
                    return 0f;
            }
        }
    }

    /// <summary>An actor's state as its state machine names it.</summary>
    public class VailState : Il2CppSystem.Object
    {
        static readonly Dictionary<string, VailState> s_byName = new Dictionary<string, VailState>();

        /// <summary>The state's id.</summary>
        public int _id;
        /// <summary>The state's name.</summary>
        public string _name;

        /// <summary>The state an action (or death) puts an actor in.</summary>
        internal static VailState Of(GroupKind kind, bool dead)
        {
            string name = dead ? "Dead" : kind switch
            {
                GroupKind.Idle or GroupKind.Watch => "Idle",
                GroupKind.Attack => "Attack",
                GroupKind.Block => "Block",
                GroupKind.HitReaction or GroupKind.ShotReaction => "Hit",
                GroupKind.Down => "Stunned",
                GroupKind.Dying or GroupKind.DyingDismembered => "Dying",
                _ => "Locomotion",
            };
            if (!s_byName.TryGetValue(name, out VailState state))
                s_byName[name] = state = new VailState { _id = s_byName.Count + 1, _name = name };
            return state;
        }
    }

    /// <summary>What a creature (or a signal) shows the others. Il2CppInterop gives the game's interface as a class.</summary>
    public abstract class IStimuli : MonoBehaviour
    {
    }

    /// <summary>A stimulus on an object: an actor's own, or a signal made for a while (<see cref="VailActorManager.CreateStimuli{T}"/>).</summary>
    public class MonoBehaviourStimuli : IStimuli
    {
        /// <summary>The actor it belongs to, or null (the player's).</summary>
        public VailActor _parentActor;
        /// <summary>When a signal runs out (0 = never).</summary>
        internal float _expireAt;
        /// <summary>When it was made.</summary>
        internal float _madeAt;

        /// <summary>A signal that has run out is removed from the world.</summary>
        void Update()
        {
            if (_expireAt > 0f && Time.time >= _expireAt) Destroy(gameObject);
        }
    }

    /// <summary>The kinds of signals.</summary>
    public static class StimuliTypes
    {
        /// <summary>A melee swing about to land: those near it may block.</summary>
        public class MeleeAttack : MonoBehaviourStimuli
        {
            /// <summary>A heavy swing.</summary>
            public bool _isHeavy;

            /// <summary>Marks the swing heavy or light.</summary>
            public void SetIsHeavyAttack(bool heavy) => _isHeavy = heavy;
        }
    }

    /// <summary>The living world's actors and signals.</summary>
    public static class VailActorManager
    {
        static readonly List<VailActor> s_actors = new List<VailActor>();
        static readonly List<MonoBehaviourStimuli> s_signals = new List<MonoBehaviourStimuli>();

        /// <summary>Every actor that has started and not been destroyed.</summary>
        internal static List<VailActor> All
        {
            get
            {
                s_actors.RemoveAll(a => a == null);
                return s_actors;
            }
        }

        /// <summary>An actor comes to life.</summary>
        internal static void Register(VailActor actor)
        {
            if (!s_actors.Contains(actor)) s_actors.Add(actor);
        }

        /// <summary>The actors whose object is active.</summary>
        public static Il2CppSystem.Collections.Generic.List<VailActor> GetActiveActors()
        {
            var active = new Il2CppSystem.Collections.Generic.List<VailActor>();
            foreach (VailActor actor in All)
                if (actor.gameObject.activeInHierarchy) active.Add(actor);
            return active;
        }

        /// <summary>Makes a signal of type <typeparamref name="T"/> at a place, for <paramref name="duration"/> seconds.</summary>
        public static T CreateStimuli<T>(Vector3 position, float duration) where T : MonoBehaviourStimuli
        {
            var holder = new GameObject(typeof(T).Name);
            holder.transform.position = position;
            T signal = holder.AddComponent<T>();
            signal._madeAt = Time.time;
            signal._expireAt = Time.time + Math.Max(duration, 0.01f);
            s_signals.Add(signal);
            return signal;
        }

        /// <summary>A live melee-attack signal near the actor, from someone else who is no hostile, not yet answered by it; or null.</summary>
        internal static MonoBehaviourStimuli SignalNear(VailActor actor, float meters)
        {
            s_signals.RemoveAll(s => s == null);
            foreach (MonoBehaviourStimuli signal in s_signals)
            {
                if (signal is not StimuliTypes.MeleeAttack || signal.Pointer == actor._answeredSignal || Time.time >= signal._expireAt) continue;
                VailActor owner = signal._parentActor;
                if (owner == actor || (owner != null && owner.IsHostile)) continue;
                if (StateSet.Flat(signal.transform.position, actor.transform.position) <= meters) return signal;
            }
            return null;
        }

        /// <summary>The nearest living hostile within <paramref name="meters"/> of the actor, or null.</summary>
        internal static VailActor NearestHostile(VailActor from, float meters, out float distance)
        {
            VailActor nearest = null;
            distance = meters;
            foreach (VailActor other in All)
            {
                if (other == from || !other.IsHostile || other.IsDead() || other.IsDying()) continue;
                float d = StateSet.Flat(from.transform.position, other.transform.position);
                if (d > distance) continue;
                distance = d;
                nearest = other;
            }
            return nearest;
        }

        /// <summary>A hostile's target: the nearest player or living Kelvin it sees.</summary>
        internal static void AimAtNearest(VailActor hostile)
        {
            Vector3 at = hostile.transform.position;
            Transform best = null;
            MonoBehaviourStimuli bestStimuli = null;
            float bestDistance = StateSet.SightMeters;
            Transform player = LocalPlayer.Transform;
            if (player != null && StateSet.Flat(at, player.position) <= bestDistance)
            {
                best = player;
                bestStimuli = player.GetComponent<MonoBehaviourStimuli>();
                bestDistance = StateSet.Flat(at, player.position);
            }
            foreach (VailActor kelvin in All)
            {
                if (kelvin.TypeId != VailActorTypeId.Robby || kelvin.IsDead() || kelvin.IsDying()) continue;
                float d = StateSet.Flat(at, kelvin.transform.position);
                if (d >= bestDistance) continue;
                best = kelvin.transform;
                bestStimuli = kelvin._actorStimuli;
                bestDistance = d;
            }
            if (best != hostile.TargetTransform) hostile.Attend(bestStimuli, best);
        }
    }

    /// <summary>The parts of an actor's stats the game holds it by.</summary>
    public class ActorStatsHolder : Il2CppSystem.Object
    {
        /// <summary>The stats.</summary>
        public Sons.StatSystem.StatsManager _statsManager = new Sons.StatSystem.StatsManager();
    }

    /// <summary>Where an actor's head looks.</summary>
    public class VailLookAt : Il2CppSystem.Object
    {
        /// <summary>The stimulus it looks at, or null.</summary>
        public MonoBehaviourStimuli _targetStimuli;

        /// <summary>Looks at a stimulus.</summary>
        public void SetTargetStimuli(MonoBehaviourStimuli s) => _targetStimuli = s;
    }

    /// <summary>An actor's knockback: a push over a distance in a time, stepped by its mover.</summary>
    public class VailMoveState : Il2CppSystem.Object
    {
        Vector3 _velocity;
        float _left;

        /// <summary>Pushes the actor <paramref name="distance"/> metres along <paramref name="direction"/> over <paramref name="time"/> seconds.</summary>
        public void StartKnockBack(float distance, Vector3 direction, float time)
        {
            direction.y = 0f;
            if (distance <= 0f || direction.sqrMagnitude < 1e-8f) return;
            _left = Math.Max(time, 1e-3f);
            _velocity = direction.normalized * (distance / _left);
        }

        /// <summary>The push of this frame.</summary>
        internal Vector3 Step(float dt)
        {
            if (_left <= 0f) return Vector3.zero;
            float used = Math.Min(dt, _left);
            _left -= used;
            return _velocity * used;
        }
    }

    /// <summary>One of an actor's melee hitboxes: its id and object.</summary>
    public class VailMeleeWeaponInfo : Il2CppSystem.Object
    {
        /// <summary>The hitbox's id (the limb, e.g. "RightHand").</summary>
        public string _id;
        /// <summary>The hitbox object (a trigger collider with a MeleeWeapon).</summary>
        public GameObject _gameObject;
    }

    /// <summary>An animator state's event windows: when, in percent of the state, a tag applies.</summary>
    public class VailStateMachineEvents : StateMachineBehaviour
    {
        /// <summary>The windows.</summary>
        public Il2CppSystem.Collections.Generic.List<EventEntry> _eventList = new Il2CppSystem.Collections.Generic.List<EventEntry>();

        /// <summary>One window: its tag, its start and end in percent of the state, and its text (a hitbox id).</summary>
        public class EventEntry : Il2CppSystem.Object
        {
            /// <summary>What applies in the window.</summary>
            public VailAnimStateTag _type;
            /// <summary>Start and end, in percent of the state.</summary>
            public Vector2 _startEnd;
            /// <summary>The window's text (for a hit window, the hitbox id).</summary>
            public string _stringParam;
        }
    }
}

namespace Ashkatchap.AnimatorEvents
{
    /// <summary>Animator Events: calls named functions when a state's time meets conditions; kept as its data.</summary>
    public class EventSMB : StateMachineBehaviour
    {
        /// <summary>The events.</summary>
        public Il2CppSystem.Collections.Generic.List<Entry> entries = new Il2CppSystem.Collections.Generic.List<Entry>();

        /// <summary>One event: its conditions and the functions it calls.</summary>
        public class Entry : Il2CppSystem.Object
        {
            /// <summary>When it fires.</summary>
            public Il2CppSystem.Collections.Generic.List<Condition> conditions = new Il2CppSystem.Collections.Generic.List<Condition>();
            /// <summary>What it calls.</summary>
            public Il2CppSystem.Collections.Generic.List<Action> actions = new Il2CppSystem.Collections.Generic.List<Action>();
        }

        /// <summary>A condition on the state's normalized time.</summary>
        public class Condition : Il2CppSystem.Object
        {
            /// <summary>How the time is compared.</summary>
            public Type type;
            /// <summary>The time it is compared with.</summary>
            public float value;

            /// <summary>The comparisons.</summary>
            public enum Type
            {
                NormalizedTimeGreater,
                NormalizedTimeLess,
                NormalizedTimeEquals,
            }
        }

        /// <summary>A function called on the animator's object.</summary>
        public class Action : Il2CppSystem.Object
        {
            /// <summary>The function's name (e.g. "Melee/RightHand/Enabled").</summary>
            public string functionName;
        }
    }
}
