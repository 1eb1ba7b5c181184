/// <summary>
/// The six shop boards, longest first. The order matters: NPC skill picks index 0, 1-3 or 2-5,
/// and the browser's rent/buy pages and the home rack index into it.
/// </summary>
internal static class PriretoBoardCatalog
{
    // Speed, Turn and Paddle are multipliers around 1. The longboard paddles best and turns
    // least; the shortboards turn more and paddle less. Rent and Buy are dollars.
    internal static readonly PriretoBoard[] All =
    {
        //                 id           name        model            style                 speed  turn   paddle nose   rent  buy
        new PriretoBoard("noserider", "Noserider", "mz_noserider", SurfStyle.Longboard,  1.08f, 0.85f, 1.15f, true,  60,   900),
        new PriretoBoard("egg",       "Egg",       "mz_egg",       SurfStyle.Midlength,  1.06f, 0.95f, 1.07f, false, 50,   750),
        new PriretoBoard("fish",      "Fish",      "mz_fish",      SurfStyle.Shortboard, 1.04f, 1.10f, 0.98f, false, 45,   650),
        new PriretoBoard("twin",      "Twin Fin",  "mz_twin",      SurfStyle.Shortboard, 1.03f, 1.15f, 0.95f, false, 45,   680),
        new PriretoBoard("thruster",  "Thruster",  "mz_thruster",  SurfStyle.Shortboard, 1.00f, 1.20f, 0.92f, false, 50,   720),
        new PriretoBoard("stepup",    "Step-Up",   "mz_stepup",    SurfStyle.Shortboard, 1.02f, 1.10f, 0.90f, false, 55,   800),
    };
}
