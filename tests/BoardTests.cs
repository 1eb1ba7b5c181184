using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

public class BoardTests : SurfWorld
{
    [Fact]
    public void BorrowsABeachBoardAndReturnsIt()
    {
        Prop beachProp = (Prop)Host.Place("prop", "prop_surf_board_02", new Vector3(1.5f, -6f, 0.35f), 90f);
        Host.Walk(0.4f, -6f);
        Press(Keys.H);
        Assert.Equal("Longboard ready. Face out to sea and walk into the water. H puts it away.", LastNotice);
        Assert.False(beachProp.IsVisible);
        Assert.NotEmpty(World.GetNearbyProps(Player.Position, 3f, new Model("prop_surf_board_ldn_02")));
        Press(Keys.H);
        Assert.Equal("Beach board returned.", LastNotice);
        Assert.True(beachProp.IsVisible);
    }
}
