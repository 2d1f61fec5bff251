// Stand-in of the OVR head-mounted display device: it reports as many sensors as the environment
// variable OVR_SENSOR_COUNT says, none when it is unset.
using System;
using UnityEngine;

public class OVRDevice : MonoBehaviour {
    public static int SensorCount {
        get {
            int count;
            int.TryParse(Environment.GetEnvironmentVariable("OVR_SENSOR_COUNT"), out count);
            return count;
        }
    }
}
