/*
 * Covers the other surfers at the break. One scenario fixes the random source so that a visitor
 * comes, then follows that surfer through its arrive, paddle-out and takeoff states. The rest are
 * table checks on the static rules for takeoff priority, lane corridor, leaving, arriving, lineup
 * distance, wave size and pop-up time. The scenario reads the script's private surfer list through
 * reflection, so it depends on the npcSurfers and State field names.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using Xunit;

/// <summary>Other surfers at the break.</summary>
public class NpcTests : SurfWorld
{
    /// <summary>
    /// Reads the private State field of every item in npcSurfers through reflection and returns the
    /// values as text, in list order. With no surfers the array is empty, so the Contains checks
    /// below fail until one appears.
    /// </summary>
    private string[] States()
    {
        return Field<IList>("npcSurfers").Cast<object>()
            .Select(n => n.GetType().GetField("State", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(n).ToString()).ToArray();
    }

    [Fact]
    public void AVisitingSurferArrivesPaddlesOutAndRides()
    {
        // A seeded draw that makes this visit bring a surfer (55 % of visits do).
        SetField("npcRandom", new Random(1));
        BorrowBeachBoard();
        // Entering the sea and paddling for 5 s puts the player out at the break, where the
        // scenario waits for a visitor.
        Host.Walk(0.4f, 20f);
        Hold(Keys.W, 5f);
        // States are awaited in sequence because each stage follows the one before. With 30 ticks
        // per second, the takeoff may take up to 300 s, or 9000 ticks.
        Assert.True(Until(() => States().Contains("Arrive"), 120f));
        Assert.True(Until(() => States().Contains("PaddleOut"), 120f));
        Assert.True(Until(() => States().Any(s => s == "Pop" || s == "Ride"), 300f));
    }

    [Fact]
    public void NoTakeoffWhileThePlayerHasPriorityOrTheLaneIsBusy()
    {
        // Each refusal flips one flag of the passing case: the second or third set true, or the
        // first set false.
        Assert.True(NpcSurfRules.MayTakeoff(true, false, false, true, 5000));
        Assert.False(NpcSurfRules.MayTakeoff(true, true, false, true, 5000));
        Assert.False(NpcSurfRules.MayTakeoff(true, false, true, true, 5000));
        Assert.False(NpcSurfRules.MayTakeoff(false, false, false, true, 5000));
        // With the last four values fixed, a point at (0.5, 4) lies in the corridor, but one at
        // (5, 4) or (0, -4) does not.
        Assert.True(NpcSurfRules.Corridor(0.5f, 4f, 0f, 2f, 3f, 8f));
        Assert.False(NpcSurfRules.Corridor(5f, 4f, 0f, 2f, 3f, 8f));
        Assert.False(NpcSurfRules.Corridor(0f, -4f, 0f, 2f, 3f, 8f));
    }

    [Fact]
    public void SurfersVanishOnlyOutOfSightAndFarAway()
    {
        Assert.False(NpcSurfTiming.CanDisappear(200f, true, true));
        Assert.False(NpcSurfTiming.CanDisappear(10f, false, true));
        Assert.True(NpcSurfTiming.CanDisappear(200f, false, false));
        Assert.False(NpcSurfTiming.ShouldLeave(10000, 5000, true));
        Assert.True(NpcSurfTiming.ShouldLeave(10000, 5000, false));
        Assert.False(NpcSurfTiming.CanArrive(true, 3, 10000, 0));
        Assert.True(NpcSurfTiming.CanArrive(true, 0, 10000, 0));
    }

    [Fact]
    public void BetterSurfersSitFurtherOutAndCatchSmallerWaves()
    {
        Assert.True(SurfPresentationRules.LineupDistance(2, 0.5) > SurfPresentationRules.LineupDistance(0, 0.5));
        Assert.True(SurfPresentationRules.CatchSize(2, 40f, 0.3f));
        Assert.False(SurfPresentationRules.CatchSize(0, 40f, 0.1f));
        Assert.False(SurfPresentationRules.CatchSize(2, 5f, 0.3f));
        // A higher skill index gives a shorter pop-up time.
        Assert.True(NpcSurfRules.PopMs(2) < NpcSurfRules.PopMs(0));
    }
}
