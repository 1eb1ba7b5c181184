// Stand-in of the game world behind the script API (ScriptHookVDotNet v3): a small, consistent
// world that every native answers from. Axes as the game's: X east, Y north, Z up; heading in
// degrees, 0 = +Y, 90 = -X. One straight beach along X: land to the south (y < 0) rising gently
// inland, the sea to the north with a swell travelling toward the shore, and a straight road
// inland at y = RoadY. Natives that only draw, stream or play effects record what they were asked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;
using N = GTA.Native.Hash;

namespace GTA
{
    internal enum Kind { Ped, Vehicle, Prop }

    internal sealed class Body
    {
        internal static readonly Body Gone = new Body();
        internal int Handle, Model, Parent, Vehicle, Health = 200, MaxHealth = 200, Alpha = 255, LastDamager;
        internal Kind Kind;
        internal Vector3 Pos, Rot, Velocity, AttachOffset, AttachRot;
        internal bool Visible = true, Frozen, Collision = true, Gravity = true, Persistent, Invincible, Dead, BlockEvents, CanRagdoll = true, Handbrake;
        internal bool[] Proofs = new bool[8];
        internal Job Task;
        internal readonly List<Clip> Clips = new List<Clip>();
        internal int JumpUntil;
    }

    internal sealed class Clip
    {
        internal string Dict, Name;
        internal float Phase, Speed = 1f, LengthMs;
        internal bool Loop, Hold, Secondary;
        internal int EndsAt;
    }

    internal sealed class Job
    {
        internal string Kind;
        internal Vector3 Target, Offset;
        internal int Entity, Until, At;
        internal float Speed, Stop;
    }

    internal sealed class BlipState
    {
        internal string Name = "";
        internal BlipColor Color;
        internal BlipSprite Sprite;
        internal bool ShortRange;
        internal Vector3 Position;
    }

    internal static class Sim
    {
        internal const int FrameMs = 33;
        internal const float RoadY = -60f;
        internal static int Time, PlayerHandle, Money, NextHandle;
        internal static bool BrowserOpen;
        internal static int Site, Page;
        internal static float LookInput, CameraRelative;
        internal static Vector3? PlayerWalk;
        internal static readonly HashSet<Keys> Held = new HashSet<Keys>();
        internal static readonly HashSet<string> Loaded = new HashSet<string>();
        internal static readonly Dictionary<int, Body> Bodies = new Dictionary<int, Body>();
        internal static readonly Dictionary<int, BlipState> Blips = new Dictionary<int, BlipState>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static readonly List<string> Notifications = new List<string>(), Subtitles = new List<string>();
        internal static readonly HashSet<int> LoopedEffects = new HashSet<int>();
        internal static Vector3? Waypoint;
        internal static Action<string> Seen;
        private static readonly Dictionary<int, object[]> probes = new Dictionary<int, object[]>();
        private static List<string> slots = new List<string>(), method, frameText = new List<string>();
        private static string shownButtons = "", shownText = "";
        private static bool drawnThisFrame, cameraTurnedThisFrame, cameraTurning;

        internal static void Reset()
        {
            Time = 0; Money = 5000; NextHandle = 1; BrowserOpen = false; Site = Page = 0;
            LookInput = CameraRelative = 0f; PlayerWalk = null; Waypoint = null;
            Held.Clear(); Loaded.Clear(); Bodies.Clear(); Blips.Clear(); Notifications.Clear(); Subtitles.Clear();
            LoopedEffects.Clear(); probes.Clear(); slots = new List<string>(); frameText.Clear();
            shownButtons = shownText = ""; Seen = null; cameraTurnedThisFrame = cameraTurning = false;
            PlayerHandle = Create(Kind.Ped, HashOf("player_one"), new Vector3(0f, -5f, Ground(0f, -5f) + 1f), 0f);
        }

        internal static void Show(string text) { if (Seen != null) Seen(text); }

        // ---- models ----------------------------------------------------------------------------

        internal static int HashOf(string name)
        {
            // Jenkins one-at-a-time over the lower-cased name, as the game hashes model names.
            uint h = 0;
            foreach (char c in name.ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            Names[(int)h] = name.ToLowerInvariant();
            return (int)h;
        }

        internal static string ModelName(int hash) { string name; return Names.TryGetValue(hash, out name) ? name : null; }

        private static readonly string[] Pickups = { "bison", "bison2", "bison3", "bobcatxl", "sadler", "sadler2", "sandking", "sandking2", "rebel", "rebel2", "bodhi2", "picador", "ratloader", "ratloader2", "riata", "kamacho", "caracara", "caracara2", "everon", "yosemite", "yosemite2", "yosemite3", "waltonl35" };
        private static readonly string[] Cars = { "blista", "asea", "premier", "emperor", "panto", "sultan", "surfer", "surfer2", "ingot", "stanier", "tailgater" };

        internal static bool IsPickup(string name) { return Array.IndexOf(Pickups, name) >= 0; }
        internal static bool IsCar(int hash) { string n = ModelName(hash) ?? ""; return IsPickup(n) || Array.IndexOf(Cars, n) >= 0; }
        internal static bool IsDog(string name) { return name.StartsWith("a_c_") || (name.StartsWith("dlb_") && name.Length == 9 && char.IsDigit(name[8])); }

        /// <summary>The model's boxes in its own space; the first is the whole extent.</summary>
        internal static Vector3[] Boxes(int hash)
        {
            string n = ModelName(hash) ?? "";
            if (IsDog(n)) return new[] { new Vector3(-0.2f, -0.55f, -0.5f), new Vector3(0.2f, 0.55f, 0.3f) };
            if (n.StartsWith("a_") || n.StartsWith("player_") || n.StartsWith("s_") || n.StartsWith("u_")) return new[] { new Vector3(-0.35f, -0.25f, -1f), new Vector3(0.35f, 0.25f, 0.9f) };
            if (IsPickup(n)) return new[] { new Vector3(-1f, -2.7f, -0.7f), new Vector3(1f, 2.7f, 1.1f), new Vector3(-1f, -0.4f, -0.7f), new Vector3(1f, 2.7f, 1.1f), new Vector3(-1f, -2.7f, -0.7f), new Vector3(1f, -0.4f, 0.25f) };
            if (IsCar(hash)) return new[] { new Vector3(-0.95f, -2.3f, -0.6f), new Vector3(0.95f, 2.3f, 0.9f) };
            if (n == "mz_homerack") return new[] { new Vector3(-1f, -0.25f, 0f), new Vector3(1f, 0.25f, 1.6f) };
            if (n.StartsWith("prop_surf_board") || n == "dlb_longboard") return new[] { new Vector3(-0.28f, -1.35f, -0.05f), new Vector3(0.28f, 1.35f, 0.05f) };
            if (n.StartsWith("mz_"))
            {
                float half = n == "mz_noserider" ? 1.45f : n == "mz_egg" ? 1.1f : n == "mz_fish" ? 0.85f : n == "mz_twin" ? 0.9f : n == "mz_thruster" ? 0.95f : 1.05f;
                float width = n == "mz_noserider" ? 0.295f : n == "mz_egg" ? 0.275f : n == "mz_fish" ? 0.28f : n == "mz_twin" ? 0.26f : n == "mz_thruster" ? 0.245f : 0.22f;
                return new[] { new Vector3(-width, -half, -0.04f), new Vector3(width, half, 0.04f) };
            }
            return new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) };
        }

