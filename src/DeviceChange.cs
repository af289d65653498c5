/*
 * Watches the device orientation and raises OnOrientationChange when it changes; made on first use
 * and kept across scenes.
 */
using System;
using UnityEngine;

public class DeviceChange : MonoBehaviour
{
    public static DeviceOrientation orientation = Input.deviceOrientation;
    static DeviceChange _instance;

    public static DeviceChange instance
    {
        get
        {
            if (!_instance)
            {
                GameObject go = new GameObject("DeviceChange");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<DeviceChange>();
            }
            return _instance;
        }
    }

    public event Action<DeviceOrientation> OnOrientationChange;

    void Update()
    {
        if (Input.deviceOrientation == orientation) return;
        orientation = Input.deviceOrientation;
        if (OnOrientationChange != null) OnOrientationChange(orientation);
    }
}
