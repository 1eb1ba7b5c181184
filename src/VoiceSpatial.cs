using System;

/// <summary>
/// Left and right gains for a voice heard from the camera: louder near, quieter far, and panned
/// toward the side the speaker stands on. side runs from -1 (fully left) to 1 (fully right); the
/// caller measures it along the camera's right vector (cos h, sin h), so positive is right.
/// </summary>
internal static class VoiceSpatial
{
    // Full level within 2 m, fading linearly to silence at 40 m.
    private const float Near = 2f;
    private const float Far = 40f;
    // The ear away from the speaker keeps 40% of the level at the full side.
    private const float PanDepth = 0.6f;

    internal static void Gains(float distance, float side, out float left, out float right)
    {
        float level = distance <= Near ? 1f : Math.Max(0f, Math.Min(1f, (Far - distance) / (Far - Near)));
        if (float.IsNaN(level)) level = 0f;
        if (float.IsNaN(side)) side = 0f;
        side = Math.Max(-1f, Math.Min(1f, side));
        // Equal gains at side 0; only the far ear is turned down.
        left = level * (1f - PanDepth * Math.Max(0f, side));
        right = level * (1f - PanDepth * Math.Max(0f, -side));
    }
}
