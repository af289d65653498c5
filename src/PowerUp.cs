/*
 * A collectable that grants its player an ability when that player damages it. TakeDamage ignores
 * rampage damage types. It resolves a Random ability by weighted choice from randomAbilityPool, or
 * applies that pool's sound and text overrides to a fixed ability. It then sends the ability name
 * to the sender, shows a banner, and broadcasts Effects and Destroy, which RemoteCall runs once
 * each. The damage handler is only registered when the game is not networked.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PowerUp : MonoMessenger, IHaveBounds {

    public float invulTime = 0.5f;

    #region PowerUpAbility
    public enum PowerUpAbility {
        Invulnerability,
        SpeedBoost,
        CoinMagnet,
        Rampage,
        /// <summary>
        /// Marks a power-up whose real ability is rolled from randomAbilityPool at pickup.
        /// </summary>
        Random = 0x7fffffff
    }

    public PowerUpAbility ability;
    public string collectSFXCatalogID;
    public string locID;

    [System.Serializable]
    public class PowerUpData {
        public PowerUpAbility ability;
        public float chooseOdds;
        public string sfxLookup;
        public string locID;
    }
    public PowerUpData[] randomAbilityPool = new PowerUpData[0];
    #endregion

    private bool collected;
    private bool flung;

    #region Effects and Destroying
    private static System.Action acm;
    private bool didDestory = false;
    private bool didEffect = false;
    #endregion

    void Start () {
        // When networked, TakeDamage is not wired up by this component.
        if(!EventBroadcaster.isNetwork)
            messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
    }

    private void Update() {
        if (invulTime > 0.0f)
            invulTime -= Time.deltaTime;
    }

    public void TakeDamage(IMessenger sender, EasyDictionary data) {

        // Only players collect, and not until invulTime has run down after spawning.
        if (collected || invulTime > 0 || !(sender is IHavePlayer))
            return;

        string sendName = string.Empty;

        // A missing DamageType becomes an empty string and falls through to the default case.
        string DMGType = data.Get<string>("DamageType", string.Empty);
        switch (DMGType) {
            case "MiniRampage":
            case "Explosion_Rampage":
                // Don't count the rampage rubble on the explode as a player touch
                return;
            default:
                if (ability == PowerUpAbility.Random) {
                    #region Random Behavior
                    // Null entries add no weight and are skipped during the choice.
                    float TotalWeight = 0;
                    for (int i = 0; i < randomAbilityPool.Length; i++) {
                        if (randomAbilityPool[i] != null)
                            TotalWeight += randomAbilityPool[i].chooseOdds;
                    }
                    // Weights 1 and 3 give a total of 4. A roll of 2.5 passes the first entry
                    // (running sum 1) and lands on the second (running sum 4). Because the test is
                    // >=, the running sum can catch a roll equal to the total.
                    float random = UnityEngine.Random.Range(0, TotalWeight);
                    float poolTotal = 0;
                    for(int i = 0; i < randomAbilityPool.Length; i++) {

                        if (randomAbilityPool[i] == null)
                            continue;

                        poolTotal += randomAbilityPool[i].chooseOdds;
                        if(poolTotal >= random) {
                            // The roll overwrites ability, so this object keeps the chosen ability
                            // on any later call.
                            ability = randomAbilityPool[i].ability;

                            if(!string.IsNullOrEmpty(randomAbilityPool[i].sfxLookup))
                                collectSFXCatalogID = randomAbilityPool[i].sfxLookup;
                            if (!string.IsNullOrEmpty(randomAbilityPool[i].locID))
                                locID = randomAbilityPool[i].locID;
                            break;
                        }
                    }
                    #endregion
                } else {
                    #region Edit Overrides
                    // Only the first pool entry matching the fixed ability supplies overrides.
                    for (int i = 0; i < randomAbilityPool.Length; i++) {
                        if (ability == randomAbilityPool[i].ability) {
                            if (!string.IsNullOrEmpty(randomAbilityPool[i].sfxLookup))
                                collectSFXCatalogID = randomAbilityPool[i].sfxLookup;
                            if (!string.IsNullOrEmpty(randomAbilityPool[i].locID))
                                locID = randomAbilityPool[i].locID;
                            break;
                        }
                    }
                    #endregion
                }
                #region Ability Behavior
                // An ability without a case, such as Random when nothing was picked, leaves
                // sendName empty and returns without collecting.
                switch (ability) {
                    case PowerUpAbility.Invulnerability:
                        sendName = "Invulnerability";
                        break;
                    case PowerUpAbility.SpeedBoost:
                        sendName = "SpeedBoost";
                        break;
                    case PowerUpAbility.CoinMagnet:
                        sendName = "CoinMagnet";
                        break;
                    case PowerUpAbility.Rampage:
                        sendName = "InstantRampage";
                        break;
                }
                #endregion
                if (string.IsNullOrEmpty(sendName))
                    return;

                messenger.SendEvent(sender, Messenger.Events.RecieveAbility.Build(sendName), null, true);

                if (sender is IHavePlayer)
                    EventBroadcaster.active.BroadcastWithLocal(this, "Effects");
                // Set before the Destroy broadcast so repeated hits do nothing.
                collected = true;
                if (!string.IsNullOrEmpty(locID)) {
                    // The banner shows the locID text for at least 1.5 seconds, with an empty exit
                    // callback.
                    NotificationBanner.Set(new NotificationBanner.BannerData() { textID = locID, minimumLife = 1.5f, onExit = () => { } });
                }
                EventBroadcaster.active.BroadcastWithLocal(this, "Destroy");
                break;
        }
    }

    public override void RemoteCall(string command, IMessenger player, System.Collections.IDictionary Data) {
        switch (command) {
            case "Destroy": // Will be called from dual client, dual server, or by methods above if they are local
                // These guards limit each command to one run when it arrives from several sources.
                if (didDestory)
                    return;
                didDestory = true;
                CreateOnRange cor = GetComponentInParent<CreateOnRange>();
                // When a CreateOnRange parent exists, removal goes through its SoftDestroy instead
                // of Destroy.
                if (cor) {
                    cor.SoftDestroy();
                    break;
                }
                Destroy(gameObject);
                break;
            case "Effects": // Will be called from dual client, dual server, or by methods above if they are local
                if (didEffect)
                    return;
                didEffect = true;

                // Local user may not always have a particle system configured
                Rampage_Tools.SpawnParticle("CoinPickUp", transform.position, transform.rotation);
                AudioManager.PlaySoundEffect(collectSFXCatalogID, transform.position, false);
                break;
        }
    }

    // We need to be destroyed with our CoR object
    UnityEngine.Transform IHaveBounds.transform {
        // The explicit implementation hands IHaveBounds users this component's own transform.
        get {
            return transform;
        }
    }

    // It's a box trigger with no plans to make it on/off
    public UnityEngine.Bounds bounds => GetComponent<BoxCollider>() ? new Bounds(GetComponent<BoxCollider>().center, GetComponent<BoxCollider>().size) : new Bounds();
    public bool modifyGrid => false;
}
