/*
 * A collectable coin that a player picks up by damaging it. TakeDamage rolls a reward, sends it to
 * the sender, and broadcasts Effects and Destroy, which RemoteCall runs once each. SpawnAndFling
 * throws coins out under gravity until they reach ground level. AttractTo detaches a coin from its
 * CreateOnRange parent and homes it onto a transform each frame. At Start, a coin that was not
 * flung may replace its base object with the active event's resource and become a challenge
 * reward.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TorlaNex.Utilities;

public class Coin : MonoMessenger, IHaveBounds {

    Transform IHaveBounds.transform {
        get {return transform;}
    }

    public GameObject baseObject;
    public GameObject coinModel;

    private bool collected;
    private bool flung;

    public float challengeTransformOdds = 0.0f;
    public bool isChallengeReward = false;

    #region To Reward
    public int toRewardMin = 1;
    public int toRewardMax = 1;
    #endregion

    #region Fling
    public float yGravAccel = 20;
    #endregion

    #region Attract
    private CreateOnRange cor;
    public float invulTime = 0.5f;
    public float defaultFlingVelocity = 15.0f;
    public float yDirVariance = 2.0f;
    public float attractAccel = 30;
    public float attractMaxVelocity = 30;

    public string collectSFXCatalogID;

    private Transform attractTarget;
    #endregion

    #region Effects and Destroying
    public string collectParticleCataclogID = "CoinPickUp";
    private bool didDestory = false;
    private bool didEffect = false;
    #endregion

    // Use this for initialization
    void Start () {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);

        // Set our object up as a challenge object if need be
        if (!flung && !isChallengeReward && CharacterEventManager.ActiveEvent != null && Generator.Range(0, 1.0f) <= challengeTransformOdds) {
            isChallengeReward = true;
            GameObject newBase = Instantiate(CharacterEventManager.ActiveEvent.Resource, baseObject.transform.position, baseObject.transform.rotation, baseObject.transform.parent);
            GetComponentInParent<CreateOnRange>().Spawned = newBase;
            Destroy(baseObject);
        }

        // Read after the possible swap. Attract uses it once to detach and then clears it, and
        // RemoteCall removes the coin through SoftDestroy while it is still set.
        cor = GetComponentInParent<CreateOnRange>();
	}

    private void Update() {
        if (invulTime > 0.0f)
            invulTime -= Time.deltaTime;
    }

    #region Attract
    public void AttractTo(Transform t) {
        // Setup our attract fling sequence
        if (attractTarget == null) {
            StartCoroutine(Attract(t));
        }
    }
    #endregion

    private IEnumerator Attract(Transform t) {
        float velocity = 0.0f;
        attractTarget = t;
        // The base object is moved when present so the whole prefab travels. Clearing the parent
        // stops the parent's motion from dragging the coin.
        Transform trans = baseObject == null ? transform : baseObject.transform;

        if (cor != null) {
            cor.DetachObject(true);
            cor = null;
        }

        trans.parent = null;

        // Accel and travel to the position while under the attract object
        while (t != null) {
            // Speed grows by attractAccel per second up to attractMaxVelocity; with both at 30,
            // full speed is reached after one second.
            velocity = Mathf.Min(attractMaxVelocity, velocity + Time.deltaTime * attractAccel);
            // A step larger than the remaining gap would carry the coin past the target, so it
            // snaps instead.
            if (Vector3.Distance(trans.position, t.position) <= velocity * Time.deltaTime) {
                // We really don't want to miss our target; we should be close enough as is
                trans.position = t.position;
            } else {
                Vector3 toPos = (t.position - trans.position);
                trans.position = trans.position + toPos.normalized * velocity * Time.deltaTime;
            }
            // The loop only ends when the target is destroyed, so an arrived coin keeps following
            // it.
            yield return null;
        }
    }

    #region Effects and Destroying
    public void TakeDamage(IMessenger sender, EasyDictionary data) {

        // Only players collect, and not until invulTime has run down after spawning.
        if (collected || invulTime > 0 || !(sender is IHavePlayer))
            return;

        int theAmount = Generator.Range(toRewardMin, toRewardMax + 1);

        // The second build argument is 1 for a challenge reward and 0 otherwise.
        messenger.SendEvent(sender, Messenger.Events.RecieveCoins.Build(theAmount, isChallengeReward ? 1 : 0), data);
        if(!string.IsNullOrEmpty(collectSFXCatalogID))
            AudioManager.PlaySoundEffect(collectSFXCatalogID, transform.position, false);
        if (sender is IHavePlayer)
            EventBroadcaster.active.BroadcastWithLocal(this, "Effects", null, new Hashtable() { { "toReward", theAmount } });
        // Set before the Destroy broadcast so further hits do nothing.
        collected = true;
        EventBroadcaster.active.BroadcastWithLocal(this, "Destroy");
    }

    public override void RemoteCall(string command, IMessenger player, System.Collections.IDictionary Data) {
        switch (command) {
            case "Destroy": // Will be called from dual client, dual server, or by methods above if they are local
                // These guards limit each command to one run when it arrives both locally and over
                // the network.
                if (didDestory)
                    return;
                didDestory = true;
                // A CreateOnRange parent handles removal itself through SoftDestroy.
                if (cor) {
                    cor.SoftDestroy();
                    break;
                }
                Destroy(baseObject != null ? baseObject : gameObject);
                break;
            case "Effects": // Will be called from dual client, dual server, or by methods above if they are local
                if (didEffect)
                    return;
                didEffect = true;

                // Local user may not always have a particle system configured
                Rampage_Tools.SpawnParticle(collectParticleCataclogID, transform.position, transform.rotation);

                int amount = 1;
                if (Data.Contains("toReward")) {
                    amount = int.Parse(Data["toReward"].ToString());
                }

                AudioManager.PlaySoundEffect(collectSFXCatalogID, transform.position);
                break;
        }
    }
    #endregion

    #region Fling Sequence
    private static string prefabPath = "GameAssets/Prefabs/Collectables/Coin";
    public static Coin SpawnAndFling(Vector3 startPos, Vector3 dir, float velocity = -1, float overrideYVariance = -1) {
        // The coin component may sit on a child, so the loaded root transform is what gets flung.
        Transform t = Instantiate(Resources.Load<Transform>(prefabPath), startPos, Quaternion.identity);
        Coin c = t.GetComponentInChildren<Coin>();
        c.flung = true;
        // Launch velocity is (dir + up * variance) * speed, and -1 selects the prefab default for
        // either value; for example, dir (1,0,0), variance 0.5 and speed 25 give (25,12.5,0).
        c.StartCoroutine(c.Fling(t, (dir + Vector3.up * (overrideYVariance != -1 ? overrideYVariance : c.yDirVariance)) * (velocity != -1 ? velocity : c.defaultFlingVelocity)));
        return c;
    }
    private IEnumerator Fling(Transform baseObj, Vector3 velocity) {
        // The first step runs before the height check, so a coin spawned at y 0 still lifts off.
        baseObj.position = baseObj.position + (velocity) * Time.deltaTime;
        velocity.y = velocity.y - (yGravAccel) * Time.deltaTime;
        yield return null;
        // Position is advanced before gravity is applied, and the loop ends once the object drops
        // to y 0 or is destroyed.
        while (baseObj != null && baseObj.position.y > 0) {
            baseObj.position = baseObj.position + (velocity) * Time.deltaTime;
            velocity.y = velocity.y - (yGravAccel) * Time.deltaTime;
            yield return null;
        }
        // The last step usually lands below zero, so the coin is snapped to the ground plane.
        if(baseObj != null)
            baseObj.position = new Vector3(baseObj.position.x, 0, baseObj.position.z);
    }
    #endregion

    /// <summary>
    /// Uses the collider's local center and size; a coin without a BoxCollider reports empty
    /// bounds.
    /// </summary>
    public Bounds bounds => GetComponent<BoxCollider>() ? new Bounds(GetComponent<BoxCollider>().center, GetComponent<BoxCollider>().size) : new Bounds();
    public bool modifyGrid => false;
}
