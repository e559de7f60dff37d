using System;

namespace KelvinFights.Logic
{
    /// <summary>
    /// How a limb follows the camera's aim rather than being cut to it.
    ///
    /// A limb turns onward from where it is, changing its turn rate by at
    /// most the limb's acceleration per second, so it lags the aim.
    /// </summary>
    public sealed class ShownTurn
    {
        /// <summary>
        /// s holds the shown direction U, its turn rate W in rad/s and the last target T. The
        /// target comes in through tx, ty, tz and the shown unit direction goes out through them.
        /// </summary>
        public void Step(Seg s, float dt, ref float tx, ref float ty, ref float tz, float accel)
        {
            float tl = Len(tx, ty, tz);
            // A zero target or zero time leaves the target as given, unnormalized.
            if (tl < 1e-6f || dt <= 0f) return;
            tx /= tl; ty /= tl; tz /= tl;

            // Before there is anything to carry the line is put where it
            // points, and so it is after a large jump or a new line.
            if (!s.Has || Angle(s.Tx, s.Ty, s.Tz, tx, ty, tz) > SnapRadians)
            {
                s.Has = true;
                s.Ux = s.Tx = tx; s.Uy = s.Ty = ty; s.Uz = s.Tz = tz;
                s.Wx = s.Wy = s.Wz = 0f;
                return;
            }

            // Where the target has gone since last frame, as a turn rate.
            Turn(s.Tx, s.Ty, s.Tz, tx, ty, tz, 1f / dt, out float wx, out float wy, out float wz);
            s.Tx = tx; s.Ty = ty; s.Tz = tz;

            // The arc the limb still has to go to reach the writer's aim, and
            // the rate to ease onto it.
            float al = Angle(s.Ux, s.Uy, s.Uz, tx, ty, tz);
            // The rate is capped so the acceleration can still stop within the arc left. E.g. arc
            // 0.5 rad, accel 174.5 rad/s²: sqrt(2 * 174.5 * 0.5) = 13.2, against 0.5 / 0.06 =
            // 8.33, so 8.33 rad/s.
            float ease = al > 1e-5f ? Math.Min(al / CatchSeconds, (float)Math.Sqrt(2f * accel * al)) : 0f;
            // Scale ease / al turns the arc vector into a rate of length ease.
            Turn(s.Ux, s.Uy, s.Uz, tx, ty, tz, al > 1e-5f ? ease / al : 0f, out float sx, out float sy, out float sz);

            // Carry the limb's own velocity, changing it at no more than the
            // acceleration a frame.
            float dwx = wx + sx - s.Wx, dwy = wy + sy - s.Wy, dwz = wz + sz - s.Wz;
            // At 174.5 rad/s² and dt 1/60, the rate changes by at most 2.91 rad/s a frame.
            float dwm = Len(dwx, dwy, dwz), mx = accel * dt;
            if (dwm > mx) { dwx *= mx / dwm; dwy *= mx / dwm; dwz *= mx / dwm; }
            s.Wx += dwx; s.Wy += dwy; s.Wz += dwz;

            // Carried along with that velocity.
            Rotate(ref s.Ux, ref s.Uy, ref s.Uz, s.Wx * dt, s.Wy * dt, s.Wz * dt);

            // Where the limb is now more than MaxLagRadians short of the aim
            // it is pulled up to that lag.
            float rest = Angle(s.Ux, s.Uy, s.Uz, tx, ty, tz);
            // MaxLagRadians (3) and SnapRadians (3.1) both lie just under pi, so only a
            // near-reversal is capped or snapped.
            if (al > 1e-5f && rest > MaxLagRadians)
                Slerp(tx, ty, tz, s.Ux, s.Uy, s.Uz, MaxLagRadians / rest, out s.Ux, out s.Uy, out s.Uz);

            tx = s.Ux; ty = s.Uy; tz = s.Uz;
        }

