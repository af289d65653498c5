/*
 * Keeps one rubble instance under this object while it is enabled, creating it on enable and
 * destroying it on disable.
 */
using UnityEngine;

public class SpawnRubble : MonoBehaviour {

    public GameObject Prefab;
    private GameObject CurrentRubble;

    // Use this for initialization
    void OnEnable () {
        if (!(bool)CurrentRubble)
            CurrentRubble = GameObject.Instantiate(Prefab, transform);
	}

    void OnDisable() {
        if ((bool)CurrentRubble)
            Destroy(CurrentRubble);
    }
}
