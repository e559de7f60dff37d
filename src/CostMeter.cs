using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;
using BelneTro.SotfCommon;

namespace KelvinFights;

/// <summary>
///     What the monkeying costs, opt-in: per-part Stopwatch ticks accumulated while a fight is on and
///     logged as an average per rendered frame. The same machinery measures any later change against this baseline.
/// </summary>
internal static class CostMeter
{
    internal enum Part { Fight, Moves, Guests }

    /// <summary>
    /// Indexed by (int)Part, so the length must match the enum's three members: Fight 0, Moves 1,
    /// Guests 2.
    /// </summary>
    private static readonly long[] Ticks = new long[3];
    private static readonly long[] Worst = new long[3];
    private static int _frames, _lastFrame = -1, _mostFighting, _mostMoves;
    private static bool _measuring; // one trailing summary lands after the piece's last frame
    private static float _nextLog;

    /// <summary>
    /// Zero means "not measuring". Stop drops such calls, so with full logging off the meter costs
    /// only one flag check.
    /// </summary>
    internal static long Start() => ModLog.Full ? Stopwatch.GetTimestamp() : 0;

    internal static void Stop(Part part, long started)
    {
        if (started == 0) return;
        long elapsed = Stopwatch.GetTimestamp() - started;
        int engaged = FightDriver.EngagedCount;
        int playing = MovePlayer.PlayingCount;
        bool active = engaged > 0 || playing > 0;
        // After a fight is seen, _measuring keeps counting the quiet calls that follow it until
        // the summary is written.
        if (!active && !_measuring) return; // only a fight's frames are measured
        _measuring = true;
        if (engaged > _mostFighting) _mostFighting = engaged;
        if (playing > _mostMoves) _mostMoves = playing;
        int index = (int)part;
        Ticks[index] += elapsed;
        if (elapsed > Worst[index]) Worst[index] = elapsed;
        // Several parts stop in the same frame but the frame is counted once, so the averages are
        // per rendered frame.
        if (Time.frameCount != _lastFrame)
        {
            _lastFrame = Time.frameCount;
            ++_frames;
        }

        if (active || Time.time < _nextLog) return; // the trend line shouts on its own cadence

        _nextLog = Time.time + Plugin.CostLogSeconds.Value;
        // At a frequency of 10,000,000 ticks per second, one tick is 0.0001 ms.
        double msPerTick = 1000.0 / Stopwatch.Frequency;
        if (ModLog.Full)
            ModLog.Trace(
                $"Cost of the fight(s) just over, {_frames} frames: fight {Ticks[(int)Part.Fight] * msPerTick / _frames:0.000} ms/frame (worst {Worst[(int)Part.Fight] * msPerTick:0.00}), " +
                $"moves {Ticks[(int)Part.Moves] * msPerTick / _frames:0.000} (worst {Worst[(int)Part.Moves] * msPerTick:0.00}), guests {Ticks[(int)Part.Guests] * msPerTick / _frames:0.000} (worst {Worst[(int)Part.Guests] * msPerTick:0.00}); " +
                $"up to {_mostFighting} of {Kelvins.Count} Kelvin(s) fighting and {_mostMoves} move(s) playing at once");
        // one overlap (or the gap before the next piece) spans at most one summary
        for (int i = 0; i < Ticks.Length; i++)
        {
            Ticks[i] = 0;
            Worst[i] = 0;
        }

        _mostFighting = _mostMoves = _frames = 0;
        _measuring = false;
    }
}
