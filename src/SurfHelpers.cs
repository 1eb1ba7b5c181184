/*
 * Fixed handling numbers chosen by board style or id, with separate values for a null board. It
 * also holds a 3000 ms nose-ride threshold and a small stage machine that steers a target around a
 * board to behind its tail, in board-local coordinates.
 */
using System;
using GTA;
using GTA.Math;

internal static class BoardHandling
{
    internal static float RideTurnRate(PriretoBoard b)
    {
        // A null board gets the non-shortboard rate of 52.
        return b != null && b.Style == SurfStyle.Shortboard ? 60.0f : 52.0f;
    }

    internal static float WaveDrag(PriretoBoard b)
    {
        // A null board gets the shortboard value of 0.65 here.
        return b == null || b.Style == SurfStyle.Shortboard ? 0.65f : 1.0f;
    }

    internal static float PaddleTurn(PriretoBoard b)
    {
        // Null returns 1.0, while an unlisted id returns 1.02.
        if (b == null) return 1.0f;
        switch (b.Id)
        {
            case "noserider": return 0.78f;
            case "egg":       return 0.94f;
            case "fish":      return 1.13f;
            case "twin":      return 1.2f;
            case "thruster":  return 1.28f;
            default:          return 1.02f;
        }
    }

    internal static float Response(PriretoBoard b)
    {
        if (b == null) return 2.6f;
        switch (b.Id)
        {
            case "noserider": return 2.6f;
            case "egg":       return 3.6f;
            case "fish":      return 5.4f;
            case "twin":      return 6.5f;
            case "thruster":  return 8.0f;
            default:          return 4.5f;
        }
    }

    internal static float Grip(PriretoBoard b)
    {
        // Every unlisted id, including noserider and egg, gets 9.
        if (b == null) return 9.0f;
        switch (b.Id)
        {
            case "fish":      return 10.0f;
            case "twin":      return 9.5f;
            case "thruster":  return 14.0f;
            case "stepup":    return 15.0f;
            default:          return 9.0f;
        }
    }

    internal static float TurnLoss(PriretoBoard b)
    {
        if (b == null) return 1.0f;
        switch (b.Id)
        {
            case "fish":      return 0.75f;
            case "twin":      return 0.8f;
            case "thruster":  return 0.9f;
            case "stepup":    return 0.85f;
            default:          return 1.0f;
        }
    }
}

internal static class NoseProgression
{
    internal const int HoldMs = 3000;

    internal static bool Ready(int elapsed) { return elapsed >= HoldMs; }
}

internal sealed class BoardRecoveryRoute
{
    private int stage;
    private int side;

    /// <summary>
    /// side follows the sign of x, with 0 counting as positive. Stage 2 is chosen at once when y is
    /// already within 0.6 of the tail.
    /// </summary>
    internal void Begin(float x, float y, float halfLength)
    {
        side = x < 0 ? -1 : 1;
        stage = y <= Tail(halfLength) + 0.6f ? 2 : 0;
    }

    /// <summary>
    /// For example, halfLength 1.4 gives −1.9, and anything 0.8 or below gives −1.3.
    /// </summary>
    internal static float Tail(float halfLength) { return -Math.Max(0.8f, halfLength) - 0.5f; }

    /// <summary>
    /// Stage 0 moves out sideways to rail clearance, stage 1 moves back along that rail to the
    /// tail, and stage 2 heads to the centreline there. It returns true within 0.75 m of that point
    /// (0.5625 = 0.75²).
    /// </summary>
    internal bool Target(float x, float y, float halfWidth, float halfLength,
        out float targetX, out float targetY)
    {
        float reach = Math.Max(0.2f, halfWidth) + 0.35f, tail = Tail(halfLength);
        if (stage == 0 && x * side >= reach - 0.1f) stage = 1;
        if (stage == 1 && y <= tail + 0.55f) stage = 2;
        targetX = stage == 2 ? 0f : side * reach;
        targetY = stage == 0 ? y : tail;
        float dx = x - targetX, dy = y - targetY;
        return stage == 2 && dx * dx + dy * dy <= 0.5625f && y <= tail + 0.6f;
    }
}
