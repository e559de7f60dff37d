using System;
using System.Linq;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;
using Random = UnityEngine.Random;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    /// <summary>
    /// The class as a word for the log.
    /// </summary>
    private static string Word(StrikeClass c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// Which attack class this fighter's next strike wants: a brawler's mood refines its own
    /// class, otherwise the class is chosen from distance, a low target and whether he came in moving.
    /// </summary>
    private static StrikeClass WantClass(
        VailActor kelvin,
        Fighter f,
        VailActor target,
        float distance
    )
    {
        // A negative roll means none has been drawn yet. It is drawn once and kept until a strike
        // draws it again, so the chosen class stays the same from frame to frame until he strikes.
        if (f.ClassRoll < 0f)
        {
            f.ClassRoll = Random.value;
        }

        // With no target the height is -1, and low needs a height of 0 or more, so a missing
        // target is never low.
        float head = target ? StrikeAim.HeadHeight(target) : -1f;
        bool low = head >= 0f && head < Plugin.LowTargetHeadBelowMeters.Value;
        Act? acting = f.Doing?.Thought.Act;
        if (
            BodySpeed(kelvin, f) >= Plugin.MovingAttackAboveMetersPerSecond.Value
            && Attacking(f)
        )
        {
            // This latches: it stays true after he slows down, until a strike clears it. A fast
            // approach therefore still counts as a moving attack at contact.
            f.CameMoving = true;
        }
        bool moving =
            f.CameMoving
            || acting == Act.RunAttack
            || acting == Act.JumpAttack
            || acting == Act.Lunge;
        var law = new AttackClassLaw
        {
            CloseMeters = Plugin.CloseAttackMeters.Value,
            LowShare = Plugin.LowAttackShare.Value,
        };
        // Mood.None skips the table. A brawler with a mood refines that mood's class and never
        // uses the roll or the moving flag.
        if (f.Mood != Mood.None && Plugin.BrawlerMoods.TryGetValue(f.Mood, out MoodStyle mood))
        {
            return AttackClass.Refine(mood.Class, distance, low, law);
        }
        return AttackClass.Choose(distance, low, moving, f.ClassRoll, law);
    }

    /// <summary>
    /// How fast his own body is moving: his measured steps when known, else the velocity
    /// seen from his positions.
    /// </summary>
    private static float BodySpeed(VailActor kelvin, Fighter f)
    {
        Vector3? measured = OwnSteps.Velocity(kelvin);
        return measured?.magnitude ?? f.SeenVel.magnitude;
    }

    /// <summary>
    /// Where he is and how fast he is going, measured from his positions between calls.
    /// </summary>
    private static void Seen(VailActor kelvin, Fighter f, float now)
    {
        var at = kelvin.transform.position;
        // The first call only records the position, because SeenAt is negative. The check on now
        // also keeps a second call at the same time from dividing by zero.
        if (f.SeenAt >= 0f && now > f.SeenAt)
        {
            var step = at - f.SeenPos;
            // Velocity is horizontal only, so jumps and falls do not count as speed.
            step.y = 0f;
            // For example, 0.3 m in 0.1 s gives 3 m/s. A step longer than StepTeleportMeters gives
            // zero.
            f.SeenVel =
                step.magnitude > Plugin.StepTeleportMeters.Value
                    ? Vector3.zero // a teleport is no velocity
                    : step / (now - f.SeenAt);
        }
        f.SeenPos = at;
        f.SeenAt = now;
    }

    /// <summary>
    /// Draws the style's band, then sets his guard and crouch from his style's stance, a
    /// brawler's mood and his goal.
    /// </summary>
    private static void Shape(VailActor kelvin, string style, Fighter f, float distance, float now)
    {
        DrawStyleKeep(kelvin, style, f, now);
        float guard = 1f;
        float crouch = 0f;
        // This is reset every call. Only a brawler mood found in the table turns defending off.
        f.Defends = true;
        if (Plugin.StyleStances.TryGetValue(style, out (float, float) stance))
        {
            guard = stance.Item1;
            crouch = stance.Item2;
        }

        // A brawler with an empty mood table takes the else branch, so his mood becomes None.
        if (style == BrawlerStyle && Plugin.BrawlerMoods.Count > 0)
        {
            float health = HealthShare(kelvin);
            int enemies = EnemiesNear(kelvin, Plugin.BrawlerNearMeters.Value);
            var law = new MoodLaw
            {
                ChargeFromMeters = Plugin.BrawlerChargeFromMeters.Value,
                DirtyBelowHealth = Plugin.BrawlerDirtyBelowHealth.Value,
                DirtyEnemies = Plugin.BrawlerDirtyEnemies.Value,
            };
            Mood mood = BrawlerMood.Read(
                distance,
                health,
                enemies,
                f.Mood,
                f.MoodStruck,
                law
            );
            // On a change, MoodStruck is cleared so the new mood starts with no strike counted.
            if (mood != f.Mood)
            {
                if (ModLog.Full)
                    ModLog.Trace(
                        $"{ActionLog.Who(kelvin)} brawls {Word(mood)}: {distance:0.0} m from his enemy, {health:0%} of his health, {enemies} enem{(enemies == 1 ? "y" : "ies")} within {Plugin.BrawlerNearMeters.Value:0} m"
                    );
                float atMood = Time.time;
                // This warns on A, B, A: returning to the mood before the last one within 0.5 s of
                // the last change.
                if (
                    f.MoodAt >= 0f
                    && mood == f.MoodBefore
                    && atMood - f.MoodAt < MoodFlickerSeconds
                )
                {
                    Plugin.Logger.LogWarning(
                        $"{ActionLog.Who(kelvin)}'s brawler mood flickers: {Word(f.MoodBefore)}, {Word(f.Mood)}, {Word(mood)} within {atMood - f.MoodAt:0.00} s"
                    );
                }
                f.MoodBefore = f.Mood;
                f.MoodAt = atMood;
                f.Mood = mood;
                f.MoodStruck = false;
            }
            if (Plugin.BrawlerMoods.TryGetValue(mood, out MoodStyle lines))
            {
                guard = lines.Guard;
                crouch = lines.Crouch;
                f.Defends = lines.Defend;
            }
        }
        else
        {
            f.Mood = Mood.None;
        }

        // While baiting he keeps at least the threat guard.
        if (f.Goal == Goal.Bait)
        {
            // Max means baiting can only raise the guard, never lower it.
            guard = Math.Max(guard, Plugin.ThreatGuard.Value);
        }

        if (BodyPose.Set(kelvin, guard, crouch))
        {
            // The guest view is told only when BodyPose.Set returns true.
            GuestView.Body(kelvin, guard, crouch);
        }
    }

    private static string Word(Mood m) => m.ToString().ToLowerInvariant();

    /// <summary>
    /// Kelvin's aggression now: the configured value scaled by his live aggression level.
    /// </summary>
    private static float Aggression(VailActor kelvin) =>
        Plugin.Aggression.Value
        * LiveLevels.Share(
            LiveBody.LevelOf(kelvin, (int)LiveLayer.Aggression),
            Plugin.LiveNotepadSoftShare.Value,
            Plugin.LiveNotepadStrongShare.Value
        );

    /// <summary>
    /// His objective for the moment: the threat spring steps with this frame's reading of
    /// the enemy's swing, then the goal is read; a change is logged.
    /// </summary>
    private static void Mind(
        VailActor kelvin,
        Fighter f,
        VailActor target,
        float distance,
        float now
    )
    {
        // With ThreatRead off this is always false, and BaitAbove below is 0.
        bool threat =
            Plugin.ThreatRead.Value
            && target
            && SwingBlowIn(target, out _) >= 0f;
        // The first call only stamps the time, so the spring never steps with a time span measured
        // from an unset stamp.
        if (f.ThreatAt >= 0f)
        {
            f.Threat.Step(
                threat,
                now - f.ThreatAt,
                new ThreatLaw
                {
                    Accel = Plugin.ThreatSpringAccel.Value,
                    RiseAccel = Plugin.ThreatSpringRiseAccel.Value,
                    Inertia = Plugin.ThreatSpringInertia.Value,
                }
            );
        }
        f.ThreatAt = now;
        float aggression = Aggression(kelvin);
        var goals = new GoalLaw
        {
            BaitAbove = Plugin.ThreatRead.Value ? Plugin.ThreatBaitAbove.Value : 0f,
            BaitBelow = Plugin.ThreatBaitBelow.Value,
            BaitHoldSeconds = Plugin.ThreatBaitHoldSeconds.Value,
        };
        Goal goal = KelvinMind.Read(
            f.Threat.Value,
            aggression,
            f.Goal,
            f.GoalSince,
            now,
            f.WaitUntil,
            goals
        );
        if (goal == f.Goal)
        {
            return;
        }

        // This warns when bait gives way to guard before the hold time has passed. The 0.001 s
        // margin keeps float rounding at the exact boundary from warning.
        if (
            f.Goal == Goal.Bait
            && goal == Goal.Guard
            && now - f.GoalSince < Plugin.ThreatBaitHoldSeconds.Value - 0.001f
        )
        {
            Plugin.Logger.LogWarning(
                $"{ActionLog.Who(kelvin)}'s fight goal flickers: baited only {now - f.GoalSince:0.00} s"
            );
        }
        if (ModLog.Full)
            ModLog.Trace(
                $"{ActionLog.Who(kelvin)} now {Word(goal)}: threat {f.Threat.Value:0.00} from {(target ? ActionLog.Who(target) : "no enemy")} at {distance:0.0} m"
                    + (
                        goal == Goal.Wait
                            ? $", for {f.WaitUntil - now:0.00} s"
                            : goal == Goal.Bait
                            ? $", near edge {f.BandNear:0.0} m, no strike"
                            : ""
                    )
                    + $" (aggression {aggression:0.##}; was {Word(f.Goal)} for {now - f.GoalSince:0.0} s)"
            );
        f.Goal = goal;
        f.GoalSince = now;
    }

    private static string Word(Goal g) =>
        g switch
        {
            Goal.Bait => "baits",
            Goal.Press => "presses",
            _ => "waits",
        };

    /// <summary>
    /// Kelvin pauses after one of his strikes misses, for a drawn time scaled by his
    /// aggression; a pause already under way is lengthened, never shortened.
    /// </summary>
    internal static void Missed(VailActor kelvin, string strike)
    {
        if (!kelvin || !Fighters.TryGetValue(kelvin.Pointer, out Fighter f))
        {
            return;
        }
        float agg = Aggression(kelvin);
        float pause = KelvinMind.MissPause(Plugin.MissPauseMaxSeconds.Value, agg, MindDice.Roll());
        // A pause of zero or less leaves any existing wait untouched.
        if (pause <= 0f)
        {
            return;
        }
        float now = Time.time;
        // Max means a new miss can lengthen the wait but never shorten it.
        f.WaitUntil = Math.Max(f.WaitUntil, now + pause);
        if (ModLog.Full)
            ModLog.Trace(
                $"{ActionLog.Who(kelvin)} waits {pause:0.00} s after a missed strike ({strike ?? "his blow"}; drawn up to {Plugin.MissPauseMaxSeconds.Value / Math.Max(agg, 0.001f):0.00} s, aggression {agg:0.##})"
            );
    }

    /// <summary>
    /// Draws again the distance he keeps between strikes, within his style's band, once the
    /// previous draw's time is up.
    /// </summary>
    private static void DrawStyleKeep(
        VailActor kelvin,
        string style,
        Fighter f,
        float now
    )
    {
        // A new draw happens only once StyleKeepAgainAt has passed. Until then the previous
        // distance and band edge stand.
        if (now < f.StyleKeepAgainAt)
        {
            return;
        }
        float typical = TypicalReach(style);
        float near = Plugin.StyleRangeNearShare.Value;
        float far = Plugin.StyleRangeFarShare.Value;
        float aggression = Aggression(kelvin);
        f.StyleKeep = StyleRange.Draw(
            typical,
            near,
            far,
            KelvinMind.BandRoll(MindDice.Roll(), aggression)
        );
        // For example, a typical reach of 2 m with shares 0.8 and 1.2 gives a band of 1.6 to 2.4
        // m.
        f.BandNear = typical * near;
        f.StyleKeepAgainAt =
            now
            + KelvinMind.NextDrawIn(Plugin.StyleRangeSeconds.Value, MindDice.Roll());
        // Max keeps the far edge at or beyond the near edge even when the far share is set below
        // the near share.
        float end = typical * Math.Max(near, far);
        // The band is written only when the hash of style, reach, shares and aggression changes,
        // not on every draw.
        if (
            ModLog.Changed(
                kelvin.GetInstanceID(),
                "style band",
                HashCode.Combine(style, typical, near, far, aggression)
            )
        )
        {
            ModLog.Trace(
                typical > 0f
                    ? $"{ActionLog.Who(kelvin)} ({style}) keeps {f.BandNear:0.0}-{end:0.0} m from his enemy between strikes, drawn again about every {Plugin.StyleRangeSeconds.Value:0.0} s "
                        + $"(his style's strikes start from {typical:0.0} m; aggression {aggression:0.##}; baiting: {f.BandNear:0.0} m; written again when it changes)"
                    : $"{ActionLog.Who(kelvin)} ({style}) keeps {Plugin.HoldRangeMeters.Value:0.0}-{Plugin.HoldRangeMeters.Value:0.0} m from his enemy between strikes (his style has no strike band: HoldRangeMeters; written again when it changes)"
            );
        }
        // A drawn distance outside the band is logged but kept.
        if (
            typical > 0f
            && (f.StyleKeep < f.BandNear - 0.001f
                || f.StyleKeep > end + 0.001f)
        )
        {
            Plugin.Logger.LogWarning(
                $"{ActionLog.Who(kelvin)} drew a distance out of his band: {f.StyleKeep:0.00} m, band {f.BandNear:0.00}-{end:0.00} m"
            );
        }
    }

    /// <summary>
    /// Kelvin's held distance: the most recent draw.
    /// </summary>
    private static float StyleKeep(Fighter f) => f.StyleKeep;

    /// <summary>
    /// The typical reach of a style's strikes, memoized per style until the table is replaced.
    /// </summary>
    private static float TypicalReach(string style)
    {
        // The cache is dropped only when Plugin.Strikes is replaced by another object. Edits made
        // inside the same table keep the old values.
        if (!ReferenceEquals(_typicalOf, Plugin.Strikes))
        {
            Typical.Clear();
            _typicalOf = Plugin.Strikes;
        }
        if (!Typical.TryGetValue(style, out float typical))
        {
            Typical[style] = typical = StyleRange.Typical(Plugin.Strikes, style);
        }
        return typical;
    }

    /// <summary>
    /// Kelvin's health as a share of his recorded full health (boosted when a boost is
    /// recorded); 1 when there is no record.
    /// </summary>
    private static float HealthShare(VailActor kelvin)
    {
        // A recorded boost takes precedence over the plain full health.
        float maxHealth = Boosted.TryGetValue(kelvin.Pointer, out var boosted)
            ? boosted.Saved * boosted.Boost
            : FullHealth.TryGetValue(kelvin.Pointer, out float full)
                ? full
                : 0f;
        // With no record, or a full health of zero or less, the share is 1, which also avoids
        // dividing by zero.
        return maxHealth <= 0f
            ? 1f
            : kelvin.GetHealth() / maxHealth;
    }

    private static void Strike(
        VailActor kelvin,
        string style,
        Fighter f,
        VailActor target,
        MoveTable.Strike strike,
        float distance,
        float now
    )
    {
        // This warns about striking during a miss pause, except for Down strikes and follow-ups
        // inside a combo.
        if (
            strike.When != StrikeWhen.Down
            && f.ComboLeft <= 0
            && now < f.WaitUntil
        )
        {
            Plugin.Logger.LogWarning(
                $"{ActionLog.Who(kelvin)} struck ({strike.Name}) {f.WaitUntil - now:0.00} s before the end of his wait after a missed strike"
            );
        }
        // This and the state updates below happen before the facing check, so a strike held for
        // turning has already spent its class roll and moving flag.
        f.LastUsed[strike.Move] = now;
        // A held move reuses the side chosen when it was first held, so retries after turning do
        // not switch sides.
        bool mirror =
            f.PendingMove == strike.Move
                ? f.PendingMirror
                : strike.Mirror && Random.value < Plugin.MirrorShare.Value;
        // The approach speed is captured here for the log.
        Vector3 rush = OwnSteps.Velocity(kelvin) ?? f.SeenVel;
        StrikeClass striking = strike.Class;
        bool cameRun = f.CameMoving;
        f.ClassRoll = Random.value;
        f.CameMoving = false;
        f.MoodStruck = true;
        StopOwnBehaviour(kelvin);
        // Inside a combo no recovery time is added, so the next part can follow right after this
        // clip.
        f.ReadyAt =
            now
            + MovePlayer.Duration(strike)
            + (
                f.ComboLeft > 0
                    ? 0f
                    : strike.RecoverSeconds * Plugin.RecoveryScale.Value
            );
        float own = strike.From switch
        {
            DamageSource.Item => f.Weapon?.Damage ?? 0f,
            DamageSource.ItemHeavy => f.Weapon?.ChargeAttackDamage ?? 0f,
            _ => strike.Damage * KelvinSettings.Get<float>(kelvin, Plugin.StrikeDamageMultiplier) * Level(kelvin, LiveLayer.Strength),
        };
        float damage = own;
        float keyTier = MovePlayer.KeyTier(kelvin);
        StrikeShapes.Reach reach = strike.ReachAt(keyTier);
        // Only table-damage strikes whose reach lands at this key tier aim off the enemy's
        // bearing. Others face him straight within MoveHeadingDegrees.
        bool landsOn = reach is { Lands: true } && strike.From == DamageSource.Table;
        f.FaceOffset = landsOn ? StrikeReach.FacingOffset(reach.Yaw, mirror) : 0f;
        // The strike's own turn allowance is capped at MoveHeadingDegrees.
        f.FaceTurn = landsOn
            ? Math.Min(reach.Turn, Plugin.MoveHeadingDegrees.Value)
            : 0f;
        if (
            !Faces(
                    kelvin,
                    target,
                    strike.Name,
                    f.FaceOffset,
                    landsOn ? f.FaceTurn : Plugin.MoveHeadingDegrees.Value
                )
            )
        {
            // ReadyAt is set to now so the held move is tried again on the next update while he
            // turns.
            f.ReadyAt = now;
            f.PendingMove = strike.Move;
            f.PendingMirror = mirror;
            return; // the move is held until the enemy is in front of him
        }
        f.PendingMove = null;
        f.FaceOffset = f.FaceTurn = 0f;
        if (!MovePlayer.Play(kelvin, strike.Parts, 0f, target, strike, damage, mirrored: mirror))
        {
            return;
        }
        MovePlayer.MarkChain(kelvin, f.Doing is { Thought.Act: Act.Combo }, f.ComboLeft);
        // The side is reduced to what the player actually plays, so the view and the log match the
        // body.
        mirror &= MovePlayer.PlaysMirrored(kelvin);
        f.Struck = true;
        Feint(kelvin, damage >= Plugin.HeavyStrikeDamage.Value);
        GuestView.Strike(kelvin, style, strike, target, mirror);
        if (ModLog.Full)
            ModLog.Trace(
                $"{ActionLog.Who(kelvin)} {(strike.When == StrikeWhen.Down ? "leaps over" : strike.When == StrikeWhen.Ground ? "strikes on the ground" : "strikes")} {ActionLog.Who(target)} at {distance:0.0} m: {strike.Name} ({strike.Move}, {Word(striking)}{(mirror ? ", other side" : "")}{(cameRun ? $", came in at {rush.magnitude:0.0} m/s" : "")}, "
                    + $"damage {damage:0.#}, fits {strike.MinAt(keyTier):0.00}-{strike.MaxAt(keyTier):0.00} m at key-pose tier {keyTier:0.#}){(f.ComboLeft > 0 ? $"; {f.ComboLeft} more in this combo" : "")}"
            );
    }

    /// <summary>
    /// Whether he faces the enemy straight on, within Plugin.MoveHeadingDegrees.
    /// </summary>
    private static bool Faces(VailActor kelvin, VailActor enemy, string move) =>
        Faces(kelvin, enemy, move, 0f, Plugin.MoveHeadingDegrees.Value);

    /// <summary>
    /// Whether he faces a heading offset from the enemy's bearing, within tolerance degrees of it.
    /// </summary>
    private static bool Faces(
        VailActor kelvin,
        VailActor enemy,
        string move,
        float offset,
        float tolerance
    )
    {
        // The bearing to the enemy is rotated by the offset around the vertical axis, then
        // flattened, so height differences never count as misfacing.
        Vector3 toward = Quaternion.AngleAxis(offset, Vector3.up)
            * (enemy.transform.position - kelvin.transform.position);
        toward.y = 0f;
        Vector3 heading = kelvin.transform.forward;
        heading.y = 0f;
        // Under 0.01 m apart, or with no readable horizontal heading, he counts as facing, so a
        // strike is never held forever.
        if (toward.sqrMagnitude < 0.0001f || heading.sqrMagnitude < 0.000001f)
        {
            return true; // on top of each other, or unreadable
        }
        float off = Vector3.Angle(heading, toward);
        bool faces = off <= tolerance;
        // This is keyed by the enemy's id, so the line is written once per enemy rather than every
        // frame while he turns.
        if (!faces && ModLog.Changed(
            kelvin.GetInstanceID(),
            "turns first",
            enemy.GetInstanceID()
        ))
        {
            if (ModLog.Full)
                ModLog.Trace(
                    $"{ActionLog.Who(kelvin)} turns to {ActionLog.Who(enemy)} before {move}: {off:0} deg off (heading offset {offset:0}, within {tolerance:0}; written again for another enemy)"
                );
        }
        return faces;
    }

    /// <summary>
    /// A cannibal-style fighter's taunt: a random clip from the taunt list, played as a one-off.
    /// </summary>
    private static bool Taunt(VailActor kelvin, Fighter f, VailActor target, float now)
    {
        if (FightStyle(kelvin, f) != "cannibal")
        {
            return false;
        }
        string clip = Pick(Plugin.TauntClips.Value);
        if (clip == null)
        {
            return false;
        }
        var strike = new MoveTable.Strike
        {
            Move = clip,
            Name = clip,
            Clip = clip,
            Kind = ClipKind.Cannibal,
            When = StrikeWhen.Defend,
        };
        if (!MovePlayer.Play(kelvin, [], 0f, target, strike, 0f))
        {
            return false;
        }
        // Max means a taunt can only push readiness later.
        f.ReadyAt = Math.Max(f.ReadyAt, now + MovePlayer.Duration(strike));
        GuestView.Clip(kelvin, clip);
        if (ModLog.Full)
            ModLog.Trace($"{ActionLog.Who(kelvin)} taunts {ActionLog.Who(target)} ({clip})");
        return true;
    }

    /// <summary>
    /// The cannibal's own fall: a fall clip first (heavy or light), then a ground clip,
    /// played in place.
    /// </summary>
    private static void LieDown(VailActor kelvin, Fighter f)
    {
        // Lying is -1 when given up, 0 when not down, 1 during the fall clip and 2 during a ground
        // clip.
        if (f.Lying < 0)
        {
            return; // given up on for good
        }
        // A clip still playing while Lying is 0 belongs to something else and is stopped so the
        // fall can start.
        if (MovePlayer.IsPlaying(kelvin))
        {
            if (f.Lying > 0)
            {
                return; // still getting down
            }
            MovePlayer.Stop(kelvin);
            GuestView.Stop(kelvin);
        }
        // Light clips are used only for a light hit, and only when that list is not empty.
        string first =
            f.LastHitHeavy || Plugin.DownFallLightClips.Value.Length == 0
                ? Plugin.DownFallClips.Value
                : Plugin.DownFallLightClips.Value;
        // A fall plays only from 0. After it ends, or when the fall list is empty, a ground clip
        // follows. At 2 each finished ground clip is followed by another.
        string fall = f.Lying == 0 ? Pick(first) : null;
        string rest = fall ?? Pick(Plugin.DownGroundClips.Value);
        if (rest == null)
        {
            // With no clip, or a failed play, lying down is given up until GetUp sets Lying back
            // to 0.
            f.Lying = -1;
            return;
        }
        var strike = new MoveTable.Strike
        {
            Move = rest,
            Name = rest,
            Clip = rest,
            Kind = ClipKind.Cannibal,
            When = StrikeWhen.Defend,
        };
        if (!MovePlayer.Play(kelvin, [], 0f, null, strike, 0f, reaction: true, down: true))
        {
            f.Lying = -1;
            return;
        }
        f.Lying = fall != null ? 1 : 2;
        GuestView.Clip(kelvin, rest);
        if (ModLog.Full)
            ModLog.Trace(
                $"{ActionLog.Who(kelvin)} lies down like a cannibal: {rest} ({MovePlayer.Duration(strike):0.0} s){(fall != null ? (f.LastHitHeavy ? ", thrown by a heavy blow" : ", collapses after a lighter blow or one from behind") : "")}"
            );
    }

    /// <summary>
    /// The end of his lying down: a clip still playing is stopped and his own getting up plays.
    /// </summary>
    private static void GetUp(VailActor kelvin, Fighter f)
    {
        // Only a clip of his own lying down is stopped.
        if (f.Lying > 0 && MovePlayer.IsPlaying(kelvin))
        {
            MovePlayer.Stop(kelvin);
            GuestView.Stop(kelvin);
        }
        f.Lying = 0;
        if (ModLog.Full)
            ModLog.Trace(ActionLog.Who(kelvin) + " is no longer down: his own getting up plays");
    }

    /// <summary>
    /// Whether a name is in any of the given comma lists.
    /// </summary>
    internal static bool Listed(string name, params string[] lists) =>
        lists.Any(list =>
            list.Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
                )
                .Any(entry => entry == name)
        );

    /// <summary>A random entry of a comma list, or null when empty.</summary>
    internal static string Pick(string list)
    {
        string[] entries = list.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
        );
        // Random.Range with ints excludes the upper bound, so every index stays in range.
        return entries.Length == 0 ? null : entries[Random.Range(0, entries.Length)];
    }

    /// <summary>
    /// The body's response to a melee hit once the game's stagger or knockdown level is
    /// reached: a stagger clip for the side the blow came from, played in place.
    /// </summary>
    private static bool Stagger(VailActor kelvin)
    {
        // The melee flag is consumed on every call, even when nothing plays, so one hit is never
        // read twice.
        bool melee = LastHitMelee;
        LastHitMelee = false;
        if (
            !melee
            || !Plugin.StaggerLikeCannibals.Value
            || !Kelvins.Fights(kelvin)
            || kelvin.IsDying()
        )
        {
            return false;
        }

        // A body that is down does not stagger.
        if (
            Fighters.TryGetValue(kelvin.Pointer, out Fighter standing)
            && standing.Lying != 0
        )
        {
            return false;
        }

        float level = kelvin._staggerLevel;
        float amount = kelvin._staggeredAmount;
        // A knockdown takes precedence and reports its own level and amount. Only the knockdown
        // level is reset, and the stagger level is left as it is.
        bool throws =
            kelvin._knockdownEnabled && kelvin._knockdownLevel >= kelvin._knockdownAmount;
        if (level < amount && !throws)
        {
            return false; // below both thresholds
        }
        if (throws)
        {
            level = kelvin._knockdownLevel;
            amount = kelvin._knockdownAmount;
            kelvin._knockdownLevel = 0f;
        }

        // 0 in front, -1 right, -2 behind, left otherwise.
        string clip = Pick(
            LastHitDir == 0
                ? Plugin.StaggerFrontClips.Value
                : LastHitDir == -1
                    ? Plugin.StaggerRightClips.Value
                    : LastHitDir == -2
                        ? Plugin.StaggerBehindClips.Value
                        : Plugin.StaggerLeftClips.Value
        );
        if (clip == null)
        {
            return false;
        }
        var strike = new MoveTable.Strike
        {
            Move = clip,
            Name = clip,
            Clip = clip,
            Kind = ClipKind.Cannibal,
            When = StrikeWhen.Defend,
        };
        if (!MovePlayer.Play(kelvin, [], 0f, null, strike, 0f, reaction: true))
        {
            return false;
        }
        GuestView.Clip(kelvin, clip);
        if (ModLog.Full)
            ModLog.Trace(
                $"{ActionLog.Who(kelvin)} is staggered by the game (level {level:0.##} of {amount:0.##}, direction {LastHitDir}): {clip} ({MovePlayer.Duration(strike):0.0} s)"
            );
        return true;
    }

    /// <summary>
    /// Tells the guest view whether his fight steps are on, repeated while on at most once
    /// per Plugin.GuestCheckSeconds.
    /// </summary>
    private static void TellSteps(VailActor kelvin, Fighter f, bool on)
    {
        var now = Time.time;
        // While on, the state is repeated at most once per GuestCheckSeconds. Off is sent only
        // once, when it changes.
        if (f.StepsOn == on && (!on || now < f.NextStepsTell))
        {
            return;
        }
        f.StepsOn = on;
        f.NextStepsTell = now + Plugin.GuestCheckSeconds.Value;
        GuestView.Steps(kelvin, on);
    }
}