        // ---- terrain and sea -----------------------------------------------------------------------

        /// <summary>One slope of 1 in 20 from the land inland down to the seabed 5 m deep 100 m out, then flatter.</summary>
        internal static float Ground(float x, float y)
        {
            if (y <= 100f) return -0.05f * y;
            return -5f - 0.02f * (y - 100f);
        }

        private static Vector3 GroundNormal(float x, float y)
        {
            float slope = (Ground(x, y + 0.05f) - Ground(x, y - 0.05f)) / 0.1f;
            Vector3 n = new Vector3(0f, -slope, 1f); n.Normalize(); return n;
        }

        /// <summary>
        /// Sea level 0 with a swell of 0.4 m and a 6 s period travelling toward the shore, 27 m long at
        /// 4.5 m/s in deep water and slowing to √(g·depth) where the seabed shoals (inside y = 41.3);
        /// it dies out over the last 25 m.
        /// </summary>
        internal static float WaterLevel(float x, float y)
        {
            float amplitude = 0.4f * System.Math.Max(0f, System.Math.Min(1f, (y - 1f) / 24f));
            // Seconds a crest takes from y to the waterline: ∫ dy / √(9.81·0.05·y) = 2√y / 0.7 in the shallows.
            double shoal = 41.3, travel = y <= 0f ? 0.0 : y < shoal ? 2 * System.Math.Sqrt(y) / 0.7 : 2 * System.Math.Sqrt(shoal) / 0.7 + (y - shoal) / 4.5;
            return amplitude * (float)System.Math.Sin(2 * System.Math.PI / 6.0 * (travel + Time / 1000.0));
        }

        internal static bool HasWater(float x, float y) { return WaterLevel(x, y) > Ground(x, y); }
        internal static bool Dry(float x, float y) { return !HasWater(x, y); }

        internal static Vector3 StreetPoint(Vector3 p) { return new Vector3(p.X, RoadY, Ground(p.X, RoadY)); }

        /// <summary>Where a free ped's root rests: standing on the ground, or floating with the head out in deep water.</summary>
        private static float RestZ(Body b, Vector3 p)
        {
            float height = IsDog(ModelName(b.Model) ?? "") ? 0.5f : 1f, g = Ground(p.X, p.Y);
            if (HasWater(p.X, p.Y) && WaterLevel(p.X, p.Y) - g > height * 1.4f) return WaterLevel(p.X, p.Y) - height * 0.4f;
            return g + height;
        }

        internal static bool InWater(Body b)
        {
            Vector3 p = WorldPosition(b);
            return b != Body.Gone && b.Vehicle == 0 && HasWater(p.X, p.Y) && p.Z + Boxes(b.Model)[0].Z < WaterLevel(p.X, p.Y);
        }

        // ---- entities and transforms ------------------------------------------------------------

        internal static int Create(Kind kind, int model, Vector3 position, float heading)
        {
            // A model hash never named through HashOf gives handle 0, so nothing is created, even
            // for a model the game would load.
            if (ModelName(model) == null) return 0;
            Body b = new Body { Handle = NextHandle++, Kind = kind, Model = model, Pos = position, Rot = new Vector3(0f, 0f, heading) };
            Bodies[b.Handle] = b;
            return b.Handle;
        }

        /// <summary>Creates a ped or vehicle for the script and shows it.</summary>
        internal static Entity Spawn(Kind kind, int model, Vector3 position, float heading)
        {
            int handle = Create(kind, model, position, heading);
            if (handle != 0) Show(kind.ToString().ToLowerInvariant() + " created: " + ModelName(model) + " #" + handle + " at " + position);
            return Entity.FromHandle(handle);
        }

        internal static void Delete(int handle)
        {
            Body b;
            if (!Bodies.TryGetValue(handle, out b)) return;
            if (b.Kind != Kind.Prop) Show(b.Kind.ToString().ToLowerInvariant() + " deleted: " + ModelName(b.Model) + " #" + handle + " at " + WorldPosition(b));
            foreach (Body child in Bodies.Values.Where(c => c.Parent == handle || c.Vehicle == handle).ToList())
            { Detach(child); child.Vehicle = 0; }
            Bodies.Remove(handle);
        }

        internal static Body Get(object argument)
        {
            Body b;
            return argument is int && Bodies.TryGetValue((int)argument, out b) ? b : Body.Gone;
        }

        private static float[,] Matrix(Vector3 degrees)
        {
            // Applies Y (roll), then X (pitch), then Z (yaw) to a local point.
            double a = degrees.X * System.Math.PI / 180, b = degrees.Y * System.Math.PI / 180, c = degrees.Z * System.Math.PI / 180;
            float ca = (float)System.Math.Cos(a), sa = (float)System.Math.Sin(a), cb = (float)System.Math.Cos(b), sb = (float)System.Math.Sin(b), cc = (float)System.Math.Cos(c), sc = (float)System.Math.Sin(c);
            return new[,] { { cc * cb - sc * sa * sb, -sc * ca, cc * sb + sc * sa * cb }, { sc * cb + cc * sa * sb, cc * ca, sc * sb - cc * sa * cb }, { -ca * sb, sa, ca * cb } };
        }

