/// <summary>
/// One board of the Prireto shop: its id, display name, prop model, riding style, handling
/// multipliers (1 = the plain beach longboard) and dollar prices.
/// </summary>
internal sealed class PriretoBoard
{
    internal PriretoBoard(string id, string name, string model, SurfStyle style,
        float speed, float turn, float paddle, bool noseRide, int rent, int buy)
    {
        Id = id;
        Name = name;
        Model = model;
        Style = style;
        Speed = speed;
        Turn = turn;
        Paddle = paddle;
        NoseRide = noseRide;
        Rent = rent;
        Buy = buy;
    }

    internal string Id { get; }
    internal string Name { get; }
    internal string Model { get; }
    internal SurfStyle Style { get; }
    internal float Speed { get; }
    internal float Turn { get; }
    internal float Paddle { get; }
    internal bool NoseRide { get; }
    internal int Rent { get; }
    internal int Buy { get; }
}
