using System;

/// <summary>
/// The rider's balance during a ride: 0 is steady and 1 is a fall. Only turning harder than the
/// board's grip builds it up, and only after the overload has lasted a moment.
/// </summary>
internal static class SurfBalance
{
    // Overload must last this long (s) before balance starts to build.
    private const float OverloadDelay = 0.5f;
    // Balance gained per second per unit of overload above grip (lateral / grip - 1).
    private const float BuildRate = 2.5f;
    // Balance recovered per second: 0.5 on full rail, up to 1.2 standing flat.
    private const float RecoverRate = 0.5f;
    private const float FlatRecoverBonus = 0.7f;

    /// <summary>
    /// The load is the sideways acceleration speed × turn rate (m/s × rad/s = m/s²) against the
    /// grip (9 to 15 m/s²). Full lock at 52°/s is 0.91 rad/s, so even 9 m/s gives 8.2 m/s², under
    /// the lowest grip. overloadSeconds counts how long the grip has been exceeded.
    /// </summary>
    internal static float Step(float balance, ref float overloadSeconds, float elapsed, float speed,
        float turnRateDegrees, float railTarget, float grip)
    {
        float b = Finite(balance) ? Math.Max(0f, Math.Min(1f, balance)) : 0f;
        if (!Finite(overloadSeconds) || overloadSeconds < 0f) overloadSeconds = 0f;
        if (!Finite(elapsed) || elapsed <= 0f) return b;
        float dt = Math.Min(0.1f, elapsed);
        float v = Finite(speed) ? Math.Max(0f, speed) : 0f;
        float turnRad = Finite(turnRateDegrees) ? Math.Abs(turnRateDegrees) * (float)(Math.PI / 180.0) : 0f;
        float hold = Finite(grip) && grip > 0.1f ? grip : 9f;
        float lateral = v * turnRad;
        if (lateral > hold)
        {
            overloadSeconds += dt;
            // Past the delay, the excess builds balance: 20 % over grip gives 0.5 per second.
            if (overloadSeconds > OverloadDelay) b += (lateral / hold - 1f) * BuildRate * dt;
        }
        else
        {
            // The overload clock runs down twice as fast as it builds.
            overloadSeconds = Math.Max(0f, overloadSeconds - dt * 2f);
            float lean = Finite(railTarget) ? Math.Min(1f, Math.Abs(railTarget)) : 0f;
            b -= (RecoverRate + FlatRecoverBonus * (1f - lean)) * dt;
        }
        return Math.Max(0f, Math.Min(1f, b));
    }

    private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
}
