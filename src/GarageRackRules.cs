using System;

/// <summary>
/// Which wall near the character's home takes the board rack, and which of the accepted walls is
/// best. Higher scores are better.
/// </summary>
internal static class GarageRackRules
{
    /// <summary>
    /// A wall is accepted when its path is clear, it is at most 8 m of travel from the anchor,
    /// its floor is within 0.5 m of the anchor's height, and at least 1 m of the way to it is
    /// roofed.
    /// </summary>
    internal static bool Accept(float travel, float rise, float headroom, bool clear)
    {
        return clear && travel <= 8f && Math.Abs(rise) <= 0.5f && headroom >= 1f;
    }

    /// <summary>
    /// More roofed run is better, counted up to 4 m (a wall roofed that far is ideal); each metre
    /// of travel costs half a metre of headroom.
    /// </summary>
    internal static float Score(float headroom, float travel)
    {
        return Math.Min(headroom, 4f) - travel * 0.5f;
    }
}
