/*
 * Shows one randomly chosen group of objects and hides every other group. The choice is made in
 * Start, or on every enable when rerunOnEnable is set.
 */
using UnityEngine;

public class MultiModelSwapper : MonoBehaviour {
    [System.Serializable]
    public class Swappable {
        public string tag;
        public GameObject[] objects;

        public void Toggle(bool enable) {
            for(var i = 0; i < objects.Length; i++){
                if(objects[i] != null) {
                    objects[i].SetActive(enable);
                }
            }
        }
    }
    public Swappable[] swapBetween = new Swappable[0];

    public bool rerunOnEnable = false;

    /// <summary>
    /// Once ForceSwap sets an index, later reloads reuse it instead of rolling again.
    /// </summary>
    private int forceOverride = -1;     // -1 = random
    public void ForceSwap() {
        this.forceOverride = Random.Range(0, this.swapBetween.Length);
        this.Reload();
    }

    // Use this for initialization
    void Start () {
        if(!this.rerunOnEnable) {
            this.Reload();
        }
    }

    void OnEnable() {
        if(this.rerunOnEnable) {
            this.Reload();
        }
    }

    private void Reload() {
        // Random.Range with ints excludes the upper bound, so the pick is 0 to Length-1. With
        // three groups, a pick of 1 shows group 1 and hides 0 and 2. An empty array changes
        // nothing.
        int pickSwap = this.forceOverride != -1 ? this.forceOverride : Random.Range(0, this.swapBetween.Length);
        for(var i = 0; i < this.swapBetween.Length; i++) {
            this.swapBetween[i].Toggle(i == pickSwap);
        }
    }
}
