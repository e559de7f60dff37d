using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// How level a shown move floats once the module has worked it.
///
/// Measures the hips and feet the spectator sees, read from the bones of the leg order CannibalSteps.Leg gives,
/// against the level the capture was cut to and the level the last change asked for, and logs a move whenever
/// it shows worse than it was last written.
/// </summary>
internal static class ShownMeter
{
    private const string LoopsName = "his own loops";
    /// <summary>
    /// The margin a move must exceed, in ShownRecord.WorseThan, before it is logged again.
    /// </summary>
    private const float WorseStep = 0.05f;

    private sealed class Meter
    {
        public object? Key;
        public string Name = "";
        public string What = "";
        public bool Move;
        public bool Mirrored;
        public readonly ShownRecord Now = new();
        /// <summary>
        /// Starts at the largest float so the first frame's leg length becomes the shortest seen.
        /// Open does not reset these, so they hold for as long as the meter lives.
        /// </summary>
        public float OwnLeft = float.MaxValue;
        public float OwnRight = float.MaxValue;
    }

    private static readonly Dictionary<nint, Meter> Of = new();
    /// <summary>
    /// Keyed by the logged name, with mirrored moves under their own name. Shared by every actor.
    /// </summary>
    private static readonly Dictionary<string, ShownRecord> Written = new();

    /// <summary>The key of his own stand and step loops.</summary>
    private static readonly object Loops = new();

    private static Meter Get(VailActor kelvin)
    {
        if (!Of.TryGetValue(kelvin.Pointer, out Meter? m))
            Of[kelvin.Pointer] = m = new Meter();
        return m;
    }

    /// <summary>The one-shot moves (the punch, the kick, the wound, the collapse, the get-up).</summary>
    internal static void Begin(VailActor kelvin, object? key, string name, string what, bool mirrored)
    {
        if (kelvin == null)
            return;
        Meter m = Get(kelvin);
        // Whatever was open is closed, and logged if worse, before the new move starts.
        Close(kelvin, m);
        Open(m, key, name, what, move: true, mirrored);
    }

    internal static void End(VailActor kelvin, object? key)
    {
        // An End whose key is not the open move's key, by reference, is ignored, so a late End
        // cannot close a newer move.
        if (kelvin != null && Of.TryGetValue(kelvin.Pointer, out Meter? m) && m.Move && m.Key == key)
            Close(kelvin, m);
    }

    /// <summary>The level where a move's body landed.</summary>
    internal static void Landed(VailActor kelvin, float metres)
    {
        if (kelvin != null && Of.TryGetValue(kelvin.Pointer, out Meter? m) && m.Move)
            m.Now.Landed(metres);
    }

    internal static void Forget(VailActor kelvin)
    {
        if (kelvin == null)
            return;
        if (Of.TryGetValue(kelvin.Pointer, out Meter? m))
        {
            Close(kelvin, m);
            // Close before removal so the last record can still be logged.
            Of.Remove(kelvin.Pointer);
        }
    }

    /// <summary>The lower of his two feet: the level the capture was cut to, against which a shown foot is measured.</summary>
    internal static float LowerFoot(Transform?[] bones)
    {
        int[]? leg = CannibalSteps.Leg();
        // Indices 2 and 5 of the leg order are the two feet. NaN means it cannot be measured.
        return leg == null || leg[2] < 0 || leg[5] < 0 || leg[5] >= bones.Length
               || bones[leg[2]] == null || bones[leg[5]] == null
            ? float.NaN
            : Math.Min(bones[leg[2]]!.position.y, bones[leg[5]]!.position.y);
    }

