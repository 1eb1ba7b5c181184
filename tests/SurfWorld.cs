using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh stand-in world with LongboardSurf started in it, as the script host does, in a folder
/// of its own (the script keeps its files under scripts/). The player stands on the beach at
/// (0, -5) facing the sea; the road is inland at y = -60.
/// </summary>
public abstract class SurfWorld : IDisposable
{
    protected readonly LongboardSurf Script;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "surf-" + Guid.NewGuid().ToString("N"));
    private readonly string previous = Environment.CurrentDirectory;

    /// <param name="storage">The character homes (scripts/PriretoStorage.ini) the script starts with.</param>
    protected SurfWorld(string storage = null)
    {
        Directory.CreateDirectory(Path.Combine(folder, "scripts"));
        Environment.CurrentDirectory = folder;
        if (storage != null) File.WriteAllText(Path.Combine("scripts", "PriretoStorage.ini"), storage);
        Host.Reset();
        Script = new LongboardSurf();
        Host.Start(Script);
        Host.Tick();
    }

    public void Dispose()
    {
        Host.Abort();
        Environment.CurrentDirectory = previous;
        Directory.Delete(folder, true);
    }

    protected static Ped Player { get { return Game.Player.Character; } }
    protected static string LastNotice { get { return Host.Notifications.LastOrDefault(); } }

    /// <summary>Ticks until the condition holds; false if it did not within the time.</summary>
    protected static bool Until(Func<bool> condition, float seconds)
    {
        for (int i = 0; i < seconds * 30 && !condition(); i++) Host.Tick();
        return condition();
    }

    protected static bool UntilNotice(string text, float seconds)
    {
        int seen = Host.Notifications.Count;
        return Until(() => Host.Notifications.Skip(seen).Any(n => n.Contains(text)), seconds);
    }

    protected static void Hold(Keys key, float seconds) { Host.Hold(key); Host.Wait(seconds); Host.Release(key); }

    protected T Field<T>(string name) { return (T)typeof(LongboardSurf).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Script); }
    protected void SetField(string name, object value) { typeof(LongboardSurf).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Script, value); }
    protected string Mode { get { return Field<object>("surfMode").ToString(); } }

    /// <summary>Takes a beach board lying at (1.5, -6).</summary>
    protected Prop BorrowBeachBoard()
    {
        Prop beachProp = (Prop)Host.Place("prop", "prop_surf_board_02", new Vector3(1.5f, -6f, 0.35f), 90f);
        Host.Walk(0.4f, -6f);
        Host.Press(Keys.H);
        return beachProp;
    }

    /// <summary>Orders board i of the shop's catalogue (rent or buy) on its page and waits for the attendant to arrive.</summary>
    protected void OrderAndWait(int index, bool buy)
    {
        Host.Browser(PriretoRequestGate.Site, (buy ? PriretoRequestGate.BuyPage : PriretoRequestGate.RentPage) + index);
        Host.Tick();
        Host.BrowserOff();
        Assert.True(UntilNotice("Your board is here. Press H to take it.", 60f));
    }

    /// <summary>Orders board i and takes it from the attendant.</summary>
    protected void OrderAndTake(int index, bool buy)
    {
        OrderAndWait(index, buy);
        Host.Press(Keys.H);
    }

    /// <summary>Walks into the sea carrying the board until it launches, then paddles out and turns to the shore.</summary>
    protected void PaddleOut(float seconds = 5f)
    {
        Host.Walk(Player.Position.X, 20f);
        Assert.Equal("Sit", Mode);
        Hold(Keys.W, seconds);
        Host.Hold(Keys.A);
        Assert.True(Until(() => Math.Abs(Field<float>("surfHeading") - 180f) < 10f, 5f));
        Host.Release(Keys.A);
    }

    /// <summary>Sitting faced to the shore, waits for a wave face to reach the board, then paddles until it is caught.</summary>
    protected void CatchAWave()
    {
        Func<bool> face = () => { Vector3 p = Player.Position; return Host.WaterLevel(p.X, p.Y + 2.5f) - Host.WaterLevel(p.X, p.Y - 2.5f) > 0.3f; };
        Assert.True(Until(face, 10f));
        Host.Hold(Keys.W);
        Assert.True(UntilNotice("Wave caught! Press Space to pop up.", 10f));
    }
}
