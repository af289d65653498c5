/*
 * Spawns a detachable prefab under anchor at start and tells it to detach once the share of
 * removed fracture fragments reaches destructionRequired. The data of the event that removed the
 * triggering fragment is passed along, and the peak fragment count is kept by the Fragments
 * setter.
 */
using UnityEngine;

public class PercentageDetachable : MonoBehaviour, iFractureListener
{
    private int maxFrags = 0;
    private int fragments = 0;
    public int Fragments
    {
        get
        {
            return fragments;
        }
        set
        {
            fragments = value;
            if (maxFrags < fragments)
            {
                maxFrags = fragments;
            }
        }

    }
    public string resourcePath;
    private IDetachable detachable;
    public Transform anchor;
    public float destructionRequired = 0.001f;

    private bool hasDetached = false;

    // Use this for initialization
    void Start()
    {
        if (detachable == null)
        {
                detachable = Instantiate(Resources.Load<GameObject>(resourcePath), anchor).GetInterface<IDetachable>() as IDetachable;
        }
    }

    public void RegisterFrag(FractureBB frag)
    {
        Fragments += 1;
    }

    public void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary FromEvent)
    {
        fragments -= 1;
        DC.Log("Fragment removed, now: " + fragments + "/" + maxFrags + ":" + ((float)fragments / (float)maxFrags).ToString(".00") + " frags left",
            DC.Person.All, "Detachable");
        // With the default 0.001, any peak of up to 1000 fragments detaches on the first removal,
        // and hasDetached limits it to a single call.
        if (!hasDetached && 1 - ((float)fragments / (float)maxFrags) >= destructionRequired)
        {
            detachable.OnDetach(new DetachEventArgs() { LastSenderData = FromEvent });
            hasDetached = true;
        }
    }
}
