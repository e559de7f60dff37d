using System;

namespace KelvinFights.Logic
{
    public enum FightStep { Idle, Approach, Strike, Wait }

    // Pure arithmetic for one fighter's turn, so the rules the sim test holds are whatever
    // KelvinFightComponent runs.
    public static class FightPlan
    {
        // What one fighter does this frame: strike on the beat, measured from the swing it just
        // threw while it is in reach, close in while the other is out of reach, and keep guard
        // when the gap is too close to fight and too far to need in.
        public static FightStep Next(float? distance, float engageRange, float strikeReach, bool striking, float now, float readyAt,
            bool targetDown = false)
        {
            // A Kelvin is only covered while it is up: strike only at a body that is standing.
            if (striking) return FightStep.Wait;
            // Striking is checked first, so a swing in progress is never cut short. No target, or
            // one beyond engage range, means idle.
            if (distance == null || distance > engageRange) return FightStep.Idle;
            // Between strike reach and engage range the fighter closes in, even on a downed
            // target.
            if (distance > strikeReach) return FightStep.Approach;
            // Written as !(now >= readyAt) so a NaN in either clock waits instead of striking.
            if (!(now >= readyAt) || targetDown) return FightStep.Wait;
            return FightStep.Strike;
        }

        // How far a swing still has to cover over contact: a run swing stops short by the run's
        // own margin, and reaching back for fists is what makes its blows land.
        public static float Overlap(float distance, float contact) => Math.Max(0f, contact - distance);

        // A body standing, not going down: its head at or above a share of its own standing
        // head. A framework-free body overrides the game's upright pose, so the game's own
        // answer to "standing" cannot be this fight's answer.
        public static bool Upright(float head, float standingHead, float share) => head >= standingHead * share;

        // Whether fighting the other body is worth giving up the gap to; counting down the seconds
        // of a sparring match is worth nothing, closing one is. While the current one is up only a
        // standing body carrying it by more than the margin counts, and finishing what you are
        // closing to is never swapped away by a tied count. The first against a whole room would
        // be no target at all for as long as it stood, and the nearest would never join the fight
        // while the first hit has been stopped short.
        public static bool SwitchTarget(float? currentDistance, float nearestDistance, float switchMeters,
            bool currentDown = false, bool nearestDown = false)
        {
            // With no current target, any nearest one is taken.
            if (currentDistance == null) return true;
            // If exactly one of the two is down, switch only when it is the current one.
            if (currentDown != nearestDown) return currentDown;
            // Strictly closer by more than the margin: current 5 m, margin 1 m, nearest must be
            // under 4 m. A tie keeps the current.
            return nearestDistance < currentDistance.Value - switchMeters;
        }

        // The same handoff, for when the gap is won instead of counted off: a strike that ends
        // where the other Kelvin still is has gone to sleep, so it is no fight until it has
        // moved on.
        public static bool Stalled(float movedMeters, float minProgress) => movedMeters < minProgress;

        // Where a swing becomes a run reaching: the bank's first hit window ends at this player,
        // so a run reaches past it when it has to, and only far enough for its own stop rake to
        // stop short.
        public static float StrikeFrom(float strikeMax, float lunge, float margin, float strikeFrom, float runStop)
            => Math.Max(Math.Min(strikeMax - margin, strikeFrom + lunge), runStop + 0.1f);

        // How far to close back to stand at this player in, short of where it was struck.
        public static float StepIn(float distance, float stopAt, float maxStep)
            => Math.Max(0f, Math.Min(distance - stopAt, maxStep));

        // What one punch leaves of a body worth what has been taken off it: the next blow comes
        // from a full one, and a body driven to its feet is never left below its recovery share.
        public static float HealthAfter(float health, float mult, float full, float floor, bool down)
            => Math.Min(full, down ? health : Math.Max(health / mult, Math.Min(full, floor)));
        /// <summary>
        /// Undoes the multiplier, capped at full: health 50, mult 2 gives 25; health 200, mult 2, full 80
        /// gives 80.
        /// </summary>
        public static float SavedHealth(float health, float mult, float full) => Math.Min(full, health / mult);
    }
}
