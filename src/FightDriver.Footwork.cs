using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Sons;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Save;
using UnityEngine;
using KelvinFights.Logic;
using Il2CppInterop.Runtime.InteropTypes;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    private static bool Wander(VailActor kelvin, VailActor enemy, Fighter f, float dt, float now)
    {
        bool going = now < f.BackOffUntil;
        // the reserved circling runs only while we hold the move (f.Circle stands),
        // and one that has run out lets the move be taken by a new reserve
        if (!going && (f.Circle == 0 || f.Doing == null && now >= f.ReadyAt)) return false;
        var p = kelvin.transform.position;
        var toEnemy = enemy.transform.position - p; toEnemy.y = 0f;
        float dist = toEnemy.magnitude;
        if (dist < 0.01f) return false;
        var dir = toEnemy / dist;
        Vector3 move;
        if (going)
        {
            // A BackOffTo of zero means no set distance, so the configured meters apply.
            float stopAt = f.BackOffTo > 0f ? f.BackOffTo : Plugin.BackOffMeters.Value;
            if (dist >= stopAt) { StopBackOff(f, now, dist); return false; }
            float rate = Plugin.BackOffMetersPerSecond.Value;
            // Passing what is left as stopAt − dist lets the pace brake as he nears the distance.
            // For example, with stopAt 5 and dist 3, 2 m are left.
            move = -dir * (Ground(f, rate, rate, stopAt - dist, dt) * dt);
        }
        else
        {
            float rate = Plugin.CircleMetersPerSecond.Value;
            float ease = Ground(f, rate, rate, float.PositiveInfinity, dt);
            // This is horizontal and perpendicular to the enemy's direction. The sign of Circle
            // (±1) picks the side, and 0 means he is not circling.
            var arc = Vector3.Cross(Vector3.up, dir) * f.Circle;
            // The pull toward the radius is capped at the circling pace. For example, with a
            // radius of 3, a distance of 4 and an ease of 1.5, wanted is 1, so he drifts 1 m/s
            // inward while circling. His combined speed can reach about 1.41 times the ease.
            float wanted = Mathf.Clamp(dist - f.CircleRadius, -ease, ease);
            move = (arc * ease + dir * wanted) * dt;
        }
        // He never walks into a solid wall either while he wanders
        if (move.sqrMagnitude < 1e-8f) return false;
        if (Blocked(kelvin, enemy, p, move))
        {
            if (going) StopBackOff(f, now, dist);
            else f.Circle = -f.Circle;
            return false;
        }
        var want = p + move;
        if (!GroundHit(want, kelvin, enemy, out var hit, out _))
        {
            // nothing under his feet there: stop backing away, or go around
            // a drop by the other way
            if (going) StopBackOff(f, now, dist);
            else f.Circle = -f.Circle;
            return false;
        }
        want.y = hit.y;
        MoveBody(kelvin, want, Turn(kelvin, f, Quaternion.LookRotation(dir), dt), Quaternion.LookRotation(dir), dt, "wander");
        return true;
    }

    private static bool SideStep(VailActor kelvin, VailActor enemy, Fighter f, float dt)
    {
        var p = kelvin.transform.position;
        var toEnemy = enemy.transform.position - p; toEnemy.y = 0f;
        if (toEnemy.sqrMagnitude < 0.0001f) return false;
        float rate = Plugin.CircleMetersPerSecond.Value;
        var move = f.Clear * (Ground(f, rate, rate, float.PositiveInfinity, dt) * dt);
        if (move.sqrMagnitude < 1e-8f) return false;
        if (Blocked(kelvin, enemy, p, move) || !GroundHit(p + move, kelvin, enemy, out var hit, out _))
        {
            // A zero Clear ends the sidestep until it is set again.
            f.Clear = Vector3.zero;
            return false;
        }
        var want = p + move; want.y = hit.y;
        var look = Quaternion.LookRotation(toEnemy.normalized);
        MoveBody(kelvin, want, Turn(kelvin, f, look, dt), look, dt, "keep enemies in front");
        return true;
    }

    // The pace on the ground on his way to a place: from rest unless he moved
    // the frame before, easing up to what is wanted and down where the place is near.
    private static float Ground(Fighter f, float wanted, float full, float left, float dt)
    {
        // A pace carries over only from the frame just before. Calling this twice in one frame for
        // one fighter starts the second call from rest, because the stamp then equals the current
        // frame.
        if (f.MovedFrame != Time.frameCount - 1) f.Speed = 0f;
        f.MovedFrame = Time.frameCount;
        return f.Speed = Gait.Speed(f.Speed, wanted, full, left,
            Plugin.StartSeconds.Value, Plugin.StopSeconds.Value, dt);
    }

    // His facing's turn: gaining speed up to the game's own turn rate, then holding
    // it (or, where he must turn back the way he is facing, easing his own down).
    private static Quaternion Turn(VailActor kelvin, Fighter f, Quaternion look, float dt)
    {
        // The same one-frame rule as Ground: a turn skipped for a frame starts its rate from zero
        // again.
        if (f.TurnedFrame != Time.frameCount - 1) f.TurnRate = 0f;
        f.TurnedFrame = Time.frameCount;
        var facing = kelvin.transform.rotation;
        f.TurnRate = Gait.TurnRate(f.TurnRate, Quaternion.Angle(facing, look),
            Plugin.TurnDegreesPerSecond.Value, Plugin.TurnAccelerationDegrees.Value, dt);
        // RotateTowards never turns past the look direction.
        return Quaternion.RotateTowards(facing, look, f.TurnRate * dt);
    }

    // how far, in degrees, he still faces away from a direction
    private static float Off(VailActor kelvin, Vector3 dir) => Vector3.Angle(
        Vector3.ProjectOnPlane(kelvin.transform.forward, Vector3.up), dir);

    // they walked toward a point that is not by his enemy: straight to it, arcing
    // his line while they turn for the rest of the way; the job ends at the point.
    private static void Flank(VailActor kelvin, VailActor enemy, Fighter f, float dt)
    {
        var p = kelvin.transform.position;
        var toTarget = f.FlankPoint - p; toTarget.y = 0f;
        float dist = toTarget.magnitude;
        if (dist <= f.FlankStop) { f.Flanking = false; return; }
        var dir = toTarget / dist;
        float cap = f.FlankRun ? Plugin.RunMetersPerSecond.Value : Plugin.WalkInMetersPerSecond.Value;
        // A running flank slows by how far he faces off his way, while a walking flank keeps its
        // full cap.
        float rate = Ground(f, f.FlankRun ? cap * Gait.TurnShare(Off(kelvin, dir)) : cap, cap, dist - f.FlankStop, dt);
        // The last step never carries him past the stop point.
        var move = dir * Math.Min(rate * dt, dist - f.FlankStop);
        RunAnimation(kelvin, 0f);
        if (Blocked(kelvin, enemy, p, move) || !GroundHit(p + move, kelvin, enemy, out var hit, out _))
        {
            // on his way to the far end a run, among his enemies a walk: what stops
            // him stops the job, he goes back to his enemy like a walk in that meets
            // something solid
            f.Flanking = false;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}'s flank stops: something solid or no ground ({dist:0.0} m short)");
            return;
        }
        // a run reads as him heading along his way; a walk still faces his enemy
        var toEnemy = enemy.transform.position - p; toEnemy.y = 0f;
        // This reads as (FlankRun or enemy on top of him) ? dir : toward the enemy, and it keeps a
        // zero vector from being normalized.
        var look = f.FlankRun || toEnemy.sqrMagnitude < 0.0001f ? dir : toEnemy.normalized;
        var want = p + move; want.y = hit.y;
        MoveBody(kelvin, want, Turn(kelvin, f, Quaternion.LookRotation(look), dt), Quaternion.LookRotation(look), dt, "flank");
    }

    // His walk into striking distance: a walk, never running.
    private static void WalkIn(VailActor kelvin, VailActor enemy, Fighter f, float dt, float now)
    {
        var p = kelvin.transform.position;
        var toEnemy = enemy.transform.position - p; toEnemy.y = 0f;
        float dist = toEnemy.magnitude;
        if (dist < 0.01f) return;
        var dir = toEnemy / dist;
        // This is the distance between the bodies rather than between their centres, and it is
        // never negative.
        dist = Math.Max(0f, dist - Girth(kelvin, enemy));
        // a walk faces the enemy, he walks at him until his stop and then stands:
        // how much of his own arc is aimed at it is what he walks on
        float cap = Plugin.WalkInMetersPerSecond.Value;
        float rate = Ground(f, cap * Gait.TurnShare(Off(kelvin, dir)), cap, dist - f.WalkInTo, dt);
        float step = Math.Min(rate * dt, dist - f.WalkInTo);
        var look = Quaternion.LookRotation(dir);
        var turned = Turn(kelvin, f, look, dt);
        RunAnimation(kelvin, 0f);
        // When he is already at or inside WalkInTo, the step is zero or less, so he stands but
        // keeps turning.
        if (step <= 0f) { MoveBody(kelvin, p, turned, Quaternion.LookRotation(dir), dt, "walk in: arrived"); return; }
        var move = dir * step;
        var want = p + move;
        // The check stops at the lunge distance, so what lies past his stopping point does not
        // refuse the step.
        if (Blocked(kelvin, enemy, p, move, dist - Plugin.LungeStopMeters.Value) || !GroundHit(want, kelvin, enemy, out var hit, out _))
        {
            // what is between them for good: the game's own run gets him around it
            // where there is a way, and where there is none he stands still
            f.WalkInBlockedUntil = float.MaxValue;
            f.WalkingIn = false;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: something solid or no ground on his way in, the game's run takes him around it");
            return;
        }
        want.y = hit.y;
        MoveBody(kelvin, want, turned, Quaternion.LookRotation(dir), dt, "walk in");
    }

    // Ground travel along the game's own way (A* path): corner after corner,
    // a swing of his side toward the next one how much his facing runs on his
    // way than the game's own turn allows.
    private static void PathRun(VailActor kelvin, VailActor enemy, Fighter f, float dt)
    {
        float now = Time.time;
        var p = kelvin.transform.position;
        var enemyPos = enemy.transform.position;
        // The path is asked for again on a timer, or once the enemy is ReaimMeters from the goal
        // this path was asked for.
        if (now >= f.PathAgainAt || (enemyPos - f.PathGoal).magnitude >= Plugin.ReaimMeters.Value)
            AskPath(kelvin, f, p, enemyPos, now);

        // Corners within PathCornerMeters horizontally are passed. Corner starts at 1, so the
        // path's first point is never aimed at.
        while (f.Corner < f.Path.Count)
        {
            var d = f.Path[f.Corner] - p; d.y = 0f;
            if (d.magnitude > Plugin.PathCornerMeters.Value) break;
            f.Corner++;
        }

        // the point he aims at: a point further along the path, unless something
        // solid lies between him and it, in which case the next corner itself;
        // with no corners left, his enemy.
        var aim = enemyPos;
        if (f.Corner < f.Path.Count)
        {
            // The arrays can be longer than the path, so only the first Path.Count entries are
            // read.
            PathAhead.Point(p.x, p.z, f.PathX, f.PathY, f.PathZ, f.Path.Count, f.Corner, Plugin.PathLookAheadMeters.Value,
                out float gx, out float gy, out float gz);
            // The aim is kept at his own height, so the heading stays horizontal.
            aim = new Vector3(gx, p.y, gz);
            var throughAir = new Vector3(gx - p.x, gy - p.y, gz - p.z);
            // A line under 1 cm across the ground is not ray-checked.
            if (throughAir.x * throughAir.x + throughAir.z * throughAir.z > 1e-4f
                && Blocked(kelvin, enemy, p, throughAir, throughAir.magnitude))
                aim = f.Path[f.Corner];
        }
        if (f.Path.Count == 0 && !f.NoPathLogged)
        {
            f.NoPathLogged = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(kelvin)}: no path from the game's pathfinder, he runs straight at {ActionLog.Who(enemy)} (stops at anything solid)");
        }
        if (f.Corner >= f.Path.Count) aim = enemyPos;

        var toAim = aim - p; toAim.y = 0f;
        if (toAim.sqrMagnitude < 1e-6f) return;
        var look = Turn(kelvin, f, Quaternion.LookRotation(toAim.normalized), dt);
        // He steps along where he faces after this frame's turn rather than straight at the aim,
        // which is what makes him arc around corners.
        var facingDir = Vector3.ProjectOnPlane(look * Vector3.forward, Vector3.up).normalized;
        float off = Vector3.Angle(facingDir, toAim);
        var toEnemy = enemyPos - p; toEnemy.y = 0f;

        RunAnimation(kelvin, 0f);
        // he stops on his own, two steps short of the enemy like any other move
        // (each it is based off has no girth of its own)
        float left = Math.Max(0f, toEnemy.magnitude - Girth(kelvin, enemy) - Plugin.StopMetersFromEnemy.Value);
        float cap = Plugin.RunMetersPerSecond.Value;
        // how much of his arc is aimed at the way ahead, and how well his turn
        // holds that arc around the corners: his own pace on it
        float wanted = cap * Gait.TurnShare(off);
        float arc = Gait.ArcSpeed(off, toAim.magnitude, Plugin.TurnDegreesPerSecond.Value);
        float free = Math.Min(wanted, arc);
        // the pace his feet actually hold: grown while this arc can still keep its
        // own aim, taken in one step where the arc turns away from it; the meters
        // are earned against what remains, so the way is asked for in full
        float before = f.MovedFrame == Time.frameCount - 1 ? f.Speed : 0f;
        // Ground stamps MovedFrame and overwrites f.Speed, so the pace from the frame before has
        // to be read above this call for RunLimit to tell braking from speeding up.
        float step = Math.Min(Ground(f, free, cap, left, dt) * dt, left);
        // He takes no step he could not stand on: low ground ends at its lip and
        // waits for the next split (which still charges in under the player's
        // watch on higher ground meanwhile), and what is solid over his low deck
        // stops him at it instead of lifting his feet.
        string stand = null;
        var ground = Vector3.zero;
        if (step > 0f)
        {
            if (Blocked(kelvin, enemy, p, facingDir * step, toEnemy.magnitude - Girth(kelvin, enemy) - Plugin.LungeStopMeters.Value))
                stand = RunStandSolid;
            else if (!GroundHit(p + facingDir * step, kelvin, enemy, out ground, out _))
                stand = "no ground under his next step";
        }
        var want = p;
        // Standing drops the pace, so he starts again from rest.
        if (stand != null) f.Speed = 0f;
        if (step > 0f && stand == null)
        {
            want = p + facingDir * step;
            want.y = ground.y;
        }
        else if (stand != null && !f.StandLogged)
        {
            // done once: where he found nothing to stand on, only the way he
            // paced up to that spot is worth logging
            f.StandLogged = true;
            ModLog.Trace($"{ActionLog.Who(kelvin)}'s run stands still: {stand} ({toEnemy.magnitude:0.0} m from {ActionLog.Who(enemy)})");
        }
        // RunLimit's parameters are named differently from what is passed: its "wanted" receives
        // free, its "arcCap" receives arc, and its "turnCap" receives the turn-limited wanted
        // pace. When he stands, want is still p, so he turns in place.
        MoveBody(kelvin, want, look, look, dt, RunLimit(stand, step, left, before, f.Speed, free, cap, arc, wanted), f.Corner);
    }

    // Why the run's pace is what it is this frame, read from its own numbers.
    private static string RunLimit(string stand, float step, float rest, float before, float speed, float wanted, float full, float arcCap, float turnCap)
    {
        if (stand != null) return stand == RunStandSolid ? "run: stands, solid ahead" : "run: stands, no ground";
        // Within 0.1 mm of what is left counts as the last step.
        if (step >= rest - 1e-4f) return "run: last step";
        if (speed < wanted - HeldPushLogMeters) return speed < before - HeldPushLogMeters ? "run: brakes to stop" : "run: speeds up";
        // Speed has caught up here. If the arc cap is the lower of the two caps, the corner limits
        // him; otherwise the turn share does.
        if (wanted < full - HeldPushLogMeters) return arcCap < turnCap ? "run: arc to the corner" : "run: turn left to make";
        return "run: full";
    }

    private static void AskPath(VailActor kelvin, Fighter f, Vector3 from, Vector3 to, float now)
    {
        // asked again after a while, or sooner once the enemy has moved far
        // from the goal this path was asked for
        f.PathAgainAt = now + Plugin.ReaimSeconds.Value;
        f.PathGoal = to;
        f.Path.Clear();
        f.Corner = 1;
        try
        {
            // The path stays empty, so PathRun aims straight at the enemy.
            if (AstarPath.active == null) return; // nothing to ask (a test scene)
            var p = global::Pathfinding.ABPath.Construct(from, to, null);
            AstarPath.StartPath(p, false, false);
            // The search finishes within this frame, so the path is ready when AskPath returns.
            p.BlockUntilCalculated();
            if (p.error || p.vectorPath == null) { ModLog.Trace($"{ActionLog.Who(kelvin)}: the game's pathfinder found no path ({p.errorLog})"); return; }
            for (int i = 0; i < p.vectorPath.Count; i++) f.Path.Add(p.vectorPath[i]);
            // the same corners as plain floats, for the look-ahead that reads plain arrays
            if (f.PathX.Length < f.Path.Count) { f.PathX = new float[f.Path.Count * 2]; f.PathY = new float[f.Path.Count * 2]; f.PathZ = new float[f.Path.Count * 2]; }
            for (int i = 0; i < f.Path.Count; i++) { f.PathX[i] = f.Path[i].x; f.PathY[i] = f.Path[i].y; f.PathZ[i] = f.Path[i].z; }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: path search failed: {e.Message}");
        }
    }

    // His backing off ends here; where it was meant to reach a set distance, he
    // circles his enemy at the distance he has now, for a while before his next move.
    private static void StopBackOff(Fighter f, float now, float distance)
    {
        // Setting BackOffUntil to now ends the back-off in Wander at once.
        f.BackOffUntil = now;
        if (f.BackOffTo <= 0f) return;
        f.BackOffTo = 0f;
        f.Circle = UnityEngine.Random.value < 0.5f ? -1 : 1;
        // The circling radius never falls below the lunge stop.
        f.CircleRadius = Math.Max(distance, Plugin.LungeStopMeters.Value);
        // Max never shortens a wait that is already longer.
        f.ReadyAt = Math.Max(f.ReadyAt, now + Plugin.BackOffSeconds.Value);
    }

    // The move the actors may make, refused: the actor it runs into (bound to this
    // call), or a ledge, or null. The way goes out past the stop distance, so he
    // stops on his own while there is still room; what is between him and his
    // enemy is counted from where he stands.
    internal static string WayRefused(VailActor kelvin, Vector3 pos, Vector3 move)
    {
        // With no fighter or no enemy, Kelvin stands in as the enemy, so only his own root is
        // skipped.
        var enemy = Fighters.TryGetValue(kelvin.Pointer, out var f) && f.Enemy != null ? f.Enemy : kelvin;
        // a body pushed into what stops him is in the way: he stops by it up
        // close, and an open way is what the rest of the act needs to be allowed
        var obstacle = BlockedBy(kelvin, enemy, pos, move, float.MaxValue, true);
        if (obstacle != null)
            return _blockOwner != 0 && _blockOwner != enemy.GetInstanceID() ? OwnerName(_blockOwner)
                : _blockOwner != 0 ? "his enemy's body"
                : obstacle.name;
        // A ledge is ground lower than StepUpMeters below him. For example, with pos.y at 10 and a
        // step-up of 0.5, ground at 9.4 is a ledge.
        if (!GroundHit(pos + move, kelvin, null, out var hit, out _)
            || hit.y < pos.y - Plugin.StepUpMeters.Value) return "a ledge";
        return null;
    }

    // A way Kelvin may take: nothing solid is hit by his line, the rays out past
    // it still counted, its ends included. Sweeping points in between is no good
    // against a thin wall of another actor's body, which the vertical ray's ground
    // counting lets him pass straight through.
    private static bool Blocked(VailActor kelvin, VailActor enemy, Vector3 pos, Vector3 move,
        float upTo = float.MaxValue) => BlockedBy(kelvin, enemy, pos, move, upTo, true) != null;

    // What his line is stopped by, if anything: any collider but his own or the
    // enemy's, counted from the first one on and nothing beyond it, where the hit
    // turns out to be between these two.
    private static Transform BlockedBy(VailActor kelvin, VailActor enemy, Vector3 pos, Vector3 move,
        float upTo = float.MaxValue, bool bodiesBlock = false)
    {
        var start = pos + Vector3.up * Plugin.HitHeightMeters.Value;
        // The ray reaches past the step by the look-ahead, but never beyond upTo. For example, a
        // 0.1 m move with 1 m of look-ahead and an upTo of 0.6 casts 0.6 m.
        float dist = Math.Min(move.magnitude + Plugin.WanderLookAheadMeters.Value, upTo);
        // When upTo is zero or less, for instance when he is already inside the lunge stop,
        // nothing counts as blocking.
        if (dist <= 0f) return null;
        // RaycastNonAlloc returns hits in no set order, and at most as many as GroundHits holds,
        // so the loop keeps the nearest one itself.
        int count = Physics.RaycastNonAlloc(new Ray(start, move.normalized), GroundHits, dist, ~0,
            QueryTriggerInteraction.Ignore);
        var kelvinRoot = kelvin.transform.root;
        var enemyRoot = enemy.transform.root;
        int kelvinId = kelvin.GetInstanceID(), enemyId = enemy.GetInstanceID();
        Transform best = null; float bestDist = float.MaxValue;
        // This is reset first so that a ray that hits nothing never reports the owner from the
        // previous ray.
        _blockOwner = 0;
        for (int i = 0; i < count; i++)
        {
            var h = GroundHits[i];
            if (h.collider == null || h.distance >= bestDist) continue;
            var root = h.transform.root;
            if (root == kelvinRoot || root == enemyRoot) continue;
            // whether another actor's body stops his ray is the situation's call
            int owner = BodyOwner(h.collider);
            if (!Situations.StopsRay(owner, kelvinId, enemyId, bodiesBlock)) continue;
            bestDist = h.distance; best = h.transform; _blockOwner = owner;
        }
        return best;
    }

    // The body of the actor with an id, for the notices the steering logs when a
    // way of his is refused: its own name when it can be found, a stock answer
    // otherwise; the names are cached, they never change for an actor's life.
    private static string OwnerName(int id)
    {
        if (OwnerNames.TryGetValue(id, out var name)) return name;
        name = "another actor";
        foreach (var actor in Enemies.All())
            if (actor != null && actor.GetInstanceID() == id) { name = ActionLog.Who(actor); break; }
        foreach (var f in Fighters.Values)
            if (f.Kelvin != null && f.Kelvin.GetInstanceID() == id) { name = ActionLog.Who(f.Kelvin); break; }
        // The fallback name is cached as well, so an id not found the first time keeps "another
        // actor".
        return OwnerNames[id] = "the body of " + name;
    }

    // Who a collider's body belongs to, 0 when it is nobody's: the way a ray
    // over a floor reads "this collider is an actor's body, and whose". The
    // answer is cached per collider: walking up the hierarchy once is enough,
    // the hierarchy under an actor never changes.
    internal static int BodyOwner(Collider collider)
    {
        int key = collider.GetInstanceID();
        // A 0 (nobody's) is cached too, so a collider's owner is fixed by its first query.
        if (BodyOwners.TryGetValue(key, out int known)) return known;
        var owner = collider.GetComponentInParent<VailActor>();
        // an actor's pusherObject belongs to his body's place but is a separate
        // transform, so the climb above does not reach it: one check over the
        // active actors, cached with the rest, and far rarer than the walk above.
        bool viaPusher = false;
        if (owner == null)
        {
            // Only active actors are searched for a pusher.
            var actors = VailActorManager.GetActiveActors();
            if (actors != null)
                foreach (var actor in actors)
                {
                    var pusher = actor != null ? actor._pusherObject : null;
                    if (pusher != null && collider.transform.IsChildOf(pusher.transform))
                    { owner = actor; viaPusher = true; break; }
                }
        }
        int id = owner != null ? owner.GetInstanceID() : 0;
        BodyOwners[key] = id;
        if (viaPusher || collider.name.Contains("Pusher"))
        {
            ModLog.Once("body " + collider.name,
                $"collider '{PathOf(collider.transform)}' (root '{collider.transform.root.name}') is " +
                (owner == null ? "no actor's body nor any active actor's _pusherObject: a wall for his rays"
                    : (viaPusher ? "the _pusherObject" : "in the body") + " of " + ActionLog.Who(owner) + ": never a wall for his line of sight") +
                " (logged once per name)", LogLevel.Info);
        }
        return id;
    }

    private static string PathOf(Transform t)
    {
        string path = t.name;
        // This builds "root/.../name".
        for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    // An order from the owner's voice: this Kelvin follows it for a while, and no
    // other action or adjustment of the ones he makes on his own changes anything
    // until the order runs out. An open fight is let go; the pose an order was
    // raised in is given up as well, the hands are to be steady.
    internal static void OrderGiven(VailActor kelvin)
    {
        float pause = KelvinSettings.Get(kelvin, Plugin.OrderPauseSeconds);
        if (kelvin == null || pause <= 0f) return;
        // A Fighter is created here so the pause holds even for a Kelvin not yet fighting.
        if (!Fighters.TryGetValue(kelvin.Pointer, out var f)) Fighters[kelvin.Pointer] = f = new Fighter();
        f.PauseUntil = Time.time + pause;
        if (MovePlayer.IsPlaying(kelvin, false)) { MovePlayer.Stop(kelvin); GuestView.Stop(kelvin); }
        Disengage(kelvin, $"your order: he follows it for {pause:0} s");
    }

    // One Kelvin fights no more: the game's own behaviour and models are back,
    // the steps give back what they have been taking off, the hit reaction back,
    // and the motion back to choosing on its own.
    private static void Disengage(VailActor kelvin, string why)
    {
        // Remove is true only when he was engaged, so the notice is logged once per fight.
        if (EngagedNow.Remove(kelvin.Pointer)) ModLog.Trace(ActionLog.Who(kelvin) + " stops fighting (" + why + "): back to his own behaviours");
        OwnSteps.Forget(kelvin);
        EndFightHealth(kelvin, false);
        RestoreKnock(kelvin);
        LowerGuard(kelvin);
        if (!Fighters.TryGetValue(kelvin.Pointer, out var f)) return;
        TellSteps(kelvin, f, false);
        EndDoing(f, Time.time, false);
        f.Circle = 0;
        f.BackOffUntil = 0f;
        f.BackOffTo = 0f;
        f.BackOffPending = f.Revenge = f.CounterPending = f.EnterTaunt = false;
        f.Mood = Mood.None;
        f.CameMoving = false;
        f.Target = IntPtr.Zero;
        f.Enemy = null;
        LiveBody.Target(kelvin, null);
        f.WalkingIn = false;
        f.WalkInBlockedUntil = 0f;
        f.InReach = false;
        f.Ordered = false;
        f.ProgressCheckAt = 0f;
        f.NoPathLogged = f.StandLogged = false;
        f.LookedAt = IntPtr.Zero;
    }

    // The enemy's get-hit reaction, read straight off it: the gate stays at least
    // its own min hit weight (the game's version of it skips a fast swing's hit
    // reaction, and a measured fast swing is that much undone on it) but never
    // more than its own would be. They get their own numbers back afterwards,
    // and the fight's safety net hands them back anyway.
    private static Knock ReadKnock(VailActor a) => new()
    {
        Enabled = a._knockdownEnabled, OnlyPlayer = a._onlyStaggeredByPlayer,
        Amount = a._knockdownAmount, Recover = a._knockdownRecoverRate,
        StaggerPerHit = a._staggerPerHit, StaggerRecover = a._staggerRecoverRate,
        Distance = a._meleeKnockbackDistance, Time = a._meleeKnockbackTime,
        MinReact = a._minHitReactWeight,
    };

    private static float ReactGate(VailActor enemy)
    {
        try
        {
            var k = ReadKnock(enemy);
            ModLog.Once($"react gate {enemy.TypeId}",
                $"Kelvin's blows on {enemy.TypeId}: its {Say(k)}; each landed blow weighs at least its min hit weight, never more than the game's own (logged once per kind of enemy)",
                LogLevel.Info);
            // A negative min hit weight counts as 0.
            return Math.Max(0f, k.MinReact);
        }
        catch (Exception e)
        {
            ModLog.Once($"react gate {enemy.TypeId} failed",
                $"{enemy.TypeId}'s hit reaction gate not read ({e.Message}): Kelvin's blows keep their own weight (logged once per kind of enemy)",
                LogLevel.Warning);
            return 0f;
        }
    }

    /// <summary>
    /// This has to write back exactly the fields ReadKnock reads, or some stagger settings would
    /// not be restored.
    /// </summary>
    private static void WriteKnock(VailActor a, Knock k)
    {
        a._knockdownEnabled = k.Enabled; a._onlyStaggeredByPlayer = k.OnlyPlayer;
        a._knockdownAmount = k.Amount; a._knockdownRecoverRate = k.Recover;
        a._staggerPerHit = k.StaggerPerHit; a._staggerRecoverRate = k.StaggerRecover;
        a._meleeKnockbackDistance = k.Distance; a._meleeKnockbackTime = k.Time;
        a._minHitReactWeight = k.MinReact;
    }

    private static string Say(Knock k) =>
        $"knockdown {k.Enabled} (amount {k.Amount:0.##}, recover {k.Recover:0.##}/s), stagger {k.StaggerPerHit:0.##}/hit (recover {k.StaggerRecover:0.##}/s, only by player {k.OnlyPlayer}), knockback {k.Distance:0.##} m in {k.Time:0.##} s, min hit weight {k.MinReact:0.##}";
}
