/*
 * Plays the named click sound at the button's position on every press, and restores the scale
 * captured in Start whenever the object is enabled again.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonClickSFX : MonoBehaviour
{
    public string audioLookup = "ButtonClickSFX";

    Vector3 defaultScale = -Vector3.one;

    void Start()
    {
        Button b = GetComponent<Button>();
        if (b) b.onClick.AddListener(() => { AudioManager.PlaySoundEffect(audioLookup, transform.position); });

        defaultScale = transform.localScale;
    }

    void OnEnable()
    {
        if (defaultScale != -Vector3.one)
            transform.localScale = defaultScale;
    }
}
