// Stand-in of Unity's player loop: runs the scene's components frame by frame on typed input, one
// line at a time, and prints the screen after each line (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine {

public static class Player {
    internal static readonly List<GameObject> objects = new List<GameObject>();
    static readonly List<Routine> routines = new List<Routine>();
    internal static bool quit;
    internal static int frame;

    class Routine {
        public IEnumerator body;
        public object wait;
        public int frame;
    }

    // Empties the world, so that a new scene can be built.
    public static void Reset() {
        objects.Clear();
        routines.Clear();
        quit = false;
        frame = 0;
        Screen.fullScreen = false;
        Input.axes.Clear();
        Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
        GUI.drawn.Clear();
    }

    // A coroutine runs to its first yield when it is started.
    internal static void StartCoroutine(IEnumerator body) { Resume(new Routine { body = body }); }

    static void Resume(Routine routine) {
        if (!routine.body.MoveNext()) return;
        routine.wait = routine.body.Current;
        routine.frame = frame;
        routines.Add(routine);
    }

    static void ResumeDue(bool endOfFrame) {
        foreach (Routine routine in routines.ToArray()) {
            if (endOfFrame != routine.wait is WaitForEndOfFrame) continue;
            WaitForSeconds seconds = routine.wait as WaitForSeconds;
            WWW www = routine.wait as WWW;
            if (!endOfFrame && (routine.frame == frame || (seconds != null && Time.time < seconds.until) || (www != null && !www.isDone))) continue;
            routines.Remove(routine);
            Resume(routine);
        }
    }

    static List<MonoBehaviour> Behaviours() {
        return objects.Where(o => o.activeSelf).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
    }

    static void Send(MonoBehaviour behaviour, string message) {
        MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes);
        if (method != null) method.Invoke(behaviour, null);
    }

    static void Frame() {
        foreach (MonoBehaviour behaviour in Behaviours()) {
            if (!behaviour.started) {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
        }
        foreach (MonoBehaviour behaviour in Behaviours()) Send(behaviour, "Update");
        ResumeDue(false);
        GUI.drawn.Clear();
        // OnGUI is sent once per frame here, whereas Unity calls it once for each GUI event, which
        // is several times a frame.
        foreach (MonoBehaviour behaviour in Behaviours()) Send(behaviour, "OnGUI");
        ResumeDue(true);
        GUI.click = GUI.typed = Input.buttonDown = null;
        Input.mouseDown = false;
        // Time.time is derived from this count at 0.02 s per frame, however much real time has
        // passed, while in Unity game time follows the clock.
        frame++;
        Thread.Sleep(20);
    }

    static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    // Each line runs one frame with its input (a wait as many as its time needs), then the screen is printed.
    public static void Run(TextReader input, TextWriter output) {
        string line;
        while (!quit && (line = input.ReadLine()) != null) {
            string[] words = line.Trim().Split(' ', 2);
            string text = words.Length > 1 ? words[1] : "";
            string[] values = text.Split(' ');
            int frames = 1;
            switch (words[0]) {
                case "click": if (text == "") Input.mouseDown = true; else GUI.click = text; break;
                case "type": GUI.typed = text; break;
                case "button": Input.buttonDown = text; break;
                case "axis": Input.axes[values[0]] = Number(values[1]); break;
                case "mouse": Input.mousePosition = new Vector3(Number(values[0]), Number(values[1]), 0); break;
                case "wait": frames = (int)Math.Round(Number(text) / Time.deltaTime); break;
            }
            for (int i = 0; i < frames && !quit; i++) Frame();
            Print(output);
        }
    }

    static double Angle(float degrees) { return Math.Round(degrees, 1) % 360; }

    static void Print(TextWriter output) {
        GameObject sphere = objects.Find(o => o.activeSelf && o.renderer != null);
        Camera camera = objects.Where(o => o.activeSelf && o.camera != null && o.camera.targetTexture == null).Select(o => o.camera).First();
        Vector3 angles = sphere.transform.eulerAngles;
        Texture texture = sphere.renderer.material.mainTexture;
        output.WriteLine(string.Format(CultureInfo.InvariantCulture, "time {0:0.00} fullScreen {1} sphere ({2:0.0}, {3:0.0}, {4:0.0}) texture {5} fov {6:0.0} depth {7:0.0}",
            Time.time, Screen.fullScreen, Angle(angles.x), Angle(angles.y), Angle(angles.z),
            texture == null ? "none" : texture.width + "x" + texture.height, camera.fieldOfView, camera.transform.position.z));
        foreach (string element in GUI.drawn) output.WriteLine("  " + element);
        output.Flush();
    }
}

}
