/// <summary>
/// Watches the in-game browser for the board shop's beach pages. Observe returns the beach index
/// (0..3) once per page visit; moving to another page and back, or closing the browser, re-arms it.
/// </summary>
internal sealed class PriretoBeachGate
{
    // The board shop's site id, shared with PriretoRequestGate.
    internal const int Site = 70;
    // Beach pages are 1..4 (beach index 0..3).
    internal const int FirstBeachPage = 1;
    internal const int BeachCount = 4;

    private int lastSite = int.MinValue, lastPage = int.MinValue;

    internal int Observe(bool open, int site, int page)
    {
        if (!open)
        {
            lastSite = lastPage = int.MinValue;
            return -1;
        }
        // The same page seen again is the same visit.
        if (site == lastSite && page == lastPage) return -1;
        lastSite = site;
        lastPage = page;
        if (site != Site || page < FirstBeachPage || page >= FirstBeachPage + BeachCount) return -1;
        return page - FirstBeachPage;
    }
}
