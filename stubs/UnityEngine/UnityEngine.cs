// Stand-in for the Unity engine (UnityEngine.dll), which is not rebuilt here. It holds only the
// members the plug-in and the host example call: objects, textures and sprites as plain data,
// Input and Time state that the host sets, Resources.Load answering from what the host registered,
// and ImageConversion.LoadImage taking the size from the PNG header.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum KeyCode { None = 0, H = 104, RightAlt = 307, LeftAlt = 308 }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        /// <summary>Set by Destroy; a destroyed object compares equal to null, as in Unity.</summary>
        public bool destroyed { get; private set; }

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) obj.destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }
    }

    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>pivot is normalized here and kept in pixels, as Unity does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public override string ToString() { return string.Format("RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", r, g, b, a); }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Round(float f) { return (float)Math.Round(f, MidpointRounding.ToEven); }
    }

    /// <summary>Key and mouse state for the current frame, set by the host.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> KeysDownThisFrame = new HashSet<KeyCode>();
        public static readonly HashSet<int> MouseDownThisFrame = new HashSet<int>();
        public static readonly HashSet<int> MouseUpThisFrame = new HashSet<int>();
        public static readonly HashSet<int> MouseHeld = new HashSet<int>();

        public static bool anyKey { get { return HeldKeys.Count > 0 || MouseHeld.Count > 0; } }
        public static bool anyKeyDown { get { return KeysDownThisFrame.Count > 0 || MouseDownThisFrame.Count > 0; } }
        public static bool GetKey(KeyCode key) { return HeldKeys.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return KeysDownThisFrame.Contains(key); }
        public static bool GetMouseButton(int button) { return MouseHeld.Contains(button); }
        public static bool GetMouseButtonDown(int button) { return MouseDownThisFrame.Contains(button); }
        public static bool GetMouseButtonUp(int button) { return MouseUpThisFrame.Contains(button); }

        /// <summary>Ends a frame: what went down or up in it is no longer new.</summary>
        public static void EndFrame()
        {
            KeysDownThisFrame.Clear();
            MouseDownThisFrame.Clear();
            MouseUpThisFrame.Clear();
        }
    }

    /// <summary>Frame clock, advanced by the host.</summary>
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
    }

    /// <summary>Answers Load from the assets the host registered under their resource path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset) { Assets[path] = asset; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset;
            if (path != null && Assets.TryGetValue(path, out asset) && systemTypeInstance.IsInstanceOfType(asset)) return asset;
            return null;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the width and height from the PNG's IHDR chunk; no pixels are decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }
}
