/*
 * Runs a delayed fire effect on a building. Begin arms a five-second countdown and records the
 * smoke particle system. When the countdown expires, smoke emission is switched off, a rubble fire
 * particle is attached, and the state moves to 1, where nothing further happens.
 */
using UnityEngine;

public class BuildingFire : MonoMessenger {

    private float TimeTillState = 0;
    private int state = 0;
    private ParticleSystem Smoke;


	// Use this for initialization
	void Start () {
        
	}

    private float last;

    // Update is called once per frame
    void Update () {
        DecrementTimer(Time.deltaTime);
	}

    public override void OnDisable() {
        last = Time.realtimeSinceStartup;
    }

    public override void OnEnable() {
        // Real time spent disabled is subtracted on re-enable, so a countdown still advances while
        // the object is inactive; for example, being off for 3 seconds leaves 2 of the initial 5.
        DecrementTimer(Time.realtimeSinceStartup - last);
    }

    private void DecrementTimer(float t) {
        if(TimeTillState > 0) {
            TimeTillState -= t;
            if (TimeTillState <= 0) {
                switch (state) {
                    case 0:
                        if (Smoke) {
                            var emission = Smoke.emission;
                            emission.enabled = false;
                        }

                        GameObject go = Rampage_Tools.AttachParticle("RubbleFire", transform);
                        go.transform.localEulerAngles = new Vector3(0, 0, 0);

                        TimeTillState = 1;
                        state = 1;
                        break;
                    case 1:
                        break;
                }
            }
        }
    }

    public void Begin(GameObject Smoke, Bounds box) {
        TimeTillState = 5;
        this.Smoke = Smoke.GetComponent<ParticleSystem>();

    }
}
