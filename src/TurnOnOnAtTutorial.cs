/*
 * Shows its object at start only if the saved tutorial level is at least TutorialGreaterThan.
 */
using UnityEngine;

public class TurnOnOnAtTutorial : MonoBehaviour {

    public int TutorialGreaterThan;

	// Use this for initialization
	void Start ()
    {
        gameObject.SetActive(SaveData.TutorialLevel >= TutorialGreaterThan);
    }
}
