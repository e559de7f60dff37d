namespace KelvinFights.Logic;

using System;

/// <summary>Where an animal following a nav path is heading.</summary>
public static class PathAhead
{
    /// <summary>The point a stretch of road further on, measured along the path's waypoints — <i>xs</i>, <i>ys</i> and <i>zs</i> in
    /// travel order, the current target at <i>corner</i> — from the nearest point on the segment into or out of that corner. A path
    /// that ends is its last waypoint.</summary>
    public static void Point(float px, float pz, float[] xs, float[] ys, float[] zs, int count, int corner, float ahead,
                             out float x, out float y, out float z)
    {
        // A finished or empty path keeps the animal's own x and z. Height is the last waypoint's,
        // or 0 with no waypoints.
        if (count <= 0 || corner >= count)
        {
            x = px;
            z = pz;
            y = count > 0 ? ys[count - 1] : 0f;
            return;
        }

        corner = Math.Max(0, corner);

        // The nearest point on the segment into the corner or the one out of it.
        float bestX = px, bestZ = pz;
        float bestY = ys[corner];
        int bestSegment = corner;
        float bestD = float.MaxValue;
        // At corner 0 there is no segment into it, so the animal's own position stands as the
        // nearest point.
        for (int i = corner; i >= 1 && i <= Math.Min(corner + 1, count - 1); i++)
        {
            float ax = xs[i - 1], az = zs[i - 1], bx = xs[i] - ax, bz = zs[i] - az;
            float ay = ys[i - 1];
            float len2 = bx * bx + bz * bz;
            // A zero-length segment snaps to its end.
            float t = len2 > 1e-8f ? Math.Max(0f, Math.Min(1f, ((px - ax) * bx + (pz - az) * bz) / len2)) : 1f;
            float cx = ax + bx * t, cz = az + bz * t;
            float d = (cx - px) * (cx - px) + (cz - pz) * (cz - pz);
            // The margin keeps the segment into the corner on a tie.
            if (d < bestD - 1e-9f)
            {
                bestD = d;
                bestX = cx;
                bestZ = cz;
                bestY = ay + (ys[i] - ay) * t;
                bestSegment = i;
            }
        }

        // Then walk forward from it until the distance runs out.
        float fromX = bestX, fromZ = bestZ, fromY = bestY;
        float left = Math.Max(0f, ahead);
        for (int i = bestSegment; i < count; i++)
        {
            float dx = xs[i] - fromX, dz = zs[i] - fromZ;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Zero-length legs are passed over at no cost rather than divided by. Ahead 3 m, with
            // 1 m to the next waypoint and a 4 m leg after it, lands 2 m into that leg.
            if (d >= left && d > 1e-6f)
            {
                x = fromX + dx / d * left;
                z = fromZ + dz / d * left;
                // and the height along that segment.
                y = fromY + (ys[i] - fromY) / d * left;
                return;
            }
            left -= d;
            fromX = xs[i];
            fromZ = zs[i];
            fromY = ys[i];
        }
        x = xs[count - 1];
        z = zs[count - 1];
        y = ys[count - 1];
    }
}
