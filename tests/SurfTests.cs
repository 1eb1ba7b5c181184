/*
 * Surf scenarios and the physics rules under them. The scenarios follow one path: take a board,
 * use PaddleOut to paddle out and turn to shore, use CatchAWave to wait for a wave face, then
 * press Space to pop up and check maneuvers, wipeout, collision or the ride back to shore. The
 * rule tests call static step and curve functions with fixed inputs. They mostly compare results
 * against each other or against a threshold, not exact values.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>Surfing, and the rules the ride rests on.</summary>
public class SurfTests : SurfWorld
{
    [Fact]
    public void LaunchesCatchesAWaveAndRides()
    {
        BorrowBeachBoard();
        Host.Walk(0.4f, 20f);
        // The board launches once the walk reaches the water, and this hint follows.
        Assert.Equal("Paddle toward shore to catch a wave automatically. Space pops up.", LastNotice);
        PaddleOut(15f);
        Assert.Contains("W Paddle", Host.Buttons);
        CatchAWave();
        Host.Press(Keys.Space);
        Assert.True(Until(() => Mode == "Ride", 2f));
        Assert.Contains("B Wipeout", Host.Buttons);
        Host.Hold(Keys.R);
        // Holding R on a longboard leads to the hang-ten clip. On the shortboard below, R gives a
        // pump instead.
        Assert.True(Until(() => Field<string>("maneuverClip") == "surf_hang_ten", 8f));
        Host.Release(Keys.R);
        // The ride continues to shore, where the player carries the board again.
        Assert.True(UntilNotice("Back on shore with your board.", 30f));
        Assert.True(Field<bool>("boardCarried"));
    }

    [Fact]
    public void PumpsAShortboardWipesOutSwimsBackAndClimbsOn()
    {
        OrderAndTake(4, false);
        PaddleOut();
        CatchAWave();
        Host.Press(Keys.Space);
        Assert.True(Until(() => Mode == "Ride", 2f));
        // R is pressed inside the condition on every polled tick until the pump clip starts, for
        // up to 3 s.
        Assert.True(Until(() => { Host.Press(Keys.R); return Field<string>("maneuverClip") == "surf_pump"; }, 3f));
        Host.Press(Keys.B);
        // W is still held from CatchAWave, so it is released after the wipeout.
        Host.Release(Keys.W);
        Assert.Equal("Wipeout. Surface, then press E to retrieve the board.", LastNotice);
        Assert.Equal("None", Mode);
        Assert.True(Until(() => Host.Buttons.Contains("E Retrieve board"), 5f));
        Host.Press(Keys.E);
        Assert.True(Until(() => Mode == "Sit", 20f));
    }

    [Fact]
    public void AnObstacleInThePathKnocksTheRiderOff()
    {
        BorrowBeachBoard();
        PaddleOut();
        CatchAWave();
        Host.Press(Keys.Space);
        Assert.True(Until(() => Mode == "Ride", 2f));
        // The buoy sits 3 m ahead of the board along the board's own axis, at sea level, which
        // puts it in the ride path.
        Vector3 ahead = Field<Prop>("beachBoard").GetOffsetPosition(new Vector3(0f, 3f, 0f));
        Host.Place("prop", "prop_dock_bouy_1", new Vector3(ahead.X, ahead.Y, 0f), 0f);
        Assert.True(UntilNotice("Collision knocked you off.", 3f));
    }

    [Fact]
    public void BoardGainsSpeedOnlyWithWaveSupport()
    {
        // The first two calls differ only in the seventh argument: 0 loses speed from 3 and 1
        // gains it. The third call changes -8 to 0 and 0 to 52, and must lose more than the flat
        // case.
        float flat = SurfDynamics.Step(3f, 0.05f, -8f, 0f, 0f, 1.06f, 0f, 0f, 1f, 2.8f, 1f);
        float face = SurfDynamics.Step(3f, 0.05f, -8f, 0f, 0f, 1.06f, 1f, 0f, 1f, 2.8f, 1f);
        Assert.True(flat < 3f);
        Assert.True(face > 3f);
        Assert.True(SurfDynamics.Step(3f, 0.05f, 0f, 0f, 52f, 1.06f, 0f, 0f, 1f, 2.8f, 1f) < flat);
    }

    [Fact]
    public void OverloadedTurnsThrowTheRiderWhileCarvingWithinGripDoesNot()
    {
        float overload = 0f, balance = 0f;
        // 200 steps of 0.05 cover 10 s. With 6 and 52, balance stays at exactly 0, while 9 and 120
        // push it to 1 within the same limit.
        for (int i = 0; i < 200; i++) balance = SurfBalance.Step(balance, ref overload, 0.05f, 6f, 52f, 1f, 9f);
        Assert.Equal(0f, balance);
        for (int i = 0; i < 200 && balance < 1f; i++) balance = SurfBalance.Step(balance, ref overload, 0.05f, 9f, 120f, 1f, 9f);
        Assert.True(balance >= 1f);
    }

    [Fact]
    public void DuckDiveStartsAndEndsLevelAtTheSurface()
    {
        // Pitch and sink are both 0 at progress 0 and at progress 1. In between, the board sinks
        // by more than 0.2 and pitches nose down.
        Assert.Equal(0f, SurfDuckDive.Pitch(0f), 3);
        Assert.Equal(0f, SurfDuckDive.Pitch(1f), 3);
        Assert.Equal(0f, SurfDuckDive.Sink(0f), 3);
        Assert.Equal(0f, SurfDuckDive.Sink(1f), 3);
        Assert.True(SurfDuckDive.Sink(0.45f) > 0.2f && SurfDuckDive.Pitch(0.2f) < 0f);
        // With the second argument at 1, Speed returns 3 unchanged, and the pop-up lift is 0 at
        // both ends.
        Assert.Equal(3f, SurfDuckDive.Speed(3f, 1f), 3);
        Assert.Equal(0f, SurfPosePlacement.PopupLift(0f), 3);
        Assert.Equal(0f, SurfPosePlacement.PopupLift(1f), 3);
    }

    [Fact]
    public void LeansIntoTheDropWithHysteresis()
    {
        // Lean has hysteresis: -8 starts a lean, -4 only keeps one already on, and a false first
        // flag blocks it either way.
        Assert.True(SurfEntryRules.LeanForward(true, -8f, false));
        Assert.False(SurfEntryRules.LeanForward(true, -4f, false));
        Assert.True(SurfEntryRules.LeanForward(true, -4f, true));
        Assert.False(SurfEntryRules.LeanForward(false, -8f, true));
        Assert.False(SurfEntryRules.SurfaceReady(true));
    }

    [Fact]
    public void AnObstacleThrowsTheRiderBackAndUp()
    {
        // Moving 6 forward into a normal that points back throws the rider backward and up by more
        // than 0.65.
        Vector3 thrown = SurfImpactResponse.Velocity(new Vector3(0f, 6f, 0f), new Vector3(0f, -1f, 0f), Vector3.Zero, false);
        Assert.True(thrown.Y < 0f && thrown.Z > 0.65f);
        // With the flag set, the throw along x keeps at least the 3 given in the third vector.
        Vector3 knocked = SurfImpactResponse.Velocity(Vector3.Zero, new Vector3(1f, 0f, 0f), new Vector3(3f, 0f, 0f), true);
        Assert.True(knocked.X >= 3f);
    }
}
