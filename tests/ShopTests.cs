/*
 * Exercises the board shop. Opening a shop page in the in-game browser places an order, a courier
 * brings the board, and pressing H at the handoff charges the cash and hands the board over.
 * Buying also writes the board id to an ownership file, renting does not, and a failed save
 * refunds the cash. Page numbers are RentPage, BuyPage or FirstBeachPage plus an index, so the
 * offset picks the catalogue entry or the beach. Further tests cover the beach GPS page, the gates
 * that fire once per browser visit, and the static courier and handoff rules.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>Ordering from the shop site, the beach GPS, returning a rented board.</summary>
public class ShopTests : SurfWorld
{
    /// <summary>
    /// The ownership file is named by the player model hash as eight lowercase hex digits, inside
    /// scripts/PriretoBoards. The failed-save test blocks this folder by putting a file in its
    /// place.
    /// </summary>
    private static string OwnershipFile { get { return Path.Combine("scripts", "PriretoBoards", Player.Model.Hash.ToString("x8") + ".txt"); } }

    [Fact]
    public void RentsABoardPaysAtHandoffAndGetsIt()
    {
        // RentPage + 1 rents catalogue entry 1. The order registers on the next tick, but the cash
        // stays at 5000 until the handoff.
        Host.Browser(PriretoRequestGate.Site, PriretoRequestGate.RentPage + 1);
        Host.Tick();
        Assert.Equal("Egg ordered. Pay $50 when you press H to accept.", LastNotice);
        Assert.Equal(5000, Host.Money);
        Assert.NotNull(Field<Ped>("deliveryDog"));
        Assert.True(UntilNotice("Your board is here. Press H to take it.", 60f));
        Host.Press(Keys.H);
        // The handoff charges exactly the quoted rent: 5000 - 50 = 4950.
        Assert.Equal(4950, Host.Money);
        Assert.True(Field<bool>("boardCarried"));
        Assert.Equal("egg", Field<PriretoBoard>("activePriretoBoard").Id);
        Assert.False(File.Exists(OwnershipFile));
    }

    [Fact]
    public void BuysABoardSavesItAndRefusesASecondPurchase()
    {
        OrderAndTake(0, true);
        // The cost is read from the catalogue entry, so the check still holds if the buy price
        // changes.
        Assert.Equal(5000 - PriretoBoardCatalog.All[0].Buy, Host.Money);
        Assert.Equal(new[] { "noserider" }, File.ReadAllLines(OwnershipFile));
        Host.Press(Keys.E);
        Host.Browser(PriretoRequestGate.Site, PriretoRequestGate.BuyPage);
        Host.Tick();
        // A second order for a board already owned is refused and points to home storage instead.
        Assert.Equal("You own Noserider. Collect it from your home board storage.", LastNotice);
    }

    [Fact]
    public void OrdersNothingWithoutTheCashAndCancelsAHandoffItCannotPay()
    {
        // With $10 against a $60 quote, the order fails on the spot and no courier appears. The
        // browser is then closed and ticked, so the gate re-arms before the next order.
        Host.Money = 10;
        Host.Browser(PriretoRequestGate.Site, PriretoRequestGate.RentPage);
        Host.Tick();
        Assert.Equal("Not enough cash: $60 needed. No charge made.", LastNotice);
        Assert.Null(Field<Ped>("courier"));
        Host.BrowserOff();
        Host.Tick();
        Host.Money = 5000;
        OrderAndWait(0, false);
        // Cash is checked again at the handoff, so dropping it after ordering cancels the
        // delivery, leaves the money at 10 and gives no board.
        Host.Money = 10;
        Host.Press(Keys.H);
        Assert.Contains("Not enough cash at handoff. Delivery cancelled; no charge.", Host.Notifications);
        Assert.Equal(10, Host.Money);
        Assert.False(Field<bool>("boardCarried"));
    }

    [Fact]
    public void AFailedSaveRestoresTheCash()
    {
        // A plain file where the ownership folder should be makes the save fail, and the purchase
        // must then be fully rolled back.
        File.WriteAllText(Path.Combine("scripts", "PriretoBoards"), "not a folder");
        OrderAndTake(4, true);
        Assert.Contains("Checkout could not save. Cash restored; delivery cancelled.", Host.Notifications);
        Assert.Equal(5000, Host.Money);
        Assert.False(Field<bool>("boardCarried"));
    }

    [Fact]
    public void ComesByTruckOnlyInTheCity()
    {
        // This moves the player onto the inland road, the place where the courier comes by truck.
        Host.PlacePlayer(new Vector3(0f, Host.RoadY, Host.Ground(0f, Host.RoadY) + 1f), 0f);
        OrderAndTake(2, false);
        Assert.Contains("The attendant is coming by pickup.", Host.Notifications);
        Assert.Equal("fish", Field<PriretoBoard>("activePriretoBoard").Id);
        // Across these three cases, the truck is used only when the first flag is false and the
        // next two are true.
        Assert.False(CourierTravelRules.UseTruck(true, true, false, 5f, 0f));
        Assert.False(CourierTravelRules.UseTruck(false, false, true, 5f, 0f));
        Assert.True(CourierTravelRules.UseTruck(false, true, true, 5f, 0f));
    }

    [Fact]
    public void BeachPageSetsTheWaypointOncePerVisit()
    {
        Host.Browser(PriretoBeachGate.Site, PriretoBeachGate.FirstBeachPage + 1);
        // Three ticks with the page still open produce a single notification, so the waypoint is
        // set once per visit.
        Host.Tick(3);
        Assert.Equal("Beach GPS set. Close the browser to follow your waypoint.", LastNotice);
        Assert.Equal(-1486f, Host.Waypoint.Value.X);
        Assert.Single(Host.Notifications);
    }

    [Fact]
    public void GatesFireOncePerVisitAndReArm()
    {
        PriretoRequestGate gate = new PriretoRequestGate();
        int index; bool purchase;
        Assert.True(gate.Observe(true, PriretoRequestGate.Site, PriretoRequestGate.BuyPage + 3, out index, out purchase));
        Assert.Equal(3, index);
        Assert.True(purchase);
        // The same page seen again in the same visit is ignored until an observation with the
        // browser closed re-arms the gate.
        Assert.False(gate.Observe(true, PriretoRequestGate.Site, PriretoRequestGate.BuyPage + 3, out index, out purchase));
        gate.Observe(false, 0, 0, out index, out purchase);
        Assert.True(gate.Observe(true, PriretoRequestGate.Site, PriretoRequestGate.BuyPage + 3, out index, out purchase));
        PriretoBeachGate beaches = new PriretoBeachGate();
        // The beach gate returns -1 for another site or a repeat visit. Otherwise it returns the
        // page's offset from FirstBeachPage, here 0.
        Assert.Equal(-1, beaches.Observe(true, PriretoBeachGate.Site + 1, PriretoBeachGate.FirstBeachPage));
        Assert.Equal(0, beaches.Observe(true, PriretoBeachGate.Site, PriretoBeachGate.FirstBeachPage));
        Assert.Equal(-1, beaches.Observe(true, PriretoBeachGate.Site, PriretoBeachGate.FirstBeachPage));
    }

    [Fact]
    public void ReturnsARentedBoardToTheCollectionAttendant()
    {
        OrderAndTake(1, false);
        // From y = -12, the first H asks for collection, the second cancels it and the third asks
        // again. The attendant then clears both the board skin and the active shop board.
        Host.Walk(0f, -12f);
        Host.Press(Keys.H);
        Assert.Equal("Board collection requested. Keep holding the board. H cancels collection.", LastNotice);
        Host.Press(Keys.H);
        Assert.Equal("Collection cancelled. You still have the board.", LastNotice);
        Assert.True(Field<bool>("boardCarried"));
        Host.Press(Keys.H);
        Assert.True(UntilNotice("Board returned. The attendant has collected it.", 60f));
        Assert.Null(Field<Prop>("beachSkin"));
        Assert.Null(Field<PriretoBoard>("activePriretoBoard"));
    }

    [Fact]
    public void HandoffWalksInWithinReachAndFacesThePlayer()
    {
        Assert.True(CourierTravelRules.CanHandoff(3.2f, 0.3f));
        Assert.False(CourierTravelRules.CanHandoff(6f, 0f));
        Assert.False(CourierTravelRules.CanHandoff(2f, 3f));
        Assert.Equal(90f, CourierTravelRules.Facing(-1f, 0f), 3);
        Assert.Equal(270f, CourierTravelRules.TowardHeading(90f, 5f, 0f), 3);
        // A value of 0.2 counts as stopped and 3 does not.
        Assert.True(DeliveryArrivalRules.Stopped(0.2f));
        Assert.False(DeliveryArrivalRules.Stopped(3f));
    }
}
