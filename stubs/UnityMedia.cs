// Stand-in for the engine's sound, animation, asset bundles, immediate-mode GUI and UI
// (UnityEngine, UnityEngine.UI): each keeps what was done to it so that a test can read it back.
// Nothing is heard or drawn; an asset bundle cannot be read.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, this.data, offsetSamples * channels, System.Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }
        public readonly List<(AudioClip clip, float volume)> OneShots = new();   // stand-in: what it played

        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add((clip, volumeScale));
        /// <summary>
        /// isPlaying stays true until Stop, because no playback time passes here; in the engine a
        /// clip that is not looping stops playing by itself at its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new();
        /// <summary>
        /// An unknown name gives false silently, and SetBool accepts any name; the engine warns
        /// when a parameter does not exist in the controller.
        /// </summary>
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetBool(string name, bool value) => _bools[name] = value;
    }

    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public class Material : Object
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public Material material = new();
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public class RenderTexture : Texture
    {
        public int width, height;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public GUIStyleState normal = new();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        // Half the font size a character, and 1.2 font sizes high.
        public Vector2 CalcSize(GUIContent content) => new(content.text.Length * fontSize * 0.5f, fontSize * 1.2f);
    }

    public class GUISkin
    {
        public GUIStyle label = new() { fontSize = 12 };
    }

    public static class GUI
    {
        public record Drawing(string Text, Rect Rect, Color Color, int FontSize);   // stand-in record

        public static readonly List<Drawing> Drawn = new();   // stand-in: what this frame drew
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            Drawn.Add(new Drawing(content.text, position, style.normal.textColor, style.fontSize));

        public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new Drawing(null, position, color, 0));
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    // A rectangle on screen, centred on its transform's position: no camera, so screen = world.
    public class RectTransform : Component
    {
        public Vector2 sizeDelta;

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector3 p = transform.position, h = new(sizeDelta.x / 2, sizeDelta.y / 2, 0);
            fourCornersArray[0] = p - h;
            fourCornersArray[1] = p + new Vector3(-h.x, h.y, 0);
            fourCornersArray[2] = p + h;
            fourCornersArray[3] = p + new Vector3(h.x, -h.y, 0);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored; the engine projects through the camera given and uses only x and
        /// y as they are when the camera is null.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
}
