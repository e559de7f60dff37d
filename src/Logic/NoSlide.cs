namespace KelvinFights.Logic
{
    /// <summary>How to correct a body's root for one frame so its feet stay planted.</summary>
    public static class NoSlide
    {
        /// <summary>
        /// The shift to add to a body's position this frame, <c>(0, 0)</c> when neither foot is
        /// down. A foot is down when it is low now and was low last frame.
        /// </summary>
        public static void Correction(FootSample left, FootSample right, float dt,
            float toleranceMps, float swingMps, out float dx, out float dz)
        {
            // A non-positive time step gives no correction.
            dx = dz = 0;
            if (dt <= 0) return;
            // A foot supports the body only when it was low in both frames and moved less than
            // swingMps times dt, in the world or in the pose.
            bool landL = Supports(left, dt, swingMps), landR = Supports(right, dt, swingMps);
            if (!landL && !landR) return;
            // With both feet down, the one that drifted less anchors the body, and a tie picks the
            // left.
            var chosen = !landR || (landL && Len(left.WorldDx, left.WorldDz)
                <= Len(right.WorldDx, right.WorldDz)) ? left : right;
            float drift = Len(chosen.WorldDx, chosen.WorldDz);
            // A negative tolerance counts as 0. A drift of 0.05 m at 1 m/s and dt 0.02 leaves an
            // excess of 0.03 m, so 60% of the drift is undone.
            float excess = drift - System.Math.Max(0, toleranceMps) * dt;
            if (excess <= 0) return;                                    // within the tolerated drift
            // excess > 0 means drift > 0, so this never divides by zero.
            float scale = excess / drift;
            dx = -chosen.WorldDx * scale;
            dz = -chosen.WorldDz * scale;
        }

        /// <summary>
        /// A foot counts as grounded when it is low now and was low last frame, and its
        /// displacement in the world or in the pose is under what a swing moves it.
        /// </summary>
        private static bool Supports(FootSample f, float dt, float swingMps) =>
            f.Low && f.WasLow && System.Math.Min(Len(f.WorldDx, f.WorldDz), Len(f.PoseDx, f.PoseDz))
                < swingMps * dt;

        private static float Len(float x, float z) => (float)System.Math.Sqrt(x * x + z * z);
    }
}
