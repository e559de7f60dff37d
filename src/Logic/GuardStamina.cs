using System;

namespace KelvinFights.Logic
{
    // The brawler's own stamina bar: one blow is weighed as a share of the whole,
    // and a bar that is already broken takes no more.
    public sealed class GuardStamina
    {
        public float Value { get; private set; } = 1f;   // full
        public float BrokenUntil { get; private set; } = -1f; // never set: the bar is not broken

        public bool Up(float now) => now >= BrokenUntil;

        // True exactly once, on the spend that empties a bar that was up.
        public bool Spend(float cost, float now, float brokenSeconds)
        {
            if (!Up(now)) return false;
            Value -= Math.Max(0f, cost);
            // A bar at exactly zero counts as emptied.
            if (Value > 0f) return false;
            Value = 0f;
            BrokenUntil = now + Math.Max(0f, brokenSeconds);
            return true;
        }

        // A broken bar is empty until its time is done; then it is full again.
        public void Tick(float now, float dt, float perSecond)
        {
            if (!Up(now)) return;
            // The refill is whole and happens on the first tick after the break ends. Until then
            // Value stays 0, and any spend breaks it again.
            if (BrokenUntil >= 0f && Value <= 0f) { Value = 1f; BrokenUntil = -1f; return; }
            Value = Math.Min(1f, Value + Math.Max(0f, perSecond) * Math.Max(0f, dt));
        }
    }
}
