using System;
using UnityEngine;
using System.Collections;
using static Messenger;

#pragma warning disable CS0618

/// <summary>
/// A boss that spins in place and periodically lobs a bomb carrying a character model.
/// Everything from AI to movement to power setup lives in this single class.
/// </summary>
// ReSharper disable once CheckNamespace
public class Boss_SpinFire : AIBoss
{
    /// <summary>
    /// Our hash codes for the animator parameters.
    /// </summary>
    public static int
        WaddleHash = Animator.StringToHash("Shuffle"),
        ThrustHash = Animator.StringToHash("Thrust");

    /// <summary>
    /// The extra wait after a shot before spinning resumes.
    /// </summary>
    public float shotCooldown = 0f;

    /// <summary>
    /// These are the possible spawn characters.
    /// </summary>
    public static WeightedCharID[] possibleIDs = new WeightedCharID[]
    {
        new WeightedCharID() {id = "007", odds = 0.5f},
        new WeightedCharID() {id = "025", odds = 0.5f}
    };
    
    /// <summary>
    /// Are we currently charging up a shot?
    /// </summary>
    bool isFiring;

    /// <summary>
    /// The time left until the next shot.
    /// </summary>
    float shotCD;
    
    /// <summary>
    /// The spin speed while the AI is waiting for a shot.
    /// </summary>
    public float spinSpeed = 20f;

    /// <summary>
    /// The seconds between shots.
    /// </summary>
    public float timeBetweenShots = 4f;

    /// <summary>
    /// The seconds to charge a shot.
    /// </summary>
    public float shotChargeTime = 1f;

    /// <summary>
    /// The bonfire to instantiate when fired.
    /// </summary>
    static GameObject BulletResource = null;

    /// <summary>
    /// The height above the boss that the bonfire spawns at.
    /// </summary>
    public float fireFromHeight = 10f;

    /// <summary>
    /// The horizontal distance away from the boss that the bonfire spawns at.
    /// </summary>
    public float fireFromDist = 20f;
    
    /// <summary>
    /// How much upwards does the bonfire get when fired?
    /// </summary>
    public float fireVerticalLob = 1f;
    
    /// <summary>
    /// How fast does the bonfire get fired when it's launched?
    /// </summary>
    public float fireVelocity = 100f;

    /// <summary>
    /// Cached spin direction, either -1 or 1.
    /// </summary>
    int spinDir;

    /// <summary>
    /// The cached character index.
    /// </summary>
    [HideInInspector] public int characterIndex = -1;

    string[] PotentialOnKillParticles = new string[]{
        "FireWorks_Blue",
        "FireWorks_Green",
        "FireWorks_Orange",
        "FireWorks_Purple"
    };
    
    /// <summary>
    /// This boss always uses loaded models.
    /// </summary>
    public override bool UseLoadedModels
    {
        get { return true; }
    }

