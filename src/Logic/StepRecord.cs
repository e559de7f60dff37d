using System.Globalization;
using System.Text;

namespace KelvinFights.Logic;

/// <summary>
/// The ring of frames the step machine keeps per creature, and its dump as tab-separated rows.
/// </summary>
public static class StepRecord
{
    /// <summary>Frames kept per creature: 600 frames is 10 seconds at 60 Hz.</summary>
    public const int Size = 600;

    /// <summary>The columns the dump's rows carry.</summary>
    public const string Header = "who\tframe\ts\tasked\tspeed\twhy\tcorner\tloop\tstep\tmover\tmover_y\tother\tother_y\theight\trefused\tfell_back";

    /// <summary>Store one frame at its place in the ring: index modulo the ring's length, so the caller keeps only how many were seen.
    /// A missing or empty ring or a negative index is ignored.</summary>
    public static void Add(Frame[] ring, int index, Frame frame)
    {
        // A missing or empty ring, or a negative index, is ignored.
        if (ring == null || ring.Length == 0 || index < 0) return;

        // The ring overwrites its oldest slot. With 600 slots, frame 605 lands in slot 5.
        ring[index % ring.Length] = frame;
    }

    /// <summary>The ring's kept frames, oldest first, as tab-separated rows in the <see cref="Header"/>'s column order, numbers at
    /// three decimals.</summary>
    public static string Format(string who, Frame[] ring, int count, Func<int, string>? loopName)
    {
        var text = new StringBuilder();
        if (ring == null || ring.Length == 0 || count <= 0) return "";

        int kept = Math.Min(count, ring.Length);

        // Only the last `kept` frames survive, and i is the absolute frame number written to the
        // frame column. With count 650, i runs 50..649, reading slots 50..599 and then 0..49.
        for (int i = count - kept; i < count; i++)
        {
            var frame = ring[i % ring.Length];

            // The column order must match Header exactly. A negative loop prints as "-".
            text.Append(who).Append('\t').Append(i).Append('\t')
                .Append(N(frame.Seconds)).Append('\t').Append(N(frame.Asked)).Append('\t').Append(N(frame.Speed)).Append('\t')
                .Append(frame.Why ?? "").Append('\t').Append(frame.Corner).Append('\t')
                .Append(frame.Loop < 0 ? "-" : loopName != null ? loopName(frame.Loop) : frame.Loop.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(N(frame.Step)).Append('\t').Append(N(frame.Mover)).Append('\t').Append(N(frame.MoverY)).Append('\t')
                .Append(N(frame.Other)).Append('\t').Append(N(frame.OtherY)).Append('\t').Append(N(frame.Height)).Append('\t')
                .Append(frame.Refused ? 1 : 0).Append('\t').Append(frame.FellBack ? 1 : 0)
                .Append('\n');
        }

        return text.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark on any locale, so the tab-separated rows
    /// stay parseable.
    /// </summary>
    static string N(float v) => v.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>One frame: the time, the asked and eased speeds, why the step was held, the corner, the loop the walk blended to,
    /// the step, the mover's and the other body's positions, the height, and whether the step was refused or fell back.</summary>
    public struct Frame
    {
        public float Seconds;
        public float Asked;
        public float Speed;
        public string? Why;
        public int Corner;
        public int Loop;
        public float Step;
        public float Mover;
        public float MoverY;
        public float Other;
        public float OtherY;
        public float Height;
        public bool Refused;
        public bool FellBack;
    }
}
