using System;

namespace KelvinFights.Logic
{
    // Holding a victim's clock inside an animation's real world: the order the strike clip
    // landed, must still see it land (never outside its playing clip, so its own events fire,
    // and never with one still to come); decide when to lift that clamp so the victim's own
    // clocked fall finishes sharp instead of frozen.
    public static class GesturePilot
    {
        // What one frame of a strike playing does to the victim's position in that world:
        // advancing a beat behind the latest spot where its own gesture fired still happens,
        // just at `Rate` the game's own frames per second rather than 1.0, warped through the
        // gaps (see Rate), and capped unless the gesture is over or the belated spot stops
        // ahead. `evadeT` is where the latest spot where its own gesture fired sits on its own
        // playing clip (negative before any has fired), `blowIn` how long it has left to be
        // where that gesture sees the victim.
        public static float Advance(float clipT, float dt, float evadeT, float blowIn, Limits l)
            => clipT + dt * Rate(clipT, evadeT, blowIn, l);

        // How fast the strike's own clock runs against the game's own frames now: whatever
        // brings it under the belated blow by the time that blow is dealt, clamped so it never
        // freezes mid-air and never outruns the belated spot by more than the limit allows;
        // 1.0 once that spot stops ahead or its own gesture is over, when there is no gap left
        // to close.
        public static float Rate(float clipT, float evadeT, float blowIn, Limits l)
        {
            // Normal speed when no gesture has fired yet, when the clip is already at or past it,
            // or when the blow is due now.
            if (evadeT <= 0f || clipT >= evadeT || blowIn <= 0f) return 1f;
            float gap = evadeT - clipT;
            // This floor bounds lateness: covering gap at rate gap / (gap + A) takes gap + A
            // seconds, exactly A more. Gap 0.5 with A 0.5 gives rate 0.5.
            float floor = Math.Max(l.WarpMin, gap / (gap + Math.Max(0f, l.AddedMaxSeconds)));
            // The ceiling is never below 1, so a WarpMax under 1 cannot slow the clip. Gap 0.5 due
            // in 0.25 s asks for 2, then clamps to WarpMax.
            return Math.Min(Math.Max(gap / blowIn, floor), Math.Max(1f, l.WarpMax));
        }

        // Speed limits, sim-tested in GesturePilotTests (all worlds at once, real frame gaps, a
        // gesture that fires the moment its clip starts, a clip that outlasts its own gesture,
        // the old clock's edges). `AddedMaxSeconds` caps how late one strike ever lands past
        // where the sender's belated pose fell, in added seconds.
        public struct Limits
        {
            /// <summary>
            /// Each frame's rate is clamped between these, with AddedMaxSeconds raising the floor.
            /// </summary>
            public float WarpMin, WarpMax, AddedMaxSeconds;
        }

        // Whether continuing this strike still meets the belated blow in the middle of its own
        // gesture: worth checking only while it can still beat the belated blow to its own
        // gesture's end (`blowIn` at most `lead` under how long it takes at the fastest it may
        // ever run), and only while its own gesture still has `window` seconds ahead of it but
        // is not already past its end; anything else is a late run that would outlive the
        // blow's own world by whole seconds, and is asked to end where it stands now.
        public static bool CanMeet(float evadeT, float blowIn, float lead, float after, float window, Limits l)
            => (blowIn < 0f || evadeT / Math.Max(1f, l.WarpMax) <= blowIn + Math.Max(0f, lead))
               && after >= window;

        // where two marched bodies of this size reach when neither stops early: pressed at
        // different times, neither may come any closer to this one than its own size allows,
        // so the one already at its limit stays put and the other is pushed back along the
        // line of departure until they are that far apart
        public static void Separate(float gap, float sum, float awayX, float awayZ,
            out float otherX, out float otherZ)
        {
            // Zero once the gap reaches the summed sizes; nothing is pulled closer.
            float pushed = Math.Max(0f, sum - gap);
            // The push is along the negative away direction, and comes out in metres only when
            // away has unit length. Sum 1 and gap 0.7 push 0.3.
            otherX = -awayX * pushed;
            otherZ = -awayZ * pushed;
        }
    }
}
