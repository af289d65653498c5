/*
 * Plays a footstep sound at this object's position from an animation event. A non-empty
 * overrideSFX always wins. A player uses the rampage sound while rampaging if one is set and the
 * normal sound otherwise, and an AI plays the normal sound.
 */
using UnityEngine;

public class FootstepSFX : MonoBehaviour {
    public Player playerRef;
    public AIBase aiRef;

    public string normalSFX = string.Empty;
    public string rampageSFX = string.Empty;
    public string overrideSFX = string.Empty;
    void DoFootstep (AnimationEvent ae) {
        if(!string.IsNullOrEmpty(this.overrideSFX)) {
            AudioManager.PlaySoundEffect(overrideSFX, transform.position);
            return;
        }
        if(playerRef != null) {
            // This test and the one below are opposites, so exactly one of the normal or rampage
            // branches runs.
            if(!playerRef.props.IsRampaging || string.IsNullOrEmpty(rampageSFX)) {
                if(!string.IsNullOrEmpty(this.normalSFX)) {
            	    AudioManager.PlaySoundEffect(normalSFX, transform.position);
                }
            }
            if(playerRef.props.IsRampaging && !string.IsNullOrEmpty(rampageSFX)) {
                AudioManager.PlaySoundEffect(rampageSFX, transform.position);
            }
        } else if (aiRef != null) {
            AudioManager.PlaySoundEffect(normalSFX, transform.position);
        }
    }
}