        private static float[,] Multiply(float[,] m, float[,] n)
        {
            float[,] r = new float[3, 3];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) r[i, j] = m[i, 0] * n[0, j] + m[i, 1] * n[1, j] + m[i, 2] * n[2, j];
            return r;
        }

        private static Vector3 Apply(float[,] m, Vector3 v) { return new Vector3(m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z, m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z, m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z); }
        private static Vector3 ApplyTransposed(float[,] m, Vector3 v) { return new Vector3(m[0, 0] * v.X + m[1, 0] * v.Y + m[2, 0] * v.Z, m[0, 1] * v.X + m[1, 1] * v.Y + m[2, 1] * v.Z, m[0, 2] * v.X + m[1, 2] * v.Y + m[2, 2] * v.Z); }

        private static Vector3 Euler(float[,] m)
        {
            const double deg = 180.0 / System.Math.PI;
            float pitch = (float)(System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, m[2, 1]))) * deg);
            return new Vector3(pitch, (float)(System.Math.Atan2(-m[2, 0], m[2, 2]) * deg), (float)(System.Math.Atan2(-m[0, 1], m[1, 1]) * deg));
        }

        private static float[,] WorldMatrix(Body b)
        {
            if (b.Parent != 0 && Bodies.ContainsKey(b.Parent)) return Multiply(WorldMatrix(Bodies[b.Parent]), Matrix(b.AttachRot));
            if (b.Vehicle != 0 && Bodies.ContainsKey(b.Vehicle)) return WorldMatrix(Bodies[b.Vehicle]);
            return Matrix(b.Rot);
        }

        internal static Vector3 WorldPosition(Body b)
        {
            if (b.Parent != 0 && Bodies.ContainsKey(b.Parent)) return ToWorld(Bodies[b.Parent], b.AttachOffset);
            if (b.Vehicle != 0 && Bodies.ContainsKey(b.Vehicle)) return ToWorld(Bodies[b.Vehicle], new Vector3(-0.4f, 0.3f, 0.5f));
            return b.Pos;
        }

        internal static Vector3 WorldRotation(Body b) { return Euler(WorldMatrix(b)); }
        internal static Vector3 ToWorld(Body b, Vector3 local) { return WorldPosition(b) + Apply(WorldMatrix(b), local); }
        internal static Vector3 ToLocal(Body b, Vector3 world) { return ApplyTransposed(WorldMatrix(b), world - WorldPosition(b)); }

        internal static void Detach(Body b)
        {
            if (b.Parent == 0) return;
            Vector3 position = WorldPosition(b), rotation = WorldRotation(b);
            b.Parent = 0; b.Pos = position; b.Rot = rotation;
        }

        internal static void Place(Body b, Vector3 position)
        {
            if (b == Body.Gone || b.Parent != 0) return;
            b.Vehicle = 0; b.Pos = position;
        }

        internal static T[] Nearby<T>(Kind kind, Vector3 position, float radius, Model[] models) where T : Entity
        {
            return Bodies.Values.Where(b => b.Kind == kind && (radius == float.MaxValue || WorldPosition(b).DistanceTo(position) <= radius)
                && (models == null || models.Length == 0 || models.Any(m => m.Hash == b.Model))).Select(b => (T)Entity.FromHandle(b.Handle)).ToArray();
        }

        internal static Blip AddBlip(Vector3 position, int entity)
        {
            int handle = NextHandle++;
            Blips[handle] = new BlipState { Position = position };
            return new Blip(handle);
        }

        internal static int StartEffect(bool looped)
        {
            int handle = NextHandle++;
            if (looped) LoopedEffects.Add(handle);
            return handle;
        }

        // ---- camera and view -----------------------------------------------------------------------

        internal static float CameraHeading() { return Bodies.ContainsKey(PlayerHandle) ? WorldRotation(Bodies[PlayerHandle]).Z + CameraRelative : CameraRelative; }

        internal static Vector3 CameraPosition()
        {
            Vector3 player = Bodies.ContainsKey(PlayerHandle) ? WorldPosition(Bodies[PlayerHandle]) : Vector3.Zero;
            double h = CameraHeading() * System.Math.PI / 180;
            return player - new Vector3(-(float)System.Math.Sin(h), (float)System.Math.Cos(h), 0f) * 4f + new Vector3(0f, 0f, 1f);
        }

        /// <summary>In view: within 150 m of the camera and inside a 50-degree half-angle around where it looks.</summary>
        internal static bool InView(Vector3 p)
        {
            Vector3 to = p - CameraPosition(); to.Z = 0f;
            if (to.Length() > 150f) return false;
            if (to.Length() < 1f) return true;
            double h = CameraHeading() * System.Math.PI / 180;
            return Vector3.Dot(to / to.Length(), new Vector3(-(float)System.Math.Sin(h), (float)System.Math.Cos(h), 0f)) > System.Math.Cos(50 * System.Math.PI / 180);
        }

        // ---- time ----------------------------------------------------------------------------------

        /// <summary>Runs the world for at least one frame, as Script.Wait does.</summary>
        internal static void Advance(int ms)
        {
            // Rounds up to whole 33 ms frames, at least one: 0 ms runs 1 frame and 100 ms runs 4.
            // Only the world steps; the script's Tick and the end of the frame are not run, unlike
            // a Wait in the game.
            int frames = System.Math.Max(1, (ms + FrameMs - 1) / FrameMs);
            for (int i = 0; i < frames; i++) Step();
        }

        internal static void Step()
        {
            Time += FrameMs;
            float dt = FrameMs / 1000f;
            foreach (Body b in Bodies.Values.ToList())
            {
                if (!Bodies.ContainsKey(b.Handle)) continue;
                StepClips(b, dt);
                if (b.Kind == Kind.Ped) StepPed(b, dt);
            }
        }

        private static void StepClips(Body b, float dt)
        {
            for (int i = b.Clips.Count - 1; i >= 0; i--)
            {
                Clip c = b.Clips[i];
                c.Phase += dt * 1000f * c.Speed / c.LengthMs;
                if (c.Loop) c.Phase %= 1f;
                else if (c.Phase >= 1f) { if (c.Hold) c.Phase = 1f; else { b.Clips.RemoveAt(i); continue; } }
                if (c.EndsAt > 0 && Time >= c.EndsAt) b.Clips.RemoveAt(i);
            }
        }

        private static Vector3 Forward(float heading) { double h = heading * System.Math.PI / 180; return new Vector3(-(float)System.Math.Sin(h), (float)System.Math.Cos(h), 0f); }
        private static float HeadingOf(Vector3 d) { return (float)(System.Math.Atan2(-d.X, d.Y) * 180 / System.Math.PI); }

        private static void StepPed(Body b, float dt)
        {
            Job job = b.Task;
            if (job != null && job.Until > 0 && Time >= job.Until && job.Kind != "leave" && job.Kind != "enter") { b.Task = job = null; }
            if (b.Vehicle != 0)
            {
                if (!Bodies.ContainsKey(b.Vehicle)) b.Vehicle = 0;
                else { StepDriver(b, Bodies[b.Vehicle], job, dt); return; }
            }
            if (b.Parent != 0 || b.Dead || b.Frozen) return;
            Vector3 before = b.Pos, goal = b.Pos;
            float speed = 0f, stop = 0.2f;
            if (b.Handle == PlayerHandle && PlayerWalk.HasValue) { goal = PlayerWalk.Value; speed = 1.6f; }
            else if (job != null && (job.Kind == "go" || job.Kind == "follow" || job.Kind == "enter"))
            {
                goal = job.Kind == "follow" && Bodies.ContainsKey(job.Entity) ? ToWorld(Bodies[job.Entity], job.Offset)
                    : job.Kind == "enter" && Bodies.ContainsKey(job.Entity) ? ToWorld(Bodies[job.Entity], new Vector3(Boxes(Bodies[job.Entity].Model)[0].X - 0.6f, 0.4f, 0f)) : job.Target;
                speed = job.Speed; stop = job.Stop;
            }
            else if (job != null && job.Kind == "wander")
            {
                Vector3 ahead = b.Pos + Forward(b.Rot.Z);
                if (HasWater(ahead.X, ahead.Y)) b.Rot.Z += 180f;   // a wandering ped keeps to dry ground
                goal = b.Pos + Forward(b.Rot.Z) * 5f; speed = 1.2f;
            }
            else if (job != null && job.Kind == "turn" && Bodies.ContainsKey(job.Entity)) b.Rot.Z = HeadingOf(WorldPosition(Bodies[job.Entity]) - b.Pos);
            Vector3 to = goal - b.Pos; to.Z = 0f;
            float distance = to.Length();
            if (speed > 0f && distance > stop)
            {
                b.Pos += to / distance * System.Math.Min(distance - stop * 0.5f, speed * dt);
                b.Rot.Z = HeadingOf(to);
            }
            else if (speed > 0f)
            {
                if (b.Handle == PlayerHandle && PlayerWalk.HasValue) PlayerWalk = null;
                else if (job.Kind == "go") b.Task = null;
                else if (job.Kind == "enter" && job.At == 0) job.At = Time + 600;
            }
            if (job != null && job.Kind == "enter" && job.At > 0 && Time >= job.At && Bodies.ContainsKey(job.Entity)) { b.Vehicle = job.Entity; b.Task = null; }
            b.Velocity = (b.Pos - before) / dt;
            if (b.Gravity) b.Pos.Z = RestZ(b, b.Pos);
        }

        private static void StepDriver(Body driver, Body vehicle, Job job, float dt)
        {
            if (job != null && job.Kind == "leave" && Time >= job.At)
            {
                driver.Vehicle = 0; driver.Task = null;
                driver.Pos = ToWorld(vehicle, new Vector3(Boxes(vehicle.Model)[0].X - 0.8f, 0.4f, 0f));
                driver.Pos.Z = RestZ(driver, driver.Pos); driver.Rot = new Vector3(0f, 0f, vehicle.Rot.Z);
                return;
            }
            Vector3 velocity = vehicle.Velocity;
            if (vehicle.Handbrake || job == null || job.Kind == "leave") velocity *= System.Math.Max(0f, 1f - 8f * dt / System.Math.Max(0.1f, velocity.Length()));
            else if (job.Kind == "brake") velocity *= System.Math.Max(0f, 1f - 8f * dt / System.Math.Max(0.1f, velocity.Length()));
            else
            {
                Vector3 to = (job.Kind == "drive" ? job.Target : vehicle.Pos + Forward(vehicle.Rot.Z) * 20f) - vehicle.Pos; to.Z = 0f;
                float distance = to.Length(), wanted = distance <= job.Stop ? 0f : System.Math.Min(job.Speed, System.Math.Max(2f, (distance - job.Stop) * 0.8f));
                Vector3 direction = distance > 0.01f ? to / distance : Forward(vehicle.Rot.Z);
                float current = velocity.Length(), next = current + System.Math.Max(-8f * dt, System.Math.Min(3f * dt, wanted - current));
                velocity = direction * next;
                if (next > 0.1f) vehicle.Rot.Z = HeadingOf(direction);
            }
            vehicle.Velocity = velocity;
            vehicle.Pos += velocity * dt;
            vehicle.Pos.Z = Ground(vehicle.Pos.X, vehicle.Pos.Y) - Boxes(vehicle.Model)[0].Z;
        }

        internal static void ClearTasks(Body b, bool immediately)
        {
            b.Task = null; b.Clips.Clear();
            if (immediately && b.Vehicle != 0) { Vector3 p = WorldPosition(b); b.Vehicle = 0; b.Pos = p; }
        }

        // ---- the end of a frame: what the player sees ------------------------------------------------

        internal static void EndFrame()
        {
            string buttons = drawnThisFrame ? string.Join(", ", slots) : "";
            if (buttons != shownButtons) { shownButtons = buttons; Show("buttons: " + (buttons.Length == 0 ? "(none)" : buttons)); }
            string text = string.Join(" | ", frameText);
            if (text != shownText) { shownText = text; if (text.Length > 0) Show("text: " + text); }
            if (cameraTurnedThisFrame != cameraTurning)
            {
                cameraTurning = cameraTurnedThisFrame;
                Show((cameraTurning ? "camera: turned by the script, heading " : "camera: the script's turn ended, heading ") + ((CameraHeading() % 360f + 360f) % 360f).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }
            drawnThisFrame = cameraTurnedThisFrame = false; frameText.Clear();
        }

        internal static string Buttons { get { return shownButtons; } }

        // ---- shape tests -----------------------------------------------------------------------

        private static int Probe(Vector3 from, Vector3 to, int flags, int ignore)
        {
            float best = float.MaxValue; Vector3 normal = Vector3.Zero; int entity = 0;
            Vector3 d = to - from; float length = d.Length();
            if ((flags & 1) != 0 && length > 0f)
            {
                float previous = 0f;
                for (float t = 0f; t <= 1.0001f; t += System.Math.Min(1f, 0.05f / length))
                {
                    Vector3 p = from + d * t;
                    if (p.Z <= Ground(p.X, p.Y))
                    {
                        float lo = previous, hi = t;
                        for (int i = 0; i < 20; i++) { float mid = (lo + hi) / 2; Vector3 m = from + d * mid; if (m.Z <= Ground(m.X, m.Y)) hi = mid; else lo = mid; }
                        best = hi; Vector3 q = from + d * hi; normal = GroundNormal(q.X, q.Y); break;
                    }
                    previous = t;
                }
            }
            foreach (Body b in Bodies.Values)
            {
                // Flag bit 1 tests the terrain, 2 vehicles, 4 or 8 peds and 16 props; any other
                // bit finds nothing here. A model with more than one box is tested only against
                // its part boxes, never against the whole extent in the first pair.
                bool kind = b.Kind == Kind.Vehicle ? (flags & 2) != 0 : b.Kind == Kind.Ped ? (flags & 12) != 0 : (flags & 16) != 0;
                // Peds seated in a vehicle and bodies with collision off are never hit.
                if (!kind || !b.Collision || b.Handle == ignore || b.Vehicle != 0) continue;
                Vector3 a = ToLocal(b, from), e = ToLocal(b, to);
                Vector3[] boxes = Boxes(b.Model);
                for (int i = boxes.Length > 2 ? 2 : 0; i < boxes.Length; i += 2)
                {
                    float t; Vector3 n;
                    if (SegmentBox(a, e, boxes[i], boxes[i + 1], out t, out n) && t < best)
                    { best = t; entity = b.Handle; normal = ToWorld(b, n) - WorldPosition(b); }
                }
            }
            int handle = NextHandle++;
            probes[handle] = new object[] { best <= 1f ? 1 : 0, best <= 1f ? from + d * best : to, normal, entity };
            return handle;
        }

        private static bool SegmentBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max, out float hit, out Vector3 normal)
        {
            float enter = 0f, leave = 1f; hit = 0f; normal = Vector3.Zero;
            float[] from = { a.X, a.Y, a.Z }, delta = { b.X - a.X, b.Y - a.Y, b.Z - a.Z }, lo = { min.X, min.Y, min.Z }, hi = { max.X, max.Y, max.Z };
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(delta[i]) < 1e-6f) { if (from[i] < lo[i] || from[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - from[i]) / delta[i], t2 = (hi[i] - from[i]) / delta[i], s = -1f;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; s = 1f; }
                if (t1 > enter) { enter = t1; axis = i; sign = s; }
                leave = System.Math.Min(leave, t2);
                if (enter > leave) return false;
            }
            if (axis < 0) return false;
            hit = enter;
            normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }

        private static bool Occupied(Vector3 p, float range, bool vehicles, bool peds, bool objects, int ignore)
        {
            foreach (Body b in Bodies.Values)
            {
                if (b.Handle == ignore || b.Parent != 0 || b.Vehicle != 0 || !b.Collision) continue;
                if (!(b.Kind == Kind.Vehicle ? vehicles : b.Kind == Kind.Ped ? peds : objects)) continue;
                Vector3 local = ToLocal(b, p), min = Boxes(b.Model)[0], max = Boxes(b.Model)[1];
                Vector3 near = new Vector3(System.Math.Max(min.X, System.Math.Min(max.X, local.X)), System.Math.Max(min.Y, System.Math.Min(max.Y, local.Y)), System.Math.Max(min.Z, System.Math.Min(max.Z, local.Z)));
                if ((local - near).Length() <= range) return true;
            }
            return false;
        }

        // ---- bones ---------------------------------------------------------------------------------

        private static Vector3 Bone(Body b, int bone)
        {
            switch (bone)
            {
                case 40269: return new Vector3(0.2f, 0f, 0.45f);
                case 14201: return new Vector3(-0.12f, 0f, -0.95f);
                case 52301: return new Vector3(0.12f, 0f, -0.95f);
                case 18905: return new Vector3(-0.35f, 0.45f, -0.1f);
                case 57005: return new Vector3(0.35f, 0.45f, -0.1f);
                default: return Vector3.Zero;
            }
        }

        // ---- natives -------------------------------------------------------------------------------

        private static float F(InputArgument[] a, int i) { return Convert.ToSingle(a[i].Value); }
        private static int I(InputArgument[] a, int i) { return a[i].Value is bool ? ((bool)a[i].Value ? 1 : 0) : Convert.ToInt32(a[i].Value); }
        private static bool B(InputArgument[] a, int i) { return a[i].Value is bool ? (bool)a[i].Value : Convert.ToDouble(a[i].Value) != 0; }
        private static string S(InputArgument[] a, int i) { return a[i].Value as string; }
        private static Vector3 V(InputArgument[] a, int i) { return new Vector3(F(a, i), F(a, i + 1), F(a, i + 2)); }
        private static Body E(InputArgument[] a, int i) { return Get(a[i].Value); }
        private static void Out(InputArgument[] a, int i, object value) { OutputArgument o = a[i] as OutputArgument; if (o != null) o.SetResult(value); }

        /// <summary>
        /// Fixed lengths by name, not read from the clip: 1.2 s for surf_paddle and surf_sprint,
        /// 2.3 s in any dictionary containing idle_a, 2 s otherwise.
        /// </summary>
        internal static float ClipMs(string dict, string clip)
        {
            if (clip == "surf_paddle" || clip == "surf_sprint") return 1200f;
            if (dict.Contains("idle_a")) return 2300f;
            return 2000f;
        }

        internal static object Call(N hash, InputArgument[] a)
        {
            Body b;
            switch (hash)
            {
                // streaming and assets: everything loads as soon as it is asked for
                case N.REQUEST_ANIM_DICT: Loaded.Add("anim:" + S(a, 0)); return null;
                case N.HAS_ANIM_DICT_LOADED: return Loaded.Contains("anim:" + S(a, 0));
                case N.REQUEST_STREAMED_TEXTURE_DICT: Loaded.Add("txd:" + S(a, 0)); return null;
                case N.HAS_STREAMED_TEXTURE_DICT_LOADED: return Loaded.Contains("txd:" + S(a, 0));
                case N.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED: Loaded.Remove("txd:" + S(a, 0)); return null;
                case N.GET_ANIM_DURATION: return Loaded.Contains("anim:" + S(a, 0)) ? ClipMs(S(a, 0), S(a, 1)) / 1000f : 0f;

                // animations
                case N.TASK_PLAY_ANIM:
                {
                    b = E(a, 0); string dict = S(a, 1), name = S(a, 2);
                    if (b == Body.Gone || !Loaded.Contains("anim:" + dict)) return null;
                    // Blend-in and blend-out speeds are ignored.
                    int duration = I(a, 5), flags = I(a, 6);
                    Clip clip = new Clip { Dict = dict, Name = name, LengthMs = ClipMs(dict, name), Loop = (flags & 1) != 0, Hold = (flags & 2) != 0, Secondary = (flags & 32) != 0, Speed = F(a, 7), EndsAt = duration > 0 ? Time + duration : 0 };
                    if (clip.Speed <= 0f) clip.Speed = 1f;
                    if (b.Kind == Kind.Ped && b.Handle != PlayerHandle && !b.Clips.Any(c => c.Dict == dict && c.Name == name)) Show("clip: " + ModelName(b.Model) + " #" + b.Handle + " plays " + dict + "/" + name + " at " + WorldPosition(b));
                    // A new clip replaces any on the same layer, primary or secondary, and any of
                    // the same name, and starts at phase 0.
                    b.Clips.RemoveAll(c => c.Secondary == clip.Secondary || (c.Dict == dict && c.Name == name));
                    b.Clips.Add(clip);
                    return null;
                }
                case N.IS_ENTITY_PLAYING_ANIM: return E(a, 0).Clips.Any(c => c.Dict == S(a, 1) && c.Name == S(a, 2));
                case N.STOP_ANIM_TASK: E(a, 0).Clips.RemoveAll(c => c.Dict == S(a, 1) && c.Name == S(a, 2)); return null;
                case N.GET_ENTITY_ANIM_CURRENT_TIME: { Clip c = E(a, 0).Clips.FirstOrDefault(x => x.Dict == S(a, 1) && x.Name == S(a, 2)); return c == null ? 0f : c.Phase; }
                case N.SET_ENTITY_ANIM_CURRENT_TIME: foreach (Clip c in E(a, 0).Clips.Where(x => x.Dict == S(a, 1) && x.Name == S(a, 2))) c.Phase = F(a, 3); return null;
                case N.SET_ENTITY_ANIM_SPEED: foreach (Clip c in E(a, 0).Clips.Where(x => x.Dict == S(a, 1) && x.Name == S(a, 2))) c.Speed = F(a, 3); return null;
                case N.PLAY_FACIAL_ANIM: Show("face: " + S(a, 1)); return null;

                // tasks
                case N.CLEAR_PED_TASKS: ClearTasks(E(a, 0), false); return null;
                case N.CLEAR_PED_TASKS_IMMEDIATELY: ClearTasks(E(a, 0), true); return null;
                case N.TASK_GO_STRAIGHT_TO_COORD: return Go(E(a, 0), V(a, 1), F(a, 4), I(a, 5), 0.05f);
                // No path is searched: the ped walks in a straight line as for
                // TASK_GO_STRAIGHT_TO_COORD, only stopping farther off, at least 0.3 m.
                case N.TASK_FOLLOW_NAV_MESH_TO_COORD: return Go(E(a, 0), V(a, 1), F(a, 4), I(a, 5), System.Math.Max(0.3f, F(a, 6)));
                // The ped always walks here and never takes a vehicle, and the timeout is dropped.
                case N.TASK_GO_TO_COORD_ANY_MEANS: return Go(E(a, 0), V(a, 1), F(a, 4), 0, 0.5f);
                case N.TASK_FOLLOW_TO_OFFSET_OF_ENTITY:
                    E(a, 0).Task = new Job { Kind = "follow", Entity = I(a, 1), Offset = V(a, 2), Speed = MoveSpeed(F(a, 5)), Stop = System.Math.Max(0.5f, F(a, 7)), Until = I(a, 6) > 0 ? Time + I(a, 6) : 0 };
                    return null;
                case N.TASK_WANDER_STANDARD: E(a, 0).Task = new Job { Kind = "wander" }; return null;
                case N.TASK_STAND_STILL: E(a, 0).Task = new Job { Kind = "stand", Until = Time + I(a, 1) }; return null;
                case N.TASK_TURN_PED_TO_FACE_ENTITY: E(a, 0).Task = new Job { Kind = "turn", Entity = I(a, 1), Until = Time + System.Math.Max(1, I(a, 2)) }; return null;
                // Only marks the ped as jumping for 700 ms; the ped is not moved.
                case N.TASK_JUMP: E(a, 0).JumpUntil = Time + 700; return null;
                case N.IS_PED_JUMPING: return Time < E(a, 0).JumpUntil;
                // The seat is ignored: the ped walks to a point beside the vehicle's left side and
                // is seated 600 ms after arriving.
                case N.TASK_ENTER_VEHICLE: E(a, 0).Task = new Job { Kind = "enter", Entity = I(a, 1), Speed = MoveSpeed(F(a, 4)), Stop = 0.3f }; return null;
                case N.TASK_LEAVE_VEHICLE: E(a, 0).Task = new Job { Kind = "leave", At = Time + 800 }; return null;
                // Drives straight at the target over any ground, not along roads; the driving
                // style is ignored.
                case N.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE: E(a, 0).Task = new Job { Kind = "drive", Entity = I(a, 1), Target = V(a, 2), Speed = F(a, 5), Stop = F(a, 7) }; return null;
                // Keeps driving straight along the current heading rather than following roads.
                case N.TASK_VEHICLE_DRIVE_WANDER: E(a, 0).Task = new Job { Kind = "wanderdrive", Entity = I(a, 1), Speed = F(a, 2), Stop = 0f }; return null;
                // The action argument is ignored: every temporary action brakes until the given
                // time runs out.
                case N.TASK_VEHICLE_TEMP_ACTION: E(a, 0).Task = new Job { Kind = "brake", Until = Time + I(a, 3) }; return null;

                // vehicles
                case N.SET_PED_INTO_VEHICLE: b = E(a, 0); if (E(a, 1) != Body.Gone) { Detach(b); b.Vehicle = I(a, 1); } return null;
                case N.IS_PED_IN_VEHICLE: return E(a, 0).Vehicle == I(a, 1) && E(a, 0) != Body.Gone;
                case N.IS_PED_IN_ANY_VEHICLE: return E(a, 0).Vehicle != 0;
                case N.SET_VEHICLE_ON_GROUND_PROPERLY:
                    b = E(a, 0); if (b == Body.Gone) return false;
                    b.Pos.Z = Ground(b.Pos.X, b.Pos.Y) - Boxes(b.Model)[0].Z; b.Rot.X = b.Rot.Y = 0f; return true;
                // Engaging the handbrake stops the vehicle at once here.
                case N.SET_VEHICLE_HANDBRAKE: b = E(a, 0); b.Handbrake = B(a, 1); if (b.Handbrake) b.Velocity = Vector3.Zero; return null;
                case N.SET_VEHICLE_ENGINE_ON: return null;
                case N.IS_THIS_MODEL_A_CAR: return IsCar(I(a, 0));
                case N.IS_VEHICLE_A_CONVERTIBLE: return false;
                case N.IS_ANY_VEHICLE_NEAR_POINT: return Bodies.Values.Any(v => v.Kind == Kind.Vehicle && WorldPosition(v).DistanceTo(V(a, 0)) <= F(a, 3));

                // entity state
                case N.SET_ENTITY_COLLISION: E(a, 0).Collision = B(a, 1); return null;
                case N.FREEZE_ENTITY_POSITION: E(a, 0).Frozen = B(a, 1); return null;
                case N.SET_ENTITY_HAS_GRAVITY: E(a, 0).Gravity = B(a, 1); return null;
                case N.SET_ENTITY_COORDS_NO_OFFSET: Place(E(a, 0), V(a, 1)); return null;
                case N.SET_ENTITY_ROTATION: b = E(a, 0); if (b.Parent == 0) b.Rot = V(a, 1); return null;
                case N.SET_ENTITY_QUATERNION: b = E(a, 0); if (b.Parent == 0) b.Rot = FromQuaternion(F(a, 1), F(a, 2), F(a, 3), F(a, 4)); return null;
                case N.SET_ENTITY_VELOCITY: E(a, 0).Velocity = V(a, 1); return null;
                case N.GET_ENTITY_VELOCITY: return E(a, 0).Velocity;
                case N.SET_ENTITY_ALPHA: E(a, 0).Alpha = I(a, 1); return null;
                case N.RESET_ENTITY_ALPHA: E(a, 0).Alpha = 255; return null;
                case N.SET_ENTITY_PROOFS: b = E(a, 0); for (int i = 0; i < 8; i++) b.Proofs[i] = B(a, i + 1); return null;
                case N.GET_ENTITY_PROOFS: b = E(a, 0); for (int i = 0; i < 8; i++) Out(a, i + 1, b.Proofs[i]); return b != Body.Gone;
                case N.IS_ENTITY_DEAD: return E(a, 0).Dead;
                case N.IS_PED_DEAD_OR_DYING: return E(a, 0).Dead;
                case N.RESURRECT_PED: b = E(a, 0); b.Dead = false; b.Health = System.Math.Max(b.Health, 100); return null;
                case N.REVIVE_INJURED_PED: E(a, 0).Dead = false; return null;
                case N.IS_ENTITY_STATIC: return false;
                case N.IS_ENTITY_IN_WATER: return InWater(E(a, 0));
                case N.IS_PED_SWIMMING_UNDER_WATER:
                {
                    b = E(a, 0); Vector3 p = WorldPosition(b);
                    // Under water here means the root lies more than 0.65 m below the surface
                    // while unattached, so a floating ped, resting 0.4 m below, never counts.
                    return b != Body.Gone && b.Parent == 0 && HasWater(p.X, p.Y) && p.Z + 0.6f < WaterLevel(p.X, p.Y) - 0.05f;
                }
                case N.IS_ENTITY_ATTACHED: return E(a, 0).Parent != 0;
                case N.IS_ENTITY_ATTACHED_TO_ENTITY: return E(a, 0) != Body.Gone && E(a, 0).Parent == I(a, 1);
                case N.IS_ENTITY_ATTACHED_TO_ANY_PED: return Get(E(a, 0).Parent).Kind == Kind.Ped && E(a, 0).Parent != 0;
                case N.ATTACH_ENTITY_TO_ENTITY:
                {
                    b = E(a, 0); Body parent = E(a, 1);
                    for (Body up = parent; up != Body.Gone; up = Get(up.Parent)) if (up == b) return null;
                    if (b == Body.Gone || parent == Body.Gone) return null;
                    b.Parent = parent.Handle; b.Vehicle = 0; b.AttachOffset = V(a, 3); b.AttachRot = V(a, 6); b.Velocity = Vector3.Zero;
                    return null;
                }
                case N.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS: return ToWorld(E(a, 0), V(a, 1));
                case N.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS: return ToLocal(E(a, 0), V(a, 1));
                case N.GET_MODEL_DIMENSIONS: Out(a, 1, Boxes(I(a, 0))[0]); Out(a, 2, Boxes(I(a, 0))[1]); return null;
                // Five bone ids have fixed offsets from the root; any other id gives the root
                // itself plus the given offset.
                case N.GET_PED_BONE_COORDS: return ToWorld(E(a, 0), Bone(E(a, 0), I(a, 1)) + V(a, 2));
                case N.GET_ENTITY_BONE_INDEX_BY_NAME: return S(a, 1) == "SKEL_L_Finger01" ? 1 : S(a, 1) == "SKEL_R_Finger01" ? 2 : -1;
                // Index 1 gives a point left of the root, and any other index the mirror point on
                // the right.
                case N.GET_WORLD_POSITION_OF_ENTITY_BONE: return ToWorld(E(a, 0), new Vector3(I(a, 1) == 1 ? -0.1f : 0.1f, 0.35f, 0f));
                case N.IS_ENTITY_ON_SCREEN: return InView(WorldPosition(E(a, 0)));
                // The sphere's radius is ignored; both checks use a flat 150 m, 50° view cone with
                // no occlusion.
                case N.IS_SPHERE_VISIBLE: return InView(V(a, 0));
                case N.CLEAR_ENTITY_LAST_DAMAGE_ENTITY: E(a, 0).LastDamager = 0; return null;
                case N.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return E(a, 0).LastDamager == I(a, 1) && I(a, 1) != 0;
                case N.GET_CLOSEST_OBJECT_OF_TYPE:
                {
                    Vector3 p = V(a, 0); int model = I(a, 4);
                    Body best = Bodies.Values.Where(x => x.Kind == Kind.Prop && x.Model == model && WorldPosition(x).DistanceTo(p) <= F(a, 3)).OrderBy(x => WorldPosition(x).DistanceTo(p)).FirstOrDefault();
                    return best == null ? 0 : best.Handle;
                }

                // the world: ground, sea, roads, zones, space
                case N.GET_GROUND_Z_FOR_3D_COORD:
                {
                    Vector3 p = V(a, 0); float g = Ground(p.X, p.Y);
                    Out(a, 3, g); return p.Z >= g;
                }
                case N.GET_WATER_HEIGHT:
                {
                    Vector3 p = V(a, 0); bool water = HasWater(p.X, p.Y) && p.Z >= WaterLevel(p.X, p.Y);
                    Out(a, 3, water ? WaterLevel(p.X, p.Y) : 0f); return water;
                }
                // Only two zone names exist: BEACH north of y = -40, VINE elsewhere.
                case N.GET_NAME_OF_ZONE: return F(a, 1) > -40f ? "BEACH" : "VINE";
                case N.IS_POINT_ON_ROAD: return System.Math.Abs(F(a, 1) - RoadY) <= 4f && System.Math.Abs(F(a, 2) - Ground(F(a, 0), F(a, 1))) < 3f;
                // The node is the point straight across on the road line, always with heading 270.
                case N.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING: Out(a, 3, StreetPoint(V(a, 0))); Out(a, 4, 270f); return true;
                case N.CALCULATE_TRAVEL_DISTANCE_BETWEEN_POINTS:
                    return System.Math.Abs(F(a, 0) - F(a, 3)) + System.Math.Abs(F(a, 1) - RoadY) + System.Math.Abs(F(a, 4) - RoadY);
                case N.GET_INTERIOR_AT_COORDS: return 0;
                case N.IS_POSITION_OCCUPIED: return Occupied(V(a, 0), F(a, 3), B(a, 5), B(a, 6), B(a, 7), I(a, 9));
                case N.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE:
                // Both kinds finish at once: the result is stored under a fresh handle.
                case N.START_SHAPE_TEST_LOS_PROBE: return Probe(V(a, 0), V(a, 3), I(a, 6), I(a, 7));
                case N.GET_SHAPE_TEST_RESULT:
                {
                    object[] r;
                    // The result is ready on the first call, so the pending state 1 is never
                    // reported; a handle already read, or never issued, gives 0.
                    if (!probes.TryGetValue(I(a, 0), out r)) return 0;
                    probes.Remove(I(a, 0));
                    for (int i = 0; i < 4; i++) Out(a, i + 1, r[i]);
                    return 2;
                }

                // the player, the camera, controls and the phone's browser
                case N.IS_PLAYER_SWITCH_IN_PROGRESS: return false;
                // Only control 1 returns a value, the look input set through Host.Look; every
                // other control reads 0.
                case N.GET_CONTROL_NORMAL: return I(a, 1) == 1 ? LookInput : 0f;
                // No effect here.
                case N.DISABLE_CONTROL_ACTION: return null;
                case N.GET_GAMEPLAY_CAM_RELATIVE_HEADING: return CameraRelative;
                // Turns the camera at once, wrapping the value to -180..180: 200 becomes -160.
                case N.SET_GAMEPLAY_CAM_RELATIVE_HEADING: CameraRelative = ((F(a, 0) + 540f) % 360f) - 180f; cameraTurnedThisFrame = true; return null;
                // Counts only the internet app, which is running while Host.Browser has it open.
                case N.GET_NUMBER_OF_THREADS_RUNNING_THE_SCRIPT_WITH_THIS_HASH: return BrowserOpen && I(a, 0) == HashOf("appinternet") ? 1 : 0;
                case N.GET_CURRENT_WEBSITE_ID: return Site;
                case N.GET_CURRENT_WEBPAGE_ID: return Page;
                case N.SET_NEW_WAYPOINT: Waypoint = new Vector3(F(a, 0), F(a, 1), 0f); Show("waypoint: " + Waypoint.Value); return null;
                case N.SET_BLIP_SPRITE: return null;
                case N.SHOW_HEADING_INDICATOR_ON_BLIP: return null;

                // speech and sounds the game plays
                case N.PLAY_PED_AMBIENT_SPEECH_WITH_VOICE_NATIVE:
                // Speech is only recorded; IS_ANY_SPEECH_PLAYING always answers false.
                case N.PLAY_PED_AMBIENT_SPEECH_NATIVE: Show("speech: " + S(a, 1)); return null;
                case N.IS_ANY_SPEECH_PLAYING: return false;

                // ped state
                case N.SET_PED_TO_RAGDOLL: ClearTasks(E(a, 0), false); return true;
                case N.SET_PED_CAN_RAGDOLL: E(a, 0).CanRagdoll = B(a, 1); return null;

                // drawing: the instructional buttons and menu text are what the player reads
                case N.REQUEST_SCALEFORM_MOVIE_INSTANCE: return 1;
                case N.HAS_SCALEFORM_MOVIE_LOADED: return I(a, 0) == 1;
                case N.BEGIN_SCALEFORM_MOVIE_METHOD: method = new List<string> { S(a, 1) }; return null;
                case N.SCALEFORM_MOVIE_METHOD_ADD_PARAM_TEXTURE_NAME_STRING:
                case N.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT:
                case N.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT:
                case N.SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL: if (method != null) method.Add(Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture)); return null;
                case N.END_SCALEFORM_MOVIE_METHOD:
                    if (method != null && method[0] == "CLEAR_ALL") slots = new List<string>();
                    if (method != null && method[0] == "SET_DATA_SLOT")
                        slots.Add(string.Join("/", method.Skip(2).Take(method.Count - 3).Select(k => k.StartsWith("t_") ? k.Substring(2) : k)) + " " + method[method.Count - 1]);
                    method = null; return null;
                case N.DRAW_SCALEFORM_MOVIE_FULLSCREEN: drawnThisFrame = true; return null;
                case N.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME: frameText.Add(S(a, 0)); return null;

                // effects: recorded, and reported as started
                case N.DOES_PARTICLE_FX_LOOPED_EXIST: return LoopedEffects.Contains(I(a, 0));
                case N.STOP_PARTICLE_FX_LOOPED: LoopedEffects.Remove(I(a, 0)); return null;
                // Any other native does nothing here and returns null.
                default: return null;
            }
        }

        private static float MoveSpeed(float ratio) { return System.Math.Max(0.5f, ratio * 1.6f); }

        private static object Go(Body b, Vector3 target, float ratio, int timeout, float stop)
        {
            b.Task = new Job { Kind = "go", Target = target, Speed = MoveSpeed(ratio), Stop = stop, Until = timeout > 0 ? Time + timeout : 0 };
            return null;
        }

        private static Vector3 FromQuaternion(float x, float y, float z, float w)
        {
            float[,] m = { { 1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w) }, { 2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w) }, { 2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y) } };
            return Euler(m);
        }
    }
}
