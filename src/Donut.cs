/*
 * Falling donut prop. It rests until something detaches it, then rolls and damages any non-player
 * object it touches. After traveltime seconds it bursts into eight pedestrians thrown outward in a
 * ring. OnDetach moves it from state 0 to 1 and keeps the detach history: Update then starts
 * counting, OnTriggerEnter starts dealing damage, and that damage is sent from whoever the history
 * names first. TakeDamage listens for explosion damage and destroys the object outright.
 */
using UnityEngine;

public class Donut : MonoMessenger, IDetachable
{
    /// <summary>
    /// Raised from OnDetach with the detach args stored under "Args", only on the detach that
    /// starts the roll.
    /// </summary>
    public static DetachableEvent OnDrop;

    public float traveltime = 1f;
    private float yvel;
    public float spawnDist = 8;
    public float spawnJumpYMod;
    public float spawnJumpMag = 40;
    public float spawnJumpGrav = 1;
    public float spawnJumpScale = 0.5f;
    /// <summary>
    /// Seconds since the detach; reset to zero in OnDetach and compared with traveltime in Update.
    /// </summary>
    private float CurrentTravel;

    /// <summary>
    /// Unparented on detach and destroyed when the donut bursts.
    /// </summary>
    public GameObject baseObj;
    /// <summary>
    /// Its x and z mark where the burst happens; the height comes from the ground beneath it.
    /// </summary>
    public Transform Rotator;

    /// <summary>
    /// First sender in the detach history; rolling hits are sent from its messenger so they count
    /// as that sender's.
    /// </summary>
    private IMessenger Detacher;
    private EasyDictionary DetachData;

    /// <summary>
    /// 0 resting, 1 rolling; no other value is set here.
    /// </summary>
    private int state = 0;

    private void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
    }

    private void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        DC.Log("Take Damage " + data, DC.Person.All, "Detachable");
        // Damage with no DamageType destroys the donut; with a type, only the two explosion kinds
        // do and any other type is ignored.
        if (data.Has<string>("DamageType"))
        {
            switch (data.Get<string>("DamageType"))
            {
                case "Hazard_Explosion":
                case "Explosion_Bullet":
                    break;
                default:
                    return;
            }
        }
        DC.Log("Destroy", DC.Person.All, "Detachable");
        Destroy(gameObject);
    }

    public void OnTriggerEnter(Collider other)
    {
        // A resting donut does not hurt what it touches.
        if (state == 0)
        {
            return;
        }

        // Skips colliders under the same root, which are parts of this prop itself.
        if (other.gameObject.transform.root == gameObject.transform.root)
        {
            return;
        }

        // Anything carrying a player is never damaged by a rolling donut.
        if (other.gameObject.GetComponentInParent<IHavePlayer>() != null)
        {
            return;
        }

        EasyDictionary data = Messenger.Events.RecieveDamage.Build(1, "MiniRampage");
        // Falls back to the donut's own messenger when no sender could be taken from the detach
        // history.
        if (Detacher != null)
        {
            Detacher.messenger.SendEvent(other.gameObject, data, DetachData);
        }
        else
        {
            messenger.SendEvent(other.gameObject, data, DetachData);
        }

    }

    public void OnDetach(DetachEventArgs args)
    {
        DC.Log("Detach", DC.Person.All, "Detachable");
        // Only the first detach counts; a later one finds state 1 and does nothing.
        if (state == 0)
        {
            baseObj.transform.parent = null;
            state = 1;
            DetachData = args.LastSenderData;
            CurrentTravel = 0;
            // The first sender in the history becomes the one credited for rolling hits.
            Detacher = Messenger.Events.Tools.ExtractFirstSender(args.LastSenderData, this);

            if (OnDrop != null)
            {
                OnDrop(this, new EasyDictionary().Add("Args", args));
            }

            // The roll is an animation on a child; a donut without an Animator still detaches and
            // bursts.
            Animator anim = GetComponentInChildren<Animator>();
            if (anim)
            {
                anim.Play("DonutRoll");
            }
            DC.Log("state now: 1", DC.Person.All, "Detachable");
        }
    }

    private void Explode()
    {
        Destroy(baseObj);
        // a, b, c, d and their negatives give eight unit directions 45 degrees apart on the ground
        // plane; b normalizes to about (0.707, 0, 0.707).
        Vector3 a = new Vector3(0, 0, 1);
        Vector3 b = (new Vector3(0.8f, 0 , 0.8f)).normalized;
        Vector3 c = new Vector3(1 , 0, 0);
        Vector3 d = (new Vector3(0.8f, 0, -0.8f)).normalized;
        // Burst point: Rotator's x and z, with y set to the terrain height there.
        Vector3 p = new Vector3(Rotator.position.x, Generator.active.getHeight(Rotator.position), Rotator.position.z);
        AssetCatalog.Instantiate("DonutExplode", p, -1f);

        // All eight pedestrians share this one character's skin index.
        CharacterInfo ChosenSkin = CharacterManager.FindCharacter("014");
        // Each pedestrian starts spawnDist out along its direction and jumps further that way.
        // With spawnDist 8, DonutBoy1 starts at p + (0, 0, 8) and DonutBoy6 at about p - (5.66, 0,
        // 5.66).
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p + a * spawnDist).
            Add("JumpDir", a).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy1";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p + b * spawnDist).
            Add("JumpDir", b).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy2";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p + c * spawnDist).
            Add("JumpDir", c).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy3";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p + d * spawnDist).
            Add("JumpDir", d).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy4";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p - a * spawnDist).
            Add("JumpDir", -a).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy5";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p - b * spawnDist).
            Add("JumpDir", -b).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy6";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p - c * spawnDist).
            Add("JumpDir", -c).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy7";
        AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().
            Add("Pos", p - d * spawnDist).
            Add("JumpDir", -d).
            Add("JumpMag", spawnJumpMag).
            Add("JumpMod", spawnJumpYMod).
            Add("JumpScale", spawnJumpScale).
            Add("JumpGrav", spawnJumpGrav).
            Add("Variation", ChosenSkin.myIndex).
            Add("AstarCheck", false).
            Add("AvoidRoads", false).
            Add("MarkToReload", true)).gameObject.name = "DonutBoy8";
    }

    void Update()
    {
        if (state == 0)
        {
            return;
        }

        // Counting starts only after detach; with traveltime 1, the burst comes on the first frame
        // after a full second of rolling.
        CurrentTravel += Time.deltaTime;

        if (CurrentTravel > traveltime)
        {
            Explode();
        }
    }
    /// <summary>
    /// Handler signature for OnDrop; DroppableSign's OnDrop uses the same type.
    /// </summary>
    public delegate void DetachableEvent(IDetachable de, EasyDictionary dict);

}
