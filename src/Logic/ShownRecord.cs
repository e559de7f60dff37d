using System;

namespace KelvinFights.Logic
{
    /// <summary>
    /// Extremes over one posed run, for comparing that run against the written one.
    /// </summary>
    public sealed class ShownRecord
    {
        public int Frames;

        /// <summary>Lowest and highest hips over the run.</summary>
        public float HipsLow;
        public float HipsHigh;

        /// <summary>How far the capture lay above the writer's hips at most,
        /// and at which stage.</summary>
        public float Lowered;
        public int LoweredBy = -1;

        /// <summary>The lowest room the writer's feet took.</summary>
        public float WritersFoot;

        /// <summary>The lowest, highest room the feet really took.</summary>
        public float FootLow;
        public float FootHigh;

        public float Legs;

        public float Blow;

        public ShownRecord() { Clear(); }

        public void Clear()
        {
            Frames = 0;
            // Extremes start at the far ends so the first frame sets them. Legs counts only above
            // 1, and Blow -1 means no blow landed.
            HipsLow = float.MaxValue; HipsHigh = float.MinValue;
            Lowered = 0;
            LoweredBy = -1;
            WritersFoot = float.MaxValue;
            FootLow = float.MaxValue; FootHigh = float.MinValue;
            Legs = 1f;
            Blow = -1f;
        }

        public void Frame(float hips, float capture, float writersHips, int stage,
            float writersFoot, float footLow, float footHigh, float legs)
        {
            Frames++;
            HipsLow = Math.Min(HipsLow, hips);
            HipsHigh = Math.Max(HipsHigh, hips);
            // Only a positive capture counts, kept with the stage where it lay highest above the
            // writer's hips.
            if (capture > 0f && capture - writersHips > Lowered)
            { Lowered = capture - writersHips; LoweredBy = stage; }
            WritersFoot = Math.Min(WritersFoot, writersFoot);
            FootLow = Math.Min(FootLow, footLow);
            FootHigh = Math.Max(FootHigh, footHigh);
            Legs = Math.Max(Legs, legs);
        }

        public void Landed(float metres)
        {
            Blow = Math.Max(Blow, metres);
        }

        /// <summary>
        /// Whether this run is worse than the written one by more than step.
        /// </summary>
        public bool WorseThan(ShownRecord written, float step)
        {
            // A run under 2 frames is never worse. Against no written record, any longer run is.
            if (Frames < 2) return false;
            if (written == null) return true;
            // Lower feet and higher marks are worse. Blow is given twice the step.
            return Lowered > written.Lowered + step
                || WritersFoot < written.WritersFoot - step
                || FootLow < written.FootLow - step
                || FootHigh > written.FootHigh + step
                || Legs > written.Legs + step
                || Blow > written.Blow + 2f * step;
        }

        public void CopyTo(ShownRecord into)
        {
            into.Frames = Frames;
            into.HipsLow = HipsLow; into.HipsHigh = HipsHigh;
            into.Lowered = Lowered; into.LoweredBy = LoweredBy;
            into.WritersFoot = WritersFoot;
            into.FootLow = FootLow; into.FootHigh = FootHigh;
            into.Legs = Legs;
            into.Blow = Blow;
        }
    }
}
