/*
 * Checks the beach-board handling through the script's own notices, on-screen buttons and private
 * fields, with each test starting from a fresh world. H takes a loose beach board lying beside the
 * player and puts it back, and E sets the carried board down or picks it up again.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>Borrowing a beach board, putting a board down and picking it up.</summary>
public class BoardTests : SurfWorld
{
    [Fact]
    public void BorrowsABeachBoardAndReturnsIt()
    {
        // While carried, the beach prop is only hidden, so putting the board away shows the same
        // prop again.
        Prop beachProp = BorrowBeachBoard();
        Assert.Equal("Longboard ready. Face out to sea and walk into the water. H puts it away.", LastNotice);
        Assert.False(beachProp.IsVisible);
        Assert.Contains("H Return board", Host.Buttons);
        Host.Press(Keys.H);
        Assert.Equal("Beach board returned.", LastNotice);
        Assert.True(beachProp.IsVisible);
    }

    [Fact]
    public void NoBoardWithoutALooseBeachBoardBeside()
    {
        // Inside the 4.5 m search, beyond the 2 m reach.
        Host.Place("prop", "prop_surf_board_02", new Vector3(3f, -5f, 0.35f), 0f);
        // The prop lies 3 m from the player, so H finds nothing and leaves beachSkin null.
        Host.Press(Keys.H);
        Assert.Equal("Stand beside a loose beach surfboard and press H.", LastNotice);
        Assert.Null(Field<Prop>("beachSkin"));
    }

    [Fact]
    public void PutsTheBoardDownAndPicksItUp()
    {
        BorrowBeachBoard();
        Assert.Contains("E Put down board", Host.Buttons);
        Host.Press(Keys.E);
        Assert.False(Field<bool>("boardCarried"));
        Prop board = Field<Prop>("beachBoard");
        // A board set down with E must land within 2.5 m of the player, close enough for the next
        // E to pick it up.
        Assert.True(board.Position.DistanceTo(Player.Position) < 2.5f);
        Assert.Contains("E Pick up board", Host.Buttons);
        Host.Press(Keys.E);
        Assert.True(Field<bool>("boardCarried"));
    }

    [Fact]
    public void RefusesWetGroundForTheBoard()
    {
        BorrowBeachBoard();
        // Walking to y = -0.3 brings the player nearer the sea than the beach spot at y = -5, and
        // E must refuse there and keep the board carried.
        Host.Walk(0.4f, -0.3f);
        Host.Face(0f);
        Host.Press(Keys.E);
        Assert.Equal("Find a clear, flatter patch of dry ground for the board.", LastNotice);
        Assert.True(Field<bool>("boardCarried"));
    }
}
