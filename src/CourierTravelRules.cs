using System;

/// <summary>
/// How the board attendant (and the delivery dog) travel to the player: truck or on foot,
/// routing, facing, and when a handoff or a truck exit may happen.
/// </summary>
internal static class CourierTravelRules
{
    // A walk that has not progressed for 3 s is stalled.
    private const int StallMs = 3000;

    /// <summary>
    /// The collector hands over within 3.8 m (the offer distance) and 1 m of height, so a
    /// courier stopping 1.5 m away always qualifies.
    /// </summary>
    internal static bool CanHandoff(float distance, float heightDifference)
    {
        return distance <= 3.8f && Math.Abs(heightDifference) <= 1f;
    }

    /// <summary>
    /// The straight walk replaces the nav mesh only once the walk has stalled and the direct line
    /// is clear.
    /// </summary>
    internal static bool DirectFallback(int stalledMs, bool clear)
    {
        return clear && stalledMs >= StallMs;
    }

    /// <summary>The dog walks ahead of the attendant only on foot trips, not truck trips.</summary>
    internal static bool DogMayLeadAttendant(bool vehicleTrip)
    {
        return !vehicleTrip;
    }

    /// <summary>
    /// The dog walks unless it sits in the truck bed or its leader is the driver while the truck
    /// is driving in, parking (phases 1, 2) or leaving (4, 5). Phase 0 is no truck, 3 on foot.
    /// </summary>
    internal static bool DogMayWalk(bool dogInTruck, bool leaderDrives, int servicePhase)
    {
        if (dogInTruck) return false;
        return !leaderDrives || servicePhase == 0 || servicePhase == 3;
    }

    /// <summary>
    /// The heading in degrees (0..360) that faces along (dx, dy): 0 = +Y, 90 = -X. A zero
    /// direction gives 0.
    /// </summary>
    internal static float Facing(float dx, float dy)
    {
        if (dx == 0f && dy == 0f) return 0f;
        float heading = (float)(Math.Atan2(-dx, dy) * 180.0 / Math.PI);
        return heading < 0f ? heading + 360f : heading;
    }

    /// <summary>
    /// After a forced exit, the attendant is placed at the exit spot beside the truck only when
    /// out of any vehicle, with the truck near and stopped and a spot found.
    /// </summary>
    internal static bool RecoveryPlacement(bool pending, bool inVehicle, bool near, bool stopped, bool spotFound)
    {
        return pending && !inVehicle && near && stopped && spotFound;
    }

    /// <summary>The driver may get out only with the truck near, stopped and a free exit spot.</summary>
    internal static bool SafeExit(bool near, bool stopped, bool spotFound)
    {
        return near && stopped && spotFound;
    }

    /// <summary>
    /// Water seen from the player's spot points to a shore when its surface is at most 12 m below
    /// the player (not far under a cliff or bridge) and the ground there lies from 1.5 m above to
    /// 3 m below it: a beach or shallows rather than a deep harbour.
    /// </summary>
    internal static bool ShoreEvidence(float aboveWater, bool hasGround, float depth)
    {
        return hasGround && aboveWater >= -1f && aboveWater <= 12f && depth >= -1.5f && depth <= 3f;
    }

    /// <summary>
    /// A walk is (re)routed on the first task, when the player has moved, or once it stalls.
    /// </summary>
    internal static bool ShouldRoute(bool firstTask, bool playerMoved, int stalledMs)
    {
        return firstTask || playerMoved || stalledMs >= StallMs;
    }

    /// <summary>
    /// Of a road node's two directions, returns the heading (0..360) whose forward faces the
    /// player at (dx, dy) from the node.
    /// </summary>
    internal static float TowardHeading(float nodeHeading, float dx, float dy)
    {
        double radians = nodeHeading * Math.PI / 180.0;
        // Forward of a heading is (-sin, cos), as in SurfForward.
        double along = -Math.Sin(radians) * dx + Math.Cos(radians) * dy;
        float heading = along >= 0 ? nodeHeading : nodeHeading + 180f;
        heading %= 360f;
        return heading < 0f ? heading + 360f : heading;
    }

    /// <summary>
    /// The attendant comes by truck only in the city: never in a beach zone, only with a street
    /// within 40 m and 4 m of height, and then when the player stands on a road or no shore is
    /// nearby.
    /// </summary>
    internal static bool UseTruck(bool beachZone, bool onRoad, bool shore, float streetDistance, float streetHeight)
    {
        if (beachZone) return false;
        if (streetDistance > 40f || Math.Abs(streetHeight) > 4f) return false;
        return onRoad || !shore;
    }
}
