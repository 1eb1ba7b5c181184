using System;

/// <summary>
/// Rules for Chop on the longboard: where he sits, when the player may push him into a wave, how
/// his solo ride runs and ends.
/// </summary>
internal static class ChopSurfRules
{
    private const float Gravity = 9.81f;
    // Paws sit this far (m) above the seat target, the same 1.5 cm as InitialChopHeight.
    private const float PawClearance = 0.015f;

    /// <summary>
    /// Whether a board-local point (x across, y along) is at the tail: within 0.75 m of the
    /// centreline point behind the tail and not more than 0.6 m in front of it, the same area in
    /// which BoardRecoveryRoute counts as arrived.
    /// </summary>
    internal static bool AtTail(float x, float y, float halfLength)
    {
        float tail = BoardRecoveryRoute.Tail(halfLength);
        float dy = y - tail;
        return x * x + dy * dy <= 0.5625f && y <= tail + 0.6f;
    }

    /// <summary>
    /// A push needs a longboard with Chop aboard, the player in the water at its tail, a wave (or
    /// a manual press), and the board pointing within 90° of the shore heading.
    /// </summary>
    internal static bool CanPush(bool longboard, bool chopAboard, bool inWaterAtTail, bool waveOrManual, float angleToShore)
    {
        return longboard && chopAboard && inWaterAtTail && waveOrManual && Math.Abs(angleToShore) < 90f;
    }

    /// <summary>
    /// Chop's seat (m forward of the board centre) near the nose: 0.6 m short of it, at least
    /// 0.3 m; 0.8 m on the default 1.4 m half-length.
    /// </summary>
    internal static float NoseSeat(float halfLength)
    {
        return Math.Max(0.3f, halfLength - 0.6f);
    }

    /// <summary>
    /// Nudges Chop's seat offset so his lowest paw comes to rest on target: 60 % of the error per
    /// 100 ms sample, at most 5 cm a step, within 0..1.2 m. A locked contact, or a bad reading,
    /// keeps the current offset.
    /// </summary>
    internal static float SeatHeight(float current, float lowestBone, float target, bool locked)
    {
        if (locked || float.IsNaN(lowestBone) || float.IsInfinity(lowestBone)
            || float.IsNaN(target) || float.IsInfinity(target)) return current;
        float seat = float.IsNaN(current) || float.IsInfinity(current) ? target : current;
        float error = target + PawClearance - lowestBone;
        seat += Math.Max(-0.05f, Math.Min(0.05f, error * 0.6f));
        return Math.Max(0f, Math.Min(1.2f, seat));
    }

    /// <summary>
    /// Chop's board speed (m/s) for one step: on a wave it is carried toward 4 m/s per unit of
    /// board speed at up to 1.4 m/s², plus gravity along the face (pitch nose-up positive,
    /// ±2 m/s² at most); off the wave it slows by 0.8 m/s² plus 0.1 per m/s. Never negative,
    /// never above 6.5 m/s per unit of board speed.
    /// </summary>
    internal static float Speed(float speed, float seconds, float pitch, float boardSpeed, bool wave)
    {
        float v = float.IsNaN(speed) || float.IsInfinity(speed) ? 0f : Math.Max(0f, speed);
        float board = float.IsNaN(boardSpeed) || boardSpeed <= 0.1f ? 1f : Math.Min(2f, boardSpeed);
        if (float.IsNaN(seconds) || seconds <= 0f) return Math.Min(v, 6.5f * board);
        float dt = Math.Min(0.1f, seconds);
        float accel;
        if (wave)
        {
            float slope = float.IsNaN(pitch) ? 0f : Math.Max(-25f, Math.Min(25f, pitch));
            float downhill = Math.Max(-2f, Math.Min(2f, Gravity * (float)Math.Sin(-slope * Math.PI / 180.0)));
            accel = 1.4f * (1f - v / (4f * board)) + downhill;
        }
        else accel = -(0.8f + 0.1f * v);
        v += accel * dt;
        return Math.Max(0f, Math.Min(6.5f * board, v));
    }

    /// <summary>
    /// The ride ends once the wave has been lost for 1.5 s, the board slows under 0.5 m/s, the ride
    /// has lasted 20 s, or the board is more than 45 m from the player.
    /// </summary>
    internal static bool Stop(int msSinceWave, float speed, int msSinceRideStart, float distanceToPlayer)
    {
        return msSinceWave > 1500 || !(speed >= 0.5f) || msSinceRideStart > 20000 || distanceToPlayer > 45f;
    }

    /// <summary>
    /// Chop sits on the nose, so the nose ride is off while he is aboard or climbing on.
    /// </summary>
    internal static bool AllowNoseRide(bool chopInvolved) { return !chopInvolved; }
}
