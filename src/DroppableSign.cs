/*
 * Sign prop that drops when detached and falls under half gravity until it reaches the ground plus
 * heightOffset. It then explodes, either by passing damage to its building or by destroying
 * itself. Explosion damage sets it off directly. While falling or landed it damages non-player
 * objects it touches, in the name of whoever detached it.
 */
using UnityEngine;

public class DroppableSign : MonoMessenger, IDetachable
{

    public static Donut.DetachableEvent OnDrop;
    /// <summary>
    /// -1 until the first Update, 0 attached, 1 falling, 2 landed; a detach before the first Update
    /// is ignored.
    /// </summary>
    private int state = -1;
    public BuildingBase buildingBase;
    private float yvel;
    public float heightOffset;
    /// <summary>
    /// Vertical displacement per frame; each frame it grows by half of gravity times the frame
    /// time.
    /// </summary>
    private float Yvel;
    private IMessenger Detacher;
    private EasyDictionary DetachData;

    private void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
    }

    public void OnDetach(DetachEventArgs args)
    {
        DC.Log("Detach", DC.Person.All, "Detachable");
        if (state == 0)
        {
            transform.parent = null;
            state = 1;
            DetachData = args.LastSenderData;
            Detacher = Messenger.Events.Tools.ExtractFirstSender(args.LastSenderData, this);

            if (OnDrop != null)
            {
                OnDrop(this, new EasyDictionary().Add("Args", args));
            }
        }
    }

    private void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        DC.Log("Take Damage " + data, DC.Person.All, "Detachable");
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
        DC.Log("Explode", DC.Person.All, "Detachable");
        Explode(); 
    }

    public void OnTriggerEnter(Collider other)
    {
        // Hits count only while falling or after landing.
        if (state <= 0)
        {
            return;
        }

        if (other.gameObject.transform.root == gameObject.transform.root)
        {
            return;
        }

        if(other.gameObject.GetComponentInParent<IHavePlayer>() != null)
        {
            return;
        }

        EasyDictionary data = Messenger.Events.RecieveDamage.Build(1, "MiniRampage");
        if (Detacher != null)
        {
            Detacher.messenger.SendEvent(other.gameObject, data, DetachData);
        }
        else
        {
            messenger.SendEvent(other.gameObject, data, DetachData);
        }
    }

    private void Explode()
    {
        // With a building, the sign's explosion becomes damage to that building, credited to the
        // detacher.
        if (buildingBase)
        {
            buildingBase.TakeDamage(Detacher, DetachData);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void Update()
    {
        if (state == -1)
        {
            state = 0;
        }

        if (state != 1)
        {
            return;
        }

        Vector3 pos = transform.position;

        if (state == 1)
        {
            // With gravity -9.81 and 0.02 s frames, Yvel drops about 0.098 per frame, so after ten
            // frames the sign has fallen about 5.4 units.
            Yvel += Physics.gravity.y / 2 * Time.deltaTime;
            pos.y += Yvel;
        }

        float low = Generator.active.getHeight(pos) + heightOffset;

        // On the landing frame the sign is not moved onto the ground; it explodes where it was.
        if (pos.y < low)
        {
            state = 2;
            Explode();
        }
        else
        {
            transform.position = pos;
        }

    }
}
