// Replacement of the UniFileBrowser file window plug-in. While open it draws, through GUI, a box
// titled "Open file" or "Save file", a path field (starting in the working folder), a button for
// each file of the field's folder that passes the filter, "Open" or "Save", and "Cancel"; a second
// copy shifted by OculusOffset when that is not 0. A file button fills the field; Open or Save shuts
// the window and calls back with the path; Cancel shuts it and sends the close message.
using System;
using System.IO;
using UnityEngine;

public class UniFileBrowser : MonoBehaviour {
    public static UniFileBrowser use;
    public bool filterFiles;
    public string[] filterFileExtensions = new string[0];
    public int OculusOffset;
    public Rect defaultFileWindowRect;
    Rect fileWindowRect;
    Action closeMessage;
    Action<string> chosen;
    string verb;
    string path;

    public void Start() { use = this; }

    public void SetFileWindowRect(Rect rect) { fileWindowRect = rect; }
    public void SendWindowCloseMessage(Action message) { closeMessage = message; }
    public void OpenFileWindow(Action<string> onOpen) { Show("Open", onOpen); }
    public void SaveFileWindow(Action<string> onSave) { Show("Save", onSave); }

    void Show(string windowVerb, Action<string> onChosen) {
        verb = windowVerb;
        chosen = onChosen;
        path = Directory.GetCurrentDirectory() + "/";
    }

    public void OnGUI() {
        if (verb != null) Draw(0);
        if (verb != null && OculusOffset != 0) Draw(OculusOffset);
    }

    void Draw(float shift) {
        Rect r = fileWindowRect;
        r.x += shift;
        GUI.Box(r, verb + " file");
        path = GUI.TextField(new Rect(r.x + 10, r.y + 25, r.width - 20, 25), path, 256);
        string folder = Path.GetDirectoryName(path);
        float row = r.y + 55;
        if (Directory.Exists(folder)) {
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files) {
                string name = Path.GetFileName(file);
                if (filterFiles && !Array.Exists(filterFileExtensions, name.EndsWith)) continue;
                if (GUI.Button(new Rect(r.x + 10, row, r.width - 20, 22), name)) path = file;
                row += 25;
            }
        }
        if (GUI.Button(new Rect(r.x + r.width - 150, r.y + r.height - 35, 65, 25), verb)) {
            verb = null;
            chosen(path);
        } else if (GUI.Button(new Rect(r.x + r.width - 80, r.y + r.height - 35, 65, 25), "Cancel")) {
            verb = null;
            closeMessage();
        }
    }
}
