/*
 * Times Kelvin's defences from the enemy's animator. It reads the blow windows the game writes on
 * attack states, either as state-machine events or as Animator Events behaviours, and caches them
 * per enemy kind, layer and state hash. It turns the next window into seconds until impact, and
 * falls back to swing positions that LearnSwing records when blows land. It also tells hit
 * reactions and stuns, the enemy's dodge or block windows and whom its threat is on. It can show
 * Kelvin's strikes to the cannibals as a player's swing, and it keeps one DodgeWatch per Kelvin.
 * All of this shares static collections keyed by the actors' native pointers.
 */
using System;
using System.Collections.Generic;
using Ashkatchap.AnimatorEvents;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using KelvinFights.Logic;
using BelneTro.SotfCommon;
using Sons.Ai.Vail;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    private static float _nextThink;
    private static bool _approachErrorLogged, _runAnimationErrorLogged;

    private const float ClosingWindow = 0.2f;

    private static float _coverMissing, _coverStand;
    private static KelvinFights.Logic.PartFit.Body _fitZones;
    private static float _fitFeet, _fitStand;
    private static float _fitDistance, _fitClosing;
    private const float MoodFlickerSeconds = 0.5f;

    private static KelvinFights.Logic.MoveTable _typicalOf;
    private const string BrawlerStyle = "brawler";
    private static bool LastHitMelee;
    private static int LastHitDir;
    private const string RunStandSolid = "something solid just ahead";
    private static int _blockOwner;
    private static bool _stopRunErrorLogged;
    private static int[] _fearHashes;
    private static object _fearSetting;
    private static bool _healthStatErrorLogged;
    private const float DownLine = 30f;
    private const float HeldPushLogMeters = 0.05f;
    private static bool _pushApartErrorLogged;
    private static FightDriver.Blow Pending;

    /// <summary>
    /// Takes a native object pointer, the form Il2CppInterop uses to wrap a Unity object made on
    /// the native side, and only hands it on to MonoBehaviour.
    /// </summary>
    public FightDriver(nint ptr) : base(ptr) { }

    /// Whether the body plays a hit reaction on any layer.
    private static bool InHitClip(VailActor kelvin) => HitClip(kelvin) != null;

    /// The running hit-reaction clip, if any layer plays one with weight.
    private static string HitClip(VailActor kelvin)
    {
        Animator animator = kelvin._animator;
        if (animator == null) return null;
        // Walks every layer and returns the first qualifying clip, so a hit clip on a low layer
        // wins over one on a higher layer.
        for (int layer = 0; layer < animator.layerCount; layer++)
        foreach (AnimatorClipInfo info in animator.GetCurrentAnimatorClipInfo(layer))
        {
            string name = info.clip == null ? null : info.clip.name;
            // A clip counts only with a weight above 0.1, a name containing "Hit" and no
            // "Additive" in it, so additive hit overlays and faded-out clips are ignored.
            if (name != null && info.weight > 0.1f && name.Contains("Hit")
                && !name.Contains("Additive")) return name;
        }
        return null;
    }

    /// <summary>
    /// True only while the enemy's pointer is in BlowLive and its last blow is younger than
    /// DefendWatchSeconds; with 1.5 s and a blow at 10.0, the result is true at 11.2 and false at
    /// 11.6.
    /// </summary>
    private static bool BlowOn(VailActor enemy, float now) =>
        BlowLive.Contains(enemy.Pointer)
        && LastBlowAt.TryGetValue(enemy.Pointer, out float at)
        && now - at < Plugin.DefendWatchSeconds.Value;

    /// Seconds since the enemy's current attack action began, -1 when none
    /// has been seen.
    private static float AttackSeconds(VailActor enemy, float now)
        => AttackSince.TryGetValue(enemy.Pointer, out var since)
            ? now - since.Since : -1f;

    /// The windup of the enemy's current attack action, 0 when none has been seen.
    private static float LastBlowAfter(VailActor enemy)
        => AttackSince.TryGetValue(enemy.Pointer, out var since)
            ? KelvinFights.Logic.Blows.Windup(Plugin.EnemyLastBlows, since.Group, 0f) : 0f;

    /// What switched a blow on, when the enemy's state at that transition can
    /// be named. Logged once per enemy kind and state.
    private static void ProbeWindows(VailActor enemy, int stateHash)
    {
        // Returns before ProbedStates is touched, so pairs met while full logging is off are not
        // marked as probed.
        if (!ModLog.Full) return;
        // HashSet.Add is false for a pair already present, which limits the report to one per
        // enemy kind and state hash.
        if (!ProbedStates.Add((enemy.TypeId, stateHash))) return;
        Animator animator = enemy._animator;
        if (animator == null) return;
        var report = new System.Text.StringBuilder();
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            // The caller's hash may be either kind, so each layer's state is matched by its full
            // path hash first and then by its short name hash.
            string how = state.fullPathHash == stateHash ? "full path"
                : state.shortNameHash == stateHash ? "short name" : null;
            if (how == null) continue;
            report.Append($" layer {layer} ({how} hash, {StrongestClip(animator.GetCurrentAnimatorClipInfo(layer))}):");
            // A failed read is written into that layer's report, and the loop goes on with the
            // next layer.
            try
            {
                int count = 0;
                foreach (var behaviour in animator.GetBehaviours(state.fullPathHash, layer))
                {
                    // Null behaviours are counted as well, so the total can exceed the names
                    // listed.
                    count++;
                    if (behaviour == null) continue;
                    report.Append($" {behaviour.GetIl2CppType().FullName}");
                    var listen = behaviour.TryCast<VailStateMachineEvents>();
                    var events = listen?._eventList;
                    if (events != null)
                    {
                        report.Append(" [");
                        foreach (var entry in events)
                            if (entry != null) report.Append($" {entry._type} {entry._startEnd.x:0.00}-{entry._startEnd.y:0.00}");
                        report.Append(" ]");
                    }
                }
                report.Append($" ({count} behaviour(s))");
            }
            catch (Exception e) { report.Append($" read failed: {e.Message}"); }
        }
        // An empty report means no layer plays the state now, and the fallback text says so.
        ModLog.Trace($"{ActionLog.Who(enemy)}'s blow switched on by state {stateHash}:" +
            (report.Length > 0 ? report.ToString()
                : " no layer plays that state now (neither its full path nor its short name hash)"));
    }

    /// Records where in the enemy's swing its blow fell: the latest-started
    /// animation that began within the attack, by its normalized time.
    private static void LearnSwing(VailActor enemy, float attackSeconds, string group)
    {
        Animator animator = enemy._animator;
        if (animator == null) return;
        // The layer stays -1 when no layer qualifies, which the check below turns into a one-time
        // notice.
        int layer = -1;
        AnimatorStateInfo state = default;
        float intoSeconds = float.MaxValue;
        for (int i = 0; i < animator.layerCount; i++)
        {
            // The base layer is always considered, while other layers must have a weight of at
            // least 0.5.
            if (i > 0 && animator.GetLayerWeight(i) < 0.5f) continue;
            AnimatorStateInfo s = animator.GetCurrentAnimatorStateInfo(i);
            if (animator.GetCurrentAnimatorClipInfoCount(i) == 0) continue;
            // Seconds into the state is normalized time times length; 0.4 of a 2 s state is 0.8 s.
            float into = s.normalizedTime * s.length;
            // A state qualifies only while in its first play (0 up to 1), when it started within
            // the attack, and when it started later than the best so far. With an attack 1.2 s
            // old, a state 1.5 s in is skipped and one 0.8 s in is kept.
            if (s.normalizedTime < 0f || s.normalizedTime >= 1f || into > attackSeconds || into >= intoSeconds) continue;
            intoSeconds = into;
            layer = i;
            state = s;
        }
        if (layer < 0)
        {
            // Logged once per enemy kind and attack group; no swing is recorded for this blow.
            ModLog.Once($"no swing {enemy.TypeId} {group}",
                $"{ActionLog.Who(enemy)}'s {group}: no animation of its own started within its attack when its blow came: Kelvin's defences against it keep the EnemyWindups time (logged once)", LogLevel.Info);
            return;
        }
        var key = (enemy.TypeId, layer, state.fullPathHash);
        // Swings.Add stores the normalized time under kind, layer and state, and returns how many
        // sightings that key has.
        int sightings = Swings.Add(key, state.normalizedTime);
        // TryGet fails while Swings does not yet trust the window, so a lone sighting is only
        // traced and never used for timing.
        if (!Swings.TryGet(key, out _))
        {
            // A second sighting of the same window is what trusts it, so say it once rather than per blow.
            if (sightings == 1) ModLog.Trace(
                $"{ActionLog.Who(enemy)}'s {group}: blow {intoSeconds:0.00} s into {SwingClip(animator, layer)} (layer {layer}, {state.normalizedTime:0.00} of {state.length:0.00} s): trusted once another blow falls there too");
            return;
        }
        // KnownSwings.Add is true only the first time per kind and group, which logs the trusted
        // swing once.
        if (KnownSwings.Add((enemy.TypeId, group)) && ModLog.Full) ModLog.Trace($"{ActionLog.Who(enemy)}'s {group}: its blow comes {intoSeconds:0.00} s into its swing ({SwingClip(animator, layer)}, layer {layer}, {state.normalizedTime:0.00} of {state.length:0.00} s): Kelvin's defences against it now wait for that swing");
    }

    private static string SwingClip(Animator anim, int layer) => StrongestClip(anim.GetCurrentAnimatorClipInfo(layer));

    /// Seconds until the enemy's blow lands in the swing it plays or is
    /// moving into, -1 when none is known; fromGame tells whether the game's
    /// own attack windows gave it.
    private static float SwingBlowIn(VailActor enemy, out bool fromGame)
    {
        fromGame = false;
        Animator animator = enemy._animator;
        if (animator == null) return -1f;
        VailActorTypeId kind = enemy.TypeId;
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            // A state being blended into is timed before the current one, so a swing that is just
            // starting is already seen.
            if (animator.IsInTransition(layer)
                && BlowIn(enemy, animator, kind, layer, animator.GetNextAnimatorStateInfo(layer), true, out float ahead, out fromGame))
                return ahead;
            // The first layer that yields a time wins, and later layers are not looked at.
            if (BlowIn(enemy, animator, kind, layer, animator.GetCurrentAnimatorStateInfo(layer), false, out float seconds, out fromGame))
                return seconds;
        }
        return -1f;
    }

    private static bool BlowIn(VailActor enemy, Animator anim, VailActorTypeId kind, int layer, AnimatorStateInfo state, bool next, out float seconds, out bool fromGame)
    {
        fromGame = false;
        // Game windows take precedence when EnemySwingsFromGame is on. A state that has them
        // returns their result even when no window lies ahead, and learned swings are not
        // consulted for it.
        if (Plugin.EnemySwingsFromGame.Value)
        {
            float[] windows = GameWindows(anim, kind, layer, state.fullPathHash, next);
            if (windows.Length != 0)
            {
                // NextWindow picks the window for the current normalized time, and ImpactIn turns
                // it into seconds using the state's length; only a non-negative result counts as
                // from the game.
                seconds = KelvinFights.Logic.Blows.ImpactIn(KelvinFights.Logic.Blows.NextWindow(windows, state.normalizedTime), state.normalizedTime, state.length);
                fromGame = seconds >= 0f;
                if (fromGame)
                {
                    // Remembers which state gave the time, and the first limb the game names on
                    // it, per enemy pointer.
                    ReadSwings[enemy.Pointer] = state.fullPathHash;
                    if (StateLimbs.TryGetValue((kind, layer, state.fullPathHash), out string limb))
                        SwingLimb[enemy.Pointer] = limb;
                }
                return fromGame;
            }
        }
        // The fallback uses the trusted normalized time learned by LearnSwing for this exact kind,
        // layer and state.
        seconds = Swings.TryGet((kind, layer, state.fullPathHash), out float at)
            ? KelvinFights.Logic.Blows.ImpactIn(at, state.normalizedTime, state.length) : -1f;
        return seconds >= 0f;
    }

    /// Whether the state the enemy plays still has a blow window ahead of it.
    private static bool MoreBlowsComing(VailActor enemy)
    {
        Animator animator = enemy != null ? enemy._animator : null;
        // Only game windows are checked here, so it is false when EnemySwingsFromGame is off, even
        // if learned swings exist.
        if (animator == null || !Plugin.EnemySwingsFromGame.Value) return false;
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            // Only current states are checked, not states being transitioned into.
            if (KelvinFights.Logic.Blows.NextWindow(GameWindows(animator, enemy.TypeId, layer, state.fullPathHash, false), state.normalizedTime) >= 0f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the enemy's last recorded blow came at or after the given time, so a blow that
    /// landed afterwards is detected.
    /// </summary>
    private static bool NextBlowOf(VailActor enemy, float since) =>
        LastBlowAt.TryGetValue(enemy.Pointer, out float at) && at >= since;

    /// The blow windows the game writes on a state, read once per enemy kind,
    /// layer and state: its attack-state events, or else its Animator Events.
    private static float[] GameWindows(Animator anim, VailActorTypeId kind, int layer, int stateHash, bool next)
    {
        var key = (kind, layer, stateHash);
        // Every result is stored, including empty ones and ones whose read failed, so each kind,
        // layer and state is read from the animator only once.
        if (StateWindows.TryGetValue(key, out float[] windows)) return windows;
        windows = NoWindows;
        string limbs = "";
        // FoundWindows and SmbActions are shared scratch lists that are cleared at the start of
        // each read.
        FoundWindows.Clear();
        try
        {
            SmbActions.Clear();
            foreach (var behaviour in anim.GetBehaviours(stateHash, layer))
            {
                VailStateMachineEvents listen = behaviour == null ? null : behaviour.TryCast<VailStateMachineEvents>();
                var events = listen == null ? null : listen._eventList;
                if (events == null)
                {
                    // Behaviours without state events are tried as Animator Events only when
                    // SwingsFromAnimatorEvents is on, and their actions are gathered into
                    // SmbActions.
                    EventSMB smb = behaviour == null || !Plugin.SwingsFromAnimatorEvents.Value ? null : behaviour.TryCast<EventSMB>();
                    if (smb != null) ReadEventSmb(smb);
                    continue;
                }
                foreach (var entry in events)
                {
                    // Only EnableHitDamageSender entries mark a blow. Their start and end go
                    // through FromStatePercent, and their string parameter is collected as the
                    // limb.
                    if (entry == null || entry._type != VailAnimStateTag.EnableHitDamageSender) continue;
                    Vector2 span = entry._startEnd;
                    FoundWindows.Add(KelvinFights.Logic.Blows.FromStatePercent(span.x, span.y));
                    limbs = limbs + (limbs.Length > 0 ? ", " : "") + entry._stringParam;
                }
            }
            // Animator Events are used only when no attack-state event gave a window.
            if (FoundWindows.Count == 0 && SmbActions.Count > 0)
            {
                string smbLimbs;
                foreach (var window in KelvinFights.Logic.Blows.MeleeEventWindows(SmbActions, out smbLimbs))
                    FoundWindows.Add(window);
                if (FoundWindows.Count > 0)
                {
                    limbs = smbLimbs ?? "";
                    ModLog.Once($"smb windows {kind}", $"{kind}'s blows are timed by the game's Animator Events (not its attack-state events): Kelvin reads them there too (logged once per enemy kind)", LogLevel.Info);
                }
            }
            // The result is read as a flat array of start and end pairs, as the span loop below
            // shows.
            windows = KelvinFights.Logic.Blows.Windows(FoundWindows);
        }
        catch (Exception e) { ModLog.Once("state windows", "the game's attack windows could not be read (" + e.Message + "): Kelvin times his defences on the swings he learns (logged once)", LogLevel.Info); }
        StateWindows[key] = windows;
        // Only the first limb is kept, so "a, b" is stored as "a".
        if (limbs.Length > 0) StateLimbs[key] = limbs.Split(',')[0].Trim();
        if (windows.Length != 0)
        {
            var spans = new System.Text.StringBuilder();
            // The loop reads whole pairs only, so a trailing lone value is never printed.
            for (int i = 0; i + 1 < windows.Length; i += 2)
                spans.Append(i > 0 ? ", " : "").Append($"{windows[i]:0.00}-{windows[i + 1]:0.00}");
            if (ModLog.Full)
                ModLog.Trace($"{kind}'s swing {StrongestClip(next ? anim.GetNextAnimatorClipInfo(layer) : anim.GetCurrentAnimatorClipInfo(layer))} (layer {layer}): "
                    + $"the game writes its blow at {spans} of it, on {limbs}");
        }
        return windows;
    }

    /// Collects an Animator Events behaviour's actions with the normalized
    /// time each fires at (-1 when no time condition gives it).
    private static void ReadEventSmb(EventSMB smb)
    {
        var entries = smb.entries;
        if (entries == null) return;
        foreach (EventSMB.Entry entry in entries)
        {
            if (entry == null || entry.actions == null) continue;
            // Stays -1 unless a normalized-time condition exists, and only the first such
            // condition gives the time.
            float at = -1f;
            if (entry.conditions != null)
                foreach (EventSMB.Condition condition in entry.conditions)
                {
                    if (condition == null) continue;
                    if (condition.type == EventSMB.Condition.Type.NormalizedTimeGreater
                        || condition.type == EventSMB.Condition.Type.NormalizedTimeLess
                        || condition.type == EventSMB.Condition.Type.NormalizedTimeEquals)
                    {
                        at = condition.value;
                        break;
                    }
                }
            foreach (EventSMB.Action action in entry.actions)
                if (action != null) SmbActions.Add((action.functionName, at));
        }
    }

    /// Whether the enemy is inside one of the game's dodge or block windows
    /// of the state it plays.
    private static bool EnemyGuarding(VailActor enemy)
    {
        Animator animator = enemy?._animator;
        if (animator == null) return false;
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            var key = (enemy.TypeId, layer, state.fullPathHash);
            // Cached like the attack windows. A miss reads the animator once, and an empty or
            // failed read is stored too.
            if (!GuardWindows.TryGetValue(key, out float[] windows))
            {
                windows = NoWindows;
                FoundWindows.Clear();
                try
                {
                    foreach (var behaviour in animator.GetBehaviours(state.fullPathHash, layer))
                    {
                        var events = behaviour?.TryCast<VailStateMachineEvents>()?._eventList;
                        if (events == null) continue;
                        foreach (var entry in events)
                        {
                            if (entry == null) continue;
                            // Both the DodgePeriod tag and the DodgeForceIsolatedPeriod tag count
                            // as a guard window.
                            if (entry._type == VailAnimStateTag.DodgePeriod
                                || entry._type == VailAnimStateTag.DodgeForceIsolatedPeriod)
                                FoundWindows.Add(KelvinFights.Logic.Blows.FromStatePercent(entry._startEnd.x, entry._startEnd.y));
                        }
                    }
                    windows = KelvinFights.Logic.Blows.Windows(FoundWindows);
                }
                catch (Exception e) { ModLog.Once("guard windows", "the game's dodge and block windows could not be read (" + e.Message + "): Kelvin counters without waiting for them (logged once)", LogLevel.Info); }
                GuardWindows[key] = windows;
            }
            // The remainder keeps a looping state inside its current cycle; a normalized time of
            // 2.3 is checked as 0.3.
            float at = state.normalizedTime % 1f;
            for (int i = 0; i + 1 < windows.Length; i += 2)
                if (at >= windows[i] && at <= windows[i + 1]) return true;
        }
        return false;
    }

    /// Whom the enemy's live threat is on: Kelvin, something else, or
    /// unknown when the record cannot be read.
    private static Aim AimOf(VailActor enemy, VailActor kelvin)
    {
        try
        {
            // The checks run in order. The stimulus is Kelvin's own actor stimulus, or else its
            // parent actor decides between Him and Away, or else its transform being Kelvin or a
            // child of his decides. A transform alone never yields Away.
            VailActor.ActiveStimuliInfo active = enemy._activeStimuli;
            if (active == null) return Aim.Unknown;
            MonoBehaviourStimuli stimuli = active.MonoStimuli;
            if (stimuli != null)
            {
                MonoBehaviourStimuli actor = kelvin._actorStimuli;
                if (actor != null && stimuli.Pointer == actor.Pointer) return Aim.Him;
                VailActor parent = stimuli._parentActor;
                if (parent != null) return parent.Pointer == kelvin.Pointer ? Aim.Him : Aim.Away;
            }
            Transform point = active.Transform;
            return point != null && (point == kelvin.transform || point.IsChildOf(kelvin.transform))
                ? Aim.Him : Aim.Unknown;
        }
        catch (Exception e)
        {
            // Any failure while reading answers Unknown, and a warning is logged only once.
            ModLog.Once("aim read", "Whom an enemy aims at could not be read (" + e.Message + "): Kelvin defends against an enemy turned toward him, as before 2.12.0 (logged once)", LogLevel.Warning);
            return Aim.Unknown;
        }
    }

    private static string AimedName(VailActor enemy)
    {
        // Names the stimulus's parent actor; a missing link or a failed read gives "something
        // else".
        try { VailActor owner = enemy._activeStimuli?.MonoStimuli?._parentActor; return owner != null ? ActionLog.Who(owner) : "something else"; }
        catch (Exception) { return "something else"; }
    }

    /// Stunned by its state name or by a running hit reaction.
    private static bool Stunned(VailActor enemy, bool down, out string why)
    {
        string state = StateName(enemy);
        bool byState = state != null && Plugin.StunnedStates.Contains(state);
        Sons.Ai.Vail.Group group = enemy.GetActiveGroup();
        // The hit clip counts only when the active group's name begins with "Got Hit", compared
        // case-insensitively.
        string byClip = (group?._name ?? "").StartsWith("Got Hit", StringComparison.OrdinalIgnoreCase)
            ? HitClip(enemy) : null;
        // The state reason is named first when both apply; why stays null when neither does.
        why = byState ? "state " + state
            : byClip != null ? "its hit reaction '" + group._name + "', " + byClip
            : null;
        // The final choice, including how being down weighs in, rests on Situations.Stunned with
        // the two flags.
        return Situations.Stunned(byState, byClip != null, down);
    }

    /// Shows Kelvin's strike to the cannibals as a player's melee attack
    /// signal, owned by Kelvin, so they may block or dodge it.
    private static void Feint(VailActor kelvin, bool heavy)
    {
        // Does nothing when FeintLikePlayer is off.
        if (!Plugin.FeintLikePlayer.Value) return;
        try
        {
            // The stimulus sits at Kelvin's position and lasts FeintSeconds.
            StimuliTypes.MeleeAttack signal = VailActorManager.CreateStimuli<StimuliTypes.MeleeAttack>(
                kelvin.transform.position, Plugin.FeintSeconds.Value);
            if (signal == null)
            {
                ModLog.Once("feint none", "the game gave no melee attack signal for Kelvin's strike: the cannibals do not read his strikes (logged once)", LogLevel.Info);
                return;
            }
            signal.SetIsHeavyAttack(heavy);
            // Setting the parent actor makes the signal Kelvin's own, the link AimOf also reads on
            // enemy stimuli.
            signal._parentActor = kelvin;
            ModLog.Once("feint on", $"{ActionLog.Who(kelvin)}'s strikes are shown to the cannibals as a player's swing (the game's melee attack signal, {Plugin.FeintSeconds.Value:0.0} s): they may block or dodge them (logged once)", LogLevel.Info);
        }
        catch (Exception e) { ModLog.Once("feint", "Kelvin's strikes could not be shown to the cannibals as a player's swing (" + e.Message + "): they keep ignoring them (logged once)", LogLevel.Info); }
    }

    private static string StrongestClip(Il2CppStructArray<AnimatorClipInfo> infos)
    {
        // Gives "no clip" when the array is null, empty or without clips; otherwise the heaviest
        // clip wins, and on a tie the first one is kept.
        string name = "no clip";
        float weight = 0f;
        if (infos != null) foreach (var info in infos)
            if (info.clip != null && info.weight > weight) { weight = info.weight; name = info.clip.name; }
        return name;
    }

    private static float FlatGap(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        // Height is dropped, so the gap from (0,0,0) to (3,5,4) is 5.
        d.y = 0f;
        return d.magnitude;
    }

    private static void StartDodge(VailActor kelvin, VailActor enemy, KelvinFights.Logic.MoveTable.Strike defence, float closing, float now)
    {
        Vector3 k = kelvin.transform.position, e = enemy.transform.position;
        // EvadeAt is a share of the defence's duration; with a duration of 0.8 s, a share of 0.25
        // and now at 10, it is 10.2.
        DodgeWatch next = new()
        {
            Kelvin = kelvin, Enemy = enemy, Defence = defence,
            Start = now, EndAt = now + MovePlayer.Duration(defence),
            EvadeAt = now + defence.EvadeShare * MovePlayer.Duration(defence),
            GapFrom = FlatGap(k, e), Closing = closing,
            KelvinFrom = k, EnemyFrom = e,
            HeldFrom = FootPlant.HeldSoFar(kelvin),
            Names = defence.Name
        };
        if (Dodges.TryGetValue(kelvin.Pointer, out DodgeWatch previous))
        {
            // A defence chained against the same enemy keeps the first one's start, positions,
            // hold and refusals. It takes the larger closing speed and appends the name, giving "A
            // > B".
            if (previous.Enemy != null && previous.Enemy.Pointer == enemy.Pointer)
            {
                next.Start = previous.Start;
                next.GapFrom = previous.GapFrom;
                next.KelvinFrom = previous.KelvinFrom;
                next.EnemyFrom = previous.EnemyFrom;
                next.HeldFrom = previous.HeldFrom;
                next.Refusals = previous.Refusals;
                next.Refused = previous.Refused;
                next.Closing = Math.Max(previous.Closing, closing);
                next.Names = previous.Names + " > " + defence.Name;
            }
            else EndDodge(kelvin.Pointer, previous, now);
        }
        Dodges[kelvin.Pointer] = next;
    }

    private static DodgeWatch DodgeOf(VailActor kelvin)
    {
        // Gives null both when there is no watch and when its defence no longer plays; a stale
        // entry is left for EndDodges.
        if (!Dodges.TryGetValue(kelvin.Pointer, out DodgeWatch watch) || !MovePlayer.Plays(kelvin, watch.Defence))
            return null;
        return watch;
    }

    private static void EndDodges(float now)
    {
        foreach (KeyValuePair<nint, DodgeWatch> watch in Dodges)
            if (watch.Value.Kelvin == null || watch.Value.Enemy == null || !MovePlayer.Plays(watch.Value.Kelvin, watch.Value.Defence))
                DodgesDone.Add(watch.Key);
        // Ending runs in a second pass over DodgesDone rather than inside the enumeration of
        // Dodges.
        foreach (nint key in DodgesDone) if (Dodges.TryGetValue(key, out DodgeWatch watch)) EndDodge(key, watch, now);
        // Cleared so the list starts empty on the next call.
        DodgesDone.Clear();
    }
}
