// Stand-in of the Unity engine (namespace UnityEngine): only the members that the viewer's scripts,
// the example and the other stand-ins call. Unity is not rebuilt: objects, transforms, cameras,
// textures and immediate-mode GUI are kept as plain data, and nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SkiaSharp;

namespace UnityEngine {

public class Object {
    public string name { get; set; }
}

public class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    public bool activeSelf { get; private set; }
    public Transform transform { get; private set; }

    public GameObject(string name) {
        this.name = name;
        activeSelf = true;
        transform = AddComponent<Transform>();
        Player.objects.Add(this);
    }

    // As in Unity, only active objects are found.
    public static GameObject Find(string name) {
        return Player.objects.Find(o => o.activeSelf && o.name == name);
    }

    public void SetActive(bool value) { activeSelf = value; }

    public T AddComponent<T>() where T : Component, new() {
        T component = new T();
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        return component;
    }

    public Component GetComponent(string type) { return components.Find(c => c.GetType().Name == type); }
    public T GetComponent<T>() where T : Component { return (T)components.Find(c => c is T); }
    public Camera camera { get { return GetComponent<Camera>(); } }
    public Renderer renderer { get { return GetComponent<Renderer>(); } }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return gameObject.transform; } }
    public Camera camera { get { return gameObject.camera; } }
}

public class MonoBehaviour : Component {
    internal bool started;
    public void StartCoroutine(IEnumerator routine) { Player.StartCoroutine(routine); }
}

public class Transform : Component {
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 eulerAngles {
        get { return rotation.eulerAngles; }
        set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
    }
    // Turns about the object's own axes.
    public void Rotate(float x, float y, float z) { rotation = rotation * Quaternion.Euler(x, y, z); }
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}

public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    // Unity's order: z degrees about the z axis, then x about the x axis, then y about the y axis.
    public static Quaternion Euler(float x, float y, float z) {
        return AngleAxis(y, 0, 1, 0) * AngleAxis(x, 1, 0, 0) * AngleAxis(z, 0, 0, 1);
    }

    static Quaternion AngleAxis(float degrees, float ax, float ay, float az) {
        double half = degrees * Math.PI / 360;
        float s = (float)Math.Sin(half);
        return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) {
        return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                              a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                              a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                              a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    // Reads the angles of Euler back from the rotation matrix; at x = ±90 all the turn about the
    // vertical goes to y.
    public Vector3 eulerAngles {
        get {
            double sinX = 2 * (x * w - y * z);
            if (Math.Abs(sinX) > 0.99999) {
                return new Vector3(Degrees(Math.Asin(Math.Sign(sinX))), Degrees(Math.Atan2(2 * (y * w - x * z), 1 - 2 * (y * y + z * z))), 0);
            }
            return new Vector3(Degrees(Math.Asin(sinX)),
                               Degrees(Math.Atan2(2 * (x * z + y * w), 1 - 2 * (x * x + y * y))),
                               Degrees(Math.Atan2(2 * (x * y + z * w), 1 - 2 * (x * x + z * z))));
        }
    }

    static float Degrees(double radians) {
        double degrees = radians * 180 / Math.PI;
        return (float)(degrees < 0 ? degrees + 360 : degrees);
    }
}

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public class Camera : Component {
    public float fieldOfView = 60;
    public float aspect { get { return (float)Screen.width / Screen.height; } }
    public RenderTexture targetTexture;
    // The renderer is not rebuilt: rendering leaves the target blank.
    public void Render() {
        if (targetTexture != null) targetTexture.bitmap.Erase(SKColors.Black);
    }
}

public class Renderer : Component {
    public Material material = new Material();
}

public class Material {
    public Texture mainTexture;
}

public enum TextureFormat { RGB24 }
public enum RenderTextureFormat { ARGB32 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point }

public class Texture : Object {
    internal SKBitmap bitmap;
    public int anisoLevel;
    public TextureWrapMode wrapMode;
    public FilterMode filterMode;
    public int width { get { return bitmap.Width; } }
    public int height { get { return bitmap.Height; } }
}

public class Texture2D : Texture {
    public Texture2D(int width, int height) { bitmap = new SKBitmap(width, height); }
    public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height) { }

    // Decodes JPEG or PNG bytes and takes their size; other bytes leave the texture as it is.
    public bool LoadImage(byte[] data) {
        using (SKCodec codec = SKCodec.Create(new MemoryStream(data))) {
            if (codec == null) return false;
            bitmap = SKBitmap.Decode(codec);
            return true;
        }
    }

    // Copies a rectangle of RenderTexture.active into this texture.
    public void ReadPixels(Rect source, int destX, int destY) {
        using (SKCanvas canvas = new SKCanvas(bitmap)) {
            canvas.DrawBitmap(RenderTexture.active.bitmap, SKRect.Create(source.x, source.y, source.width, source.height),
                              SKRect.Create(destX, destY, source.width, source.height));
        }
    }

    // Unity uploads the pixels to the graphics card here; there is none.
    public void Apply() { }
}

public class RenderTexture : Texture {
    public static RenderTexture active;
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { bitmap = new SKBitmap(width, height); }
}

public static class Screen {
    public static int width { get { return 1280; } }
    public static int height { get { return 720; } }
    public static bool fullScreen;
    public static bool showCursor;
}

// The typed input of the player loop: axes stay held, buttons and the mouse button go down for one frame.
public static class Input {
    internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
    internal static string buttonDown;
    internal static bool mouseDown;
    public static Vector3 mousePosition;

    public static float GetAxis(string axisName) {
        float value;
        axes.TryGetValue(axisName, out value);
        return value;
    }
    public static bool GetButtonDown(string buttonName) { return buttonDown == buttonName; }
    public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
}

public static class Time {
    public static float deltaTime { get { return 0.02f; } }
    public static float time { get { return Player.frame * deltaTime; } }
}

// Immediate-mode GUI: each call of a frame is kept to be printed; a click goes to the first button
// drawn with its label, typed text to the first text field drawn.
public static class GUI {
    public static int depth;
    internal static readonly List<string> drawn = new List<string>();
    internal static string click;
    internal static string typed;

    static void Draw(string kind, Rect r, string text) {
        drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1}, {2}, {3}, {4}) {5}", kind, r.x, r.y, r.width, r.height, text));
    }

    public static void Label(Rect position, string text) { Draw("Label", position, text); }
    public static void Box(Rect position, string text) { Draw("Box", position, text); }
    public static void DrawTexture(Rect position, Texture image) { Draw("Texture", position, image.name); }

    public static string TextField(Rect position, string text, int maxLength) {
        if (typed != null) {
            text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            typed = null;
        }
        Draw("TextField", position, text);
        return text;
    }

    public static bool Button(Rect position, string text) {
        Draw("Button", position, text);
        if (click != text) return false;
        click = null;
        return true;
    }
}

public static class Mathf {
    public const float PI = 3.14159274f;
    public static float Atan(float f) { return (float)Math.Atan(f); }
    public static float Tan(float f) { return (float)Math.Tan(f); }
    public static float Abs(float f) { return Math.Abs(f); }
    public static float Round(float f) { return (float)Math.Round(f); }
}

public static class Application {
    public static void Quit() { Player.quit = true; }
}

public class WaitForSeconds {
    internal readonly float until;
    public WaitForSeconds(float seconds) { until = Time.time + seconds; }
}

public class WaitForEndOfFrame {
}

}
