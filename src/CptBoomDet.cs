/*
 * Once detached, plays a take-off animation, waits delayTilFly, then moves along flyDir at
 * flySpeed until timeTilKill runs out and destroys itself.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class CptBoomDet : MonoBehaviour, IDetachable
{
    private static int TakeOffHash = Animator.StringToHash("TakeOff");

    public Animator anim;
    public float delayTilFly;
    public float timeTilKill;
    public float flySpeed;
    public Vector3 flyDir;

	// Use this for initialization
	void Start () {
        // The animation stays frozen until OnDetach sets the speed back to 1.
        anim.speed = 0;
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void OnDetach(DetachEventArgs args)
    {
        transform.parent = null;
        anim.speed = 1;
        anim.SetTrigger(TakeOffHash);
        StartCoroutine(FlyAway());
    }

    private IEnumerator FlyAway()
    {
        yield return new WaitForSeconds(delayTilFly);

        // timeTilKill is used up in place; with timeTilKill 2, flySpeed 5 and a unit flyDir, the
        // prop travels about 10 units.
        while (timeTilKill > 0)
        {
            transform.position += flyDir * flySpeed * Time.deltaTime;

            timeTilKill -= Time.deltaTime;
            yield return null;
        }

        Destroy(gameObject);
    }
    
}
