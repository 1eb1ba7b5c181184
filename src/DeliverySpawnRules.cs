using System;

/// <summary>
/// Where the delivery pickup truck appears: on a road some tens of metres from the player, out of
/// immediate view but a short drive from the goal street.
/// </summary>
internal static class DeliverySpawnRules
{
    // Ring radii searched around the player, in metres.
    internal static readonly float[] Radii = { 45f, 65f, 90f, 120f };

    // The preferred spawn distance from the player, in metres.
    private const float Ideal = 60f;

    /// <summary>Spawns from 35 m (out of sight) to 140 m (inside the 150 m goal limit).</summary>
    internal static bool DistanceAllowed(float distance)
    {
        return distance >= 35f && distance <= 140f;
    }

    /// <summary>
    /// Road travel to the goal up to 400 m, about 40 s at the 10 m/s drive. A failed route
    /// (the game reports a huge or negative distance) is refused.
    /// </summary>
    internal static bool RouteAllowed(float route)
    {
        return route >= 0f && route <= 400f;
    }

    /// <summary>
    /// Lower is better: the distance away from 60 m, half of any detour the road adds over the
    /// straight distance, and 40 for a spot in view.
    /// </summary>
    internal static float Score(float distance, float route, bool inView)
    {
        return Math.Abs(distance - Ideal) + Math.Max(0f, route - distance) * 0.5f + (inView ? 40f : 0f);
    }
}