    /// <summary>One frame of the move under way.</summary>
    /// <param name="bones">The shown body's bones.</param>
    /// <param name="capture">The level the capture was cut to, from its own feet.</param>
    /// <param name="writersHips">The level the last change asked for.</param>
    /// <param name="stage">The stage of that change (-1 for none).</param>
    /// <param name="writersFoot">The level the writers asked for in feet: NaN where it asked for none, then the shown lowest foot is used.</param>
    internal static void Frame(VailActor kelvin, Transform?[] bones, float capture, float writersHips, int stage, float writersFoot)
    {
        // Bone 0 is read as the hips on every frame.
        if (kelvin == null || bones == null || bones[0] == null)
            return;
        Meter m = Get(kelvin);

        if (!MovePlayer.IsPlaying(kelvin, false))
        {
            if (m.Move)
                Close(kelvin, m);
            // with no move playing, the loops are measured: his own while he carries, else the step shown
            object? owner = OwnSteps.Carries(kelvin) ? Loops : CannibalSteps.StepShown(kelvin);
            // Reference comparison: a different loop or step closes the old record and opens a new
            // one.
            if (owner != m.Key)
            {
                Close(kelvin, m);
                if (owner != null)
                    Open(m, owner, owner == Loops ? LoopsName : CannibalSteps.StepName(owner),
                        owner == Loops ? "moving" : "steps", move: false, mirrored: false);
            }
            if (owner == null)
                return;
        }

        float standFoot = CannibalSteps.StandFoot(kelvin);
        int[]? leg = CannibalSteps.Leg();
        // The leg order is six bone indices, hip, knee and foot on each side. One bad index skips
        // the whole frame.
        if (float.IsNaN(standFoot) || leg == null)
            return;
        foreach (int l in leg)
            if (l < 0 || l >= bones.Length || bones[l] == null)
                return;

        float root = kelvin.transform.position.y;
        Vector3 hip = bones[leg[0]]!.position, knee = bones[leg[1]]!.position, foot = bones[leg[2]]!.position;
        Vector3 hipOpp = bones[leg[3]]!.position, kneeOpp = bones[leg[4]]!.position, footOpp = bones[leg[5]]!.position;
        float ownLen = Vector3.Distance(hip, knee) + Vector3.Distance(knee, foot);
        float oppLen = Vector3.Distance(hipOpp, kneeOpp) + Vector3.Distance(kneeOpp, footOpp);
        m.OwnLeft = Math.Min(m.OwnLeft, ownLen);
        m.OwnRight = Math.Min(m.OwnRight, oppLen);
        // how far each leg is stretched beyond the shortest seen
        float legs = Math.Max(m.OwnLeft > 0.01f ? ownLen / m.OwnLeft : 1f, m.OwnRight > 0.01f ? oppLen / m.OwnRight : 1f);

        // Example: foot at 10.30, root at 10.00 and stand foot at 0.05 gives 0.25 m.
        float capLow = Math.Min(foot.y, footOpp.y) - root - standFoot;
        float capHigh = Math.Max(foot.y, footOpp.y) - root - standFoot;
        // The writers' foot level is taken against the stand foot only, not the root.
        float writersFootLevel = float.IsNaN(writersFoot) ? capLow : writersFoot - standFoot;
        m.Now.Frame(bones[0]!.position.y - root, capture, writersHips, stage, writersFootLevel, capLow, capHigh, legs);
    }

    private static void Open(Meter m, object? key, string? name, string what, bool move, bool mirrored)
    {
        m.Now.Clear();
        m.Key = key;
        m.Name = name ?? "?";
        m.What = what;
        m.Move = move;
        m.Mirrored = mirrored;
    }

    private static void Close(VailActor kelvin, Meter m)
    {
        if (m.Key == null)
            return;
        string name = m.Mirrored ? m.Name + " (other side)" : m.Name;
        Written.TryGetValue(name, out ShownRecord? had);
        // The first time a name is seen, or whenever it shows worse by more than WorseStep, it is
        // logged and becomes the new mark.
        if (m.Now.WorseThan(had, WorseStep))
        {
            if (had == null)
                Written[name] = had = new ShownRecord();
            m.Now.CopyTo(had);
            ShownRecord n = m.Now;
            Plugin.Logger.LogInfo(
                $"{ActionLog.Who(kelvin)} shown '{m.Name}' ({m.What}{(m.Mirrored ? ", other side" : "")}) over {n.Frames} frames: " +
                $"hips {n.HipsLow:0.00}-{n.HipsHigh:0.00} m above his root, {n.Lowered:0.00} m under the capture's own height at most" +
                (n.LoweredBy >= 0 ? " (lowered most by " + PoseSmoother.StageName(n.LoweredBy) + ")" : "") +
                $", lowest foot {n.WritersFoot:0.00} m as the writers left it, {n.FootLow:0.00} m shown (highest {n.FootHigh:0.00} m), legs x{n.Legs:0.00}" +
                (n.Blow >= 0f ? $", blows {n.Blow:0.00} m from the part" : ""));
        }
        // Clears the record whether it was logged or not, so the next Open starts empty.
        m.Key = null;
        m.Move = false;
        m.Now.Clear();
    }
}
