/*
 * Chooses and applies graphics settings for three tiers. SetQuality saves the tier, shows a
 * loading popup and logs device details. It also starts a coroutine that writes SaveData flags,
 * light count, resolution, frame rate, anti-aliasing, mesh colouring, shadows and the particle
 * buffer size over several frames, and its callback closes the popup. DefaultQuality picks a
 * starting tier from system memory. The screen size captured on first use is the base that every
 * later resolution change scales from.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages the game settings based on quality levels
/// The levels can be upgraded based on user feedback
/// </summary>
public class Rampage_Quality
{
    /// <summary>
    /// The different levels of quality the game can be at
    /// </summary>
    public enum Quality { Low, Medium, High };

    // Static Vars
    static int BaseScreenX;
    /// <summary>
    /// The tiers are compared with &lt; and &gt; below, so the enum order Low, Medium, High carries
    /// meaning.
    /// </summary>
    static int BaseScreenY;
    /// <summary>
    /// Applied to both axes, e.g. 1920 by 1080 becomes 960 by 540.
    /// </summary>
    const float ScreenSizeRatio = .5f;


    // Static Constructor
    static Rampage_Quality()
    {
        // Read once, when the class is first used and before any SetResolution call, so a later
        // halving always scales the native size rather than an already reduced one.
        BaseScreenX = Screen.width;
        BaseScreenY = Screen.height;
    }

    // The current quality settings
    public static Quality CurrentQuality
    {
        // Stored as an int in SaveData, so the enum's numeric values are what persist between
        // sessions.
        get { return (Quality)SaveData.QualityLevel; }
        private set { SaveData.QualityLevel = (int)value; }
    }

    // The routine currently running
    static Coroutine CurrentCoRo;

    /// <summary>
    /// Sets the quality settings of the app
    /// Allows for various changes in gameplay based on the app's performance
    /// </summary>
    public static void SetQuality(Quality q)
    {
        // Saves 
        CurrentQuality = q;
        DC.Log("Current Quality " + q, DC.Person.All, "Settings");

        // Stops the existing core
        if (CurrentCoRo != null)
        {
            // Stopping the earlier routine keeps two routines from writing settings at once when
            // the tier changes again quickly.
            Tools_Shared.CoroutinePump.StopCoroutine(CurrentCoRo);
            CurrentCoRo = null;
        }

        // Show the icon on screen
        if (CanvasController.self)
        {
            // Opened before the routine starts; the completion delegate below closes it.
            CanvasController.self.OpenPopup("Pop13_Loading", null, "UI/Screens/");
        }

        // Set the quality
        CurrentCoRo = Tools_Shared.StartSafeCoroutine(
            SetQuality(),
            delegate
            {
                if (CanvasController.self)
                {
                    CanvasController.self.CloseScreen("Pop13_Loading", true);
                }
                // Clearing the field lets the next SetQuality call see that no routine is left to
                // stop.
                CurrentCoRo = null;
            });

        // Log the system stats
        string info = "System Info \n";
        info += "\n----Basic \n";
        info += string.Format("System Memory {0} \n", SystemInfo.systemMemorySize);
        info += string.Format("Processor Type {0} \n", SystemInfo.processorType);
        info += string.Format("Processors {0} \n", SystemInfo.processorCount);
        info += string.Format("Processor Frequency {0} \n", SystemInfo.processorFrequency);
        info += "\n----Screen \n";
        info += string.Format("Screen DPI {0} \n", Screen.dpi);
        info += string.Format("Resolution {0}:{1} \n", Screen.width, Screen.height);
        info += "\n----Graphics \n";
        info += string.Format("Graphics Device ID {0} \n", SystemInfo.graphicsDeviceID);
        info += string.Format("Graphics Device Name {0} \n", SystemInfo.graphicsDeviceName);
        info += string.Format("Video Memory {0} \n", SystemInfo.graphicsMemorySize);
        info += string.Format("Shader Level {0} \n", SystemInfo.graphicsShaderLevel);
        info += string.Format("Threaded {0} \n", SystemInfo.graphicsMultiThreaded);

        DC.Log(info, DC.Person.All, "Settings");
    }

    /// <summary>
    /// Sets the quality settings of the app
    /// Allows for various changes in gameplay based on the app's performance
    /// Routine allows for multiple frames of work
    /// </summary>
    static IEnumerator SetQuality()
    {
        // Save the values
        SaveData.AllowCameraShake = CurrentQuality > Quality.Low;
        // Vibration is switched off on every tier.
        SaveData.AllowVibration = false;
        SaveData.AllowShadows = CurrentQuality > Quality.Low;

        // Set the number of pixel lights
        if (CurrentQuality == Quality.Low)
        {
            QualitySettings.pixelLightCount = 0;
        }
        else
        {
            QualitySettings.pixelLightCount = 8;
        }

        // Set the resolution
        if (CurrentQuality < Quality.High && Screen.dpi != 0 && Screen.dpi / 2 >= 150)
        {
            // Dividing dpi by 2 and testing against 150 means a dpi of at least 300; a dpi of 0
            // keeps full size. For example, Medium at dpi 400 halves the resolution, while High
            // never does.
            Screen.SetResolution((int)(BaseScreenX * ScreenSizeRatio), (int)(BaseScreenY * ScreenSizeRatio), true);
        }
        else
        {
            Screen.SetResolution(BaseScreenX, BaseScreenY, true);
        }

        // Set the vsync and FPS
        if (CurrentQuality == Quality.Low)
        {
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 30;
            QualitySettings.antiAliasing = 2;
        }
        else if (CurrentQuality == Quality.Medium)
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 30;
            QualitySettings.antiAliasing = 2;
        }
        else
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;
            QualitySettings.antiAliasing = 0;
        }

        // Set the mesh coloring based on this
        IEnumerator ColoringWait = MeshCatalog.Catalog.SetColoring(CurrentQuality > Quality.Low);
        // Stepping the inner enumerator here and yielding after each step spreads the colouring
        // work over frames inside this same routine.
        while (ColoringWait.MoveNext())
            yield return 0;

        // Set the shadow quality
        if (SaveData.AllowShadows)
        {
            QualitySettings.shadows = ShadowQuality.HardOnly;
        }
        else
        {
            QualitySettings.shadows = ShadowQuality.Disable;
        }

        // Set the mesh buffer size
        ParticleMesh.BufferMultiplier = 1 + (int)CurrentQuality * 1f;
        // The multiplier above is the tier index plus one: Low 1, Medium 2, High 3.
        DC.Log("CurrentBufferMult: " + ParticleMesh.BufferMultiplier, DC.Person.All, "Settings");
    }

    /// <summary>
    /// Determines the default quality based on the device
    /// </summary>
    public static Quality DefaultQuality()
    {
        {
            // systemMemorySize is in megabytes; e.g. 2048 falls between the two bounds and gives
            // Medium.
            if (SystemInfo.systemMemorySize <= 1000) // 1234 Nexus 4, 1745 iPhone 4S, 1850 iPhone 5c
            {
                return Quality.Low;
            }
            else if (SystemInfo.systemMemorySize >= 3000) // 3072 Samsung S7 
            {
                return Quality.High;
            }
            else // >= 1745 - 2016 iPhone 5
            {
                return Quality.Medium;
            }
        }
    }
}