    /// <summary>
    /// Set starting shot cooldown and modify the animator and spawn resource.
    /// </summary>
    protected override void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);

        shotCD = timeBetweenShots;
        isFiring = false;

        if (BulletResource == null)
            BulletResource = Resources.Load<GameObject>("GameAssets/Prefabs/Hazards/SpinBossBomb");

        base.Start();
        this.anim.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animations/Misc/BossController");
    }

    /// <summary>
    /// Subscribes to player deaths.
    /// </summary>
    public override void OnEnable()
    {
        Player.OnDeath += this.OnPlayerDeath;
        base.OnEnable();
    }

    // the OnDisable function is for when the gameObject itself is disabled, perhaps prior to deletion
    public override void OnDisable()
    {
        Player.OnDeath -= this.OnPlayerDeath;
        base.OnDisable();
    }

    /// <summary>
    /// Do Nothing but wait for a shot, until we WANT to shoot, then do that;
    /// spinning in place the entire time.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        if (isActivated && !isFiring)
        {
            shotCD -= Time.deltaTime;
            if (shotCD > 0f)
            {
                transform.Rotate(0f, spinSpeed * Time.deltaTime * spinDir, 0f);
            }
            else
            {
                shotCD = timeBetweenShots;
                StartCoroutine(FireCoroutine());
            }
        }
    }

    /// <summary>
    /// Set spin direction prior to Activate.
    /// </summary>
    public override void Activate()
    {
        if(spinDir == 0)
            spinDir = UnityEngine.Random.Range(0f,1f) < 0.5f ? -1 : 1;
        anim.SetFloat(WaddleHash,spinDir);
        base.Activate();
    }

    /// <summary>
    /// Reset Animator and then Deactivate.
    /// </summary>
    public override void Deactivate()
    {
        anim.SetFloat(WaddleHash,0f);
        base.Deactivate();
    }

    /// <summary>
    /// This is the coroutine for firing the bonfire.
    /// Also waits out the shotCooldown before the boss may spin again.
    /// </summary>
    IEnumerator FireCoroutine()
    {
        isFiring = true;
        anim.SetTrigger(ThrustHash);
        
        if(shotChargeTime > 0f)
            yield return new WaitForSeconds(shotChargeTime);

        var b = GameObject.Instantiate<GameObject>(
            BulletResource,
            transform.position + new Vector3(transform.forward.x * fireFromDist,fireFromHeight,transform.forward.z * fireFromDist),
            transform.rotation)
            .GetComponent<Bullet>();
        
        var charObj = GameObject.Instantiate<GameObject>(
            CharacterManager.allCharacters[characterIndex].GetResource(),b.transform.GetChild(0));
        
        // strip the character model of its colliders, exploders and hurt boxes
        var charAnim = charObj.GetComponent<Animator>();
        if(charAnim) charAnim.SetInteger(AIBase.DeathHash,1);
        var cols = charObj.GetComponentsInChildren<Collider>(true);
        var expl = charObj.GetComponentsInChildren<Exploder>(true);
        var phbs = charObj.GetComponentsInChildren<PlayerHurtBox>(true);
        for (int i = 0; i < cols.Length; i++)
            UnityEngine.Object.Destroy(cols[i]);
        for (int i = 0; i < expl.Length; i++)
            UnityEngine.Object.Destroy(expl[i]);
        for (int i = 0; i < phbs.Length; i++)
            UnityEngine.Object.Destroy(phbs[i]);

        var lobDir = (transform.forward + (Vector3.up * fireVerticalLob)).normalized;
        b.Fire(lobDir,fireVelocity,this);

        // wait before spinning resumes
        if(shotCooldown > 0f)
            yield return new WaitForSeconds(shotCooldown);
        isFiring = false;
    }

    /// <summary>
    /// Damages a player entering the trigger.
    /// </summary>
    void OnTriggerEnter(Collider col)
    {
        var mh = col.GetComponent<MagnetHitbox>();
        if(mh) return;
        
        var player = col.transform.root.GetComponent<IHavePlayer>();
        if (player != null)
        {
            DC.Log("successfully triggered player: " + col.gameObject.name);
            messenger.SendEvent(player, Events.RecieveDamage.Build(1, "Collide_Boss"));
        }
    }
    /// <summary>
    /// Damages a player colliding with the boss.
    /// </summary>
    void OnCollisionEnter(Collision col)
    {
        var mh = col.transform.GetComponent<MagnetHitbox>();
        if(mh) return;
        
        var player = col.transform.root.GetComponent<IHavePlayer>();
        if (player != null)
        {
            DC.Log("successfully hit player: " + col.gameObject.name);
            messenger.SendEvent(player, Events.RecieveDamage.Build(1, "Collide_Boss"));
        }
    }

    protected override void Kill(EasyDictionary FromEventData)
    {
        if (isDead)
            return;

        DC.Log("---------Boss_SpinFire Death Events-------\n" + Events.Tools.ExtractHistory(FromEventData));

        AudioManager.PlaySoundEffect("Boom_Gen", this.transform.position);
        AssetCatalog.Instantiate("Boss_Explode", this.transform.position);
        this.gameObject.SetActive(false);
        Destroy(this.gameObject, 10f);

        base.Kill(FromEventData);
    }

    private void OnPlayerDeath(IMessenger messenger, IMessenger player)
    {
        if (messenger == this)
        {
            this.Kill(new EasyDictionary());
        }
    }

    /// <summary>
    /// Standard damage function. Only rampage damage kills the boss.
    /// </summary>
    private void TakeDamage(IMessenger m, EasyDictionary ed)
    {
        if (ed.Has("DamageType"))
        {
            switch (ed.Get<string>("DamageType"))
            {
                case "Collide_PlayerRampage":
                case "Explosion_Rampage":
                    this.Kill(ed);
                    break;
            }
        }
    }
}
