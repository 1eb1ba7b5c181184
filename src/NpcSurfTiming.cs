using System;

/// <summary>
/// When NPC surfers arrive at the break, how long they stay, and when they may vanish.
/// </summary>
internal static class NpcSurfTiming
{
    // At most this many surfers at the break at once.
    internal const int MaxSurfers = 3;
    // A leaving surfer vanishes out of sight beyond 80 m, or beyond 40 m once at its exit.
    internal const float VanishDistance = 80f;
    internal const float ExitVanishDistance = 40f;

    /// <summary>
    /// Time (ms) to the next arrival check: 45 to 120 s.
    /// </summary>
    internal static int ArrivalGap(Random random) { return random.Next(45000, 120001); }

    internal static bool CanArrive(bool remaining, int count, int now, int spawnAt)
    {
        return remaining && count < MaxSurfers && now >= spawnAt;
    }

    /// <summary>
    /// A surfer is removed only while nobody can see it and it is far from the player.
    /// </summary>
    internal static bool CanDisappear(float distance, bool visible, bool atExit)
    {
        if (visible || float.IsNaN(distance)) return false;
        return distance > VanishDistance || (atExit && distance > ExitVanishDistance);
    }

    /// <summary>
    /// Time (ms) a surfer stays in the water once it paddles out: 3 to 8 minutes.
    /// </summary>
    internal static int SessionLength(Random random) { return random.Next(180000, 480001); }

    /// <summary>
    /// A surfer heads in once its time is up, but never in the middle of a ride or a wipeout.
    /// </summary>
    internal static bool ShouldLeave(int now, int leaveAt, bool busy) { return !busy && now >= leaveAt; }
}
