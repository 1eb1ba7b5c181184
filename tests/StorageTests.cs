/*
 * Checks where boards can be kept: car roofs, truck beds, the home rack and the ground. The
 * constructor seeds the storage file with a Franklin home at (0, -20) heading 90, giving the rack
 * tests a place to store. In the scenarios, H loads or stores a board, while holding H opens a
 * chooser whose selection is taken on release. The remaining tests call the static packing and
 * rack rules directly.
 */
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>The home rack, car roofs and truck beds, boards parked on the ground.</summary>
public class StorageTests : SurfWorld
{
    /// <summary>
    /// The storage text is written to scripts/PriretoStorage.ini before the script starts, so the
    /// home exists from the first tick.
    /// </summary>
    public StorageTests() : base("[Franklin]\nX=0\nY=-20\nZ=2\nHeading=90\n") { }

    [Fact]
    public void LoadsABoardOnACarRoofUnloadsItAndLoadsATruckBed()
    {
        // A car and a pickup stand at x = 3 and x = -3 along y = -8. Walking to x = 1 or x = -1
        // decides which one H loads.
        Host.Place("car", "blista", new Vector3(3f, -8f, 0f), 0f);
        Host.Place("car", "sadler", new Vector3(-3f, -8f, 0f), 0f);
        OrderAndTake(3, false);
        Host.Walk(1f, -8f);
        Host.Press(Keys.H);
        Assert.StartsWith("Twin Fin loaded on the roof.", LastNotice);
        Assert.Null(Field<Prop>("beachSkin"));
        // Holding H for ten ticks opens the chooser, and releasing it takes the selected board
        // back off the roof.
        Host.Hold(Keys.H);
        Host.Tick(10);
        Assert.Contains("Left/Right Choose board", Host.Buttons);
        Host.Release(Keys.H);
        Host.Tick();
        Assert.Equal("Twin Fin unloaded.", LastNotice);
        Assert.True(Field<bool>("boardCarried"));
        Host.Walk(-1f, -9f);
        Host.Press(Keys.H);
        Assert.StartsWith("Twin Fin loaded in the truck bed.", LastNotice);
    }

    [Fact]
    public void StoresAnOwnedBoardAtHomeAndTakesItFromTheRack()
    {
        OrderAndTake(0, true);
        // y = -19.5 is half a metre from the home set in the constructor.
        Host.Walk(0f, -19.5f);
        Host.Press(Keys.H);
        Assert.Equal("Board stored at home.", LastNotice);
        // The rack prompt is polled for up to 3 s (90 ticks) rather than checked on the same tick
        // as storing.
        Assert.True(Until(() => Host.Buttons.Contains("H Hold: choose rack board"), 3f));
        Host.Hold(Keys.H);
        Host.Tick(10);
        Assert.Contains("H Release: take Noserider", Host.Buttons);
        Host.Release(Keys.H);
        Host.Tick();
        Assert.Equal("Noserider taken from storage. H beside a parked car loads it.", LastNotice);
        Assert.True(Field<bool>("boardCarried"));
    }

    [Fact]
    public void TakingAnotherBoardParksTheOneOnTheGroundAndEPicksItUp()
    {
        BorrowBeachBoard();
        Host.Press(Keys.E);
        Prop first = Field<Prop>("beachBoard");
        // A second beach board lies near (-4, -6). Taking it with H must leave the first board on
        // the ground rather than remove it.
        Host.Place("prop", "prop_surf_board_03", new Vector3(-4f, -6f, 0.35f), 90f);
        Host.Walk(-3f, -6f);
        Host.Press(Keys.H);
        Assert.Equal("Longboard ready. Face out to sea and walk into the water. H puts it away.", LastNotice);
        Assert.True(first.Exists());
        Host.Press(Keys.E);
        // Back beside the first board, E must pick up that same prop.
        Host.Walk(1.6f, -5f);
        Assert.Contains("E Pick up board", Host.Buttons);
        Host.Press(Keys.E);
        Assert.Equal(first, Field<Prop>("beachBoard"));
        Assert.True(Field<bool>("boardCarried"));
    }

    [Fact]
    public void SelectionWrapsAtBothEnds()
    {
        // With a count of 3, Wrap turns -1 into 2 and 3 into 0, and leaves in-range values
        // unchanged.
        Assert.Equal(2, RoofPacking.Wrap(-1, 3));
        Assert.Equal(0, RoofPacking.Wrap(3, 3));
        Assert.Equal(1, RoofPacking.Wrap(1, 3));
    }

    [Fact]
    public void BoardsSideBySideMustNotOverlap()
    {
        // With 0.6 in both size slots, centres 0.6 apart count as separate and centres 0.59 apart
        // do not.
        Assert.True(RoofPacking.Separate(-0.3f, 0.6f, 0.3f, 0.6f));
        Assert.False(RoofPacking.Separate(-0.29f, 0.6f, 0.3f, 0.6f));
        // The result must be at least 1.2 + 0.05.
        Assert.True(RoofPacking.Height(1.2f, 0.05f) >= 1.25f);
    }

    [Fact]
    public void TheRackTakesOnlyANearLevelRoofedClearWall()
    {
        // Each refusal changes one input of the accepted case: 5 to 9, 0.1 to 0.8, or the flag to
        // false.
        Assert.True(GarageRackRules.Accept(5f, 0.1f, 3f, true));
        Assert.False(GarageRackRules.Accept(9f, 0.1f, 3f, true));
        Assert.False(GarageRackRules.Accept(5f, 0.8f, 3f, true));
        Assert.False(GarageRackRules.Accept(5f, 0.1f, 3f, false));
        // The score grows with the first value and drops as the second value grows.
        Assert.True(GarageRackRules.Score(4f, 3f) > GarageRackRules.Score(2f, 3f));
        Assert.True(GarageRackRules.Score(4f, 2f) > GarageRackRules.Score(4f, 6f));
    }
}
