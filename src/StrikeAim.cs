using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using Sons.Ai.Vail;
using Sons.Wearable.Armour;
using Sons.Weapon;
using UnityEngine;
using KelvinFights.Logic;

namespace KelvinFights
{
    static class StrikeAim
    {
        // The aim bones, found once per body and reused. An entry is searched again when both its first and its
        // last bone are gone, and every entry is dropped when the bone list setting changes.

        static object _partsSetting;

        static readonly Dictionary<nint, UnityEngine.Transform[]> Parts = new();

        static readonly PartFit.Body Zones = new();

        internal static UnityEngine.Transform[] PartsOf(VailActor enemy)
        {
            // A changed bone list invalidates every cached body: each would otherwise be served its stale search
            // until its target dies.
            if (!ReferenceEquals(_partsSetting, Plugin.AimBones))
            {
                // The setting is compared by reference, so a new array with the same names still
                // clears the cache. An edit made inside the same array does not.
                Parts.Clear();
                _partsSetting = Plugin.AimBones;
            }

            // Unity's `!=` treats a destroyed Transform as null. Only the ends are checked, so a
            // body missing one middle bone keeps its entry. An empty entry is never searched again
            // until the setting changes.
            if (Parts.TryGetValue(enemy.Pointer, out var cached) &&
                (cached.Length == 0 || cached[0] != null || cached[^1] != null))
                return cached;

            var names = Plugin.AimBones;
            var bones = new UnityEngine.Transform[names.Length];
            int caught = 0;

            foreach (var transform in enemy.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                var name = transform.name;
                for (int i = 0; i < names.Length; i++)
                    if (bones[i] == null && name.EndsWith(names[i], StringComparison.OrdinalIgnoreCase))
                    {
                        bones[i] = transform;
                        caught++;
                    }
            }

            // An empty array stands for no bones at all; callers test Length == 0 for that.
            if (caught == 0)
                bones = Array.Empty<UnityEngine.Transform>();

            Parts[enemy.Pointer] = bones;
            if (ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(enemy)}: {caught} of {names.Length} aim bones found");
            return bones;
        }

        /// <summary>The head bone's height above the body's origin, or -1 when there is no head bone.</summary>
        internal static float HeadHeight(VailActor enemy)
        {
            var parts = PartsOf(enemy);
            if (parts.Length == 0 || parts[0] == null)
                return -1f;

            return parts[0].position.y - enemy.transform.position.y;
        }

        /// <summary>The span a body lying on the ground takes along a heading from a point, and its top, each
        /// widened by the body's thickness. False when no bone was found.</summary>
        internal static bool LyingSpan(VailActor enemy, UnityEngine.Vector3 from, UnityEngine.Vector3 heading,
            out float near, out float far, out float top)
        {
            near = float.MaxValue;
            far = float.MinValue;
            top = float.MinValue;

            var parts = PartsOf(enemy);
            var hips = UnityEngine.Vector3.zero;
            var knees = UnityEngine.Vector3.zero;
            int lower = 0;
            bool any = false;

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part == null)
                    continue;

                var position = part.position;
                // Index 2 is the hips. Indices from 3 on, the knees, are averaged.
                if (i == 2)
                    hips = position;
                if (i >= 3)
                {
                    knees += position;
                    lower++;
                }

                Add(position, from, heading, ref near, ref far, ref top);
                any = true;
            }

            if (!any)
                return false;

            // The feet reach on past the knees: extend the span along the leg's direction.
            if (lower > 0 && hips != UnityEngine.Vector3.zero)
            {
                knees /= lower;
                var leg = knees - hips;
                if (leg.sqrMagnitude > 0.0001f)
                    Add(knees + leg.normalized * Plugin.LeapFeetPastKneesMeters.Value, from, heading, ref near, ref far, ref top);
            }

