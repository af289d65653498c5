/*
 * Static entry to the "Audio" catalog: a keyword becomes a key and, if an item matches, that item
 * spawns its sound at the given point. Init imports the catalog once as a coroutine; InstantInit
 * runs the same steps to completion in one call.
 */
using System.Collections.Generic;
using UnityEngine;
using ItemCatalog;
using System.Collections;

public static class AudioLibrary 
{
    static bool isinit = false;

    static void InstantInit()
    {
        if (isinit) return;
        IEnumerator x = Init();
        while (x.MoveNext()) { }
    }
    static IEnumerator Init()
    {
        if (isinit) yield break;
        // Set before importing, so a second call during the import returns at once, before the
        // import has finished.
        isinit = true;

        IEnumerator wait = Catalog<AudioItem>.GetInstance("Audio").Import(false);
        while (wait.MoveNext())
            yield return wait.Current;
    }


    //Static container for all functions

    static ObjectKey staticKey = new ObjectKey();
    static AudioItem outI;

    #region Spawn sound
    //Spawn an audio clip from the passed keyword at the passed position
    public static void SpawnSoundAtPoint(string keyword, Vector3 position)
    {
        //String to key
        Tools_Shared.ToKey(ref staticKey, keyword);

        if (Catalog<AudioItem>.GetInstance("Audio").GetItem(ref staticKey, out outI))
            outI.SpawnAudio(position);
    }
    #endregion

    
}// audio library
