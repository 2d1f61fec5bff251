// The scene and the start: does Unity's part for the viewer's scripts. It builds the scene in code
// and runs the player loop on standard input (typed lines, see README.md).
using System;
using UnityEngine;

public static class Scene {
    // Start runs in creation order, so both CameraControls start before GUItext switches one
    // camera object off.
    public static void Build() {
        Player.Reset();
        GameObject ovrCamera = new GameObject("OVRCameraController");
        ovrCamera.AddComponent<OVRDevice>();
        ovrCamera.AddComponent<Camera>();
        ovrCamera.AddComponent<CameraControl>();
        GameObject normalCamera = new GameObject("NormalCamera");
        normalCamera.AddComponent<Camera>();
        normalCamera.AddComponent<CameraControl>();
        new GameObject("PictureRenderCamera").AddComponent<Camera>();
        new GameObject("PanoramaSphere").AddComponent<Renderer>();
        UniFileBrowser browser = new GameObject("UniFileBrowser").AddComponent<UniFileBrowser>();
        browser.filterFiles = true;
        browser.filterFileExtensions = new string[] { "jpg", "JPG", "jpeg", "png" };
        GUItext menu = new GameObject("URLMenu").AddComponent<GUItext>();
        // The values the scene gives the script: an empty field, and a blank cursor placeholder.
        menu.urltext = "";
        menu.CursorTexture = new Texture2D(36, 36);
        menu.CursorTexture.name = "Cursor";
    }

    public static void Main() {
        Build();
        Player.Run(Console.In, Console.Out);
    }
}
