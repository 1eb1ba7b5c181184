/*
 * Tests Chop as a surf buddy. One long scenario calls him, paddles out with him aboard, pushes him
 * onto a wave, swims back to the board and sends him home. Direct checks on the static rules cover
 * when a push is allowed and how his ride slows and stops. The scenario places Chop itself,
 * because J only calls a dog already nearby and spawns none.
 */
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>Chop, the surf buddy.</summary>
public class ChopTests : SurfWorld
{
    [Fact]
    public void CallsChopPushesHimDownAWaveAndEndsTheSession()
    {
        // Chop is placed behind the beach spot before J, because J only works with him nearby, as
        // the next test shows.
        Ped chop = (Ped)Host.Place("ped", "a_c_chop", new Vector3(-3f, -8f, 1f), 0f);
        BorrowBeachBoard();
        Assert.Contains("J Call Chop", Host.Buttons);
        Host.Press(Keys.J);
        Assert.Equal("Chop is coming. Wait near shore on your longboard so he can climb aboard.", LastNotice);
        // Walking out to y = 20 launches the board near shore, where Chop can climb aboard.
        Host.Walk(0.4f, 20f);
        Assert.True(UntilNotice("Chop's aboard.", 30f));
        PaddleOut(4f);
        Host.Press(Keys.E);
        Assert.True(UntilNotice("Go, Chop! Swim after him. When the ride ends, F returns you to the board.", 60f));
        Assert.True(Until(() => Host.Buttons.Contains("F Retrieve board"), 30f));
        Host.Press(Keys.F);
        // F brings the player back to the board, and only once the mode is Sit does the test press
        // J to send Chop home.
        Assert.True(Until(() => Mode == "Sit", 30f));
        Host.Press(Keys.J);
        Assert.Equal("Chop is heading back to shore.", LastNotice);
        Assert.True(UntilNotice("Chop's surf session ended. He's safe on shore.", 30f));
        Assert.False(chop.IsInWater);
    }

    [Fact]
    public void NoDogIsSpawnedWhenChopIsNotNear()
    {
        BorrowBeachBoard();
        Host.Press(Keys.J);
        Assert.Equal("Bring Chop nearby, then press J. No extra dog will be spawned.", LastNotice);
    }

    [Fact]
    public void APushNeedsALongboardChopAtTheTailAndAWaveUnlessManual()
    {
        // The case that passes is changed one value at a time: each of the first four flags set
        // false, or the last value raised from 10 to 170. Every condition therefore blocks the
        // push on its own.
        Assert.True(ChopSurfRules.CanPush(true, true, true, true, 10f));
        Assert.False(ChopSurfRules.CanPush(false, true, true, true, 10f));
        Assert.False(ChopSurfRules.CanPush(true, false, true, true, 10f));
        Assert.False(ChopSurfRules.CanPush(true, true, false, true, 10f));
        Assert.False(ChopSurfRules.CanPush(true, true, true, false, 10f));
        Assert.False(ChopSurfRules.CanPush(true, true, true, true, 170f));
        Assert.True(ChopSurfRules.AtTail(0f, -1.9f, 1.4f));
        Assert.False(ChopSurfRules.AtTail(0f, 0f, 1.4f));
        Assert.False(ChopSurfRules.AllowNoseRide(true));
    }

    [Fact]
    public void ChopsRideSlowsAndStopsWhenTheWaveIsLost()
    {
        // The two calls differ only in the last flag, so wave support alone decides whether speed
        // rises above the starting 2 or falls below it.
        Assert.True(ChopSurfRules.Speed(2f, 0.05f, -5f, 1.06f, true) > 2f);
        Assert.True(ChopSurfRules.Speed(2f, 0.05f, -5f, 1.06f, false) < 2f);
        // Each argument of the stopping case is larger than in the running case, so the test does
        // not show which one triggers the stop.
        Assert.False(ChopSurfRules.Stop(200, 3f, 4000, 5f));
        Assert.True(ChopSurfRules.Stop(5000, 3f, 6000, 5f));
    }
}
