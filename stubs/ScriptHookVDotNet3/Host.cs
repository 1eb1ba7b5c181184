// Stand-in of the script host and the player (not part of the game's API): what example/ and the
// tests use to create a script in the stand-in world, tick it, press keys, place things and read
// what the player sees.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class Host
    {
        private static Script script;

        /// <summary>A new world: time 0, the player (player_one) on the beach at (0, -5), $5000.</summary>
        public static void Reset() { Sim.Reset(); script = null; }

        public static void Start(Script started) { script = started; }

        /// <summary>Runs frames: the world moves, then the script's Tick, then the frame is shown.</summary>
        public static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Sim.Step();
                if (script != null) script.RaiseTick();
                Sim.EndFrame();
                if (Frame != null) Frame();
            }
        }

        public static void Wait(float seconds) { Tick(System.Math.Max(1, (int)(seconds * 1000f / Sim.FrameMs))); }

        public static void Abort()
        {
            if (script != null) script.RaiseAborted();
            script = null;
        }

        public static void Hold(Keys key) { Sim.Held.Add(key); }
        public static void Release(Keys key) { Sim.Held.Remove(key); }

        /// <summary>Holds the key for one frame and lets it go on the next.</summary>
        public static void Press(Keys key) { Hold(key); Tick(); Release(key); Tick(); }

        public static void PlacePlayer(Vector3 position, float heading)
        {
            Body player = Sim.Bodies[Sim.PlayerHandle];
            Sim.Detach(player); player.Vehicle = 0; player.Pos = position; player.Rot = new Vector3(0f, 0f, heading);
        }

        public static void SetPlayerModel(string model) { Sim.Bodies[Sim.PlayerHandle].Model = Sim.HashOf(model); }

        public static void Face(float heading) { Sim.Bodies[Sim.PlayerHandle].Rot.Z = heading; }

        /// <summary>Walks the player there at walking pace, frame by frame, until there or on a board or in a vehicle; false if a minute passed first.</summary>
        public static bool Walk(float x, float y)
        {
            Sim.PlayerWalk = new Vector3(x, y, 0f);
            Body player = Sim.Bodies[Sim.PlayerHandle];
            for (int i = 0; i < 60000 / Sim.FrameMs && Sim.PlayerWalk.HasValue && player.Parent == 0 && player.Vehicle == 0; i++) Tick();
            bool over = !Sim.PlayerWalk.HasValue || player.Parent != 0 || player.Vehicle != 0;
            Sim.PlayerWalk = null;
            return over;
        }

        /// <summary>Places a prop, ped or car of the model; returns it.</summary>
        public static Entity Place(string kind, string model, Vector3 position, float heading)
        {
            Kind k = kind == "ped" ? Kind.Ped : kind == "car" ? Kind.Vehicle : Kind.Prop;
            int handle = Sim.Create(k, Sim.HashOf(model), position, heading);
            if (k == Kind.Vehicle) Sim.Bodies[handle].Pos.Z = Sim.Ground(position.X, position.Y) - Sim.Boxes(Sim.Bodies[handle].Model)[0].Z;
            return Entity.FromHandle(handle);
        }

        public static int Money { get { return Sim.Money; } set { Sim.Money = value; } }
        public static int Time { get { return Sim.Time; } }

        /// <summary>The phone's browser open on a site and page of the in-game internet.</summary>
        public static void Browser(int site, int page) { Sim.BrowserOpen = true; Sim.Site = site; Sim.Page = page; }
        public static void BrowserOff() { Sim.BrowserOpen = false; Sim.Site = Sim.Page = 0; }

        /// <summary>The player's own camera input (look left/right), -1 to 1.</summary>
        public static float Look { get { return Sim.LookInput; } set { Sim.LookInput = value; } }
        public static float CameraHeading { get { return Sim.CameraHeading(); } }

        /// <summary>Everything the player would see or hear as it happens, one line each.</summary>
        public static event Action<string> Seen { add { Sim.Seen += value; } remove { Sim.Seen -= value; } }
        /// <summary>Raised after each frame is shown.</summary>
        public static event Action Frame;
        public static IList<string> Notifications { get { return Sim.Notifications; } }
        public static IList<string> Subtitles { get { return Sim.Subtitles; } }
        public static string Buttons { get { return Sim.Buttons; } }
        public static Vector3? Waypoint { get { return Sim.Waypoint; } }

        public static float Ground(float x, float y) { return Sim.Ground(x, y); }
        public static float WaterLevel(float x, float y) { return Sim.WaterLevel(x, y); }
        public static float RoadY { get { return Sim.RoadY; } }
    }
}
