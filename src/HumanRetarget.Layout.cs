using System;
using System.Runtime.InteropServices;

namespace KelvinFights;

/// <summary>
/// The layout half of Kelvin's human body: what the unboxed HumanDescription must look like
/// before Unity's internal avatar builder is handed a pointer to it.
/// </summary>
internal static partial class HumanRetarget
{
    /// <summary>
    /// Byte offset of the human bone array in the unboxed HumanDescription: its first field.
    /// </summary>
    private const int HumanAt = 0;
    /// <summary>
    /// Byte offset of the skeleton array: right after the human array's pointer (8 bytes, the
    /// game is 64-bit).
    /// </summary>
    private const int SkeletonAt = 8;

    /// <summary>
    /// Whether the unboxed description holds the human and skeleton arrays where the internal
    /// call reads them. The call has no way to tell a misplaced array, so a description laid
    /// out any other way is never handed to it.
    /// </summary>
    private static bool LaidOut(IntPtr description, IntPtr human, IntPtr skeleton)
        => Marshal.ReadIntPtr(description, HumanAt) == human && Marshal.ReadIntPtr(description, SkeletonAt) == skeleton;
}
