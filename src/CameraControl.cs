/*
 * Runs a Unity camera that looks around a panorama. Each frame it turns axis input into
 * accumulated rotation and a zoom value, passes the rotation to the "GUItext" component on
 * "URLMenu", and has that component apply its zenith transform to "PanoramaSphere". If an
 * OVRDevice reports sensors, zoom stays fixed; otherwise the zoom value maps to field of view and
 * camera depth. Start must run before Update because it sets isOculus, the starting zoom and
 * defaultFOV. Members of other components are reached by name through late-bound runtime calls, so
 * they are only checked at run time.
 */
using UnityEngine;
using System;
using Boo.Lang.Runtime;
using UnityScript.Lang;
[Serializable]
public class CameraControl : MonoBehaviour
{
    public virtual void Start()
    {
        var OVRCC = GameObject.Find("OVRCameraController");
        var ovrDevice = OVRCC.GetComponent("OVRDevice");
        // Oculus mode is on only when the device's SensorCount is greater than zero.
        if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_GreaterThan", UnityRuntimeServices.GetProperty(ovrDevice, "SensorCount"), 0)))
        {
            isOculus = true;
        }
        else
        {
            isOculus = false;
        }
        absoluteRotX = 0;
        absoluteRotY = 0;
        absoluteZoom = ZOOM_INITVALUE;
        if (name == "NormalCamera")
        {
            if (!isOculus && !(camera.aspect <= 1))
            {
                // Treats the configured value as a horizontal angle and converts it to vertical.
                // For example, 60° at aspect 2 gives 2·atan(tan30°/2) ≈ 32.2°.
                camera.fieldOfView = ((Mathf.Atan(Mathf.Tan(camera.fieldOfView * Mathf.PI / 180 / 2) / camera.aspect) / Mathf.PI) * 180) * 2;
            }
            defaultFOV = camera.fieldOfView;
        }
    }

    public virtual void Update()
    {
        var URLMenu = GameObject.Find("URLMenu");
        var menuScript = URLMenu.GetComponent("GUItext");
        var rotAddX = Input.GetAxis("Horizontal") * SPEED * Time.deltaTime;
        var rotAddY = Input.GetAxis("Vertical") * SPEED * Time.deltaTime;
        var zoomAddY = Input.GetAxis("Zoom") * ZOOMSPEED * Time.deltaTime;
        // In display mode 3 the camera is frozen and this frame's input is discarded.
        if (RuntimeServices.EqualityOperator(UnityRuntimeServices.GetProperty(menuScript, "dispmode"), 3))
        {
            return;
        }
        if (!RuntimeServices.ToBool(UnityRuntimeServices.GetProperty(menuScript, "inZenithMode")))
        {
            absoluteRotX += rotAddX;
            absoluteRotY -= rotAddY;
        }
        if (!isOculus)
        {
            absoluteZoom -= zoomAddY;
            // Keeps the zoom within 0 to ZOOM_MAX.
            if (absoluteZoom < 0)
            {
                absoluteZoom = 0;
            }
            if (absoluteZoom > ZOOM_MAX)
            {
                absoluteZoom = ZOOM_MAX;
            }
        }
        else
        {
            absoluteZoom = ZOOM_INITVALUE;
        }
        if (Input.GetButtonDown("Reset"))
        {
            absoluteRotX = 0;
            absoluteRotY = 0;
            absoluteZoom = ZOOM_INITVALUE;
        }
        var PanoramaSphere = GameObject.Find("PanoramaSphere");
        // The names cross over: vertical input (absoluteRotY) becomes cameraRotX, and horizontal
        // input becomes cameraRotY.
        RuntimeServices.SetProperty(menuScript, "cameraRotX", absoluteRotY);
        RuntimeServices.SetProperty(menuScript, "cameraRotY", absoluteRotX);
        UnityRuntimeServices.Invoke(menuScript, "setTransformZenith", new object[] {
                    PanoramaSphere}, typeof(MonoBehaviour));
        if (!isOculus)
        {
            var currentFOV = camera.fieldOfView;
            var currentH = ((Mathf.Atan(camera.aspect * Mathf.Tan(currentFOV * Mathf.PI / 180 / 2)) / Mathf.PI) * 180) * 2;
            var effectiveFOV = currentFOV;
            var defaultH = defaultFOV;
            var newZoomY = 0f;
            float newFOV;
            var isFixedH = true;
            var ZOOMSTEP2_DEPTH = 20;
            // On a wide screen the calculation works in horizontal degrees, so the default is
            // converted to horizontal as well.
            if (currentH > currentFOV)
            {
                effectiveFOV = currentH;
                defaultH = ((Mathf.Atan(camera.aspect * Mathf.Tan(defaultFOV * Mathf.PI / 180 / 2)) / Mathf.PI) * 180) * 2;
                isFixedH = false;
            }
            // Zoom from 0 to 70 scales the angle linearly from ZOOM_MINFOV up to the default. For
            // example, zoom 35 with defaultH 60 gives (60−20)·35/70+20 = 40°.
            if (absoluteZoom <= ZOOM_STEP1)
            {
                effectiveFOV = ((defaultH - ZOOM_MINFOV) * absoluteZoom) / ZOOM_STEP1 + ZOOM_MINFOV;
            }
            else
            {
                if (absoluteZoom <= ZOOM_STEP2)
                {
                    // Between the two steps the angle stays where it is and the camera moves back
                    // instead. For example, zoom 95 gives z = −20·25/50 = −10.
                    newZoomY = ((0 - ZOOMSTEP2_DEPTH) * (absoluteZoom - ZOOM_STEP1)) / (ZOOM_STEP2 - ZOOM_STEP1);
                }
                else
                {
                    // Above ZOOM_STEP2 the camera stays at depth −20, and the angle widens until
                    // it reaches ZOOM_MAXFOV at zoom 300.
                    effectiveFOV = ((ZOOM_MAXFOV - defaultH) * (absoluteZoom - ZOOM_STEP2)) / (ZOOM_MAX - ZOOM_STEP2) + defaultH;
                    newZoomY = -ZOOMSTEP2_DEPTH;
                }
            }
            if (!isFixedH)
            {
                // Converts the horizontal result back to the vertical angle that Unity expects.
                newFOV = (Mathf.Atan(Mathf.Tan(effectiveFOV * Mathf.PI / 180 / 2) / camera.aspect) / Mathf.PI) * 180 * 2;
            }
            else
            {
                newFOV = effectiveFOV;
            }
            camera.fieldOfView = newFOV;
            var position = camera.transform.position;
            position.z = newZoomY;
            camera.transform.position = position;
        }
    }
    
    public virtual void Main()
    {
    }
    
    public CameraControl()
    {
        SPEED = 80f;
        ZOOMSPEED = 300f;
        ZOOM_MINFOV = 20f;
        ZOOM_MAXFOV = 160f;
        ZOOM_STEP1 = 70f;
        ZOOM_STEP2 = 120f;
        ZOOM_MAX = 300f;
        // Starting at ZOOM_STEP1 gives the default angle with the camera at depth 0.
        ZOOM_INITVALUE = ZOOM_STEP1;
    }
    private bool isOculus;

    private float absoluteRotX;

    private float absoluteRotY;

    private float absoluteZoom;

    private float defaultFOV;

    private float SPEED;

    private float ZOOMSPEED;

    private float ZOOM_MINFOV;

    private float ZOOM_MAXFOV;

    private float ZOOM_STEP1;

    private float ZOOM_STEP2;

    private float ZOOM_MAX;

    private float ZOOM_INITVALUE;
}
