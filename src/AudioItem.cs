/*
 * A catalog entry of one of three kinds, chosen by AmountAllowedAtOnce and Audio: a manager that
 * caps how many sounds below it play at once, a sound holding a clip reference and playback
 * settings, or a plain group. SpawnAudio on a group hands off to its next valid child in turn; on
 * a sound it loads the clip and, in the callback, builds a temporary GameObject with a configured
 * AudioSource. The nearest manager among the item and its ancestors is checked before loading and
 * again after, and receives each new source so it can count live ones. SaveToHash and LoadHash use
 * short keys and omit default values.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AudioType = AudioSourceManagerLink.AudioType;
using ItemCatalog;

public class AudioItem : ItemCatalog.Item {

    /// <summary>
    /// Entry order matches DoOption indices: 0 toggles manager, 1 toggles sound.
    /// </summary>
    static List<string> Options = new List<string> { "Manager", "Audio" };
    public GOER Audio = null;

    //Settings
    bool loop = false;
    AudioType type = AudioType.SFX;
    float range = 0;
    float delay = 0;
    float volume = 1;
    float lifetime = 2;

    //Autorandom spawning
    int lastchoice = -1;
    List<ItemCatalog.Item> valid = new List<ItemCatalog.Item>();

    //Manager
    int AmountAllowedAtOnce = -2; // not-manager      < -1 (-1 is manager with unlimited)         any else any positive is limit
    List<AudioSource> sources = new List<AudioSource>();

    #region Item

    public bool IsAudio { get { return Audio != null; } }

    public override List<string> GetOptions()
    {
        return Options;
    }

    public override void DoOption(int index)
    {
        if (index > Options.Count)
            return;

        switch (index)
        {
            //Manager
            case 0: if (IsManager) AmountAllowedAtOnce = -2; else AmountAllowedAtOnce = -1; Audio = null; break;

            //Make sound
            case 1: if (IsAudio) Audio = null; else Audio = new GOER(); AmountAllowedAtOnce = -2; break;
        }
    }

    public override bool IsValid
    {
        get { return IsAudio; }
    }

    public override bool AllowExpansion
    {
        get { return base.AllowExpansion || IsAudio; }
    }

    public override void SaveToHash(IDictionary ht)
    {
        // A manager writes only "a"; a sound writes "c" plus only non-default settings; a plain
        // group writes nothing.
        if (IsManager)
        {
            ht.Add("a", AmountAllowedAtOnce);
            return;
        }// Manager

        if (IsAudio)
        {
            ht.Add("c", Audio.ForceSerialize());
            if (delay != 0f)
                ht.Add("d", delay);
            if (loop)
                ht.Add("l", 1);
            if (volume != 1f)
                ht.Add("v", volume);
            if (range != 0f)
                ht.Add("r", range);
            if (type != AudioType.SFX)
                ht.Add("t", (int)type);
            if (lifetime != 2f)
                ht.Add("li", lifetime);
            return;
        }// Audio
    }// save to hash

    public override void LoadHash(IDictionary data)
    {

        // "a" wins and leaves the sound fields as they were. For a sound, each absent key resets
        // its default so earlier values are not kept; loop is true whenever "l" exists, whatever
        // its value.
        if (data.Contains("a"))
        {//manager
            AmountAllowedAtOnce = int.Parse(data["a"].ToString());
            return;
        }

        if (data.Contains("c"))
        {//audio
            Audio = GOER.ForceDeserialize((IDictionary)data["c"]);
            if (data.Contains("d"))
                delay = float.Parse(data["d"].ToString());
            else
                delay = 0f;
            loop = data.Contains("l");
            if (data.Contains("v"))
                volume = float.Parse(data["v"].ToString());
            else
                volume = 1f;
            if (data.Contains("r"))
                range = float.Parse(data["r"].ToString());
            else
                range = 0f;
            if (data.Contains("t"))
                type = (AudioType)int.Parse(data["t"].ToString());
            else
                type = AudioType.SFX;
            if (data.Contains("li"))
                lifetime = float.Parse(data["li"].ToString());
            else
                lifetime = 2f;
        }//audio
    }// load hash
    #endregion

    #region Get Manager
    /// <summary>
    /// Walks up from this item itself, so the nearest manager wins and an inner manager shadows
    /// outer ones.
    /// </summary>
    AudioItem GetManager()
    {
        AudioItem test = this;
        while (test != null)
        {
            if (test.IsManager)
                return test;

            test = (AudioItem)test.parent;
        }
        return null;
    }
    #endregion

    #region Spawn sound
    public void SpawnAudio(Vector3 position)
    {
        if (!IsAudio)
        {//we are a parent of many
            GetNextRandomAudio(position);
            return;
        }

        // Checked before loading so a capped group does not load a clip only to drop it.
        AudioItem Manager = GetManager();

        //Check manager
        if (Manager != null)
        {
            Manager.CheckForRemovals();
            if (Manager.isCapped)
                return; //We won't spawn another
        }

        //Spawn audio
        Audio.LoadObject<AudioClip>(new LoadArgs(OnAudioLoaded, position));

    }// spawn audio

    // Random from children
    void GetNextRandomAudio(Vector3 position)
    {
        //get current valid list
        valid.Clear();
        // Rebuilt on every call, so children added or removed since the last spawn are seen.
        RecursiveFindValid(this, null, valid);

        if (valid.Count == 0)
            return; //false alarm, no valid options

        // Round robin: with three valid children calls pick 0, 1, 2, 0; if the list shrinks below
        // lastchoice it restarts at 0. The chosen child may itself be a group and repeat this.
        lastchoice++;
        if (lastchoice >= valid.Count)
            lastchoice = 0;

        ((AudioItem)valid[lastchoice]).SpawnAudio(position);
    }

    //Loaded
    void OnAudioLoaded(GOER.Args<AudioClip> ar)
    {
        LoadArgs args = (LoadArgs)ar;
        // A failed or empty load ends here without a sound.
        if (!args.LoadedObject)
            return;

        AudioItem Manager = GetManager();

        //Check manager
        if (Manager != null)
        {
            // Checked again because other sources may have started or finished while the clip
            // loaded.
            Manager.CheckForRemovals();
            if (Manager.isCapped)
                return; //We won't make a new one because we are capped
        }

        AudioClip clip = args.LoadedObject;

        GameObject holder = new GameObject("Sound " + clip.name);
        holder.transform.position = args.pos;

        AudioSource aud = holder.AddComponent<AudioSource>();

        aud.clip = clip;
        aud.mute = false;
        aud.playOnAwake = false;
        aud.volume = volume;
        aud.loop = loop;
        aud.dopplerLevel = 0f;

        //If range is zero, then it can be heard from everywhere.  Otherwise, we need to set other data points
        if (range == 0f)
            aud.spatialBlend = 0f;
        else
        {//range is not 0, we need to set other data points
            aud.spatialBlend = 1f;
            aud.rolloffMode = AudioRolloffMode.Linear;
            aud.maxDistance = range;
            // Example: range 20 keeps full volume within 5 units, then fades linearly to silence
            // at 20.
            aud.minDistance = aud.maxDistance / 4f; //customize
        }

        aud.PlayDelayed(delay);

        //Kill this sound at some point?
        if (lifetime != -1f)
            UnityEngine.Object.Destroy(holder, lifetime + delay);

        //Is there a manager to attach?
        if (Manager != null)
            Manager.AddAudio(aud);

    }//on load
    #endregion

    #region Limiter

    /// <summary>
    /// -2 is not a manager, -1 is a manager never capped, and 0 or more is a limit.
    /// </summary>
    public bool IsManager { get { return AmountAllowedAtOnce > -2; } }
    /// <summary>
    /// Example: a limit of 2 with two playing sources is capped; a limit of 0 is always capped.
    /// </summary>
    public bool isCapped { get { return AmountAllowedAtOnce != -1 && sources.Count >= AmountAllowedAtOnce; } }

    //Contains a permanent list of sources, but it may also require pruning of its contents
    void AddAudio(AudioSource a_s)
    {
        sources.Add(a_s);
    }// add source

    //Remove every source that was null or stopped playing
    void CheckForRemovals()
    {
        // Iterates backwards so RemoveAt does not skip entries; the Unity null check also drops
        // sources whose holder was destroyed.
        for (int i = sources.Count - 1; i >= 0; i--)
        {
            if (!sources[i] || !sources[i].isPlaying)
                sources.RemoveAt(i);
        }
    }// check for removals
    #endregion

    #region Script messaging
    /// <summary>
    /// Carries the spawn position through the load to OnAudioLoaded.
    /// </summary>
    public class LoadArgs : GOER.Args<AudioClip>
    {
        public Vector3 pos;
        public LoadArgs(GOER.OnLoadGOER<AudioClip> OnLoad, Vector3 position) : base(OnLoad)
        {
            pos = position;
        }// args
    }//load args
    #endregion

}// Audio item
