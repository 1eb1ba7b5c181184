using System;
using GTA.Math;

/// <summary>
/// The velocity a rider is thrown with when a collision or a knock ends the ride.
/// </summary>
internal static class SurfImpactResponse
{
    // Share of the speed into the obstacle that bounces back, and of the glancing speed kept.
    private const float Bounce = 0.35f;
    private const float Glance = 0.8f;
    // Upward lift (m/s), as the default release push, plus 0.1 per m/s of closing speed up to 1.2.
    private const float Lift = 0.65f;
    private const float MaxExtraLift = 1.2f;

    /// <summary>
    /// normal points away from the obstacle toward the rider. Motion into it is reflected and
    /// mostly absorbed; an incoming other body adds its own velocity.
    /// </summary>
    internal static Vector3 Velocity(Vector3 boardVelocity, Vector3 normal, Vector3 otherVelocity, bool incoming)
    {
        Vector3 board = Finite(boardVelocity) ? boardVelocity : Vector3.Zero;
        Vector3 other = incoming && Finite(otherVelocity) ? otherVelocity : Vector3.Zero;
        Vector3 result = board;
        float closing = 0f;
        float length = Finite(normal) ? normal.Length() : 0f;
        if (length > 0.001f)
        {
            Vector3 n = normal / length;
            float along = Vector3.Dot(board, n);
            if (along < 0f)
            {
                Vector3 glancing = board - n * along;
                result = glancing * Glance - n * (along * Bounce);
                closing = -along;
            }
            closing += Math.Max(0f, Vector3.Dot(other, n));
        }
        result += other;
        result.Z += Lift + Math.Min(MaxExtraLift, 0.1f * closing);
        return result;
    }

    private static bool Finite(Vector3 v)
    {
        return !float.IsNaN(v.X) && !float.IsNaN(v.Y) && !float.IsNaN(v.Z)
            && !float.IsInfinity(v.X) && !float.IsInfinity(v.Y) && !float.IsInfinity(v.Z);
    }
}
