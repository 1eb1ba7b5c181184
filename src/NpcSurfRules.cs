using System;

/// <summary>
/// How the NPC surfers at the break ride, by skill 0 (beginner) to 2 (best).
/// </summary>
internal static class NpcSurfRules
{
    // A surfer first waits this long (ms) at the lineup before going for a wave.
    internal const int SettleMs = 3000;

    /// <summary>
    /// Whether the point (x, y), relative to a rider, lies in the lane ahead of that rider. ahead
    /// is the rider's velocity-like vector (m/s); the lane reaches as far as the rider travels in
    /// length seconds (8 s at 2 m/s is 16 m) and halfWidth metres to either side.
    /// </summary>
    internal static bool Corridor(float x, float y, float aheadX, float aheadY, float halfWidth, float length)
    {
        float reach2 = aheadX * aheadX + aheadY * aheadY;
        if (!(reach2 > 1e-6f) || float.IsInfinity(reach2) || !(halfWidth >= 0f) || !(length > 0f)) return false;
        // t is the travel time (s) to the point's place along the lane.
        float t = (x * aheadX + y * aheadY) / reach2;
        if (!(t >= 0f && t <= length)) return false;
        float side = Math.Abs(x * aheadY - y * aheadX) / (float)Math.Sqrt(reach2);
        return side <= halfWidth;
    }

    /// <summary>
    /// A waiting surfer goes only for a wave that suits it, when the player has no priority, the
    /// lane is clear, it is first in the queue, and it has settled for SettleMs.
    /// </summary>
    internal static bool MayTakeoff(bool waveOk, bool playerPriority, bool laneBusy, bool firstInQueue, int waitedMs)
    {
        return waveOk && !playerPriority && !laneBusy && firstInQueue && waitedMs >= SettleMs;
    }

    /// <summary>
    /// Paddling speed (m/s): 1.6, 1.95 or 2.3 by skill (the player paddles at 2.3).
    /// </summary>
    internal static float Paddle(int skill) { return 1.6f + 0.35f * Skill(skill); }

    /// <summary>
    /// Pop-up time (ms): 1400, 1075 or 750 by skill (the player's takes 800).
    /// </summary>
    internal static int PopMs(int skill) { return 1400 - 325 * Skill(skill); }

    /// <summary>
    /// Turn rate (degrees per second): 40, 55 or 70 by skill.
    /// </summary>
    internal static float Turn(int skill) { return 40f + 15f * Skill(skill); }

    /// <summary>
    /// How long (ms) a ride lasts without wave support: 700, 1100 or 1500 by skill (the player
    /// loses the wave after 800).
    /// </summary>
    internal static int WaveGrace(int skill) { return 700 + 400 * Skill(skill); }

    private static int Skill(int skill) { return Math.Max(0, Math.Min(2, skill)); }
}
