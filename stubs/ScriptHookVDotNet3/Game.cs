// Stand-in of the game's script API (ScriptHookVDotNet v3): namespace GTA, only the members that
// src/ calls, written from those callers. Every answer comes from the stand-in world in Sim.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;

        public static void Wait(int ms) { Sim.Advance(ms); }

        internal void RaiseTick() { if (Tick != null) Tick(this, EventArgs.Empty); }
        internal void RaiseAborted() { if (Aborted != null) Aborted(this, EventArgs.Empty); }
    }

    public static class Game
    {
        public static Player Player { get { return new Player(); } }
        public static int GameTime { get { return Sim.Time; } }
        public static float LastFrameTime { get { return Sim.FrameMs / 1000f; } }
        /// <summary>
        /// Always false here; ScriptHookVDotNet reports whether the game is paused.
        /// </summary>
        public static bool IsPaused { get { return false; } }
        public static bool IsKeyPressed(Keys key) { return Sim.Held.Contains(key); }
        public static int GenerateHash(string name) { return Sim.HashOf(name); }
    }

    public sealed class Player
    {
        public Ped Character { get { return (Ped)Entity.FromHandle(Sim.PlayerHandle); } }
        public int Money { get { return Sim.Money; } set { Sim.Money = value; } }
    }

    public sealed class Model
    {
        public Model(int hash) { Hash = hash; }
        public Model(string name) { Hash = Sim.HashOf(name); }

        public int Hash { get; private set; }
        /// <summary>
        /// True only for names that have gone through Sim.HashOf, so a hash that was never named
        /// counts as missing even where the game has the model.
        /// </summary>
        public bool IsInCdImage { get { return Sim.ModelName(Hash) != null; } }
        public bool IsLoaded { get { return Sim.Loaded.Contains("model:" + Hash); } }

        public void Request() { if (IsInCdImage) Sim.Loaded.Add("model:" + Hash); }
        /// <summary>
        /// Loads at once and never waits; ScriptHookVDotNet waits up to the timeout for the model
        /// to stream in.
        /// </summary>
        public bool Request(int timeout) { Request(); return IsLoaded; }
        public void MarkAsNoLongerNeeded() { Sim.Loaded.Remove("model:" + Hash); }
    }

    public abstract class Entity
    {
        internal Entity(int handle) { Handle = handle; }

        public int Handle { get; private set; }
        internal Body Body { get { Body body; Sim.Bodies.TryGetValue(Handle, out body); return body ?? Body.Gone; } }

        public static Entity FromHandle(int handle)
        {
            Body body;
            if (!Sim.Bodies.TryGetValue(handle, out body)) return null;
            if (body.Kind == Kind.Ped) return new Ped(handle);
            if (body.Kind == Kind.Vehicle) return new Vehicle(handle);
            return new Prop(handle);
        }

        public bool Exists() { return Sim.Bodies.ContainsKey(Handle); }
        public void Delete() { Sim.Delete(Handle); }
        public void MarkAsNoLongerNeeded() { Body.Persistent = false; }
        public void Detach() { Sim.Detach(Body); }

        public Model Model { get { return new Model(Body.Model); } }
        public Vector3 Position { get { return Sim.WorldPosition(Body); } set { Sim.Place(Body, value); } }
        public Vector3 Rotation { get { return Sim.WorldRotation(Body); } set { if (Body.Parent == 0) Body.Rot = value; } }
        public float Heading { get { return (Rotation.Z % 360f + 360f) % 360f; } set { if (Body.Parent == 0) Body.Rot.Z = value; } }
        public Vector3 Velocity { get { return Body.Velocity; } }
        public bool IsVisible { get { return Body.Visible; } set { Body.Visible = value; } }
        public bool IsPersistent { get { return Body.Persistent; } set { Body.Persistent = value; } }
        public bool IsPositionFrozen { get { return Body.Frozen; } set { Body.Frozen = value; } }
        public bool IsInvincible { get { return Body.Invincible; } set { Body.Invincible = value; } }
        public bool IsDead { get { return Body.Dead; } }
        public bool IsInWater { get { return Sim.InWater(Body); } }
        public int Health { get { return Body.Health; } set { Body.Health = value; } }
        public int MaxHealth { get { return Body.MaxHealth; } }

        public Vector3 GetOffsetPosition(Vector3 offset) { return Sim.ToWorld(Body, offset); }
        public Vector3 GetPositionOffset(Vector3 world) { return Sim.ToLocal(Body, world); }
        /// <summary>
        /// The blip keeps the entity's position at this call and does not follow it, unlike a blip
        /// the game attaches to an entity.
        /// </summary>
        public Blip AddBlip() { return Sim.AddBlip(Position, Handle); }

        public override bool Equals(object obj) { Entity other = obj as Entity; return other != null && other.Handle == Handle; }
        public override int GetHashCode() { return Handle; }
        public static bool operator ==(Entity left, Entity right) { return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right); }
        public static bool operator !=(Entity left, Entity right) { return !(left == right); }
    }

    public sealed class Ped : Entity
    {
        internal Ped(int handle) : base(handle) { }

        public Tasks Task { get { return new Tasks(this); } }
        /// <summary>
        /// Always 0 here, unlike the game, which reports the ped's armour.
        /// </summary>
        public int Armor { get { return 0; } }
        public bool BlockPermanentEvents { set { Body.BlockEvents = value; } }
        public bool CanRagdoll { set { Body.CanRagdoll = value; } }
        public bool IsInVehicle() { return Body.Vehicle != 0; }
    }

    public sealed class Prop : Entity
    {
        internal Prop(int handle) : base(handle) { }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(int handle) : base(handle) { }

        public float Speed { get { return Body.Velocity.Length(); } }
    }

    public sealed class Tasks
    {
        private readonly Ped ped;
        internal Tasks(Ped ped) { this.ped = ped; }

        public void ClearAll() { Sim.ClearTasks(ped.Body, false); }
        public void ClearAllImmediately() { Sim.ClearTasks(ped.Body, true); }
    }

    public enum BlipColor { Yellow = 5 }
    public enum BlipSprite { Chop = 273 }

    public sealed class Blip
    {
        internal Blip(int handle) { Handle = handle; }

        public int Handle { get; private set; }
        internal BlipState State { get { BlipState state; Sim.Blips.TryGetValue(Handle, out state); return state ?? new BlipState(); } }

        public bool Exists() { return Sim.Blips.ContainsKey(Handle); }
        public void Delete() { string name = State.Name; if (Sim.Blips.Remove(Handle)) Sim.Show("blip removed: " + name); }
        public string Name { get { return State.Name; } set { State.Name = value; Sim.Show("blip: " + value); } }
        public BlipColor Color { get { return State.Color; } set { State.Color = value; } }
        public BlipSprite Sprite { get { return State.Sprite; } set { State.Sprite = value; } }
        public bool IsShortRange { get { return State.ShortRange; } set { State.ShortRange = value; } }
        public Vector3 Position { get { return State.Position; } set { State.Position = value; } }
    }

    public static class GameplayCamera
    {
        public static Vector3 Position { get { return Sim.CameraPosition(); } }
        /// <summary>
        /// Only the heading is given; pitch and roll are always 0 here, unlike the game camera.
        /// </summary>
        public static Vector3 Rotation { get { return new Vector3(0f, 0f, Sim.CameraHeading()); } }
    }

    public enum InvertAxisFlags { None = 0 }

    public sealed class ParticleEffect
    {
        internal ParticleEffect(int handle) { Handle = handle; }
        public int Handle { get; private set; }
    }

    public sealed class ParticleEffectAsset
    {
        private readonly string name;
        public ParticleEffectAsset(string name) { this.name = name; }

        public bool IsLoaded { get { return Sim.Loaded.Contains("ptfx:" + name); } }
        public void Request() { Sim.Loaded.Add("ptfx:" + name); }
        public void MarkAsNoLongerNeeded() { Sim.Loaded.Remove("ptfx:" + name); }
    }

    public static class World
    {
        public static Ped CreatePed(Model model, Vector3 position, float heading) { return (Ped)Sim.Spawn(Kind.Ped, model.Hash, position, heading); }
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading) { return (Vehicle)Sim.Spawn(Kind.Vehicle, model.Hash, position, heading); }
        /// <summary>
        /// The dynamic flag is ignored.
        /// </summary>
        public static Prop CreatePropNoOffset(Model model, Vector3 position, bool dynamic) { return (Prop)Entity.FromHandle(Sim.Create(Kind.Prop, model.Hash, position, 0f)); }
        public static Blip CreateBlip(Vector3 position) { return Sim.AddBlip(position, 0); }

        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models) { return Sim.Nearby<Prop>(Kind.Prop, position, radius, models); }
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) { return Sim.Nearby<Vehicle>(Kind.Vehicle, position, radius, null); }
        public static Ped[] GetNearbyPeds(Vector3 position, float radius) { return Sim.Nearby<Ped>(Kind.Ped, position, radius, null); }
        public static Ped[] GetAllPeds() { return Sim.Nearby<Ped>(Kind.Ped, Vector3.Zero, float.MaxValue, null); }

        public static Vector3 GetSafeCoordForPed(Vector3 position, bool sidewalk)
        {
            // sidewalk is ignored and no nearby point is searched: a dry spot gives itself 1 m
            // above the ground, and a wet one gives Vector3.Zero.
            return Sim.Dry(position.X, position.Y) ? new Vector3(position.X, position.Y, Sim.Ground(position.X, position.Y) + 1f) : Vector3.Zero;
        }

        public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied) { return Sim.StreetPoint(position); }

        public static ParticleEffect CreateParticleEffect(ParticleEffectAsset asset, string name, Vector3 position, Vector3 rotation, float scale, InvertAxisFlags flags)
        {
            // name, position, rotation, scale and flags are ignored; only the asset's load state
            // decides between a handle and null.
            return asset.IsLoaded ? new ParticleEffect(Sim.StartEffect(true)) : null;
        }

        public static bool CreateParticleEffectNonLooped(ParticleEffectAsset asset, string name, Vector3 position, Vector3 rotation, float scale, InvertAxisFlags flags)
        {
            if (asset.IsLoaded) Sim.StartEffect(false);
            return asset.IsLoaded;
        }
    }

    /// <summary>An INI file: [section] headers and key=value lines, read case-insensitively.</summary>
    public sealed class ScriptSettings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string path)
        {
            ScriptSettings settings = new ScriptSettings();
            if (!File.Exists(path)) return settings;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) settings.values[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string key, T defaultValue)
        {
            string text;
            if (!values.TryGetValue(section + "]" + key, out text)) return defaultValue;
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { return defaultValue; }
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        /// <summary>
        /// blinking is ignored; the message is only recorded.
        /// </summary>
        public static void Show(string message, bool blinking = false) { Sim.Show("notification: " + message); Sim.Notifications.Add(message); }
    }

    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration) { Sim.Show("subtitle (" + duration + " ms): " + message); Sim.Subtitles.Add(message); }
    }
}
