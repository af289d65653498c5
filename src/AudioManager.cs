using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class AudioManager
{
    //Lookup that points to a custom AUPlayer. Each object type that has an speaker has one of these
    //currently we have two objects that share music time (main and ambient)
    static Dictionary<string, AUPlayer> PlayerLookup = new Dictionary<string, AUPlayer>();    
    //Host for our co-routines
    static SubscribeEvents CoRoutiner;
    //Tells all of our custom AUPlayers to reset their Mute settings
    public static System.Action MuteUpdate;

    //Destructible types have unique sound effects. We store the destructible tags to the sound effect, and it's spawned from there.
    public static Dictionary<string, string[]> DestructibleTagLookup = new Dictionary<string, string[]>()
    {
        { "DestructionWoodSFX", new string[]{ "Wood", "Tree", "Trunk", "Planks" } },
        { "DestructionRockSFX", new string[]{ "Rock" } },
        { "DestructionMetalSFX", new string[]{ "SOCKS", "Crate", "Dome", "Coil", "Panel", "Tank", "Metal", "Tire", "Fridge", "WaterHeater", "SwampBarrel", "Dingy", "Cans" } }
    };

    //There are two types of tracks, one is the track we use based on the state we're in (like "Chase", or "Sneak")
    //we have multiple options for the track, and we pick one at random, and add them to the track lookup, so we can use
    //Chase, Sneak, NessieSneak, or NessieChase in our push command like so: string trackID = PushTrackWithLookup("main", "Chase");
    //we store that track id so when our state undoes, we know which one we're replacing.
    public static Dictionary<string, string[]> TrackLookup = new Dictionary<string, string[]>
    {
        { "LevelSelectIntro", new[]    { "Audio/lbf_menumusic" } },
        { "LevelSelect", new[]         { "Audio/lbf_menumusic2" } },
        { "Sneak", new[]               { "Audio/lbf_sneaktheme1", "Audio/lbf_sneaktheme2", "Audio/lbf_sneaktheme3" } },
        { "Chase", new[]               { "Audio/lbf_chasetheme1",  "Audio/lbf_chasetheme2",  "Audio/lbf_chasetheme3" } },
        { "NessieSneak", new[]         { "Audio/lbf_sneaktheme1", "Audio/lbf_sneaktheme2", "Audio/lbf_sneaktheme3" } },
        { "NessieChase", new[]         { "Audio/lbf_chasetheme1", "Audio/lbf_chasetheme2", "Audio/lbf_chasetheme3" } }
    };

    //Another set of track is the ambient set. They differ in that they always start at a random time
    public static Dictionary<string, string> AmbientLookup = new Dictionary<string, string>
    {
        { "Land01Day",      "Audio/Land01/Ambient/lbf_ambience_forestday" },
        { "Land01Night",    "Audio/Land01/Ambient/lbf_ambience_forestnight" },
        { "Land02Day",      "Audio/Land02/Ambient/lbf_ambience_himalayasday" },
        { "Land02Night",    "Audio/Land02/Ambient/lbf_ambience_himalayasnight" },
        { "Land03Day",      "Audio/Land03/Ambient/Land3AmbientDay" },
        { "Land03Night",    "Audio/Land03/Ambient/Land3AmbientNight" },
        { "Land04Day",      "Audio/Land04/Ambient/Land4AmbientDay" },
        { "Land04Night",    "Audio/Land04/Ambient/Land4AmbientNight" },
    };      

    //Continuous clips are one that have a falloff over time. They have a maximum time they're alloowed
    //to play for, and if they're spawned again, they replay. Otherwise, they gradually decrease their
    //falloff and volume, until they stop.
    //use our "PlayContinuous" method.
    public static Dictionary<string, ContinuousAudioClip> ContinuousClips = new Dictionary<string, ContinuousAudioClip>();

    //main set the state
    public static bool MuteMusic
    {
        get { return PlayerPrefs.GetInt("musicMuted", 0) == 1; }
        set
        {
            if (Debug.isDebugBuild)
                Debug.Log("Muting music? " + value);

            if (MuteMusic != value)
            {
                PlayerPrefs.SetInt("musicMuted", value? 1 : 0);
                
                //We use the MuteUpdate to tell each player to update their internal state. This lets us interrupt
                //happenings in the background
                if (MuteUpdate != null)
                    MuteUpdate();
            }
        }
    }
    //main set the state
    public static bool MuteSFX
    {
        get { return PlayerPrefs.GetInt("sfxMuted", 0) == 1; }
        set
        {
            if (Debug.isDebugBuild)
                Debug.Log("Muting sfx? " + value);

            if (MuteSFX != value)
            {
                PlayerPrefs.SetInt("sfxMuted", value ? 1 : 0);
                //We use the MuteUpdate to tell each player to update their internal state. This lets us interrupt
                //happenings in the background
                if (MuteUpdate != null)
                    MuteUpdate();
            }
        }
    }

    //sets up our Audio Manager and creates any and all player types.
    static AudioManager()
    {
        GameObject hold = new GameObject("Audio Manager");        
        CoRoutiner = hold.AddComponent<SubscribeEvents>();

        //We update our clip data and audio position every cycle
        CoRoutiner.Event_OnUpdate += () =>
        {
            if (Player.Local != null && Player.Local.transform)
            {
                hold.transform.position = Player.Local.transform.position;
            }

            foreach (var d in ContinuousClips.Keys)
            {
                if (ContinuousClips[d].audioSource == null)
                    ContinuousClips[d].time = 0;
                else
                    ContinuousClips[d].Update(Time.deltaTime);
            }
        };

        //we set our hold as an audio listener. this is set only because the one attached to the main
        //camera is getting cached/destroyed unexpectedly. This way we always have a listener attached.
        hold.AddComponent<AudioListener>();
        hold.transform.forward = new Vector3(1, 0, 1).normalized;

        //A custom player for the main audio source
        GameObject child = new GameObject("Main Audio Source");
        child.transform.parent = hold.transform;
        PlayerLookup.Add("main", new AUPlayer(child.AddComponent<AudioSource>(), () => MuteMusic, true));

        //A custom player for the ambient audio source
        child = new GameObject("Ambient Audio Source");
        child.transform.parent = hold.transform;
        PlayerLookup.Add("ambient", new AUPlayer(child.AddComponent<AudioSource>(), () => MuteSFX, true));

        //since it's a singleton, we make it don't destroy.
        GameObject.DontDestroyOnLoad(hold);
    }

    //Use this function to set the track based on our lookup data.
    public static uint PushTrackWithLookup(string Player, string lookup)
    {
        if ((Player != "ambient" && !TrackLookup.ContainsKey(lookup)) ||
            (Player == "ambient" && !AmbientLookup.ContainsKey(lookup)))
            return 0;

        if (Debug.isDebugBuild)
            Debug.Log("Pushing track [" + lookup + "] of player: " + Player);

        return PushTrack(Player, Player != "ambient" ? TrackLookup[lookup][Generator.Range(0, TrackLookup[lookup].Length)] : AmbientLookup[lookup]);
    }   
    public static uint PushTrack(string Player, string name)
    {
        if (!PlayerLookup.ContainsKey(Player))
            return 0;

        TrackData hold = new TrackData(name);
        PlayerLookup[Player].PushTrack(hold);
        return hold.TrackDataID;
    }
    public static void PopTrack(string Player, uint ID)
    {
        if (!PlayerLookup.ContainsKey(Player))
            return;

        if (ID == 0)
            return;

        PlayerLookup[Player].PopTrack(ID);
    }

    //When playing a sound effect, we have the choice of using the Asset Catalog (which is the normal function)
    //or using an alt. Audio library (which can be used when we're unsure if a sound effect exists). The AC will
    //throw an error if the clip doesn't exist.
    public static GameObject PlaySoundEffect(string AClookup, Vector3 position, bool useLibrary = true, float volumeMultiplier = 1f, bool autodestroy = true)
    {
        if (MuteSFX)
            return null;

        AudioSource output = null;
        if (!useLibrary)
        {            
            if (AssetCatalog.ContainsLabel(AClookup))
            {
                try
                {      
                    output = AssetCatalog.Instantiate(AClookup, position, autodestroy ? -1f : 0f).GetComponent<AudioSource>();
                    if (output)
                        output.volume *= volumeMultiplier;
                }
                catch
                {
                    Debug.LogError("Asset Catalog does not contain Audio Clip lookup for " + AClookup);
                }
            }                        
        }
        else
        {               
            AudioLibrary.SpawnSoundAtPoint(AClookup, position);
            return null;
        }

        return output != null ? output.gameObject : null;
    }
    public static void PlayDelayedSoundEffect(string AClookup, Vector3 position, float delay, bool useLibrary = true, float volumeMultiplier = 1f)
    {
        CoRoutiner.StartCoroutine(DelayedSFX(AClookup, position, delay, useLibrary, volumeMultiplier));
    }

    static IEnumerator DelayedSFX(string lookup, Vector3 position, float delay, bool useLibrary, float volumeMultiplier)
    {
        yield return new WaitForSeconds(delay);

        PlaySoundEffect(lookup, position, useLibrary, volumeMultiplier, true);
    }

    //Make use of our destructible lookup.
    public static void PlayDestructibleSFX(string goName, Vector3 position, bool useLibrary = true)
    {
        //Lookup the destructable tag.
        string lookup = string.Empty;
        foreach (string key in DestructibleTagLookup.Keys)
        {
            foreach (string k in DestructibleTagLookup[key])
            {
                if (goName.Contains(k))
                    lookup = key;
            }
        }

        //play it!
        if (lookup != string.Empty)
            PlaySoundEffect(lookup, position, useLibrary, 1f, true);
    }

    //Attached sound effect means we're attaching it to a parent object.
    public static AudioSource AttachSoundEffect(string AClookup, Vector3 position, Transform tParent, bool useLibrary = false, float volumeMultiplier = 1f)
    {
        if (MuteSFX)
            return null;

        AudioSource output = null;
        if (!useLibrary && AssetCatalog.ContainsLabel(AClookup))
        {
            try
            {
                GameObject hold = AssetCatalog.Instantiate(AClookup, position, -1f);
                output = hold.GetComponent<AudioSource>();
                if (output)
                {
                    output.volume *= volumeMultiplier;
                    output.transform.parent = tParent;
                    output.transform.position = position;

                    //We link it with the Audio Source Manager, this lets it react in case our state changes.
                    AudioSourceManagerLink link = output.gameObject.AddComponent<AudioSourceManagerLink>();
                    if (link)
                    {
                        link.myType = AudioSourceManagerLink.AudioType.AttachedSFX;
                        link.audioSource = output;
                    }                           
                }
            }
            catch
            {
                Debug.LogError("Asset Catalog does not contain Audio Clip lookup for " + AClookup);
            }
        }
        else
        {
            if (useLibrary)
            {
                AudioLibrary.SpawnSoundAtPoint(AClookup, position);
                return null;
            }
            else
                Debug.LogError("Asset Catalog does not contain an entry for Audio Clip: " + AClookup);
        }

        return output;
    }

    //We play the continuous clip by providing our clip lookup. If we pass in null for our curve, it's set to a default.
    public static ContinuousAudioClip PlayContinuous(string clipLookup, Vector3 position, float time = -1, AnimationCurve foCurve = null)
    {
        //If this clip hasn't been created, we create it.
        if (!ContinuousClips.ContainsKey(clipLookup))
        {
            GameObject hold = AssetCatalog.Instantiate(clipLookup, position, -1f);
            if (hold == null)
            {
                Debug.LogError("No Continuous clip found in AssetCatalog: " + clipLookup);
                return null;
            }

            AudioSource clip = hold.GetComponent<AudioSource>();
            if (clip == null)
            {
                Debug.LogError("Not an audio clip: " + clipLookup);
                return null;
            }

            AudioSourceManagerLink link = clip.gameObject.AddComponent<AudioSourceManagerLink>();
            if (link)
            {
                link.myType = AudioSourceManagerLink.AudioType.AttachedSFX;
                link.audioSource = clip;
            }

            ContinuousClips.Add(clipLookup, new ContinuousAudioClip() { audioSource = clip });
        }

        //if the source is null, meaning it's been destroyed, we recreate it.
        if (ContinuousClips[clipLookup].audioSource == null)
        {
            ContinuousClips[clipLookup].audioSource = AssetCatalog.Instantiate(clipLookup, position, -1f).GetComponent<AudioSource>();

            AudioSourceManagerLink link = ContinuousClips[clipLookup].audioSource.gameObject.AddComponent<AudioSourceManagerLink>();
            if (link)
            {
                link.myType = AudioSourceManagerLink.AudioType.AttachedSFX;
                link.audioSource = ContinuousClips[clipLookup].audioSource;
            }            
        }

        //we update the position.
        ContinuousClips[clipLookup].audioSource.transform.position = position;

        //if we're given a time, we set our max time to it.
        if (time != -1)        
            ContinuousClips[clipLookup].maxTime = time;        

        //if we include a curve to use instead of our own, we set it.
        if (foCurve != null)
            ContinuousClips[clipLookup].falloffCurve = foCurve;

        //if the time is zero or less, we start the audio again. Otherwise, we're assuming we're currently playing
        //so we just reset the max time, and keep playing. That way it sounds continuous.
        if (ContinuousClips[clipLookup].time <= 0)
        {     
            if (!MuteSFX)
                ContinuousClips[clipLookup].audioSource.Play();

            ContinuousClips[clipLookup].audioSource.time = Generator.Range(0, ContinuousClips[clipLookup].audioSource.clip.length);
            ContinuousClips[clipLookup].audioSource.volume = ContinuousClips[clipLookup].falloffCurve.Evaluate(0);            
        }
        else
            ContinuousClips[clipLookup].framesLerped = 0;

        //reset our time back to maxtime.
        ContinuousClips[clipLookup].time = ContinuousClips[clipLookup].maxTime;

        //update
        ContinuousClips[clipLookup].Update(0);

        //give us the clip
        return ContinuousClips[clipLookup];
    }

    //The track data is based off lookup names, so we cache by name, and use a unique ID to make sure we're
    //referencing the same class e.g. "Sneak" uses 1 of 3 songs, so we need also a Unique ID to make sure we're
    //removing the right track
    public class TrackData
    {
        static Dictionary<string, AudioClip> LoadedTracks = new Dictionary<string, AudioClip>();

        public TrackData(string clipName)
        {
            if (Counter == uint.MaxValue)
                Counter = 1;

            TrackDataID = Counter++;
            this.clipName = clipName;
        }
        
        //we want to cache our clips after they've been loaded.
        public AudioClip GetTrack()
        {
            if (!LoadedTracks.ContainsKey(clipName))
                LoadedTracks.Add(clipName, null);
            if (LoadedTracks[clipName] == null)
                LoadedTracks[clipName] = Resources.Load<AudioClip>(clipName);

            return LoadedTracks[clipName];
        }

        public string clipName;
        public uint TrackDataID;
        public static uint Counter = 1;

        //We store the track time if the audio source is blocked/destroyed when we're playing.
        public float PauseTime;
    }
    //Each player needs it's own timing and mute information. These are done via lambdas handed when the player is made
    public class AUPlayer
    {
        public List<TrackData> Tracks = new List<TrackData>();
        public AudioSource Source;
        public delegate bool GetBool();
        public GetBool IsMuted;
        TrackData CurrentTrack;        

        public AUPlayer(AudioSource s, GetBool IsMuted, bool loop)
        {
            Source = s;
            Source.loop = loop;

            MuteUpdate += () => Source.mute = IsMuted();
            MuteUpdate();
        }        

        //Internal track player.
        void PlayTrack(TrackData Data)
        {                       
            string lastTrack = string.Empty;
            if (CurrentTrack != null)
            {
                lastTrack = CurrentTrack.clipName;
                if (Source)
                    CurrentTrack.PauseTime = Source.time;
            }
            CurrentTrack = Data;
            if (Data.clipName == lastTrack)
                return;

            
            if (Source)
            {
                Source.clip = Data.GetTrack();
                Source.time = Data.PauseTime;
                Source.Play();
            }
        }

        //Pushing a track

        public void PushTrack(TrackData Data)
        {
            Tracks.Add(Data);            
            PlayTrack(Data);
        }

        public void PopTrack(uint ID)
        {
            TrackData d = null;
            for (int i = 0; i < Tracks.Count; ++i)
                if (Tracks[i].TrackDataID == ID)
                    d = Tracks[i];

            if (d != null)
                Tracks.Remove(d);
            
            if (Tracks.Count > 0)
            {
                PlayTrack(Tracks[Tracks.Count - 1]);                
            }
            else
            {
                CurrentTrack = null;
                if (Source)
                    Source.Stop();
            }
        }

        //if you use play track, you ignore the track stack. This either changes the track for it (if it's empty), or it's replaced later.
        public void PlayTrack_ByPass(TrackData Data)
        {            
            PlayTrack(Data);
        }
    }

    //Holds clip data so we can manage point in time playing
    public class ContinuousAudioClip
    {
        public AudioSource audioSource;
        public float time;     //how long to play the clip
        public float maxTime = 1;   //play back length.
        public int framesLerped;   //we lerp to the correct volume over the first few frames of playing, because otherwise we get a POP
        static int framesToLerp = 5; //frames before we stop lerping

        //the default curve keeps full volume over the time the maxTime is set for. 
        public AnimationCurve falloffCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));

        public ContinuousAudioClip() { }
                
        //Determine if it's playing based on if the time has run out.
        public void Update(float deltaTime)
        {     
            if (time <= 0)
                return;

            time -= deltaTime;

            //Lerp to the correct volume. Sometimes we get a pop otherwise.
            if (framesLerped < framesToLerp)
            {
                audioSource.volume = Mathf.Lerp(audioSource.volume, falloffCurve.Evaluate(1 - (time / maxTime)), framesLerped / (float)framesToLerp);            
                framesLerped++;
            }
            else
                audioSource.volume = falloffCurve.Evaluate(1 - (time / maxTime));

            //if the time passes, stop the sound.
            if (time <= 0)
            {                
                audioSource.Stop();
            }
        }
    }
}
