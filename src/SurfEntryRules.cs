/// <summary>
/// Small checks around getting onto and into a wave.
/// </summary>
internal static class SurfEntryRules
{
    // The rider leans into the drop once the nose points 6° down, and stands back up only when it
    // comes back above 3° down, so the pose does not flicker on a face near the threshold.
    internal const float LeanOnPitch = -6f;
    internal const float LeanOffPitch = -3f;

    internal static bool LeanForward(bool eligible, float pitch, bool current)
    {
        if (!eligible) return false;
        if (float.IsNaN(pitch) || float.IsInfinity(pitch)) return current;
        if (pitch <= LeanOnPitch) return true;
        if (pitch >= LeanOffPitch) return false;
        return current;
    }

    /// <summary>
    /// The head is above water whenever the ped is not swimming under water.
    /// </summary>
    internal static bool SurfaceReady(bool swimmingUnderWater) { return !swimmingUnderWater; }
}
