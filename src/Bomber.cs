/*
 * A bomber hazard that shadows the local player, drops a timed string of shells, then removes
 * itself. Update drives a three-stage state: stage 0 sits on the player until timeTilBombing
 * passes and starts the BombingRun coroutine. BombingRun sets stage 1, drops bombsDropped shells
 * from dropFromPos, and sets stage 2, where Update counts timeTilDissapear and then calls Kill.
 * The t field times both stage 0 and stage 2, and Reset returns the bomber to stage 0 for reuse.
 */
using UnityEngine;
using System.Collections;

public class Bomber : AIMovement
{
    /// <summary>
    /// Shared by every Bomber. The first non-Nuke bomber to spawn while it is false shows the alert
    /// icon and sets it, so later non-Nuke bombers spawn without one while it stays true.
    /// </summary>
    public static bool alertShown = false;

    public enum BomberType
    {
        PayloadTracking,
        NapalmLine,
        Nuke,
    }
    public BomberType myType;

    public int bombsDropped = 5;
    public float timeTilBombing = 3f;
    public float timeTilDissapear = 3f;
    public float minBombDeltaTime = 0.4f;
    public float maxBombDeltaTime = 0.6f;
    public float shadowMinRadius = 30f;
    public float shadowMaxRadius = 60f;
    public Vector2 bombPosVariance = new Vector2(3f, 3f);
    public Vector2 alertCenterOffset = new Vector2(-5f, -5f);

    private AlertIcon bomberIcon;
    public Transform dropFromPos;
    public float delayTilFirstDrop;

    public float bombingAngleModMin;
    public float bombingAngleModMax;


    private GameObject bombResource;
    public override bool IsVisible {
        get
        {
            return true;
        }
        set { }
    }
    /// <summary>
    /// Loads the shell prefab on first access and caches it per instance: Nuke uses the nuke shell,
    /// every other type the standard shell. Reset does not clear the cache.
    /// </summary>
    public GameObject BombResource
    {
        get
        {
            if (bombResource == null)
            {
                string loadString = string.Empty;
                switch (myType)
                {
                    case BomberType.PayloadTracking:
                    case BomberType.NapalmLine:
                        loadString = "GameAssets/Prefabs/Hazards/BomberShell";
                        break;
                    case BomberType.Nuke:
                        loadString = "GameAssets/Prefabs/Hazards/NukeShell";
                        break;
                    default:
                        loadString = "GameAssets/Prefabs/Hazards/BomberShell";
                        break;
                }
                bombResource = Resources.Load<GameObject>(loadString);
            }
            return bombResource;
        }
    }



    private int bombingState = 0;
    private float t;
	// Use this for initialization
	protected override void Start ()
    {
        base.Start();
        isGrounded = false;
        alertOffset = CharacterManager.allCharacters[Player.Local.SelectedCharacter].alertIconOffset;
        // A value of -1 asks for the delay to be computed. With gravityAccel 20, Time.deltaTime
        // 0.02, drop height 40, player speed 10 and bomber speed 30: v0 = 0.4, t = sqrt(80 / 0.4)
        // ≈ 14.1, x ≈ 141, and the delay ≈ 141 / 20 ≈ 7.1 seconds.
        if (delayTilFirstDrop == -1f)
        {
            //v0 = deltaT * gravityAccel
            float v0 = BombResource.GetComponent<Bullet>().gravityAccel * Time.deltaTime;
            float y = dropFromPos.position.y;
            // This local t is separate from the t field that Update uses for its timers.
            float t = Mathf.Pow(2 * y / (v0), 0.5f);
            float x = t * Player.Local.Speed;
            //t = x / (aiSpeed - playerSpeed)
            delayTilFirstDrop = x / (speed - Player.Local.Speed);
        }
    }
    
    public override void OnSpawn(EasyDictionary ed = null)
    {
        base.OnSpawn(ed);
        
        // A Nuke bomber always claims its own icon. The icon goes into the player's cached icons
        // so that BombingRun can remove it from that list when it closes the icon.
        if (myType == BomberType.Nuke)
        {
            bomberIcon = AlertIcon.Claim(alertIconName, base.transform.position, true);
            bomberIcon.centerOffset = alertCenterOffset;
            Player.Local.cachedIcons.Add(bomberIcon);
        }
        else if (!alertShown && Player.Local != null)
        {
            bomberIcon = AlertIcon.Claim(alertIconName, base.transform.position, true);
            bomberIcon.centerOffset = alertCenterOffset;
            Player.Local.cachedIcons.Add(bomberIcon);
            alertShown = true;
        }

    }

