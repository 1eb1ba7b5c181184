using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh stand-in world with LongboardSurf started in it, as the script host does.</summary>
public abstract class SurfWorld : IDisposable
{
    protected readonly LongboardSurf Script;
    protected readonly List<string> Seen = new List<string>();

    protected SurfWorld()
    {
        Host.Reset();
        Host.Seen += Seen.Add;
        Script = new LongboardSurf();
        Host.Start(Script);
        Host.Tick();
    }

    public void Dispose() { Host.Abort(); }

    protected static Ped Player { get { return Game.Player.Character; } }
    protected static string LastNotice { get { return Host.Notifications.LastOrDefault(); } }
    protected static void Press(Keys key) { Host.Press(key); }
}
