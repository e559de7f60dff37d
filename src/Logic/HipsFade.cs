using System;

namespace KelvinFights.Logic
{
    // How far a Kelvin's own pelvis is from where its picture has been asked to stand, for the
    // run's way in and out: moving, the hips follow the feet the way any other body does; at a
    // stand they fade from where the run left them to the exact framed point, over the same span
    // the body's own speed runs over. PURE, because the level it wants depends on that speed,
    // and a body whose speed falls back under the run's own speed leaves no point of the game's
    // own to reset against.
    public static class HipsFade
    {
        // The distance over ground the pelvis should stand at, from how far it USED to stand
        // (`before`), the distance over ground the clamp asked for back when the body stopped
        // (`askedAtChange`), how far that ask has been pushed along since (`asked`), and the same
        // share of a metre the body's own speed has fallen to since. At full speed this is just
        // `asked`, so a body moving from her own clip is untouched; standing still it has glided
        // from `before` to `asked`. It is always held between the two, so the correction only
        // ever closes a gap left behind and is never pushed back past what it set out to fix.
        public static float Shown(float before, float askedAtChange, float asked, float share)
            => Math.Clamp(asked + (before - askedAtChange) * share,
                Math.Min(before, asked), Math.Max(before, asked));
    }
}
