using System;

namespace KelvinFights.Logic
{
    // The floor under a body's feet, kept by hand rather than by the rig: how much
    // to raise it by, the highest height kept, and how far to lower it.
    public static class FeetFloor
    {
        /// <summary>
        /// A negative tolerance turns this off, as it does in Drop. With standing 0.1, tolerance
        /// 0.02 and lowest foot 0.05, the floor is raised by 0.03.
        /// </summary>
        public static float Raise(float lowestFoot, float footStanding, float tolerance) =>
            tolerance < 0f ? 0f : Math.Max(0f, footStanding - tolerance - lowestFoot);

        // A height seen is kept only above the one already kept, so it is never
        // rewritten lower again.
        public static bool Higher(float seen, float kept) => seen > kept;

        // How far above the standing rest, past the tolerance and the allowed air,
        // the lowest foot sits: that much it is lowered by.
        public static float Drop(float lowestFoot, float footStanding, float tolerance, float air) =>
            tolerance < 0f ? 0f : Math.Max(0f, lowestFoot - footStanding - tolerance - Math.Max(0f, air));

        // On the floor when the foot is within twice the tolerance of it.
        public static bool OnGround(float foot, float tolerance) => Math.Abs(foot) <= 2f * Math.Max(0f, tolerance);
    }
}