    public override void Reset()
    {
        base.Reset();
        bombingState = 0;
        t = 0;
        isGrounded = false;

    }

	
	// Update is called once per frame
	protected override void Update ()
    {
        switch (bombingState)
        {
            //prebombing run
            case 0:
                transform.position = Player.Local.transform.position;
                t += Time.deltaTime;
                // BombingRun sets stage 1 before its first yield, so the coroutine starts once and
                // this branch is not reached again.
                if (t >= timeTilBombing)
                {
                    StartCoroutine(BombingRun());
                    // Cleared so that stage 2 times its disappear delay from zero.
                    t = 0;
                }
                break;
            case 1:
                // Tracking and Nuke types copy the player's facing every frame, which replaces the
                // angle offset set in BombingRun. Only NapalmLine keeps that offset, flying along
                // its own forward axis because Translate works in local space.
                if (myType == BomberType.PayloadTracking || myType == BomberType.Nuke)
                {
                    transform.position = Player.Local.transform.position;
                    transform.forward = Player.Local.transform.forward;
                }
                else if (myType == BomberType.NapalmLine)
                {
                    transform.Translate(new Vector3(0,0,speed*Time.deltaTime));
                }
                break;
            //destroy
            case 2:
                t += Time.deltaTime;
                if (myType == BomberType.NapalmLine)
                {
                    transform.Translate(new Vector3(0, 0, speed * Time.deltaTime));
                }
                if (t >= timeTilDissapear)
                {
                    Kill(new EasyDictionary());
                }
                break;
        }
        base.Update();
	}

    /// <summary>
    /// Deactivates the bomber instead of running the base Kill. The isDead guard makes any repeated
    /// call do nothing.
    /// </summary>
    protected override void Kill(EasyDictionary FromEventData)
    {
        if (isDead)
        {
            return;
        }
        isDead = true;
        DeregisterAI();
        gameObject.SetActive(false);
    }

    private IEnumerator BombingRun()
    {
        bombingState = 1;
        transform.forward = Player.Local.transform.forward;
        if (bomberIcon != null)
        {
            if (Player.Local != null)
            {
                Player.Local.cachedIcons.Remove(bomberIcon);
            }
            bomberIcon.Close(true);
            bomberIcon = null;
        }
        // Picks a yaw offset between half of bombingAngleModMin and half of bombingAngleModMax,
        // negated when the second roll is 0. With min 20 and max 40, the heading turns 10 to 20
        // degrees to one side or the other.
        float angleMod = Generator.Range(bombingAngleModMin / 2, bombingAngleModMax / 2);
        if (Generator.Range(0, 2) == 0)
        {
            angleMod *= -1;
        }
        transform.forward = Quaternion.Euler(0, angleMod, 0) * transform.forward;
        
        if (delayTilFirstDrop > 0)
        {
            yield return new WaitForSeconds(delayTilFirstDrop);
        }
        for (int i = 0; i < bombsDropped; i++)
        {
            Vector3 dfPos = dropFromPos.position;
            // Each shell starts inside a rectangle around dropFromPos: up to bombPosVariance.x
            // along the player's right axis and up to bombPosVariance.y along the player's forward
            // axis.
            dfPos += Player.Local.transform.right * Generator.Range(-bombPosVariance.x, bombPosVariance.x);
            dfPos += Player.Local.transform.forward * Generator.Range(-bombPosVariance.y, bombPosVariance.y);

            Bullet b = Instantiate(BombResource, dfPos, Quaternion.identity).GetComponent<Bullet>();
            if (b)
            {
                switch (myType)
                {
                    case BomberType.PayloadTracking:
                    case BomberType.NapalmLine:
                        b.onDropCatalogLookup = "SFX_AI_BomberFall";
                        break;
                    case BomberType.Nuke:
                        b.onDropCatalogLookup = "SFX_AI_NukeBoom";
                        b.explodeLibraryLookup = string.Empty;
                        break;
                }
                b.Fire(Vector3.zero,0f, this);
            }
            // No pause follows the last shell, so stage 2 begins right after the final drop.
            if (i < bombsDropped - 1)
            {
                yield return new WaitForSeconds(Generator.Range(minBombDeltaTime, maxBombDeltaTime));
            }
        }
        bombingState = 2;
        
    }
}
