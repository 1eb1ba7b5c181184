using System;

/// <summary>
/// When the delivery truck driving to the goal street near the player counts as arrived, when its
/// goal follows the player, and when it has stopped.
/// </summary>
internal static class DeliveryArrivalRules
{
    // No progress for 6 s loosens the nearness limits, so a truck held up close by can park.
    private const int StalledMs = 6000;

    /// <summary>
    /// Near: within 5 m of the player's height and either within 12 m of the goal (the drive
    /// stops 8 m short) or 15 m of the player; a stalled truck within 30 m of either.
    /// </summary>
    internal static bool Nearby(float truckToPlayer, float truckToGoal, float heightDifference, int stalledMs)
    {
        if (Math.Abs(heightDifference) > 5f) return false;
        if (truckToGoal <= 12f || truckToPlayer <= 15f) return true;
        return stalledMs >= StalledMs && (truckToGoal <= 30f || truckToPlayer <= 30f);
    }

    /// <summary>
    /// The goal follows a player who has moved more than 10 m since it was set, at most as
    /// often as nextRetarget allows.
    /// </summary>
    internal static bool Retarget(float playerMoved, int now, int nextRetarget)
    {
        return now >= nextRetarget && playerMoved > 10f;
    }

    /// <summary>Stopped below 0.5 m/s.</summary>
    internal static bool Stopped(float speed)
    {
        return Math.Abs(speed) < 0.5f;
    }
}
