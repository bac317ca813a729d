// Stand-in for Unity: the value types, maths helpers and immediate-mode GUI hooks that the mod
// calls. Nothing is rendered; GUI calls that draw are recorded by Verse.GuiRecorder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float newX, float newY)
        {
            x = newX;
            y = newY;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static float Angle(Vector2 from, Vector2 to)
        {
            float denominator = from.magnitude * to.magnitude;
            if (denominator < 1e-15f)
            {
                return 0f;
            }

            float dot = Mathf.Clamp((from.x * to.x + from.y * to.y) / denominator, -1f, 1f);
            return (float)(Math.Acos(dot) * 180.0 / Math.PI);
        }

        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public partial struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float newX, float newY, float newZ)
        {
            x = newX;
            y = newY;
            z = newZ;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public partial struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float red, float green, float blue, float alpha = 1f)
        {
            r = red;
            g = green;
            b = blue;
            a = alpha;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// The comparison here is exact. Unity counts two colors as equal when they differ only by
        /// a tiny squared distance, so colors reached by different arithmetic can compare unequal
        /// in this stub.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color other && this == other;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public partial struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float left, float top, float w, float h)
        {
            x = left;
            y = top;
            width = w;
            height = h;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }

    public static partial class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        /// <summary>
        /// The absolute floor here is far larger than Unity's, which is eight times Mathf.Epsilon.
        /// Values very near zero therefore count as equal here where Unity would tell them apart.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1920929E-07f * 8f);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static partial class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Real seconds since start; a host may add to Offset to step GUI animations forward.
        /// </summary>
        public static float Offset;

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds + Offset;
    }

    public partial class Object
    {
        public string name;

        /// <summary>
        /// Only a null check, unlike Unity, where an object that has been destroyed also converts
        /// to false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj != null;
    }

    public partial class Texture : Object
    {
    }

    /// <summary>
    /// A texture known only by the file it was found at; nothing is decoded.
    /// </summary>
    public partial class Texture2D : Texture
    {
        public Texture2D(string textureName)
        {
            name = textureName;
        }

        public override string ToString() => name;
    }

    public partial class Shader : Object
    {
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    /// <summary>
    /// The GUI event being handled. The host sets Event.current before each GUI pass.
    /// </summary>
    public partial class Event
    {
        public static Event current = new Event();

        public EventType type = EventType.Repaint;
        public int button;
        public int clickCount;
        public Vector2 mousePosition = new Vector2(-1f, -1f);
        public Vector2 delta;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static partial class GUI
    {
        public static Color color = Color.white;

        private static readonly Stack<Vector2> Groups = new Stack<Vector2>();

        /// <summary>
        /// Sum of the open groups' origins, so recorded rects can be turned back into window space.
        /// </summary>
        public static Vector2 GroupOffset
        {
            get
            {
                Vector2 offset = Vector2.zero;
                foreach (Vector2 group in Groups)
                {
                    offset.x += group.x;
                    offset.y += group.y;
                }

                return offset;
            }
        }

        /// <summary>
        /// Drops any groups left open by a GUI pass that threw.
        /// </summary>
        public static void ResetGroups()
        {
            Groups.Clear();
        }

        /// <summary>
        /// Only the origin is pushed and the mouse position shifted. Nothing is clipped, unlike
        /// Unity, which clips drawing and input to the group's rect.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
            Groups.Push(new Vector2(position.x, position.y));
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x - position.x, Event.current.mousePosition.y - position.y);
        }

        public static void EndGroup()
        {
            Vector2 group = Groups.Pop();
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x + group.x, Event.current.mousePosition.y + group.y);
        }

        /// <summary>
        /// Nothing is drawn, and scaleMode, alphaBlend and GUI.color are ignored, unlike Unity,
        /// which draws the image into position. The rect is recorded as given, in the space of the
        /// innermost open group.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Verse.GuiRecorder.RecordTexture(image, position);
        }
    }
}