            // Along 1.0..2.0 with 0.2 thickness gives near 0.8 and far 2.2.
            float thickness = Plugin.LeapBodyThicknessMeters.Value;
            near = near - thickness;
            far = far + thickness;
            top = top + thickness;
            return true;
        }

        static void Add(UnityEngine.Vector3 point, UnityEngine.Vector3 from, UnityEngine.Vector3 heading,
            ref float near, ref float far, ref float top)
        {
            var offset = point - from;
            // Only heading's x and z count. `along` is in metres only when they form a unit
            // vector.
            float along = offset.x * heading.x + offset.z * heading.z;
            near = Math.Min(near, along);
            far = Math.Max(far, along);
            // `top` is the height above `from`, not above the ground.
            top = Math.Max(top, offset.y);
        }

        // --- armour ---

        static readonly Dictionary<nint, Sons.Wearable.Armour.NpcArmourPiece[]> Armour = new();

        // Colliders whose closest point has to be taken from their bounds, by pointer.
        static readonly Dictionary<nint, bool> Bounded = new();

        internal static UnityEngine.Transform ChestOf(VailActor enemy)
        {
            var parts = PartsOf(enemy);
            // May be null when the chest bone was not found.
            return parts.Length > 1 ? parts[1] : null;
        }

        internal static UnityEngine.Vector3 LookPoint(VailActor enemy, bool head)
        {
            var parts = PartsOf(enemy);
            int part = head ? 0 : 1;
            return part < parts.Length && parts[part] != null ?
                parts[part].position :
                enemy.transform.position + UnityEngine.Vector3.up * Plugin.HitHeightMeters.Value;
        }

        internal static UnityEngine.Vector3 PointOn(VailActor enemy, UnityEngine.Vector3 from, StrikeTarget target)
        {
            var parts = PartsOf(enemy);
            // Auto on an empty array gives (0, -1), an empty range.
            var (first, last) = target switch
            {
                StrikeTarget.Head => (0, 0),
                StrikeTarget.Chest => (1, 1),
                StrikeTarget.Hips => (2, 2),
                StrikeTarget.Legs => (3, parts.Length - 1),
                StrikeTarget.Auto => (0, parts.Length - 1),
                _ => (0, 0),
            };

            var armour = Plugin.AimPastArmour.Value ?
                ArmourOf(enemy) :
                null;

            // Armour moves the aim to another uncovered part before it is ignored: the chosen
            // range free of armour, then any part free of armour, then the chosen range, then any
            // part, then a fixed height.
            return
                Nearest(parts, from, first, last, armour) ??
                Nearest(parts, from, 0, parts.Length - 1, armour) ??
                Nearest(parts, from, first, last, null) ??
                Nearest(parts, from, 0, parts.Length - 1, null) ??
                (enemy.transform.position + UnityEngine.Vector3.up * Plugin.HitHeightMeters.Value);
        }

        // ---

        internal static PartFit.Body? ZonesOf(VailActor enemy)
        {
            var parts = PartsOf(enemy);
            // Fewer than four parts or a missing bone are not a whole body we can solve against: the caller keeps
            // its own plan and this lookup is tried again next frame.
            if (parts.Length < 4 || parts[0] == null || parts[1] == null || parts[2] == null || !Knees(parts, out var knee))
                return null;

            // Spans fills the one shared Zones instance, so every call overwrites the result of
            // the last, for any enemy; use it before the next call.
            PartFit.Spans(
                parts[0].position.y, parts[1].position.y, parts[2].position.y, knee.y, enemy.transform.position.y,
                Zones);

            // An equipped piece covering a bone takes the blow first: that bone's zone closes.
            var armour = Plugin.AimPastArmour.Value ?
                ArmourOf(enemy) :
                null;

            if (armour is not null)
            {
                for (int i = 0; i < 3; i++)
                    Zones.Free[i] = !Covered(parts[i].position, armour);

                // The legs zone stays open when any lower bone found is uncovered.
                bool legs = false;
                for (int i = 3; i < parts.Length; i++)
                    legs |= parts[i] != null && !Covered(parts[i].position, armour);

                Zones.Free[3] = legs;
            }

            return Zones;
        }

        /// <summary>The middle of the lower parts that were found.</summary>
        static bool Knees(UnityEngine.Transform[] parts, out UnityEngine.Vector3 middle)
        {
            // Middle stays zero and the result is false when no lower part was found.
            middle = UnityEngine.Vector3.zero;
            int caught = 0;
            for (int i = 3; i < parts.Length; i++)
                if (parts[i] != null)
                {
                    middle = middle + parts[i].position;
                    caught++;
                }

            if (caught > 0)
                middle = middle / caught;
            return caught > 0;
        }

        internal static UnityEngine.Vector3 PointAt(VailActor enemy, UnityEngine.Vector3 from, float y)
        {
            var zones = ZonesOf(enemy);
            if (zones is null)
                return PointOn(enemy, from, StrikeTarget.Auto);

            var part = PartFit.PartOf(y, zones, float.MaxValue, out _);
            var height = PartFit.AimHeight(y, part, zones);
            var parts = PartsOf(enemy);
            // The lower part nearest the striker: the point runs up the body's line from there.

            UnityEngine.Transform? near = null;
            // This loop always finds a lower part: ZonesOf only returns a value when Knees found
            // at least one, so `near` is set before it is read.
            for (int i = 3; i < parts.Length; i++)
                if (parts[i] != null && (near == null || (parts[i].position - from).sqrMagnitude < (near.position - from).sqrMagnitude))
                    near = parts[i];

            var knee = near.position;
            var hips = parts[2].position;
            var chest = parts[1].position;
            var head = parts[0].position;

            // Piecewise along the nearest knee, hips, chest and head points in order of height.
            // Above or below the chain the point keeps that end's x and z.
            if (height <= knee.y)
                return new(knee.x, height, knee.z);
            else if (height <= hips.y)
                return Along(knee, hips, height);
            else if (height <= chest.y)
                return Along(hips, chest, height);
            else if (height <= head.y)
                return Along(chest, head, height);
            else return new UnityEngine.Vector3(head.x, height, head.z);
        }

        /// <summary>
        /// A flat or inverted segment would divide by zero or less, so h is placed above `high`.
        /// Lerp clamps t to [0, 1].
        /// </summary>
        static UnityEngine.Vector3 Along(UnityEngine.Vector3 low, UnityEngine.Vector3 high, float h)
            => high.y - low.y < 0.0001f ?
                new(high.x, h, high.z) :
                UnityEngine.Vector3.Lerp(low, high, (h - low.y) / (high.y - low.y));

        // ---

        static Sons.Wearable.Armour.NpcArmourPiece[] ArmourOf(VailActor enemy)
        {
            // Pieces are searched again only once every cached piece is destroyed. An empty list
            // is kept.
            if (Armour.TryGetValue(enemy.Pointer, out var cached) && (cached.Length == 0 || cached.Any(x => x != null)))
                return cached;

            var pieces = enemy.GetComponentsInChildren<Sons.Wearable.Armour.NpcArmourPiece>(true).ToArray();
            Armour[enemy.Pointer] = pieces;
            if (ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(enemy)}: {pieces.Length} armour piece(s)");
            return pieces;
        }

        static bool Covered(UnityEngine.Vector3 point, Sons.Wearable.Armour.NpcArmourPiece[] armour)
        {
            if (armour is null)
                return false;

            // A point within the gap of an active, unbroken piece's collider lies under that piece.
            float gap = Plugin.ArmourGapMeters.Value;
            foreach (var piece in armour)
            {
                if (piece == null || !piece.gameObject.activeInHierarchy)
                    continue;

                var node = piece.DamageNode;
                if (node == null || node.IsBroken)
                    continue;

                var collider = piece.GetCollider;
                if (collider == null || !collider.enabled)
                    continue;

                // Squared distances. A 0.05 m gap compares against 0.0025.
                if ((Closest(collider, point) - point).sqrMagnitude <= gap * gap)
                    return true;
            }

            return false;
        }

        // ClosestPoint only works on boxes, spheres, capsules and convex meshes; any other collider is measured
        // against its bounds instead, and logged once.
        static UnityEngine.Vector3 Closest(UnityEngine.Collider collider, UnityEngine.Vector3 point)
        {
            // The collider type is tested once per collider and kept by pointer.
            if (!Bounded.TryGetValue(collider.Pointer, out var bounded))
            {
                var mesh = collider.TryCast<UnityEngine.MeshCollider>();
                // A concave mesh counts as inexact, as does any type not named here.
                bool exact = mesh != null ?
                    mesh.convex :
                    collider.TryCast<UnityEngine.BoxCollider>() != null ||
                    collider.TryCast<UnityEngine.SphereCollider>() != null ||
                    collider.TryCast<UnityEngine.CapsuleCollider>() != null;

                Bounded[collider.Pointer] = bounded = !exact;

                if (bounded)
                    ModLog.Once("bounded armour " + collider.name,
                        $"Armour collider '{collider.name}' is {(mesh != null ? "a concave mesh" : "not a box, sphere or capsule")}: its blows are aimed past its bounds (logged once per collider)",
                        BepInEx.Logging.LogLevel.Info);
            }

            return bounded ?
                collider.ClosestPointOnBounds(point) :
                collider.ClosestPoint(point);
        }

        static UnityEngine.Vector3? Nearest(UnityEngine.Transform[] parts, UnityEngine.Vector3 from, int first, int last, Sons.Wearable.Armour.NpcArmourPiece[]? armour)
        {
            UnityEngine.Vector3? best = null;
            float bestDistance = float.MaxValue;

            // The range is clamped to the array, so Legs (3, Length - 1) on a shorter array is
            // empty and gives null.
            for (int i = Math.Max(0, first); i <= last && i < parts.Length; i++)
            {
                if (parts[i] == null || Covered(parts[i].position, armour))
                    continue;

                float d = (parts[i].position - from).sqrMagnitude;

                // Strict `<` keeps the lowest index on a tie.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = parts[i].position;
                }
            }

            return best;
        }

        // ---

        internal static float Weight(System.Collections.Generic.List<float> hits, float t)
        {
            // For each hit time the weight ramps 0→1 over `lead` seconds before it and back to 0
            // over `tail` after, smoothstepped, and the strongest hit wins. With lead 0.2, hit 1.0
            // and t 0.95: follow 0.75, weight 0.84 × AimWeight. No hits give 0.
            float lead = Plugin.AimLeadSeconds.Value;
            float tail = Plugin.AimFollowSeconds.Value;
            float weight = 0f;

            foreach (float hit in hits)
            {
                float follow = t <= hit ?
                    lead <= 0f ? t >= hit ? 1f : 0f : 1f - (hit - t) / lead :
                    tail <= 0f ? 0f : 1f - (t - hit) / tail;
                follow = UnityEngine.Mathf.Clamp01(follow);
                weight = UnityEngine.Mathf.Max(weight, follow * follow * (3f - 2f * follow));
            }

            return weight * Plugin.AimWeight.Value;
        }

        // The classic analytic solver (law of cosines on each bone, the swing plane by the cross product), for the two
        // bones of a limb, blended in by the weight `w`.

        internal static void TwoBone(UnityEngine.Transform upper, UnityEngine.Transform mid, UnityEngine.Transform end,
            UnityEngine.Vector3 target, float w)
        {
            // A zero weight leaves the pose untouched.
            if (w <= 0f)
                return;

            var p0 = upper.position;
            var p1 = mid.position;
            var p2 = end.position;
            float bone1 = (p1 - p0).magnitude;
            float bone2 = (p2 - p1).magnitude;

            if (bone1 < 0.001f || bone2 < 0.001f)
                return;

            // Clamped just short of full reach so the cosines stay inside [-1, 1]. The 0.01 floor
            // keeps the a1 division off zero.
            float distance = UnityEngine.Mathf.Clamp((target - p0).magnitude, 0.01f, bone1 + bone2 - 0.001f);

            float a0 = Angle(p2 - p0, p1 - p0); // current interior angle at the parent bone
            float b0 = Angle(p0 - p1, p2 - p1); // ... and at the child
            float a = Angle(p2 - p0, target - p0); // how far the end has to travel to reach the target

            // Law of cosines. With both bones 0.3 and a distance of 0.3, a1 = b1 = acos(0.5) =
            // 60°.
            float a1 = UnityEngine.Mathf.Acos(UnityEngine.Mathf.Clamp(
                (bone2 * bone2 - bone1 * bone1 - distance * distance) / (-2f * bone1 * distance), -1f, 1f)) * UnityEngine.Mathf.Rad2Deg;
            float b1 = UnityEngine.Mathf.Acos(UnityEngine.Mathf.Clamp(
                (distance * distance - bone1 * bone1 - bone2 * bone2) / (-2f * bone1 * bone2), -1f, 1f)) * UnityEngine.Mathf.Rad2Deg;

            // The bend plane's normal comes from the limb's current bend.
            var plane = UnityEngine.Vector3.Cross(p2 - p0, p1 - p0);
            if (plane.sqrMagnitude < 1e-8f)
                // Straightened out with no bend to choose a plane by: take one from the parent bone's up axis.
                plane = UnityEngine.Vector3.Cross(p2 - p0, upper.up);
            plane.Normalize();

            var toTarget = UnityEngine.Vector3.Cross(p2 - p0, target - p0);
            var r0 = upper.rotation;
            var r1 = mid.rotation;
            var l0 = upper.localRotation;
            var l1 = mid.localRotation;

            // The plane is a world axis, so it is brought into each bone's frame by its inverse
            // world rotation before the turn is added to the local rotation.
            var q0 = l0 * UnityEngine.Quaternion.AngleAxis(a1 - a0, UnityEngine.Quaternion.Inverse(r0) * plane);
            var q1 = l1 * UnityEngine.Quaternion.AngleAxis(b1 - b0, UnityEngine.Quaternion.Inverse(r1) * plane);

            if (toTarget.sqrMagnitude > 1e-8f)
                // ...then the parent bone turns the limb's end onto the target direction.
                q0 = q0 * UnityEngine.Quaternion.AngleAxis(a, UnityEngine.Quaternion.Inverse(r0) * toTarget.normalized);

            // Both slerps start from the pose read at the top. w = 1 applies the full solve.
            upper.localRotation = UnityEngine.Quaternion.Slerp(l0, q0, w);
            mid.localRotation = UnityEngine.Quaternion.Slerp(l1, q1, w);
        }

        // One bone's way onto a point: the bone turns so its tip points at the target, by no more than
        // AimMaxDegrees from where it stands now, blended in by the weight `w`.

        internal static void Swing(UnityEngine.Transform upper, UnityEngine.Transform tip, UnityEngine.Vector3 target, float w)
        {
            float cap = Plugin.AimMaxDegrees.Value;

            if (w <= 0f || cap <= 0f)
                return;

            var fromDir = tip.position - upper.position;
            var toDir = target - upper.position;

            if (fromDir.sqrMagnitude < 1e-6f || toDir.sqrMagnitude < 1e-6f)
                return;

            // The turn is capped at `cap` degrees: 90° needed with a 30° cap turns 30°.
            var step = UnityEngine.Quaternion.RotateTowards(UnityEngine.Quaternion.identity,
                UnityEngine.Quaternion.FromToRotation(fromDir, toDir), cap);
            // A world-space turn, applied before the bone's current rotation.
            upper.rotation = UnityEngine.Quaternion.Slerp(UnityEngine.Quaternion.identity, step, w) * upper.rotation;
        }

        /// <summary>
        /// Degrees. The clamp keeps float drift past ±1 from making Acos return NaN.
        /// </summary>
        static float Angle(UnityEngine.Vector3 x, UnityEngine.Vector3 y)
            => UnityEngine.Mathf.Acos(UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(x.normalized, y.normalized), -1f, 1f)) * UnityEngine.Mathf.Rad2Deg;
    }
}
