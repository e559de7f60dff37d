using System;

namespace KelvinFights.Logic
{
    // What a lowering guard reads off a motion path. Its little steps out and back show as its
    // own travel moving along where the body is going: the part lying along the travel itself,
    // and whatever direction it takes wouldn't count for a fight. The sideways ones point
    // towards the opponent already, so laying one over his attacking steps keeps them squaring
    // up the whole way.
    public static class GuardSteps
    {
        // Where the path leaves to and comes back from both ends, so splitting the travel into
        // the part along the journey and the part across it can't read that lurch as a step.
        // What the path's own anim position leaves to and comes back for, so measuring its
        // travel reads the real step rather than that lurch. Fills `along` with how far along
        // that journey it has gone at `along.Length` even spots, progress non-decreasing from
        // 0 to 1; `share` is its own size there. False for a motion the game rides in place.
        public static bool Measure(MoveBank.Move move, float[] along, out float dirX, out float dirZ, out float share)
        {
            // Zeroed first, so every false return leaves all outputs at 0.
            dirX = dirZ = share = 0f;
            if (move == null || !move.Travels || move.Duration <= 0f || along == null || along.Length < 2) return false;
            MoveBank.SampleTravel(move, move.Duration, out float endDx, out float endDz);
            share = (float)Math.Sqrt(endDx * endDx + endDz * endDz);
            // No net travel between start and end counts as riding in place.
            if (share <= 0f) return false;
            dirX = endDx / share;
            dirZ = endDz / share;
            int last = along.Length - 1;
            along[0] = 0f;
            // The first and last spots are pinned to 0 and 1; only the inner ones are sampled.
            for (int i = 1; i < last; i++)
            {
                // Evenly spaced in time: five spots sample at quarters of the duration.
                MoveBank.SampleTravel(move, move.Duration * i / last, out float tx, out float tz);
                // Projected onto the net direction, capped at 1, and never below the previous
                // spot, so a step back reads as standing still.
                along[i] = Math.Max(along[i - 1], Math.Min(1f, (tx * dirX + tz * dirZ) / share));
            }
            along[last] = 1f;
            return true;
        }

        // The file whose little steps go the way of the opponent, for the way the body is meant
        // to be turned: the one nearest pointing along it, so the character's own curves in
        // between it and its neighbours decide the rest. Assumes 0 to 1.
        public static int Nearest(float[] dirX, float[] dirZ, int count, float headingX, float headingZ)
        {
            // -1 when count is 0.
            int best = -1;
            float along = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                float a = dirX[i] * headingX + dirZ[i] * headingZ;
                // Strictly greater, so among equal alignments the first index wins.
                if (a > along) { along = a; best = i; }
            }
            return best;
        }

        // Whether lowering shows the path's own travel at all: only while the body's speed is no
        // faster than the path clocks one journey (cycleMeters over cycleSeconds) at `upTo` of
        // its normal pace. A path may ride in place (cycleMeters <= 0).
        public static bool Shows(float speed, float cycleMeters, float cycleSeconds, float upTo)
            => upTo > 0f && cycleSeconds > 0f && cycleMeters > 0f
               && speed <= upTo * cycleMeters / cycleSeconds;
    }
}
