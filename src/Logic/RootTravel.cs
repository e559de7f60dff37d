namespace KelvinFights.Logic;

using System;

/// <summary>Where a strike frame's root travel goes.</summary>
public static class RootTravel
{
    /// <summary>One strike frame's root travel. For the host the root moves by the frame's full motion less what is left with the
    /// swing's share withheld. For a guest the root stays and the hips are offset toward where the swing holds them — start plus
    /// full motion, relative to the root — capped at <paramref name="maxGap"/> when that is not negative and weighted by
    /// <paramref name="w"/>; <paramref name="gap"/> is the uncapped distance.</summary>
    public static void Frame(bool guest, float fullX, float fullZ, float doneX, float doneZ,
        float startX, float startZ, float rootX, float rootZ, float w, float maxGap,
        out float rootDx, out float rootDz, out float hipsX, out float hipsZ, out float gap)
    {
        // Everything starts at zero, so the host leaves the hips and gap untouched and a guest
        // never moves the root.
        rootDx = rootDz = hipsX = hipsZ = gap = 0f;
        if (!guest)
        {
            // Full 1.0 and done 0.3 move the root 0.7.
            rootDx = fullX - doneX;
            rootDz = fullZ - doneZ;
            return;
        }

        float gapX = startX + fullX - rootX, gapZ = startZ + fullZ - rootZ;
        gap = (float)Math.Sqrt(gapX * gapX + gapZ * gapZ);
        // A negative maxGap means no cap. A gap of 0.5 with maxGap 0.2 scales by 0.4.
        float clamp = maxGap >= 0 && gap > maxGap ? maxGap / gap : 1f;
        hipsX = gapX * clamp * w;
        hipsZ = gapZ * clamp * w;
    }
}
