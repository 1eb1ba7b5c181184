using System;

/// <summary>
/// The duck dive's shape over its pass fraction t (0..1 over 2300 ms): the nose dips to -24° near
/// t=.2 and lifts to +10° near t=.72; the board sinks .4 m, held from t=.35 to t=.55; speed dips
/// by half at the deepest point. All three are back to level, surface and entry speed at t=1.
/// </summary>
internal static class SurfDuckDive
{
    internal const float Depth = 0.4f;

    internal static float Pitch(float t)
    {
        float p = Clamp01(t);
        // Nose down while pushing under (t 0..0.45), nose up while resurfacing (t 0.5..0.95).
        if (p < 0.45f) return -24f * (float)Math.Pow(Math.Sin(Math.PI * p / 0.45f), 2);
        if (p < 0.5f || p > 0.95f) return 0f;
        return 10f * (float)Math.Pow(Math.Sin(Math.PI * (p - 0.5f) / 0.45f), 2);
    }

    internal static float Sink(float t)
    {
        float p = Clamp01(t);
        return Depth * (Smooth(0.05f, 0.35f, p) - Smooth(0.55f, 0.9f, p));
    }

    internal static float Speed(float entrySpeed, float t)
    {
        float entry = float.IsNaN(entrySpeed) || float.IsInfinity(entrySpeed) ? 0f : Math.Max(0f, entrySpeed);
        // The water under the wave holds the board back most when it is deepest.
        return entry * (1f - 0.5f * Sink(t) / Depth);
    }

    private static float Clamp01(float t) { return float.IsNaN(t) ? 0f : Math.Max(0f, Math.Min(1f, t)); }

    private static float Smooth(float a, float b, float t)
    {
        float x = Math.Max(0f, Math.Min(1f, (t - a) / (b - a)));
        return x * x * (3f - 2f * x);
    }
}
