using UnityEngine;

public class AudioSourceManagerLink : MonoBehaviour {

    //Manages a single audio source, linking it to the audio manager (e.g. stops it when you die, or restarts)
    public enum AudioType { Music, SFX, AttachedSFX}
    public AudioType myType;
    public AudioSource audioSource;
	
    //On start, we update based on what our current state is.
	void OnEnable ()
    {
        if (audioSource == null)
            audioSource = GetComponentInChildren<AudioSource>(true);

        AudioManager.MuteUpdate += OnMuteUpdate;
        OnMuteUpdate();
	}
	
    void OnDisable()
    {   
        AudioManager.MuteUpdate -= OnMuteUpdate;
    }
    //Set the correct state
    void OnMuteUpdate()
    {
        if (myType == AudioType.AttachedSFX)
            SetEnableState(!AudioManager.MuteSFX);
        else
            SetPlayState(myType == AudioType.Music && !AudioManager.MuteMusic || myType == AudioType.SFX && !AudioManager.MuteSFX);
    }

    //The attached source plays or stops 
    void SetPlayState(bool isPlaying)
    {
        if (audioSource != null)
        {
            if (isPlaying && !audioSource.isPlaying)
                audioSource.Play();
            else if (!isPlaying && audioSource.isPlaying)
                audioSource.Stop();
        }
    }

    void SetEnableState(bool isActive)
    {
        {
            if (audioSource != null)
            {
                if (isActive && !audioSource.enabled)
                    audioSource.enabled = true;
                else if (!isActive && audioSource.enabled)
                    audioSource.enabled = false;
            }
        }
    }
}
