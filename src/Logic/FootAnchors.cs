using System;

namespace KelvinFights.Logic
{
    // Where one Kelvin's feet are: each foot owns a ground point and a height above it, and the
    // foot is moved every frame along whatever makes it still. An anim path may replay a foot's
    // step, hold it still, lift it, or drive it free; a foot with nothing behind it keeps the spot
    // it ended on and is glued there. Placing the bodies themselves is the host's job: this class
    // gives back where each foot stands, and is handed the hips' own ideas about where they are.
    public sealed partial class FootAnchors
    {
        /// <summary>
        /// Indices into every two-slot array below.
        /// </summary>
        public const int Left = 0, Right = 1;
        const float FixedStep = 1f / 120f;      // the physics rate everything here is knotted to
        /// <summary>
        /// A squared length: 0.001 is roughly 3.2 cm.
        /// </summary>
        const float MovingSquared = 0.001f;
        const float SlowestRate = 0.1f;         // under this, a stepping foot is already held still

        /// <summary>
        /// Restart clears this; LetGo answers false until it is set again.
        /// </summary>
        public bool Started { get; private set; }
        public int Steps;     // steps shown since, for the watch
        public int Hurried;   // of them at more than normal speed, against the reel's clock
        public FootMode Mode(int foot) => _mode[foot];

        // One fight is one life for these anchors: every anim load and every teleport empties
        // this, so no position or handover survives the fight it was taken in.
        public void Restart() => Started = false;

        // Two-ray contact: a foot below its own lowest height, with one foot-length of headroom
        // for the shoe and the running-shoe two legs lose in a step, is on the ground. The ray
        // that ended its step chose the lowest this player has gone in it, so no single fixed
        // offset serves both a carve step two feet's thickness above the boot and a run-stance
        // step one shoe thick above the toe. Nothing to hold it against is standing, however low.
        public static bool Down(float height, float lowest, float standing, float lockHeight)
        {
            // A zero or negative lock height never counts as on the ground.
            if (lockHeight <= 0f) return false;
            // NaN standing means no standing reference, so only the lowest height is used.
            // Otherwise the cut rises to half a lock height under standing: lowest 0, standing 1,
            // lock 0.2 gives cut 0.9.
            float cut = float.IsNaN(standing) ? lowest : Math.Max(lowest, standing - lockHeight * 0.5f);
            // Strictly below, so with the numbers above a foot at exactly 1.1 is not down.
            return height < cut + lockHeight;
        }

        // How far below its own foot a Kelvin's pivot must hang before its feet touch the ground
        // when that foot reaches `flat` over it: a leg cannot stretch past its own length, so the
        // part of it that reaches is the hypotenuse `reach` of a right triangle with `flat` down
        // the ground, and what is left over is the height of the pivot above the foot. `flat` is
        // the distance over the ground only: a foot newly planted above the host's already sets
        // the pivot only above the point the two stand over, never above the point to plant
        // beside (no HipsDrop fill-in for a body standing on a held-down one).
        public static float HipsDrop(float flat, float below, float reach)
        {
            // A flat reach beyond the leg clamps the hang to 0. Reach 1 and flat 0.6 hang 0.8, so
            // 1 below drops the hips 0.2.
            float hangs = (float)Math.Sqrt(Math.Max(0f, reach * reach - flat * flat));
            return Math.Max(0f, below - hangs);
        }

        // Whether either foot is still free this frame, stepping without moving anything, so the
        // caller can gate work and speech on the answer before placing feet.
        public bool LetGo(float lx, float lz, float rx, float rz,
                          float dt, in AnchorLaw law)
        {
            // Before any start, neither foot counts as free.
            if (!Started) return false;
            Step(lx, lz, false, rx, rz, false, 0f, 0f, dt, in law, false);
            // A foot is free while its share is under 1.
            return _free[Left] < 1f || _free[Right] < 1f;
        }

        /// <summary>
        /// Squared lengths, so no square root is taken; compare them only against squared
        /// thresholds.
        /// </summary>
        float Off2(int i) { float a = _toX[i] - _oldX[i], b = _toZ[i] - _oldZ[i]; return a * a + b * b; }
        float Pose2(int i) { float a = _poseX[i] - _oldX[i], b = _poseZ[i] - _oldZ[i]; return a * a + b * b; }

        /// <summary>
        /// Every array holds one slot per foot, indexed by Left and Right.
        /// </summary>
        readonly float[] _oldX = new float[2], _oldZ = new float[2], _toX = new float[2], _toZ = new float[2];
        readonly float[] _poseX = new float[2], _poseZ = new float[2], _progress = new float[2];
        readonly float[] _free = new float[2];
        readonly FootMode[] _mode = new FootMode[2];
        public readonly float[] X = new float[2], Z = new float[2], Lift = new float[2];
    }
}
