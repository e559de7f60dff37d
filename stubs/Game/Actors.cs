// Stand-in for the game's actor (Sons.Ai.Vail.VailActor): a creature of the world — Kelvin, Virginia, a cannibal, a
// mutant. Each frame its Update runs its AI (Ai.cs: the groups of its StateSet are scored, the best one is run through
// Group.Run and PerformAction), Unity's animation pass hands it the root motion (OnAnimatorMove), and its LateUpdate
// runs the mover (TickActorMovementServer), which moves it after that frame's root motion like the game's mover does.
// Hits come through ServerProcessImpact and DamageActor; at 0 health it dies (IsDying for DyingSeconds, then SetDead).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Animation.Mae;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.StatSystem;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>A creature of the world, driven by its AI and its mover.</summary>
    public class VailActor : MonoBehaviour
    {
        /// <summary>How long a dying actor lies before it is dead, in seconds.</summary>
        public const float DyingSeconds = 1f;
        /// <summary>Metres per second of one game speed unit (1 = a full run).</summary>
        public const float RunMetersPerSecond = 5f;
        /// <summary>How fast the mover turns the body toward where it goes, in degrees per second.</summary>
        public const float TurnDegreesPerSecond = 360f;
        /// <summary>The share of a blow's damage a block lets through.</summary>
        public const float BlockedDamageShare = 0.25f;
        /// <summary>The share of a blow's damage armour lets through.</summary>
        public const float ArmourDamageShare = 0.5f;

        /// <summary>What creature it is.</summary>
        public VailActorTypeId _typeId;
        /// <summary>Its kind of creature.</summary>
        public VailActorClassId _classId;
        /// <summary>Its id in the world (kept in saves).</summary>
        public int _uniqueId;

        /// <summary>Its animator, on its root.</summary>
        public Animator _animator;
        /// <summary>Its head's look target.</summary>
        public VailLookAt _lookAt = new VailLookAt();
        /// <summary>Its own stimulus: what others see of it.</summary>
        public MonoBehaviourStimuli _actorStimuli;
        /// <summary>What it attends to now (its target), or null.</summary>
        public ActiveStimuliInfo _activeStimuli;
        /// <summary>Its melee hitboxes, by id.</summary>
        public Il2CppSystem.Collections.Generic.List<VailMeleeWeaponInfo> _meleeWeapons = new Il2CppSystem.Collections.Generic.List<VailMeleeWeaponInfo>();
        /// <summary>Its knockback mover.</summary>
        public VailMoveState _moveState = new VailMoveState();
        /// <summary>Its stats (health among them).</summary>
        public ActorStatsHolder _statsManager = new ActorStatsHolder();
        /// <summary>The object that pushes other bodies off it, or null.</summary>
        public GameObject _pusherObject;
        /// <summary>Its behaviours.</summary>
        public StateSet _stateSet;

        /// <summary>Knockdown: on or off, the weight that throws it, the weight piled up now, and how fast that wears off per second.</summary>
        public bool _knockdownEnabled = true;
        /// <summary>The piled-up weight that throws it down.</summary>
        public float _knockdownAmount = 4f;
        /// <summary>The weight piled up now.</summary>
        public float _knockdownLevel;
        /// <summary>How much of the piled-up weight wears off per second.</summary>
        public float _knockdownRecoverRate = 0.5f;
        /// <summary>Stagger: the amount it takes, the level now, what each hit adds and what wears off per second.</summary>
        public float _staggeredAmount = 3f;
        /// <summary>The stagger piled up now.</summary>
        public float _staggerLevel;
        /// <summary>What each hit adds to the stagger.</summary>
        public float _staggerPerHit = 1f;
        /// <summary>How much stagger wears off per second.</summary>
        public float _staggerRecoverRate = 0.5f;
        /// <summary>Only the player's hits stagger it.</summary>
        public bool _onlyStaggeredByPlayer;
        /// <summary>A melee hit it reacts to pushes it this far, over this time.</summary>
        public float _meleeKnockbackDistance = 0.4f;
        /// <summary>How long the melee knockback takes, in seconds.</summary>
        public float _meleeKnockbackTime = 0.25f;
        /// <summary>A blow lighter than this plays no hit reaction.</summary>
        public float _minHitReactWeight = 0.5f;
        /// <summary>Its body's radius for pushing other bodies apart.</summary>
        public float _pushApartRadius = 0.4f;
        /// <summary>Whether it pushes other bodies out of its own.</summary>
        public bool _usePushApart = true;

        /// <summary>The root motion of this frame, from the animator (OnAnimatorMove), for the mover.</summary>
        public Vector3 _animatorMoveDelta;
        /// <summary>The root rotation of this frame, from the animator, for the mover.</summary>
        public Quaternion _animatorRotationDelta = Quaternion.identity;

        /// <summary>The running action, the time it began and whether it was the next step of a sequence.</summary>
        internal Group _activeGroup;
        internal float _actionStartedAt;
        /// <summary>A reaction a hit asked for, run at the next think.</summary>
        internal Group _pendingReaction;
        /// <summary>The last blow filled its stagger level: the level empties as the reaction it asked for starts.</summary>
        internal bool _staggerFull;
        /// <summary>When it may attack again, and how many attacks it made.</summary>
        internal float _nextAttackAt;
        internal int _attackCount;
        /// <summary>The melee-attack signal it last answered (blocked).</summary>
        internal IntPtr _answeredSignal;
        /// <summary>When it may block again.</summary>
        internal float _nextBlockAt;
        /// <summary>Which of the running attack's blow windows are on and done.</summary>
        internal int _bladeWindow = -1;
        internal bool _bladeOn;
        /// <summary>The way the running choosing behaviour took, and how long it lasts.</summary>
        internal Way _way;
        internal float _actionSeconds;
        /// <summary>When each choosing behaviour may be chosen again.</summary>
        internal readonly Dictionary<Group, float> _coolUntil = new Dictionary<Group, float>();
        /// <summary>The rolls of the choice being made (a behaviour's chances and its place among its tier), drawn once a choice.</summary>
        readonly Dictionary<(Group, int), float> _rolls = new Dictionary<(Group, int), float>();

        // The mover: the transform or point it goes to, how, and at what speed (game units).
        Transform _pathTarget;
        Vector3 _pathPoint;
        bool _hasPathPoint;
        MoveToParams _moveParams;
        float _moveSpeed;
        bool _following;
        /// <summary>What it faces while it goes (stepping back or sideways), or null to face its way.</summary>
        Transform _pathFacing;

        bool _dead;
        float _dyingSince = -1f;
        bool _registered;
        /// <summary>Its blank clips, one per animator state it plays.</summary>
        readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();

        /// <summary>What creature it is.</summary>
        public VailActorTypeId TypeId => _typeId;

        /// <summary>Its kind of creature.</summary>
        public VailActorClassId ClassId => _classId;

        /// <summary>Its id in the world.</summary>
        public int UniqueId => _uniqueId;

        /// <summary>Whether it has somewhere to go.</summary>
        public bool HasPath => _pathTarget != null || _hasPathPoint;

        /// <summary>Whether it is on its way to a target it has not reached.</summary>
        public bool IsFollowingTarget => _pathTarget != null && _following;

        /// <summary>A cannibal or a mutant: it goes for players and Kelvins.</summary>
        internal bool IsHostile => _classId == VailActorClassId.Cannibal || _classId == VailActorClassId.Creepy;

        /// <summary>Its own stimulus is made with it.</summary>
        void Awake()
        {
            _actorStimuli = gameObject.AddComponent<MonoBehaviourStimuli>();
            _actorStimuli._parentActor = this;
            _animator = GetComponent<Animator>();
        }

        /// <summary>Comes to life: it is listed among the active actors and takes the behaviours of its kind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (_animator == null) _animator = GetComponent<Animator>();
            _stateSet ??= StateSet.For(this);
            VailActorManager.Register(this);
            _registered = true;
        }

        /// <summary>One frame of its life: stagger and knockdown wear off, a dying one dies, a living one thinks.</summary>
        void Update()
        {
            if (_dead || !_registered) return;
            float dt = Time.deltaTime;
            _knockdownLevel = Math.Max(0f, _knockdownLevel - _knockdownRecoverRate * dt);
            _staggerLevel = Math.Max(0f, _staggerLevel - _staggerRecoverRate * dt);
            if (IsDying())
            {
                if (_dyingSince < 0f) _dyingSince = Time.time;
                if (Time.time - _dyingSince >= DyingSeconds)
                {
                    SetDead(true);
                    return;
                }
            }
            // On a guest the actor is the host's: its AI runs there, not here.
            if (!BoltNetwork.isClient) Think(Time.time);
        }

        /// <summary>After the animation pass: the mover moves it by this frame's root motion and its path.</summary>
        void LateUpdate()
        {
            if (!_dead && _registered) TickActorMovementServer();
        }

        /// <summary>Unity's root motion: the animator's step of this frame is handed to the mover.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnAnimatorMove()
        {
            if (_animator == null) return;
            _animatorMoveDelta = _animator.deltaPosition;
            _animatorRotationDelta = _animator.deltaRotation;
        }

        /// <summary>
        /// The running action goes on; when it is over or may be left, the behaviours are scored and the best ones are
        /// tried in turn until one runs (a refused one leaves the next its turn; reaching the running one keeps it).
        /// </summary>
        void Think(float now)
        {
            if (IsHostile) VailActorManager.AimAtNearest(this);
            if (_activeGroup != null && !_activeGroup.Tick(this, now)) EndAction();
            if (_stateSet == null) return;
            bool dyingUnseen = IsDying() && _activeGroup != null && _activeGroup._kind != GroupKind.Dying && _activeGroup._kind != GroupKind.DyingDismembered;
            bool held = _activeGroup != null && (!_activeGroup._interruptible || (_way != null && now - _actionStartedAt < _way.RunDelay));
            if (held && _pendingReaction == null && !dyingUnseen) return;
            var scored = new List<(Group Group, float Score)>();
            foreach (Group group in _stateSet._groups)
            {
                float score = _stateSet.CalculateGroupScore(this, group);
                if (score > 0f) scored.Add((group, score));
            }
            // A reaction empties the level that brought it on as it starts: the blow leaves the level full, as it is read after the blow.
            if (_pendingReaction != null && _pendingReaction._kind == GroupKind.Down) _knockdownLevel = 0f;
            if (_staggerFull) _staggerLevel = 0f;
            _staggerFull = false;
            // A reaction is tried once: refused, it is not asked again.
            _pendingReaction = null;
            scored.Sort((a, b) => b.Score.CompareTo(a.Score));
            foreach (var (group, _) in scored)
            {
                if (group == _activeGroup || group.Run(this, false)) return;
            }
        }

        /// <summary>Starts a behaviour's action at its target: the one before it ends, its animator state plays.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformAction(Group group, MonoBehaviourStimuli stimuli, Transform target, bool nextInSequence)
        {
            if (_activeGroup != null) EndAction();
            _activeGroup = group;
            _actionStartedAt = Time.time;
            if (_animator != null && !string.IsNullOrEmpty(group._stateName)) _animator.Play(group._stateName, ClipOf(group), 0, 0.1f);
            _way = null;
            group.Begin(this, stimuli, target);
            // The choice is made: the next one rolls anew.
            _rolls.Clear();
        }

        /// <summary>A roll of the choice being made for a behaviour (<paramref name="which"/>: which of its rolls), the same until it is made.</summary>
        internal float Roll(Group group, int which)
        {
            if (!_rolls.TryGetValue((group, which), out float roll)) _rolls[(group, which)] = roll = UnityEngine.Random.value;
            return roll;
        }

        /// <summary>When a behaviour may be chosen again (0: now).</summary>
        internal float CoolUntil(Group group) => _coolUntil.TryGetValue(group, out float until) ? until : 0f;

        /// <summary>The blank clip of a behaviour's state: named after the state, as long as the action.</summary>
        internal AnimationClip ClipOf(Group group)
        {
            if (!_clips.TryGetValue(group._stateName, out AnimationClip clip) || clip == null)
                _clips[group._stateName] = clip = new AnimationClip { name = group._stateName, length = group._seconds > 0f ? group._seconds : 1f };
            return clip;
        }

        /// <summary>Attends to a target (its stimulus may be null), or to nothing.</summary>
        internal void Attend(MonoBehaviourStimuli stimuli, Transform target)
        {
            _activeStimuli = target == null ? null : new ActiveStimuliInfo { MonoStimuli = stimuli, Transform = target };
        }

        /// <summary>Where its path leads, or null.</summary>
        internal Transform PathTarget => _pathTarget;

        /// <summary>The running action ends: a blade it swung turns off.</summary>
        void EndAction()
        {
            Group group = _activeGroup;
            _activeGroup = null;
            group?.End(this);
        }

        /// <summary>The running action, or null.</summary>
        public Group GetActiveGroup() => _activeGroup;

        /// <summary>The state its running action puts it in.</summary>
        public VailState GetState() => VailState.Of(_dead ? GroupKind.Dying : _activeGroup?._kind ?? GroupKind.Idle, _dead);

        /// <summary>Stops the running action (and the move it made).</summary>
        public void InterruptCurrentAction(InterruptReason reason)
        {
            if (_activeGroup == null) return;
            EndAction();
            ClearPath();
        }

        /// <summary>What it attends to now: its target's stimulus and transform.</summary>
        public void SetActiveStimuli(IStimuli stimuli)
        {
            _activeStimuli = stimuli == null ? null : new ActiveStimuliInfo { MonoStimuli = stimuli as MonoBehaviourStimuli, Transform = stimuli.transform };
        }

        /// <summary>Sends it after the target it attends to, at the given speed, to stop within the given distances.</summary>
        public void MoveToTarget(MoveToParams p)
        {
            Transform target = _activeStimuli?.Transform;
            if (target == null)
            {
                ClearPath();
                return;
            }
            _pathTarget = target;
            _hasPathPoint = false;
            _pathFacing = null;
            _moveParams = p;
            _moveSpeed = p.Speeds.Max;
            _following = true;
        }

        /// <summary>Sends it to a point at a speed (game units), facing <paramref name="facing"/> on the way if given.</summary>
        internal void MoveToPoint(Vector3 point, float speed, Transform facing = null)
        {
            _pathTarget = null;
            _pathFacing = facing;
            _pathPoint = point;
            _hasPathPoint = true;
            _moveParams = new MoveToParams { Speeds = SpeedRangeSet.Convert(speed), StopMinDistance = 0.2f, StopMaxDistance = 0.3f, StopIgnoreY = true };
            _moveSpeed = speed;
        }

        /// <summary>The legs' speed band and how far they still have to go: with nothing left they stop.</summary>
        public void SetAnimatorMovementSpeed(SpeedRangeSet speeds, float distance)
        {
            _moveSpeed = distance > 0f ? speeds.Max : 0f;
        }

        /// <summary>Stops it where it is.</summary>
        public void ClearPath()
        {
            _pathTarget = null;
            _hasPathPoint = false;
            _following = false;
        }

        /// <summary>Puts it at a place and facing; <paramref name="clearPath"/> also drops where it was going.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool clearPath)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (clearPath) ClearPath();
        }

        /// <summary>
        /// The game's mover, once a frame: the root motion of the frame, a knockback, the path (toward the target or
        /// point, at its speed, turning toward it, stopping within its distances) and the push out of other bodies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void TickActorMovementServer()
        {
            float dt = Time.deltaTime;
            Transform t = transform;
            Vector3 pos = t.position + _animatorMoveDelta;
            Quaternion rot = _animatorRotationDelta * t.rotation;
            _animatorMoveDelta = Vector3.zero;
            _animatorRotationDelta = Quaternion.identity;
            pos += _moveState.Step(dt);

            if (HasPath && !IsDying())
            {
                Vector3 goal = _pathTarget != null ? _pathTarget.position : _pathPoint;
                Vector3 to = goal - pos;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                float distance = _moveParams.StopIgnoreY ? flat.magnitude : to.magnitude;
                _following = distance > _moveParams.StopMaxDistance;
                if (_following && flat.sqrMagnitude > 1e-8f)
                {
                    float step = Math.Min(_moveSpeed * RunMetersPerSecond * dt, distance - _moveParams.StopMinDistance);
                    if (step > 0f) pos += flat.normalized * step;
                    Vector3 look = _pathFacing != null ? _pathFacing.position - pos : flat;
                    look.y = 0f;
                    rot = Quaternion.RotateTowards(rot, Quaternion.LookRotation(look), TurnDegreesPerSecond * dt);
                }
                else if (_hasPathPoint) _hasPathPoint = false;
            }

            if (_usePushApart)
                foreach (VailActor other in VailActorManager.All)
                {
                    if (other == null || other == this || other._dead) continue;
                    Vector3 apart = pos - other.transform.position;
                    apart.y = 0f;
                    float overlap = _pushApartRadius + other._pushApartRadius - apart.magnitude;
                    // Each of the two moves half of the overlap, in its own tick.
                    if (overlap > 0f && apart.sqrMagnitude > 1e-8f) pos += apart.normalized * (overlap * 0.5f);
                }

            t.SetPositionAndRotation(pos, rot);
        }

        /// <summary>How far a point is off its eyes, in degrees (flat).</summary>
        internal float FacingOff(Vector3 point)
        {
            Vector3 to = point - transform.position;
            to.y = 0f;
            Vector3 ahead = transform.forward;
            ahead.y = 0f;
            return to.sqrMagnitude < 1e-8f ? 0f : Vector3.Angle(ahead, to);
        }

        /// <summary>Turns it toward a point at the mover's turn rate (flat).</summary>
        internal void Face(Vector3 point, float dt)
        {
            Vector3 to = point - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 1e-6f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), TurnDegreesPerSecond * dt);
        }

        /// <summary>Its health stat, or null when it has none.</summary>
        internal HealthStat Health()
        {
            var stats = _statsManager?._statsManager?.Stats;
            if (stats == null) return null;
            for (int i = 0; i < stats.Count; i++)
                if (stats[i] is HealthStat health) return health;
            return null;
        }

        /// <summary>Its health now (0 without a health stat).</summary>
        public float GetHealth() => Health()?.GetCurrentValue() ?? 0f;

        /// <summary>Dead: its body lies in the world and does nothing more.</summary>
        public bool IsDead() => _dead;

        /// <summary>Dying: out of health, not yet dead.</summary>
        public bool IsDying() => !_dead && Health() != null && GetHealth() <= 0f;

        /// <summary>Makes it dead (its action and move stop) or alive again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDead(bool dead)
        {
            if (_dead == dead) return;
            _dead = dead;
            _dyingSince = -1f;
            if (!dead) return;
            EndAction();
            ClearPath();
            Console.WriteLine($"[world] {name} is dead");
        }

        /// <summary>Takes damage off its health; at 0 it starts dying.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DamageActor(float damage, MonoBehaviourStimuli source)
        {
            HealthStat health = Health();
            if (_dead || health == null || damage <= 0f) return;
            bool wasAlive = health.GetCurrentValue() > 0f;
            health.SetCurrentValue(health.GetCurrentValue() - damage);
            if (wasAlive && health.GetCurrentValue() <= 0f)
            {
                _dyingSince = Time.time;
                Console.WriteLine($"[world] {name} falls, dying");
            }
        }

        /// <summary>Where a point lies seen from it: 0 in front, -1 right, -2 behind, 1 left.</summary>
        public int CalculateImpactDirection(Vector3 point)
        {
            Vector3 to = point - transform.position;
            to.y = 0f;
            Vector3 ahead = transform.forward;
            ahead.y = 0f;
            if (to.sqrMagnitude < 1e-8f || ahead.sqrMagnitude < 1e-8f) return 0;
            float angle = Vector3.SignedAngle(ahead, to, Vector3.up);
            if (Math.Abs(angle) <= 45f) return 0;
            if (Math.Abs(angle) >= 135f) return -2;
            return angle > 0f ? -1 : 1;
        }

        /// <summary>Whether it blocks a blow from there: it holds its guard up, facing the blow.</summary>
        internal bool Blocks(Vector3 from)
        {
            if (_activeGroup == null || _activeGroup._kind != GroupKind.Block) return false;
            Vector3 to = from - transform.position;
            to.y = 0f;
            return to.sqrMagnitude < 1e-8f || Vector3.Angle(transform.forward, to) <= 70f;
        }

        /// <summary>
        /// A blow or shot reaches it: a block and armour take their share, stagger and knockdown pile up, the damage is
        /// dealt, and its reaction (a hit reaction with a push, a fall, or dying) is asked for its next think.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerProcessImpact(Collider hitCollider, GameObject source, float damage, MonoBehaviourStimuli stimuli,
            float dismember, ImpactType impactType, bool criticalDismember, Vector3 direction, Vector3 point, float weight,
            bool blocked, bool hitArmour, bool criticalKnockdown, bool comboFinisher)
        {
            if (_dead || IsDying()) return;
            if (blocked)
            {
                damage *= BlockedDamageShare;
                weight *= 0.5f;
                Console.WriteLine($"[sound] {name} blocks");
            }
            if (hitArmour) damage *= ArmourDamageShare;
            VailActor attacker = stimuli != null ? stimuli._parentActor : null;
            if (!_onlyStaggeredByPlayer || attacker == null) _staggerLevel += _staggerPerHit;
            if (_knockdownEnabled) _knockdownLevel += weight;
            float before = GetHealth();
            DamageActor(damage, stimuli);
            Console.WriteLine($"[hit] {name} takes {damage:0.#} from {(attacker != null ? attacker.name : source != null ? source.name : "something")} ({impactType}), health {before:0.#} -> {GetHealth():0.#}");
            bool cut = dismember >= 1f || criticalDismember;
            if (cut) Console.WriteLine($"[world] {name} loses a limb");
            StateSet set = _stateSet;
            if (set == null) return;
            if (IsDying())
            {
                _pendingReaction = set.Find(cut ? GroupKind.DyingDismembered : GroupKind.Dying) ?? set.Find(GroupKind.Dying);
                return;
            }
            if (criticalKnockdown || (_knockdownEnabled && _knockdownLevel >= _knockdownAmount))
            {
                _pendingReaction = set.Find(GroupKind.Down);
                return;
            }
            bool staggered = _staggerLevel >= _staggeredAmount;
            if (weight < _minHitReactWeight && !comboFinisher && !staggered) return;
            _staggerFull = staggered;
            _pendingReaction = set.Find(impactType == ImpactType.Melee ? GroupKind.HitReaction : GroupKind.ShotReaction) ?? set.Find(GroupKind.HitReaction);
            if (impactType == ImpactType.Melee) _moveState.StartKnockBack(_meleeKnockbackDistance, direction, _meleeKnockbackTime);
        }

        /// <summary>Turns a melee hitbox of its on or off (<paramref name="stateHash"/>: the animator state that did it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMeleeWeaponEnabled(string id, bool value, int stateHash)
        {
            foreach (VailMeleeWeaponInfo info in _meleeWeapons)
            {
                if (info == null || info._id != id || info._gameObject == null) continue;
                MeleeWeapon weapon = info._gameObject.GetComponent<MeleeWeapon>();
                if (value && weapon != null) weapon.BeginSwing(this);
                Collider box = info._gameObject.GetComponent<Collider>();
                if (box != null) box.enabled = value;
            }
        }

        /// <summary>The MeleeWeapon of a hitbox id, or null.</summary>
        internal MeleeWeapon MeleeWeaponOf(string id)
        {
            foreach (VailMeleeWeaponInfo info in _meleeWeapons)
                if (info != null && info._id == id && info._gameObject != null) return info._gameObject.GetComponent<MeleeWeapon>();
            return null;
        }

        /// <summary>
        /// Asked for an item of its store back: true, with the item id, when its store holds one. Whoever asked moves
        /// the item (out of the store, into his hands).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRequestItemBack(int itemId, out int outItemReturned)
        {
            outItemReturned = 0;
            if (!NpcItemManager.TryGetInstance(out NpcItemManager npcItems)
                || !npcItems._actorItems.TryGetValue(_uniqueId, out ItemInstanceManager store)
                || store == null || store.GetItemCount(itemId) <= 0)
                return false;
            outItemReturned = itemId;
            return true;
        }

        /// <summary>Drops a copy of an item's pickup model in the world.</summary>
        public static void InstantiateDroppedItem(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject dropped = Instantiate(prefab, null, true);
            dropped.transform.SetPositionAndRotation(position, rotation);
            dropped.SetActive(true);
            Console.WriteLine($"[world] {prefab.name} lies on the ground at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0})");
        }

        /// <summary>Its target now: the transform it attends to, or null.</summary>
        internal Transform TargetTransform => _activeStimuli?.Transform;

        /// <summary>The stimulus of its target, or null.</summary>
        internal MonoBehaviourStimuli TargetStimuli => _activeStimuli?.MonoStimuli;

        /// <summary>What it attends to: a target's stimulus and where it is.</summary>
        public class ActiveStimuliInfo : Il2CppSystem.Object
        {
            /// <summary>The target's stimulus, or null.</summary>
            public MonoBehaviourStimuli MonoStimuli;
            /// <summary>The target's transform.</summary>
            public Transform Transform;
        }
    }
}
