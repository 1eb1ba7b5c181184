using System;

/// <summary>
/// Board speed along its heading for one step of a ride (the rider's catch, pop-up and ride, and
/// the NPC surfers' rides). Speeds are in m/s, accelerations in m/s².
/// </summary>
internal static class SurfDynamics
{
    private const float Gravity = 9.81f;
    // Wave push toward the cruise speed of a board on a face, at zero speed.
    private const float WavePush = 1.5f;
    // Cruise speed per unit of board speed: 4.5 gives 4.8 m/s on the default 1.06 board.
    private const float CruisePerBoardSpeed = 4.5f;
    // Water friction: a constant part and a part growing with the square of speed.
    private const float BaseDrag = 0.2f;
    private const float SpeedDrag = 0.025f;
    // Speed bled per second per rad/s of turning, and per unit sine of rail angle.
    private const float TurnBleed = 0.1f;
    private const float RailBleed = 0.25f;

    /// <summary>
    /// pitch is nose-up positive in degrees, so going down a face is negative and gains speed.
    /// face is the wave support 0..1; only a supported board gains from gravity and the wave.
    /// push is the pump's forward gain as a rate (m/s²). maxGain caps what the wave and gravity
    /// can add per second (m/s²). The result is never negative and never above
    /// SurfPump.SpeedCap(boardSpeed), 8.9 m/s on the default board.
    /// </summary>
    internal static float Step(float speed, float elapsed, float pitch, float railAngle, float turnRateDegrees,
        float boardSpeed, float face, float push, float turnLoss, float maxGain, float waveDrag)
    {
        float v = Finite(speed) ? Math.Max(0f, speed) : 0f;
        float board = Finite(boardSpeed) && boardSpeed > 0.1f ? boardSpeed : 1f;
        float top = SurfPump.SpeedCap(board);
        if (!Finite(elapsed) || elapsed <= 0f) return Math.Min(v, top);
        float dt = Math.Min(0.1f, elapsed);
        float support = Finite(face) ? Math.Max(0f, Math.Min(1f, face)) : 0f;

        float gain = 0f;
        if (support > 0f)
        {
            // Gravity along the face: 9.81·sin(-pitch), e.g. a face 8° nose down adds 1.37 m/s²,
            // and climbing toward the crest takes speed away.
            float slope = Finite(pitch) ? Math.Max(-25f, Math.Min(25f, pitch)) : 0f;
            float downhill = Gravity * (float)Math.Sin(-slope * Math.PI / 180.0);
            // The wave carries a slow board up toward cruise speed and stops pushing above it.
            float cruise = CruisePerBoardSpeed * board;
            float carry = WavePush * Math.Max(0f, 1f - v / cruise);
            float cap = Finite(maxGain) ? Math.Max(0f, maxGain) : 0f;
            gain = Math.Min(cap, support * (downhill + carry));
        }
        if (Finite(push)) gain += Math.Max(0f, push);

        // Friction: 0.2 + 0.025·v² m/s², e.g. 0.83 at 5 m/s, scaled by the board's wave drag.
        float drag = Finite(waveDrag) ? Math.Max(0f, waveDrag) : 1f;
        float friction = (BaseDrag + SpeedDrag * v * v) * drag;
        // Turning bleeds a share of speed: 9 % per second at 52°/s plus up to 8.5 % for a 20° rail.
        float turnRad = Finite(turnRateDegrees) ? Math.Min(6f, Math.Abs(turnRateDegrees) * (float)(Math.PI / 180.0)) : 0f;
        float rail = Finite(railAngle) ? Math.Abs((float)Math.Sin(Math.Min(90f, Math.Abs(railAngle)) * Math.PI / 180.0)) : 0f;
        float loss = Finite(turnLoss) ? Math.Max(0f, turnLoss) : 1f;
        float bleed = v * (TurnBleed * turnRad + RailBleed * rail) * loss;

        v += (gain - friction - bleed) * dt;
        return Math.Max(0f, Math.Min(top, v));
    }

    private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
}
