/*
 * Moves one Kelvin toward his target and swings or fires once he is in reach, choosing in turn the
 * style, the enemy and the blow. Carry branches on the current thought's act. Depending on the act
 * and the distance, it holds, records a walk-in goal (WalkTo), orders the game's movement (RunIn
 * and Approach) or strikes. Fighter f holds the state these share: the Ordered, WalkingIn and
 * InReach flags, the Struck and ComboLeft pair, and timers such as ReadyAt, NextApproachAt and
 * WalkInBlockedUntil. PickStrike fills static _fit fields before each pick, for the FitsNow test
 * handed to the strike table.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using UnityEngine;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    /// <summary>
    /// For every attack act, Struck with ComboLeft at zero means the combo is spent. MoveCloser and
    /// the flank acts instead use Struck to mark their step as done, so later calls only hold until
    /// DoingUntil.
    /// </summary>
    private static void Carry(VailActor kelvin, string style, FightDriver.Fighter f, VailActor target,
        Situation sit, float now, bool newTarget)
    {
        var thought = f.Doing.Thought;
        float distance = sit.Distance;
        switch (thought.Act)
        {
            case Act.Strike:
            case Act.Combo:
            case Act.Lunge:
            case Act.WalkIn:
            case Act.RunAttack:
            case Act.JumpAttack:
            {
                // After the first blow, each follow-up blow costs one ComboLeft. With ComboLeft 2,
                // two more blows are struck, and then every call only holds.
                if (f.Struck && f.ComboLeft <= 0) { Hold(kelvin, f); return; }

                var strike = PickStrike(kelvin, style, f, target, distance);
                // A strike whose source is a shot is handled here like no strike at all, and it
                // ends the doing too.
                if (strike == null || strike.From == DamageSource.Shot)
                {
                    // No blow of this style fits here: the thought is over.
                    EndDoing(f, now, true);
                    if (BelneTro.SotfCommon.ModLog.Full)
                        BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)}: style {style} has no strike for {ActionLog.Who(target)} at {distance:0.0} m");
                    return;
                }
                // The distance this blow is drawn from. Beyond it he closes in; within it he stays
                // put and may swing.
                float from = StrikeFromFor(kelvin, strike);
                if (distance > from)
                {
                    // Once a blow has landed, a target that moves out of reach ends the thought,
                    // rather than being chased for the next blow of the combo.
                    if (f.Struck) { EndDoing(f, now, true); return; }
                    // He runs through the game's movement for run and jump attacks, while walk-ins
                    // are blocked, or when the gap past the strike distance is too long. For
                    // example, with distance 6, from 1.5 and WalkInMaxMeters 3, the gap is 4.5 and
                    // he runs.
                    if (thought.Act == Act.RunAttack || thought.Act == Act.JumpAttack
                        || now < f.WalkInBlockedUntil || distance - from > Plugin.WalkInMaxMeters.Value)
                        RunIn(kelvin, f, target, distance, now, newTarget);
                    else WalkTo(kelvin, f, target, from, distance, strike);
                }
                else
                {
                    Hold(kelvin, f);
                    // The facing test allows twice the set tolerance. With FaceToleranceDegrees
                    // 20, he swings at anything within 40 degrees of his forward.
                    if (now < f.ReadyAt || Facing(kelvin, target) > Plugin.FaceToleranceDegrees.Value * 2) return;
                    // Only the opening blow is gated by MayStrike. Follow-up blows of a combo skip
                    // the check.
                    if (!f.Struck && !KelvinMind.MayStrike(f.Goal, Aggression(kelvin))) return; // Bluffing
                    // The count drops before Strike is called, so a blow that Strike refuses still
                    // uses up a combo slot.
                    if (f.Struck) f.ComboLeft--;
                    Strike(kelvin, style, f, target, strike, distance, now);
                }
                return;
            }
            case Act.MoveCloser:
                if (f.Struck) { Hold(kelvin, f); return; }
                // ToMeters is the goal distance for this act. Outside it he runs while walk-ins
                // are blocked, and otherwise walks in with no strike named.
                if (distance > thought.ToMeters)
                {
                    if (now < f.WalkInBlockedUntil) RunIn(kelvin, f, target, distance, now, newTarget);
                    else WalkTo(kelvin, f, target, thought.ToMeters, distance, null);
                }
                else
                {
                    // Reaching the goal marks the act done and starts a hold of HoldSeconds. The
                    // Struck check above then keeps him holding on later calls.
                    f.Struck = true;
                    f.DoingUntil = now + thought.HoldSeconds;
                    Hold(kelvin, f);
                }
                return;
            case Act.FlankRun:
            case Act.FlankWalk:
            case Act.FlankWalkBack:
                Hold(kelvin, f);
                // A flank already under way, or one whose hold was already set, is left alone. The
                // hold is set only once, on the first call.
                if (f.Flanking || f.Struck) return;
                f.Struck = true;
                // A HoldSeconds of zero or less puts DoingUntil at now, leaving no time to hold.
                f.DoingUntil = thought.HoldSeconds > 0f ? now + thought.HoldSeconds : now;
                return;
            default:
                Hold(kelvin, f);
                return;
        }
    }

    /// <summary>
    /// The distance a swing is drawn from: the far end of the move's reach shape when that
    /// shape lands and the move is a hand blow; otherwise the plan's distance from the move's
    /// longest reach, Kelvin's own step on it plus the strike step, the reach margin and the
    /// lunge stop.
    /// </summary>
    private static float StrikeFromFor(VailActor kelvin, MoveTable.Strike strike)
    {
        // KeyTier selects which of the strike's reach shapes applies to this Kelvin.
        var shape = strike.ReachAt(MovePlayer.KeyTier(kelvin));
        if (shape is { Lands: true } && strike.From == DamageSource.Hand) return shape.Max;
        // The arguments are: the move's longest reach; his own step on the move plus the set
        // strike step; the reach margin; a strike-from distance (the move's own MaxMeters for
        // player clips, otherwise the StrikeFromMeters setting); and the lunge stop.
        return FightPlan.StrikeFrom(strike.MaxMeters, MovePlayer.OwnStep(kelvin, strike) + Plugin.StrikeStepMeters.Value,
            Plugin.ReachMarginMeters.Value, strike.Kind == ClipKind.Player ? strike.MaxMeters : Plugin.StrikeFromMeters.Value,
            Plugin.LungeStopMeters.Value);
    }

    /// <summary>
    /// The distance over the ground from Kelvin to the target's chest; the root distance
    /// when the target's chest is not known.
    /// </summary>
    private static float ChestDistance(VailActor kelvin, VailActor target, float root)
    {
        var parts = StrikeAim.PartsOf(target);
        // Index 1 of the parts is read as the chest. Without it, the root distance passed in is
        // returned unchanged.
        if (parts == null || parts.Length < 2 || parts[1] == null) return root;
        var to = parts[1].position - kelvin.transform.position;
        // Flattening the vector drops the difference in height, so a target above or below is
        // measured over the ground only.
        to.y = 0f;
        return to.magnitude;
    }

    /// Whether the strike's reach shape fits the target's body: the blow's height within
    /// its band around the chest, and a lying body not under Kelvin's feet. Logged again
    /// when it changes, stating what failed.
    private static bool GroundLands(VailActor kelvin, VailActor target, MoveTable.Strike s)
    {
        // Only reach shapes that land are tested. A strike with no shape, or with one that does
        // not land, always passes.
        var shape = s.Reach;
        if (shape == null || !shape.Lands) return true;

        string fails = null;
        var parts = StrikeAim.PartsOf(target);
        if (parts != null && parts.Length > 1 && parts[1] != null)
        {
            // The blow's height is Kelvin's feet plus the shape's Height, and it must lie within
            // Depth of the chest. For example, feet at 10 and Height 1.2 give 11.2. With Depth
            // 0.3, a chest at 11.0 passes, but a chest at 11.6 fails because 11.2 is below 11.3.
            float height = kelvin.transform.position.y + shape.Height;
            float chest = parts[1].position.y;
            if (height < chest - shape.Depth || height > chest + shape.Depth)
                fails = $"his blow at {height - chest:+0.00;-0.00} m from its chest's height (most {shape.Depth:0.00})";
        }

        var ahead = kelvin.transform.forward;
        ahead.y = 0f;
        // The lying-body test runs only when the height test passed and his forward still has a
        // ground direction. It fails when the nearest part of the body ahead is closer than the
        // shape's Feet reach.
        if (fails == null && ahead.sqrMagnitude > 1e-6f
            && StrikeAim.LyingSpan(target, kelvin.transform.position, ahead.normalized,
                out float near, out _, out _)
            && near < shape.Feet)
            fails = $"its body {near:0.00} m ahead, under his feet (they go {shape.Feet:0.00} m ahead)";

        // The trace is written only when the failing target for this Kelvin differs from the one
        // last noted and full logging is on.
        if (fails != null && BelneTro.SotfCommon.ModLog.Changed(kelvin.GetInstanceID(), "ground lands", target.GetInstanceID()) && BelneTro.SotfCommon.ModLog.Full)
            BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)}: no {s.Name} on {ActionLog.Who(target)} now: " +
                           $"{fails} (written again when it changes)");
        return fails == null;
    }

    /// <summary>
    /// Stops any running order he was given and clears the walk-in. It marks him as in reach and
    /// resets the headway check, so the next run or walk starts fresh.
    /// </summary>
    private static void Hold(VailActor kelvin, FightDriver.Fighter f)
    {
        if (f.Ordered) StopRun(kelvin);
        f.Ordered = false;
        f.WalkingIn = false;
        f.InReach = true;
        f.ProgressCheckAt = 0f;
    }

    /// <summary>
    /// Moves nothing itself. It only records in f that he is walking in, and to what distance, or
    /// holds when he is already close enough.
    /// </summary>
    private static void WalkTo(VailActor kelvin, FightDriver.Fighter f,
        VailActor target, float to, float distance, MoveTable.Strike strike)
    {
        // The distance to him is his body between (Girth), not the joints' gap, so a step
        // in ends where another step is no longer needed.
        if (System.Math.Max(0f, distance - Girth(kelvin, target)) <= to)
        {
            // The gap is measured after taking off Girth, and it is never below zero. With
            // distance 2.4, girth 0.8 and to 1.5, the gap is 1.6, so he keeps walking. At distance
            // 2.2 the gap is 1.4, so he holds.
            Hold(kelvin, f);
            return;
        }

        // Only when he changes from another mode into walking: a running order is cancelled so the
        // two do not compete, and the walk is logged once, not on every call.
        if (!f.WalkingIn)
        {
            if (f.Ordered) StopRun(kelvin);
            f.Ordered = false;
            f.ProgressCheckAt = 0f;
            if (BelneTro.SotfCommon.ModLog.Full)
                BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)} walks in to {to:0.0} m of {ActionLog.Who(target)} ({distance:0.0} m" +
                               $"{(strike != null ? ", for his " + strike.Name : "")})");
        }

        f.WalkingIn = true;
        f.WalkInTo = to;
        f.InReach = false;
    }

    // ------------------------------------------------------ ranged: open the distance, then fire

    private static void RunIn(VailActor kelvin, FightDriver.Fighter f,
        VailActor target, float distance, float now, bool newTarget)
    {
        f.WalkingIn = false;
        f.InReach = false;
        // The target counts as moved once it has gone ReaimMeters from where the last order was
        // aimed.
        bool targetMoved = (target.transform.position - f.OrderedAt).magnitude >= Plugin.ReaimMeters.Value;
        // A new target orders a run at once. Otherwise a run is ordered when none is active or the
        // target has moved, and only after NextApproachAt. With ReaimSeconds 1, a target that
        // moved 3 m half a second after the last order waits the other half second.
        if (newTarget || (!f.Ordered || targetMoved) && now >= f.NextApproachAt)
        {
            f.NextApproachAt = now + Plugin.ReaimSeconds.Value;
            f.OrderedAt = target.transform.position;
            f.Ordered = true;
            Approach(kelvin, target, distance);
            f.ProgressCheckAt = 0f;
        }

        // Headway is checked on every call, whether or not a new order was just given.
        CheckHeadway(kelvin, f, distance, now, newTarget);
    }

    private static void Ranged(VailActor kelvin, string style, FightDriver.Fighter f, VailActor target,
        MoveTable.Strike shot, float distance, float now, bool newTarget)
    {
        // Below the throw's shortest distance he does not fire. He holds and sets a back-off goal
        // a reach margin past MinMeters.
        if (distance < shot.MinMeters)
        {
            // Too close for the throw: he steps back past its shortest distance.
            Hold(kelvin, f);
            f.BackOffTo = shot.MinMeters + Plugin.ReachMarginMeters.Value;
            // The back-off window is renewed only after it has run out, so calls inside it do not
            // keep pushing it later.
            if (now >= f.BackOffUntil)
                f.BackOffUntil = now + Plugin.BackOffSeconds.Value;
            if (BelneTro.SotfCommon.ModLog.Full && now >= f.NextNoStrikeLog)
            {
                // The too-close trace is written at most once every 2 seconds per fighter.
                f.NextNoStrikeLog = now + 2f;
                BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)}: {ActionLog.Who(target)} at {distance:0.0} m is too close" +
                               $" for his throw ({shot.MinMeters:0.0} m):" +
                               $" he steps back to {f.BackOffTo:0.0} m");
            }
            return;
        }

        // He runs in while the target is farther than the throw's reach less the margin, and never
        // stops running closer in than just past his stop distance. For example, MaxMeters 20 and
        // margin 1 give 19 m. MaxMeters 2 gives 1, which is raised to a stop of 2 plus 0.1, so 2.1
        // m.
        float lungeStop = System.Math.Max(Plugin.StopMetersFromEnemy.Value, Plugin.LungeStopMeters.Value);
        if (distance > System.Math.Max(shot.MaxMeters - Plugin.ReachMarginMeters.Value, lungeStop + 0.1f))
        {
            RunIn(kelvin, f, target, distance, now, newTarget);
            return;
        }

        Hold(kelvin, f);
        // Mid-move, not ready yet or not facing him: nothing is fired.
        if (MovePlayer.IsPlaying(kelvin, false) || now < f.ReadyAt ||
            Facing(kelvin, target) > Plugin.FaceToleranceDegrees.Value * 2)
            return;
        if (!KelvinMind.MayStrike(f.Goal, Aggression(kelvin))) return; // Bluffing

        Strike(kelvin, style, f, target, shot, distance, now);
    }

    // --------------------------------------------------------------------- which lot to fight with

    /// <summary>
    /// The style Kelvin fights with: the armed style of the weapon in his hand when it has
    /// one whose moves reach (and the weapon is not broken), otherwise his own. Worked out
    /// again when the held item or the armed style map changes.
    /// </summary>
    private static string FightStyle(VailActor kelvin, FightDriver.Fighter f)
    {
        // The armed style is cached per fighter. It is worked out again only when the held item id
        // changes, or when ArmedStyleMap is replaced by a different object.
        int item = WeaponSlot.HeldItem(kelvin);
        if (item != f.ArmedItem || !ReferenceEquals(f.ArmedMap, Plugin.ArmedStyleMap))
        {
            f.ArmedItem = item;
            f.ArmedMap = Plugin.ArmedStyleMap;
            f.ArmedStyle = null;
            f.Weapon = null;
            // A negative item id is treated as nothing held. Then the armed style and weapon stay
            // null and no log is written.
            var data = item >= 0 ? Sons.Items.Core.ItemDatabaseManager.ItemById(item) : null;
            if (data != null)
            {
                string armed = ArmedStyles.For(data.Name, Plugin.ArmedStyleMap);
                // A style from the map is used only when the strike table gives it a reach above
                // zero. Otherwise he keeps his own style, though the item is still logged.
                if (armed != null && Plugin.Strikes.Reach(armed) > 0f)
                {
                    f.ArmedStyle = armed;
                    f.Weapon = data.MeleeWeaponData;
                }
                Plugin.Logger.LogInfo($"{ActionLog.Who(kelvin)} fights holding {data.Name} (item {item}): {Armed(kelvin, data, f.ArmedStyle)}");
            }
        }
        // Whether the weapon is broken is checked on every call, not cached. A broken weapon gives
        // his own style until it is not broken, and the cached armed style stays in place.
        if (f.ArmedStyle != null && RangedFire.IsBroken(f.ArmedItem)) return Kelvins.StyleOf(kelvin);
        return f.ArmedStyle ?? Kelvins.StyleOf(kelvin);
    }

    /// <summary>
    /// Builds the log text for a held item: whether an armed style replaces his own, how many of
    /// its moves are playable now, the melee damage when the item has melee data, and a note on
    /// whether he fights under his notepad style.
    /// </summary>
    internal static string Armed(VailActor kelvin, Sons.Items.Core.ItemData data, string armed)
    {
        string style = Kelvins.StyleOf(kelvin);
        string fightNote = Kelvins.Fights(kelvin)
            ? (style == "none" ? "; he fights with it although his notepad style is " + style + " (GivenWeaponFights)" : "")
            : "; he does not fight while his notepad style is " + style;
        if (armed == null)
            return "no armed style for it, he fights with his own (" + style + ")" + fightNote;

        var strikes = Plugin.Strikes.Of(armed);
        int playable = 0;
        // Counts the moves that MovePlayer reports playable. With 3 of 8 playable, the text reads
        // "3 of 8 of its moves playable now".
        foreach (var strike in strikes)
            if (MovePlayer.Playable(strike)) playable++;

        var melee = data.MeleeWeaponData;
        return $"armed style {armed} instead of his own ({style}): {playable} of {strikes.Count} of its moves playable now (the game's clips for this weapon)" +
               (melee != null ? $", damage {melee.Damage}, heavy {melee.ChargeAttackDamage}" : "") +
               fightNote;
    }

    /// <summary>The angle over the ground between where Kelvin faces and where the target stands; 0 when either is too short to tell.</summary>
    private static float Facing(VailActor kelvin, VailActor target)
    {
        var to = target.transform.position - kelvin.transform.position;
        to.y = 0f;
        var ahead = kelvin.transform.forward;
        ahead.y = 0f;
        // A squared length of 0.0001 is 1 cm, below which no direction can be told.
        if (to.sqrMagnitude < 0.0001f || ahead.sqrMagnitude < 0.0001f) return 0f;
        return Vector3.Angle(ahead, to);
    }

    /// <summary>
    /// The enemy to fight: the one the plain pick gives, unless he is standing out of reach,
    /// in which case the nearest standing enemy within the engage distance that is in reach.
    /// </summary>
    private static VailActor PickEnemy(VailActor kelvin, FightDriver.Fighter f, out float distance)
    {
        // The plain pick stands when there is none, when it is down, or when it is in reach. Only
        // a standing pick that is out of reach starts the search below.
        var picked = PickAnyEnemy(kelvin, f, out distance);
        if (picked == null || MovePlayer.IsDown(picked) || OutOfReach(kelvin, picked, out _) == null) return picked;

        var from = kelvin.transform.position;
        float engage = KelvinSettings.Get<float>(kelvin, Plugin.EngageMeters);
        float best = float.MaxValue;
        VailActor reachable = null;
        foreach (var enemy in Enemies.All())
        {
            // The search skips the plain pick itself, anything not fightable, enemies crowded with
            // other Kelvins, and enemies that are down.
            if (enemy == null || enemy.Pointer == picked.Pointer || !Fightable(enemy, kelvin)
                || Crowded(enemy, kelvin, false) || MovePlayer.IsDown(enemy)) continue;
            var to = enemy.transform.position - from;
            to.y = 0f;
            float d = to.magnitude;
            // It keeps the nearest enemy within the engage distance that is also in reach. Each
            // candidate costs a full OutOfReach test, line of sight included.
            if (d > engage || d >= best || OutOfReach(kelvin, enemy, out _) != null) continue;
            best = d;
            reachable = enemy;
        }
        // If nothing nearer can be reached, the out-of-reach pick is kept with its own distance.
        if (reachable == null) return picked;
        distance = best;
        return reachable;
    }

    /// <summary>The nearest enemy within the defend distance that is attacking Kelvin himself.</summary>
    private static VailActor AttackerOnHim(VailActor kelvin, out float distance)
    {
        // Starts at float.MaxValue, so the first attacker that qualifies always replaces it. The
        // distance stays at MaxValue when none is found.
        distance = float.MaxValue;
        VailActor attacker = null;
        foreach (var attack in Attacks.Values)
        {
            var who = attack.Enemy;
            if (who == null || !Fightable(who, kelvin) || Crowded(who, kelvin, false)) continue;
            var to = who.transform.position - kelvin.transform.position;
            to.y = 0f;
            float d = to.magnitude;
            // Only enemies within DefendMeters, standing, and aiming at this Kelvin himself count.
            // The nearest one wins.
            if (d > Plugin.DefendMeters.Value || d >= distance || MovePlayer.IsDown(who)
                || AimOf(who, kelvin) != Aim.Him) continue;
            distance = d;
            attacker = who;
        }
        return attacker;
    }

    /// <summary>
    /// Sets the step that takes Kelvin out from between his target and the nearest other
    /// enemy close behind him; zero when there is none.
    /// </summary>
    private static void KeepFront(VailActor kelvin, FightDriver.Fighter f, VailActor target)
    {
        // Clear is reset on every call, so when no enemy qualifies it is left at zero.
        f.Clear = Vector3.zero;
        VailActor behind = null;
        if (Plugin.KeepEnemiesInFront.Value && Plugin.InFrontMeters.Value > 0f)
        {
            var from = kelvin.transform.position;
            var toTarget = target.transform.position - from;
            float best = float.MaxValue;
            foreach (var enemy in Enemies.All())
            {
                if (enemy == null || enemy.Pointer == target.Pointer) continue;
                var to = enemy.transform.position - from;
                to.y = 0f;
                float d = to.magnitude;
                // Situations.KeepInFront decides whether an enemy lies close enough behind, within
                // InFrontDegrees, and gives the sideways step out. The nearest such enemy's step
                // is the one kept.
                if (d > Plugin.InFrontMeters.Value || d >= best || !Fightable(enemy, kelvin) || MovePlayer.IsDown(enemy)
                    || !Situations.KeepInFront(toTarget.x, toTarget.z, to.x, to.z, Plugin.InFrontDegrees.Value,
                        out float clearX, out float clearZ)) continue;
                best = d;
                behind = enemy;
                f.Clear = new Vector3(clearX, 0f, clearZ);
            }
        }

        // The key is the behind enemy's id, or 0 when there is none. A line is written only when a
        // new enemy is found behind him.
        if (BelneTro.SotfCommon.ModLog.Changed(kelvin.GetInstanceID(), "keep in front", behind != null ? behind.GetInstanceID() : 0)
            && behind != null && BelneTro.SotfCommon.ModLog.Full)
            BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)} reads {ActionLog.Who(behind)} behind him while he fights {ActionLog.Who(target)}:" +
                           " steps out from between them (written again for another enemy)");
    }

    /// <summary>
    /// Why the enemy is out of Kelvin's reach (his state, the height and slope between them,
    /// or a blocked line), or null when he is in reach. A blocked line can be gone round.
    /// </summary>
    private static string OutOfReach(VailActor kelvin, VailActor enemy, out bool goRound)
    {
        // The tests run in a fixed order: listed state, then height and slope, then line of sight.
        // The first one that fails gives the reason, and only a blocked line sets goRound.
        goRound = false;
        string state = StateName(enemy);
        if (state != null && Plugin.OutOfReachStates.Contains(state)) return "state " + state;

        float rise = enemy.transform.position.y - kelvin.transform.position.y;
        float reachHeight = Plugin.ReachHeightMeters.Value;
        var flat = enemy.transform.position - kelvin.transform.position;
        flat.y = 0f;
        float slope = WalkableSlope();
        // TooSteep weighs the rise against the flat distance, using ReachHeightMeters and the
        // walkable slope. The reason names only the slope when that slope is above zero.
        if (KelvinMind.TooSteep(rise, flat.magnitude, reachHeight, slope))
            return $"{rise:+0.0;-0.0} m {(rise > 0f ? "above" : "below")} him" +
                   $"{(slope > 0f ? $", steeper than {slope:0} degrees over {flat.magnitude:0.0} m" : "")}";

        // With LineOfSight off, an enemy that passes the height test is in reach even through
        // walls.
        if (!Plugin.LineOfSight.Value) return null;
        var from = kelvin.transform.position;
        var line = enemy.transform.position - from;
        var blocker = BlockedBy(kelvin, enemy, from, line, line.magnitude, false);
        if (blocker == null) return null;
        goRound = true;
        return "line blocked by " + blocker.name;
    }

    /// <summary>The steepest slope Kelvin walks, in degrees: the setting's, or read once from the game's pathfinding graph (0 when it cannot be read).</summary>
    private static float WalkableSlope()
    {
        // A positive setting always wins. The cached value counts only when it is zero or more, so
        // a negative value means it is still unread.
        if (Plugin.ReachSlopeDegrees.Value > 0f) return Plugin.ReachSlopeDegrees.Value;
        if (_walkableSlope >= 0f) return _walkableSlope;
        try
        {
            var graph = AstarPath.active?.data?.recastGraph;
            if (graph == null)
            {
                BelneTro.SotfCommon.ModLog.Once("walkable slope", "The game's walkable slope is not read (no recast graph): an enemy higher or lower than ReachHeightMeters is out of his reach whatever the slope", LogLevel.Warning);
                // On a missing graph or an error, 0 is cached, so the read is not tried again and
                // the warning appears once.
                _walkableSlope = 0f;
                return 0f;
            }
            _walkableSlope = graph.maxSlope;
            Plugin.Logger.LogInfo($"The game's walkable slope: {_walkableSlope:0.#} degrees (its pathfinding graph): steeper than that between him and an enemy more than ReachHeightMeters above or below = out of his reach");
        }
        catch (Exception e)
        {
            BelneTro.SotfCommon.ModLog.Once("walkable slope", "The game's walkable slope could not be read (" + e.Message + "): an enemy higher or lower than ReachHeightMeters is out of his reach whatever the slope", LogLevel.Warning);
            _walkableSlope = 0f;
        }
        return _walkableSlope;
    }

    /// <summary>
    /// Names are cached by state id. The first name seen for an id is the one returned from then
    /// on.
    /// </summary>
    private static string StateName(VailActor actor)
    {
        try
        {
            var state = actor.GetState();
            if (state == null) return null;
            int id = state._id;
            if (!StateNames.TryGetValue(id, out string name))
                StateNames[id] = name = state._name;
            return name;
        }
        catch (Exception e)
        {
            // A failed read returns null, so listed states cannot mark this enemy out of reach,
            // and the height test alone decides.
            BelneTro.SotfCommon.ModLog.Once("state read", "An enemy's state could not be read (logged once), perched enemies are judged by their height only: " + e.Message, LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// Fightable means: of a listed kind, active in the scene and alive. A disabled (frozen) enemy
    /// counts only when this Kelvin's AttackFrozenEnemies setting is on.
    /// </summary>
    private static bool Fightable(VailActor actor, VailActor kelvin)
    {
        return actor != null && Plugin.EnemyKinds.Contains(actor.ClassId) && actor.gameObject.activeInHierarchy && !actor.IsDead()
               && (actor.enabled || KelvinSettings.Get<bool>(kelvin, Plugin.AttackFrozenEnemies));
    }

    /// <summary>
    /// The nearest standing enemy within the engage distance, else the nearest one down;
    /// with neither and a cap on Kelvins per enemy, the nearest standing one however crowded.
    /// </summary>
    private static VailActor NearestEnemy(VailActor kelvin, out float distance)
    {
        // First pass: the nearest standing and the nearest downed enemy within the engage
        // distance, leaving out crowded ones. A downed enemy is used only when no standing one is
        // found.
        distance = float.MaxValue;
        var from = kelvin.transform.position;
        float engage = KelvinSettings.Get<float>(kelvin, Plugin.EngageMeters);
        VailActor nearest = null;
        VailActor nearestDown = null;
        float downDistance = float.MaxValue;
        foreach (var enemy in Enemies.All())
        {
            if (!Fightable(enemy, kelvin) || Crowded(enemy, kelvin, false)) continue;
            var to = enemy.transform.position - from;
            to.y = 0f;
            float d = to.magnitude;
            if (d > engage) continue;
            if (MovePlayer.IsDown(enemy))
            {
                if (d < downDistance)
                {
                    downDistance = d;
                    nearestDown = enemy;
                }
            }
            else if (d < distance)
            {
                distance = d;
                nearest = enemy;
            }
        }

        if (nearest == null)
        {
            nearest = nearestDown;
            distance = downDistance;
        }

        // When both are null, distance is still MaxValue here. With a per-enemy cap set, a second
        // pass ignores crowding and takes the nearest standing enemy in range.
        if (nearest == null && Plugin.MaxKelvinsPerEnemy.Value > 0)
        {
            foreach (var enemy in Enemies.All())
            {
                if (!Fightable(enemy, kelvin) || MovePlayer.IsDown(enemy)) continue;
                var to = enemy.transform.position - from;
                to.y = 0f;
                float d = to.magnitude;
                if (d <= engage && d < distance)
                {
                    distance = d;
                    nearest = enemy;
                }
            }
        }
        return nearest;
    }

    private static void Approach(VailActor kelvin, VailActor target, float distance)
    {
        try
        {
            // Without the target's stimuli, no order is given and Ordered stays as RunIn set it.
            var stimuli = target._actorStimuli;
            if (stimuli == null)
            {
                BelneTro.SotfCommon.ModLog.Trace(ActionLog.Who(target) + " has no stimulus: Kelvin waits for it to come");
                return;
            }

            // His own behaviour is stopped before the target's stimuli are made active, and the
            // move order is issued only after that.
            string was = StopOwnBehaviour(kelvin);
            kelvin.SetActiveStimuli(stimuli.Cast<IStimuli>());
            // The stop distance has equal minimum and maximum, and height is ignored, so the run
            // ends at StopMetersFromEnemy over the ground.
            kelvin.MoveToTarget(new MoveToParams
            {
                Speeds = SpeedRangeSet.Convert(Plugin.ApproachSpeed.Value),
                StopMinDistance = Plugin.StopMetersFromEnemy.Value,
                StopMaxDistance = Plugin.StopMetersFromEnemy.Value,
                StopIgnoreY = true,
                IgnorePathBounds = true
            });
            if (BelneTro.SotfCommon.ModLog.Full)
                BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)} runs to {ActionLog.Who(target)}{(target.enabled ? "" : " (frozen)")}" +
                               $" ({distance:0.0} m; his behaviour was '{was}')");
        }
        catch (Exception e)
        {
            // Only the first failure is ever logged. The flag is never reset here.
            if (_approachErrorLogged) return;
            _approachErrorLogged = true;
            Plugin.Logger.LogError($"The game's movement refused Kelvin's run (logged once; tried again at the next order): {e}");
        }
    }

    /// <summary>Interrupts Kelvin's own action when his active group is a listed or busy one; returns that group's name.</summary>
    private static string StopOwnBehaviour(VailActor kelvin)
    {
        var group = kelvin.GetActiveGroup();
        if (group == null) return "none";
        // He is interrupted only for listed or busy groups. The group name is returned either way,
        // for the run's log line.
        if (NoFlee.IsListed(group) || NoFlee.IsBusy(group))
            kelvin.InterruptCurrentAction((InterruptReason)5);
        return group._name;
    }

    /// <summary>
    /// The strike to swing at the target: one that fits a free part of its body, or, when
    /// none does, one that fits any part.
    /// </summary>
    private static MoveTable.Strike PickStrike(VailActor kelvin, string style, FightDriver.Fighter f, VailActor target, float distance)
    {
        // The static _fit fields feed FitsNow during both picks below. Only _fitZones is cleared
        // at the end.
        _fitZones = target != null ? StrikeAim.ZonesOf(target) : null;
        _fitFeet = kelvin.transform.position.y;
        _fitStand = CannibalSteps.StandHips(kelvin);
        _fitDistance = distance;
        _fitClosing = f.PlanClosing;
        _fitTier = MovePlayer.KeyTier(kelvin);

        var strike = PickFitting(kelvin, style, f, target, distance);
        // When nothing fits a free part and some of the four zones are taken, every zone is marked
        // free in place and the pick runs again.
        if (strike == null && _fitZones != null
            && (!_fitZones.Free[0] || !_fitZones.Free[1] || !_fitZones.Free[2] || !_fitZones.Free[3]))
        {
            for (int i = 0; i < 4; i++) _fitZones.Free[i] = true;
            strike = PickFitting(kelvin, style, f, target, distance);
        }

        // The trace is written only when the second pass also found nothing and the zones are
        // known, and again only when the target changes.
        if (strike == null && _fitZones != null
            && BelneTro.SotfCommon.ModLog.Changed(kelvin.GetInstanceID(), "no part fit", target.GetInstanceID()) && BelneTro.SotfCommon.ModLog.Full)
            BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)}: no strike of style {style} lands on a part of {ActionLog.Who(target)} at {distance:0.0} m" +
                           $" (its head {_fitZones.Lo[0]:0.00}-{_fitZones.Hi[0]:0.00} m): he strikes nothing now (written again when it changes)");
        _fitZones = null;
        return strike;
    }

    private static MoveTable.Strike PickFitting(VailActor kelvin, string style, FightDriver.Fighter f, VailActor target, float distance)
    {
        // With strike classes off, the table picks by distance, last used move and FitsNow alone.
        if (!Plugin.StrikeClasses.Value)
            return Plugin.Strikes.Pick(style, distance, f.LastUsed, FitsNow, false, _fitTier);

        var want = WantClass(kelvin, f, target, distance);
        var strike = Plugin.Strikes.Pick(style, distance, f.LastUsed, FitsNow, want,
            out StrikeClass got, out bool fits, _fitTier);
        // The trace key combines the wanted class, the class got and whether it fits the distance,
        // so a line is written only when that combination changes.
        if (strike != null
            && BelneTro.SotfCommon.ModLog.Changed(kelvin.GetInstanceID(), "strike class", HashCode.Combine((int)want, (int)got, fits))
            && BelneTro.SotfCommon.ModLog.Full)
            BelneTro.SotfCommon.ModLog.Trace($"{ActionLog.Who(kelvin)} wants a {Word(want)} strike at {distance:0.0} m{(f.CameMoving ? " (came in moving)" : "")}: " +
                           (fits
                               ? got == want ? "his style has one" : "none in his style fits, a " + Word(got) + " one instead"
                               : "none of any kind fits that distance, the nearest one") +
                           " (written again when it changes)");
        return strike;
    }
}
