// The start: does the script host's part and the player's in the stand-in world. It creates
// LongboardSurf, ticks it, and reads commands (one a line, # comments) from a file or stdin,
// printing what the player sees, each line stamped with game time. Commands: see README.md.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GTA;
using GTA.Math;

static class Program
{
    [DllImport("winmm.dll")] static extern int standin_sounds_playing();

    /// <summary>
    /// Reads commands from the file named by the first argument, or else from standard input, until
    /// the input ends; both "quit" and the end of input return 0.
    /// </summary>
    static int Main(string[] args)
    {
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        Host.Reset();
        // Each seen line is stamped with game time in seconds with three decimals, so Host.Time
        // 1500 prints as "[   1.500s]".
        Action<string> show = seen => Console.WriteLine("[{0,8:0.000}s] {1}", Host.Time / 1000.0, seen);
        Host.Seen += show;
        int playing = 0;
        // The count of sounds playing is printed only when it differs from the last count noted,
        // so a frame with an unchanged count prints nothing.
        Host.Frame += () => { int now = standin_sounds_playing(); if (now != playing) show("sounds playing: " + (playing = now)); };
        Host.Start(new LongboardSurf());
        Host.Tick();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Text after the first '#' is dropped, then the rest is split on whitespace with empty
            // entries removed, so "walk 3 4 # go" gives "walk", "3" and "4".
            string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try
            {
                switch (w[0])
                {
                    // Without a fifth word the heading is 0.
                    case "at": Host.PlacePlayer(new Vector3(F(w[1]), F(w[2]), F(w[3])), w.Length > 4 ? F(w[4]) : 0f); Host.Tick(); break;
                    case "player": Host.SetPlayerModel(w[1]); Host.Tick(); break;
                    case "walk": if (!Host.Walk(F(w[1]), F(w[2]))) Console.WriteLine("(could not get there)"); break;
                    case "face": Host.Face(F(w[1])); Host.Tick(); break;
                    case "prop": case "ped": case "car": Host.Place(w[0], w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])), w.Length > 5 ? F(w[5]) : 0f); Host.Tick(); break;
                    case "money": Host.Money = int.Parse(w[1], CultureInfo.InvariantCulture); Host.Tick(); break;
                    case "browser": if (w[1] == "off") Host.BrowserOff(); else Host.Browser(int.Parse(w[1]), int.Parse(w[2])); Host.Tick(); break;
                    case "press": Host.Press(Key(w[1])); break;
                    case "hold": Host.Hold(Key(w[1])); Host.Tick(); break;
                    case "release": Host.Release(Key(w[1])); Host.Tick(); break;
                    case "look": Host.Look = F(w[1]); Host.Tick(); break;
                    case "tick": Host.Tick(int.Parse(w[1])); break;
                    case "wait": Host.Wait(F(w[1])); break;
                    // The remaining words, joined again by single spaces, are the text to wait
                    // for.
                    case "until": Until(string.Join(" ", w, 1, w.Length - 1)); break;
                    case "quit": Host.Abort(); return 0;
                    default: Console.WriteLine("(unknown command: " + w[0] + ")"); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Console.WriteLine("(cannot read: " + line.Trim() + ")");
            }
        }
        // At the end of the input the host is aborted, just as "quit" does.
        Host.Abort();
        return 0;
    }

    /// <summary>Lets time pass, two minutes at most, until a notification with the text shows, as a player waits for it.</summary>
    static void Until(string text)
    {
        // Only notifications added after this point count, so an earlier one with the same text
        // does not end the wait.
        int seen = Host.Notifications.Count;
        // 120000 / 33 gives 3636 ticks, which is two minutes at 33 ms a tick.
        for (int i = 0; i < 120000 / 33; i++)
        {
            Host.Tick();
            for (int k = seen; k < Host.Notifications.Count; k++) if (Host.Notifications[k].Contains(text)) return;
        }
        Console.WriteLine("(not seen: " + text + ")");
    }

    /// <summary>
    /// The invariant culture makes "1.5" read the same under any system locale.
    /// </summary>
    static float F(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Key names match without regard to case, so "space" gives Keys.Space; an unknown name throws
    /// an ArgumentException, which Main catches.
    /// </summary>
    static Keys Key(string name) { return (Keys)Enum.Parse(typeof(Keys), name, true); }
}
