using System;

/// <summary>
/// Placement of the rider on the board during poses driven by time.
/// </summary>
internal static class SurfPosePlacement
{
    /// <summary>
    /// Extra height (m) of the rider through the pop-up, progress 0..1: 0 at both ends (prone on
    /// the deck, then the ride pose takes over), rising to 0.08 m at the middle of the jump.
    /// </summary>
    internal static float PopupLift(float progress)
    {
        if (float.IsNaN(progress) || progress <= 0f || progress >= 1f) return 0f;
        return 0.08f * (float)Math.Pow(Math.Sin(Math.PI * progress), 2);
    }
}
