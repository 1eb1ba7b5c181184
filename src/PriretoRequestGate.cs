/// <summary>
/// Watches the in-game browser for a board's rent or buy page on the board shop's site. Observe
/// is true once per page visit, with the catalog index and whether it is a purchase; moving to
/// another page and back, closing the browser or Reset re-arms it.
/// </summary>
internal sealed class PriretoRequestGate
{
    internal const int Site = PriretoBeachGate.Site;
    // Board i of PriretoBoardCatalog.All is rented on page RentPage + i and bought on
    // BuyPage + i (pages 10..15 and 20..25 for six boards).
    internal const int RentPage = 10;
    internal const int BuyPage = 20;

    private int lastSite = int.MinValue, lastPage = int.MinValue;

    internal bool Observe(bool open, int site, int page, out int index, out bool purchase)
    {
        index = -1;
        purchase = false;
        if (!open)
        {
            Reset();
            return false;
        }
        if (site == lastSite && page == lastPage) return false;
        lastSite = site;
        lastPage = page;
        if (site != Site) return false;
        int count = PriretoBoardCatalog.All.Length;
        if (page >= RentPage && page < RentPage + count) index = page - RentPage;
        else if (page >= BuyPage && page < BuyPage + count) { index = page - BuyPage; purchase = true; }
        return index >= 0;
    }

    /// <summary>Forgets the current page, so the page in view counts as a new visit.</summary>
    internal void Reset()
    {
        lastSite = lastPage = int.MinValue;
    }
}
