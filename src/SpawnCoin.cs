/*
 * Drops one coin from a fracturing object once enough of it is broken. Start rolls once whether a
 * coin will spawn. RemoveFrag then flings a coin away from the damage source when the removed
 * fraction reaches destructionRequired.
 */
using UnityEngine;

public class SpawnCoin : MonoBehaviour, iFractureListener {

    public float spawnOdds = 0.1f;
    public float destructionRequired = 0.5f;

    // From fling sequence
    public float flingVelocity = 25;
    public float flingYVariance = 0.5f;

    private int maxFrags;
    private int fragments;
    public int Fragments {
        get {
            return fragments;
        }
        set {
            fragments = value;
            if (maxFrags < fragments) {
                maxFrags = fragments;
            }
        }
    }

    private bool doSpawn;

    private void Start () {
        doSpawn = Generator.Range(0, 1.0f) <= spawnOdds;
	}

    public void RegisterFrag(FractureBB frag) {
        Fragments++;
    }
    public void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary fromEvent) {
        fragments--;
        // maxFrags keeps the peak count because this decrement bypasses the setter. With 10
        // fragments and 0.5 required, the fifth removal spawns the coin (1 - 5/10 = 0.5).
        if (doSpawn && 1.0f - (float)fragments / (float)maxFrags >= destructionRequired) {
            Vector3 start = frag.transform.position;
            Coin.SpawnAndFling(start, (start - new Vector3(source.x, start.y, source.z)).normalized, flingVelocity, flingYVariance);
            doSpawn = false;
        }
    }
}
