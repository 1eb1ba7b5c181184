using System;

/// <summary>
/// Choices that shape how the break looks: where surfers sit, which waves they go for, and how
/// often a wipeout is voiced.
/// </summary>
internal static class SurfPresentationRules
{
    // Least time (ms) between two wipeout voices. Below the -10000 start, so the first is heard.
    internal const int VoiceCooldownMs = 6000;

    /// <summary>
    /// Whether a wave suits this surfer. waveHeight is the water 8 m seaward less 8 m shoreward
    /// (m); alongShore is how far the wading entry lies shoreward of the surfer (m). A wave must
    /// stand 0.15 m for a beginner, 0.21 m or 0.27 m for better surfers; beginners let waves
    /// over 0.8 m go and intermediates over 1.6 m; and at least 12 m of water must lie ahead.
    /// </summary>
    internal static bool CatchSize(int skill, float alongShore, float waveHeight)
    {
        if (float.IsNaN(alongShore) || float.IsInfinity(alongShore)
            || float.IsNaN(waveHeight) || float.IsInfinity(waveHeight)) return false;
        int s = Math.Max(0, Math.Min(2, skill));
        float least = 0.15f + 0.06f * s;
        float most = s == 0 ? 0.8f : s == 1 ? 1.6f : float.MaxValue;
        return alongShore >= 12f && waveHeight >= least && waveHeight <= most;
    }

    /// <summary>
    /// Distance (m) seaward of the wading entry where a surfer sits: beginners inside at 25-40 m,
    /// intermediates at 43-63 m, the best outside at 61-86 m. random01 picks within the band.
    /// </summary>
    internal static float LineupDistance(int skill, double random01)
    {
        int s = Math.Max(0, Math.Min(2, skill));
        double r = double.IsNaN(random01) ? 0.5 : Math.Max(0.0, Math.Min(1.0, random01));
        return 25f + 18f * s + (float)r * (15f + 5f * s);
    }

    /// <summary>
    /// A wipeout voice plays only after the cooldown since the last one.
    /// </summary>
    internal static bool VoiceReady(int now, int lastWipeoutVoice)
    {
        return now - lastWipeoutVoice >= VoiceCooldownMs;
    }
}
