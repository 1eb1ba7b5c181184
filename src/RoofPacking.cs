using System;

/// <summary>
/// Packing boards on a car roof or truck bed, and cycling a Left/Right selection.
/// </summary>
internal static class RoofPacking
{
    // A gap left under a board resting on a roof, in metres.
    private const float Clearance = 0.02f;

    /// <summary>
    /// Wraps index into 0..count-1, negatives included (-1 gives count-1).
    /// </summary>
    internal static int Wrap(int index, int count)
    {
        int wrapped = index % count;
        return wrapped < 0 ? wrapped + count : wrapped;
    }

    /// <summary>
    /// True when boards centred at x and otherX, with those widths, do not overlap (touching is
    /// allowed).
    /// </summary>
    internal static bool Separate(float x, float width, float otherX, float otherWidth)
    {
        return Math.Abs(x - otherX) >= (width + otherWidth) * 0.5f;
    }

    /// <summary>
    /// The attach offset Z of a board flipped 180 degrees about Y: the flip turns its top extent
    /// downward, so its origin sits modelTop above the surface, plus a 2 cm gap.
    /// </summary>
    internal static float Height(float surface, float modelTop)
    {
        return surface + modelTop + Clearance;
    }
}