        /// <summary>The rotation needed to point (ax,ay,az) onto the direction
        /// (bx,by,bz), scaled by scale, as an axis times an angle. Zero when
        /// the two already agree or lie the full way apart (no single short
        /// arc).</summary>
        private static void Turn(float ax, float ay, float az, float bx, float by, float bz, float scale,
            out float x, out float y, out float z)
        {
            float cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
            float cl = Len(cx, cy, cz);
            // Parallel and opposed directions both give no turn.
            if (cl < 1e-9f) { x = y = z = 0f; return; }
            float angle = (float)Math.Atan2(cl, ax * bx + ay * by + az * bz);
            float k = angle / cl * scale;
            x = cx * k; y = cy * k; z = cz * k;
        }

        /// <summary>Turn (vx,vy,vz) about the axis (rx,ry,rz) by its own
        /// length, in radians.</summary>
        private static void Rotate(ref float vx, ref float vy, ref float vz,
            float rx, float ry, float rz)
        {
            float angle = Len(rx, ry, rz);
            if (angle < 1e-9f) return;
            float ax = rx / angle, ay = ry / angle, az = rz / angle;
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            float d = ax * vx + ay * vy + az * vz;
            // Rodrigues' rotation, renormalized so a unit vector stays unit over many frames.
            float rxv = vx * c + (ay * vz - az * vy) * s + ax * d * (1f - c);
            float ryv = vy * c + (az * vx - ax * vz) * s + ay * d * (1f - c);
            float rzv = vz * c + (ax * vy - ay * vx) * s + az * d * (1f - c);
            float l = Len(rxv, ryv, rzv);
            vx = rxv / l; vy = ryv / l; vz = rzv / l;
        }

        /// <summary>Turn (ax,ay,az) toward (bx,by,bz) by t (0 to 1) of the
        /// short way round, along the great arc between them.</summary>
        private static void Slerp(float ax, float ay, float az, float bx, float by, float bz, float t,
            out float x, out float y, out float z)
        {
            Turn(ax, ay, az, bx, by, bz, t, out float rx, out float ry, out float rz);
            x = ax; y = ay; z = az;
            Rotate(ref x, ref y, ref z, rx, ry, rz);
        }

        private static float Angle(float ax, float ay, float az, float bx, float by, float bz)
        {
            float cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
            return (float)Math.Atan2(Len(cx, cy, cz), ax * bx + ay * by + az * bz);
        }

        private static float Len(float x, float y, float z)
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>How long a limb takes to ease the remaining angle off.</summary>
        public float CatchSeconds = 0.06f;

        /// <summary>How far the limb may lag behind the aim.</summary>
        public float MaxLagRadians = 3f;

        /// <summary>A retarget this far from the last aim is taken at once
        /// rather than chased.</summary>
        public float SnapRadians = 3.1f;

        /// <summary>
        /// Degrees per second squared for each bone name. Any other name gives 0, and that bone is
        /// not lagged.
        /// </summary>
        public static float CaptureAccelDegrees(string segment)
        {
            switch (segment)
            {
                case "Spine": return 10000f;
                case "Spine1": return 5730f;
                case "Spine2": return 8000f;
                case "Neck": return 6670f;
                case "Neck1": return 9600f;
                case "Head": return 9930f;
                case "LeftShoulder": return 7000f;
                case "LeftArm": return 12870f;
                case "LeftForeArm": return 21130f;
                case "LeftHand": return 24670f;
                case "RightShoulder": return 8270f;
                case "RightArm": return 15070f;
                case "RightForeArm": return 22670f;
                case "RightHand": return 24730f;
                case "LeftUpLeg": return 8930f;
                case "LeftLeg": return 20800f;
                case "LeftFoot": return 27470f;
                case "LeftToeBase": return 42330f;
                case "RightUpLeg": return 8600f;
                case "RightLeg": return 23670f;
                case "RightFoot": return 33530f;
                case "RightToeBase": return 40200f;
                default: return 0f;
            }
        }

        public sealed class Seg
        {
            public bool Has;
            public float Ux, Uy, Uz;
            public float Wx, Wy, Wz;
            public float Tx, Ty, Tz;
        }
    }
}
