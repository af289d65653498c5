/*
 * Static extension helpers used across the game. The texture helpers copy a texture the script
 * cannot read into a readable one through a temporary render texture, and save PNGs under the
 * app's data folder. The bounds helpers share one routine that moves all eight corners through a
 * transform and re-wraps them in an axis-aligned box. The component helpers scan parents and then
 * children with a runtime type check. The time helpers build compact duration text from a fixed
 * unit table. The only state kept between calls is a reused corner buffer.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;

public static class Rampage_Tools
{
    #region Texture Tools
    /// <summary>
    /// Takes an unreadable texture, makes it readable
    /// This takes a long time if used in realtime so this should be used only to assist in the creationg of CPU readable textures in the level editor
    /// </summary>
    public static Texture2D CreateReadable(this Texture2D texture)
    {
        // Unity's bool conversion treats a destroyed texture like null, so both cases return null.
        if (!texture)
        {
            return null;
        }

        DC.Log("Creating readable", DC.Person.All);

        // Get a render texture that is exactly the same as the origional texture 
        RenderTexture renderText = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // Blit copies on the GPU, which works even when the source texture cannot be read from
        // script.
        Graphics.Blit(texture, renderText);

        // Prepare to read the texture
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from whichever render texture is active, so the copy must be made
        // active first; the previous one is restored afterwards.
        RenderTexture.active = renderText;
        Texture2D readableText = new Texture2D(texture.width, texture.height);

        // Transfer
        readableText.ReadPixels(new Rect(0, 0, renderText.width, renderText.height), 0, 0);
        // Apply uploads the read pixels so the result also works as a normal GPU texture.
        readableText.Apply();

        // Cleanup
        RenderTexture.active = prev;
        // Temporary render textures come from a shared pool and must be handed back after use.
        RenderTexture.ReleaseTemporary(renderText);

        return readableText;
    }

    /// <summary>
    /// Save an image to the file system (for debug purposes)
    /// </summary>
    public static void SaveTextureToFile(Texture2D texture, string filename)
    {
        // A path that does not contain the persistent data folder is ignored without an error, so
        // files are written only under that folder.
        if (!filename.Contains(Application.persistentDataPath))
        {
            return;
        }

        // Porcess the file
        byte[] bytes = texture.EncodeToPNG();
        File.WriteAllBytes(filename, bytes);
    }

    /// <summary>
    /// Gets a standard filename to use when saving a texture
    /// </summary>
    public static string GetFileName(int Version)
    {
        // Month abbreviation, two-digit day, underscore, two-digit version: version 3 ends in
        // "_03", and version 123 keeps all three digits.
        return string.Format("{0}{1}_{2}", DateTime.Now.ToString("MMM"), DateTime.Now.Day.ToString("00"), Version.ToString("00"));
    }
    #endregion

    #region Mesh Tools
    /// <summary>
    /// Gets a list of all of the colors used by a shape core
    /// </summary>
    public static List<Color> GetColors(this Mesh m)
    {
        // Make the list
        List<Color> returnMe = new List<Color>();
        // A null mesh gives an empty list, while a mesh with no vertex colours gives a single
        // white below.
        if (!m) { return returnMe; }

        // Add all the colors in the mesh
        Color[] colors = m.colors;
        for (int i = 0; i < colors.Length; i++)
        {
            // Duplicates are decided by exact colour equality, so colours that differ only
            // slightly are kept as separate entries.
            if (!returnMe.Contains(colors[i]))
            {
                returnMe.Add(colors[i]);
            }
        }

        // If there were no colors, default
        if (returnMe.Count == 0) { returnMe.Add(Color.white); }

        return returnMe;
    }

    /// <summary>
    /// Gets a new array including every item in the origional & new spots filled with null
    /// </summary>
    public static T[] Expand<T>(this T[] baseArr, int NewSize)
    {
        // When no growth is needed the same array is returned, not a copy; otherwise the new slots
        // hold default(T), e.g. 0 for ints.
        if (baseArr.Length >= NewSize)
            return baseArr;
        T[] returnMe = new T[NewSize];
        for (int i = 0; i < baseArr.Length; i++)
            returnMe[i] = baseArr[i];
        return returnMe;
    }
    #endregion

    #region Miscellaneous Tools
    /// <summary>
    /// Resets the position, scale and angle of the transform
    /// </summary>
    public static void Reset(this Transform t)
    {
        // Vector2.zero converts to a Vector3 with z of 0, so the whole local position is cleared.
        t.localPosition = Vector2.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }

    /// <summary>
    /// Sets all the set properties of an asset
    /// </summary>
    public static void SetPropertiesOn(GameObject go, string EventName, EasyDictionary data)
    {
        // This overload skips inactive children, so disabled effects receive no data.
        SetProperty[] SP = go.GetComponentsInChildren<SetProperty>();
        for (int i = 0; i < SP.Length; i++)
        {
            // An exact, case-sensitive match; several components may share one name, and each of
            // them gets the same dictionary.
            if (SP[i].EventName == EventName)
            {
                SP[i].SetProperties(data);
            }
        }
    }
    #endregion

    #region Bounds
    delegate Vector3 Transformer(Vector3 p);
    /// <summary>
    /// Reused by every TransformBounds call to avoid allocating; each call overwrites all eight
    /// entries before reading them.
    /// </summary>
    static Vector3[] AllPoints = new Vector3[8];

    // Generic function used by both Bounds tools
    static Bounds TransformBounds(Bounds b, Transformer transformer)
    {
        // Transform each of the points
        Vector3 c = b.center;
        Vector3 e = b.extents;
        // The eight corners come from the centre plus or minus the extents on each axis.
        AllPoints[0] = new Vector3(c.x - e.x, c.y + e.y, c.z - e.z);
        AllPoints[1] = new Vector3(c.x + e.x, c.y + e.y, c.z - e.z);
        AllPoints[2] = new Vector3(c.x - e.x, c.y - e.y, c.z - e.z);
        AllPoints[3] = new Vector3(c.x + e.x, c.y - e.y, c.z - e.z);
        AllPoints[4] = new Vector3(c.x - e.x, c.y + e.y, c.z + e.z);
        AllPoints[5] = new Vector3(c.x + e.x, c.y + e.y, c.z + e.z);
        AllPoints[6] = new Vector3(c.x - e.x, c.y - e.y, c.z + e.z);
        AllPoints[7] = new Vector3(c.x + e.x, c.y - e.y, c.z + e.z);

        // A transformed center
        Vector3 newCenter = new Vector3();

        // Transform each of the points
        for (int i = 0; i < AllPoints.Length; i++)
        {
            AllPoints[i] = transformer(AllPoints[i]);
            // Summed here and divided by eight after the loop, giving the mean of the transformed
            // corners; for an affine transform this equals the transformed centre.
            newCenter += AllPoints[i];
        }

        // Average to find the center of the newly transformed shape
        newCenter /= (float)AllPoints.Length;

        // Generate an bounds to use
        Bounds returnMe = new Bounds(newCenter, Vector3.zero);
        // Starting at zero size on the centre and encapsulating every corner gives the smallest
        // axis-aligned box around them. For example, a unit cube turned 45 degrees about y widens
        // to about 1.41 on x and z.
        for (int i = 0; i < AllPoints.Length; i++)
        {
            returnMe.Encapsulate(AllPoints[i]);
        }

        return returnMe;
    }

    /// <summary>
    /// Take a bounds (centered appropriately) and transfer it to world coords
    /// </summary>
    public static Bounds LocalBoundsToWorld(this Bounds b, Transform transformer)
    {
        // TransformPoint applies position, rotation and scale, so the result is the world-space
        // box that encloses the local one.
        return TransformBounds(b, transformer.TransformPoint);
    }

    /// <summary>
    /// Take a bounds (centered appropriately) and transfer it to local coords
    /// </summary>
    public static Bounds WorldBoundsToLocal(this Bounds b, Transform transformer)
    {
        // The inverse mapping. A box sent to world space and back grows whenever rotation is
        // involved, because each step re-wraps in an axis-aligned box.
        return TransformBounds(b, transformer.InverseTransformPoint);
    }

    /// <summary>
    /// Draws a debug indicator for a given bounds in world coordinates
    /// </summary>
    public static void DrawBoundsGizmo(Bounds bounds)
    {
        DrawBoundsGizmo(bounds, Color.blue);
    }

    /// <summary>
    /// Draws a debug indicator for a given bounds in world coordinates
    /// </summary>
    public static void DrawBoundsGizmo(Bounds bounds, Color c)
    {
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;

        // In these names lower-case x and z mean the minimum side and lower-case y the maximum
        // side, with capitals meaning the opposite. The first four corners form the near face and
        // the last four the far face.
        Vector3 xyz = new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 Xyz = new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 xYz = new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z);
        Vector3 XYz = new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z);
        Vector3 xyZ = new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 XyZ = new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 xYZ = new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z);
        Vector3 XYZ = new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z);

        // Draw the edges
        Color origCol = Gizmos.color;
        // Gizmos draw only inside gizmo drawing callbacks; the previous colour is restored at the
        // end so other gizmo code is unaffected.
        Gizmos.color = c;
        // Four edges of the near face, four of the far face, then four joining them, twelve in
        // all.
        Gizmos.DrawLine(xyz, Xyz);
        Gizmos.DrawLine(Xyz, XYz);
        Gizmos.DrawLine(XYz, xYz);
        Gizmos.DrawLine(xYz, xyz);
        Gizmos.DrawLine(xyZ, XyZ);
        Gizmos.DrawLine(XyZ, XYZ);
        Gizmos.DrawLine(XYZ, xYZ);
        Gizmos.DrawLine(xYZ, xyZ);
        Gizmos.DrawLine(xyz, xyZ);
        Gizmos.DrawLine(Xyz, XyZ);
        Gizmos.DrawLine(XYz, XYZ);
        Gizmos.DrawLine(xYz, xYZ);
        Gizmos.color = origCol;
    }


    /// <summary>
    /// Draws a debug indicator for a given bounds in world coordinates
    /// </summary>
    public static void DebugBounds(Bounds bounds)
    {
        DebugBounds(bounds, Color.blue);
    }

    /// <summary>
    /// Draws a debug indicator for a given bounds in world coordinates
    /// </summary>
    public static void DebugBounds(Bounds bounds, Color c, float duration = 0f)
    {
        // The corners follow the same naming as DrawBoundsGizmo; Debug lines show in the scene
        // view, and a duration of 0 draws them for one frame.
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;

        Vector3 xyz = new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 Xyz = new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 xYz = new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z);
        Vector3 XYz = new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z);
        Vector3 xyZ = new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 XyZ = new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 xYZ = new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z);
        Vector3 XYZ = new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z);

        // Draw the edges
        Debug.DrawLine(xyz, Xyz, c, duration);
        Debug.DrawLine(Xyz, XYz, c, duration);
        Debug.DrawLine(XYz, xYz, c, duration);
        Debug.DrawLine(xYz, xyz, c, duration);
        Debug.DrawLine(xyZ, XyZ, c, duration);
        Debug.DrawLine(XyZ, XYZ, c, duration);
        Debug.DrawLine(XYZ, xYZ, c, duration);
        Debug.DrawLine(xYZ, xyZ, c, duration);
        Debug.DrawLine(xyz, xyZ, c, duration);
        Debug.DrawLine(Xyz, XyZ, c, duration);
        Debug.DrawLine(XYz, XYZ, c, duration);
        Debug.DrawLine(xYz, xYZ, c, duration);
    }
    #endregion

    #region Component Tools
    /// <summary>
    /// Get an interface in the object or parents 
    /// This only works for functions where the target class implements the interface (protocol) directly 
    /// </summary>
    public static MonoBehaviour GetInterface<T>(this GameObject go)
    {
        // GetComponentsInParent includes the object itself and, in this overload, only active
        // components; the first match is returned.
        MonoBehaviour[] mbs = go.GetComponentsInParent<MonoBehaviour>();
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                return mbs[i];
            }
        }

        // Check children as well
        mbs = go.GetComponentsInChildren<MonoBehaviour>();
        // Reached only when no parent matched; this search also starts at the object itself.
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                return mbs[i];
            }
        }

        // Nothing found
        return null;
    }

    /// <summary>
    /// Get an interface in the object or parents 
    /// Searches children, will find implementors of the interface as well as those that are subclasses of classes that implement the interface 
    /// </summary>
    public static T GetInterfaceAC<T>(this GameObject go) where T : class
    {
        // Look through all the parents
        MonoBehaviour[] mbs = go.GetComponentsInParent<MonoBehaviour>();
        for (int i = 0; i < mbs.Length; i++)
        {
            // The is-check accepts direct implementors and any class deriving from one.
            if (mbs[i] is T)
            {
                return mbs[i] as T;
            }
        }

        // Look through all the children
        mbs = go.GetComponentsInChildren<MonoBehaviour>();
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                return mbs[i] as T;
            }
        }

        // None found
        return null;
    }

    /// <summary>
    /// Get an interface in the object or parents 
    /// Searches children, will find implementors of the interface as well as those that are subclasses of classes that implement the interface 
    /// </summary>
    public static List<T> GetInterfacesAC<T>(this GameObject go) where T : class
    {
        // Make the list 
        List<T> returnMe = new List<T>();

        // Look through all the parents
        MonoBehaviour[] mbs = go.GetComponentsInParent<MonoBehaviour>();
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                returnMe.Add(mbs[i] as T);
            }
        }

        // Look through all the children
        mbs = go.GetComponentsInChildren<MonoBehaviour>();
        // Components on the object itself are returned by both searches, so they appear twice in
        // the list.
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                returnMe.Add(mbs[i] as T);
            }
        }

        // None found
        return returnMe;
    }

    /// <summary>
    /// Get an interface in the object or parents 
    /// This only works for functions where the target class implements the interface (protocol) directly 
    /// </summary>
    public static List<MonoBehaviour> GetInterfaces<T>(this GameObject go)
    {
        List<MonoBehaviour> returnMe = new List<MonoBehaviour>();
        MonoBehaviour[] mbs = go.GetComponentsInParent<MonoBehaviour>();
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                returnMe.Add(mbs[i]);
            }
        }

        // Check children as well
        mbs = go.GetComponentsInChildren<MonoBehaviour>();
        // As in GetInterfacesAC, the object's own matches are added by both loops.
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                returnMe.Add(mbs[i]);
            }
        }

        // Nothing found
        return returnMe;
    }

    /// <summary>
    /// Get an interface in the object or parents 
    /// This only works for functions where the target class implements the interface (protocol) directly 
    /// </summary>
    public static List<MonoBehaviour> GetInterfacesInChildren<T>(this GameObject go, bool AllowInactive = false)
    {
        List<MonoBehaviour> returnMe = new List<MonoBehaviour>();
        // AllowInactive is passed through, so disabled children are searched only when it is true.
        MonoBehaviour[] mbs = go.GetComponentsInChildren<MonoBehaviour>(AllowInactive);
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] is T)
            {
                returnMe.Add(mbs[i]);
            }
        }

        // Nothing found
        return returnMe;
    }
    #endregion

    #region Particle Tools
    /// <summary>
    /// Adds the indicated particle 
    /// Particle must be cached
    /// </summary>
    public static GameObject SpawnParticle(string path, Vector3 pos, Quaternion look)
    {
        return AssetCatalog.Instantiate(path, pos, look);
    }

    /// <summary>
    /// Adds a particle attached to the given transform
    /// </summary>
    public static GameObject AttachParticle(string path, Transform t)
    {
        GameObject particle = AssetCatalog.Instantiate(path);
        // When no instance comes back it is returned as it is, without parenting.
        if (particle)
        {
            particle.transform.parent = t;
            // Resetting after parenting places the particle at the parent's origin with no local
            // rotation and unit scale.
            particle.transform.Reset();
        }
        return particle;
    }
    #endregion

    #region Time Tools
    /// <summary>
    /// These are also the row indices into cachedTimeVals and the order removeIndex is compared
    /// against: a unit is shown only when removeIndex is at or below it.
    /// </summary>
    const int DAYS = 0x3;
    const int HOURS = 0x2;
    const int MINUTES = 0x1;
    const int SECONDS = 0x0;

    /// <summary>
    /// Creates a standard time string based on the seconds total
    /// </summary>
    public static string TimeToString(
        float seconds, 
        int sizeIndex, 
        int removeIndex = 0)
    {
        // Init vars
        int days = -1;
        int hours = -1;
        int minutes = -1;
        // All of these are overwritten below. For 3725 seconds with removeIndex 0 they become 5
        // seconds, 2 minutes, 1 hour and 0 days, which prints "1h 2m 5s" at sizeIndex 0.
        int remainingSeconds = -1;
        int extra = -1;

        // Set info
        remainingSeconds = (int)(seconds) % 60;
        // When seconds are dropped, any leftover seconds round the minutes up: 3725 with
        // removeIndex 1 gives 3 minutes and prints "1h 3m".
        minutes = (removeIndex > SECONDS) ? (int)((seconds / 60) % 60 + (((seconds % 60 > 0) ? 1 : 0))) : (int)(seconds / 60) % 60;
        // Rounding up can reach 60. For example, 3599 with removeIndex 1 gives 60 minutes, which
        // becomes 0 and carries one hour, printing "1h".
        extra = minutes >= 60 ? 1 : 0;
        if (extra == 1) minutes = 0;
        // The same rounding one level up: when minutes are dropped, any nonzero minutes add an
        // hour, and a carry from the minutes is added after that.
        hours = ((removeIndex > MINUTES) ? (int)(seconds / 60 / 60) % 24 + ((minutes % 60 > 0) ? 1 : 0) : (int)(seconds / 60 / 60) % 24) + extra;
        extra = hours >= 24 ? 1 : 0;
        // A total of 24 hours likewise becomes 0 and carries one day.
        if (extra == 1) hours = 0;
        // Days are not wrapped, so a large total keeps counting days with no upper unit.
        days = ((removeIndex > HOURS) ? (int)(seconds / 60 / 60 / 24) + ((hours % 24 > 0) ? 1 : 0) : (int)(seconds / 60 / 60 / 24)) + extra;

        // Generate output
        string returnMe = string.Empty;
        // Zero units are left out and parts are joined by single spaces. The unit text follows the
        // number with no space, e.g. 2 hours at sizeIndex 1 reads "2hrs". With removeIndex 0, a
        // total under one second gives an empty string.
        if (days > 0 && removeIndex <= DAYS) returnMe += days + GetLocalizedTimeString(DAYS, sizeIndex);
        if (hours > 0 && removeIndex <= HOURS) returnMe += (returnMe.Length > 0 ? " " : string.Empty) + hours + GetLocalizedTimeString(HOURS, sizeIndex);
        if (minutes > 0 && removeIndex <= MINUTES) returnMe += (returnMe.Length > 0 ? " " : string.Empty) + minutes + GetLocalizedTimeString(MINUTES, sizeIndex);
        if (remainingSeconds > 0 && removeIndex <= SECONDS) returnMe += (returnMe.Length > 0 ? " " : string.Empty) + remainingSeconds + GetLocalizedTimeString(SECONDS, sizeIndex);
        return returnMe;
    }

    /// <returns>
    /// Returns the unit name of the time value given by the timeIndex and sizeIndex
    /// </returns>
    /// <param name="timeIndex">Time index. 0 = sec, 1 = min, 2 = hour, 3 = day</param>
    /// <param name="sizeIndex">Size index. 0 for small, 1 for medium or 2 for full</param>
    private static string GetLocalizedTimeString(int timeIndex, int sizeIndex)
    {
        // sizeIndex picks the column: 0 a single letter, 1 an abbreviation, 2 the full word; an
        // index outside the table throws IndexOutOfRangeException.
        return cachedTimeVals[timeIndex, sizeIndex];
    }

    // All the time shortnames
    private static string[,] cachedTimeVals = new string[,] { 
        { "s", "secs", "seconds" },
        { "m", "mins", "minutes" },
        { "h", "hrs", "hours" },
        { "d", "days", "days" }
	};
    #endregion
}
