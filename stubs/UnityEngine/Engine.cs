// Stand-in for the Unity engine's frame loop, time, screen, keyboard input, immediate-mode GUI,
// textures and asset bundles. No renderer: GUI.DrawTexture records what a frame draws. The
// EngineDriver at the bottom is the host's part: it runs a frame, sets the time and presses keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        E,
        K,
        LeftShift,
        LeftControl,
        Mouse0,
        Mouse1
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        internal static readonly Dictionary<KeyCode, int> Held = new Dictionary<KeyCode, int>();

        public static bool GetKey(KeyCode key) => Held.TryGetValue(key, out int frame) && frame <= Time.frameCount;
        public static bool GetKeyDown(KeyCode key) => Held.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>Nothing is uploaded: the pixels set are what the texture holds.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class Sprite : Object
    {
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }

        /// <summary>What the current frame has drawn, cleared when a frame starts.</summary>
        public static readonly List<Texture> Drawn = new List<Texture>();

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Drawn.Add(image);
    }

    /// <summary>
    /// The placeholder bundle format: the first line is the bundle's name, each further line a prefab's
    /// name followed by the component types it carries.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            string[] lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length == 0) return null;
            if (Resources.FindObjectsOfTypeAll<AssetBundle>().Any(b => b.name == lines[0]))
            {
                Debug.LogError($"The AssetBundle '{lines[0]}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }

            var bundle = new AssetBundle { name = lines[0] };
            foreach (string[] parts in lines.Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                var prefab = new GameObject(parts[0]);
                foreach (string typeName in parts.Skip(1))
                    prefab.AddComponent(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).First(t => t != null));
                bundle._assets[parts[0]] = prefab;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _assets.TryGetValue(name, out GameObject prefab) ? prefab as T : null;
    }

    /// <summary>
    /// The host's part of the engine: a frame runs Update, then OnGUI, on every enabled behaviour of
    /// an active, live object; the time is set from outside; keys go down in the next frame.
    /// </summary>
    public static class EngineDriver
    {
        public static void SetTime(float time) => Time.time = time;

        public static void Press(KeyCode key) => Input.Held[key] = Time.frameCount + 1;

        public static void Release(KeyCode key) => Input.Held.Remove(key);

        public static void RunFrame()
        {
            Time.frameCount++;
            GUI.Drawn.Clear();
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            foreach (string message in new[] { "Update", "OnGUI" })
                foreach (MonoBehaviour b in behaviours)
                    if (b != null && b.enabled && b.gameObject.activeInHierarchy)
                        b.Call(message);
        }
    }
}
