// Stand-in for UnityEngine's value types and math helpers: Vector2, Vector3, Quaternion, Color, Color32,
// Rect, Bounds, Mathf, Random (seeded by the host) and AnimationCurve (Hermite keys).
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 one { get { return new Vector2(1f, 1f); } }

        public static Vector2 up { get { return new Vector2(0f, 1f); } }

        public static Vector2 down { get { return new Vector2(0f, -1f); } }

        public static Vector2 left { get { return new Vector2(-1f, 0f); } }

        public static Vector2 right { get { return new Vector2(1f, 0f); } }

        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t)
        {
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }

        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0f);
        }

        public static implicit operator Vector2(Vector3 v)
        {
            return new Vector2(v.x, v.y);
        }

        public override string ToString()
        {
            return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ")";
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }

        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }

        internal static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        public static Color operator *(Color a, Color b)
        {
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 min
        {
            get { return center - size * 0.5f; }
        }

        public Vector3 max
        {
            get { return center + size * 0.5f; }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Abs(float f) { return Math.Abs(f); }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }

        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }

        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }

        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }

        public static float Cos(float f) { return (float)Math.Cos(f); }

        public static float Sin(float f) { return (float)Math.Sin(f); }

        public static float Exp(float power) { return (float)Math.Exp(power); }

        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }

        public static int FloorToInt(float f) { return (int)Math.Floor(f); }

        public static int RoundToInt(float f) { return (int)Math.Round(f); }

        public static float InverseLerp(float a, float b, float value)
        {
            return a != b ? Clamp01((value - a) / (b - a)) : 0f;
        }

        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        public static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }

        public static float Max(float a, float b) { return a > b ? a : b; }

        public static int Max(int a, int b) { return a > b ? a : b; }

        public static float Max(params float[] values)
        {
            float result = values.Length > 0 ? values[0] : 0f;

            foreach (float value in values)
            {
                result = Max(result, value);
            }

            return result;
        }

        public static float Min(float a, float b) { return a < b ? a : b; }

        public static int Min(int a, int b) { return a < b ? a : b; }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Random
    {
        /// <summary>
        /// Starts from a fixed seed of 0, so runs repeat unless the host reseeds; Unity seeds its
        /// generator differently on each launch.
        /// </summary>
        private static System.Random s_random = new System.Random(0);

        internal static void Seed(int seed)
        {
            s_random = new System.Random(seed);
        }

        public static float value
        {
            // NextDouble stays below 1, so this never reaches 1, whereas Unity's value can return
            // 1.
            get { return (float)s_random.NextDouble(); }
        }

        /// <summary>
        /// Built on value, so maxInclusive itself is never returned, unlike Unity, whose float
        /// Range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return minInclusive < maxExclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;
        }
    }

    public sealed class AnimationCurve
    {
        private readonly float[] _times;
        private readonly float[] _values;
        private readonly float[] _tangents;

        private AnimationCurve(float[] times, float[] values, float[] tangents)
        {
            _times = times;
            _values = values;
            _tangents = tangents;
        }

        public int length
        {
            get { return _times.Length; }
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd }, new[] { 0f, 0f });
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;

            return new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd }, new[] { slope, slope });
        }

        public float Evaluate(float time)
        {
            int last = _times.Length - 1;

            if (last < 0)
            {
                return 0f;
            }

            if (time <= _times[0])
            {
                return _values[0];
            }

            if (time >= _times[last])
            {
                return _values[last];
            }

            int i = 0;

            while (time > _times[i + 1])
            {
                i++;
            }

            float span = _times[i + 1] - _times[i];
            float t = (time - _times[i]) / span;
            float t2 = t * t;
            float t3 = t2 * t;

            return (2f * t3 - 3f * t2 + 1f) * _values[i]
                + (t3 - 2f * t2 + t) * span * _tangents[i]
                + (-2f * t3 + 3f * t2) * _values[i + 1]
                + (t3 - t2) * span * _tangents[i + 1];
        }
    }
}
