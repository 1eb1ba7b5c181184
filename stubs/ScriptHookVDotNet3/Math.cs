// Stand-in of the game's script API (ScriptHookVDotNet v3): GTA.Math, written from its callers.
using System;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(); } }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float DistanceTo(Vector3 other) { return (this - other).Length(); }
        public float DistanceToSquared(Vector3 other) { Vector3 d = this - other; return d.X * d.X + d.Y * d.Y + d.Z * d.Z; }

        public void Normalize()
        {
            float length = Length();
            if (length > 0f) { X /= length; Y /= length; Z /= length; }
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
        public static Vector3 operator *(float s, Vector3 a) { return a * s; }
        public static Vector3 operator /(Vector3 a, float s) { return new Vector3(a.X / s, a.Y / s, a.Z / s); }

        /// <summary>
        /// Prints (x, y, z) with up to two decimals; ScriptHookVDotNet prints labelled X:, Y: and
        /// Z: values.
        /// </summary>
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z); }
    }
}
