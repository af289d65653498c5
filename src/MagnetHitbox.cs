/*
 * A trigger volume that starts pulling any Coin it touches toward the player. Activate and
 * Deactivate toggle it by switching its game object on and off.
 */
using UnityEngine;

public class MagnetHitbox : MonoBehaviour {

    public Player playerRef;

    public void Activate() {
        gameObject.SetActive(true);
    }
    public void Deactivate() {
        gameObject.SetActive(false);
    }

    private void OnTriggerEnter(Collider col) {
        Coin coin = col.GetComponent<Coin>();
        if (coin == null)
            return;
        coin.AttractTo(playerRef.transform);
    }
}
