/*
 * Shows mood icons above AI characters from one shared pool. Claim reuses or creates an icon under
 * a canvas holder, binds it to an AI and a height, and returns it hidden and closed. Open shows it
 * and starts a coroutine that swaps in a random sprite for the AI's type a few times. Close plays
 * the exit animation and, after animExitTime, hides the icon and optionally pools it.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;

public class AngerManagement : MonoBehaviour 
{
    private static List<AngerManagement> pool = new List<AngerManagement>();
    /// <summary>
    /// New icons scale by screen height divided by this value, so a height of 1002 pixels gives
    /// double size and 250 pixels gives about half.
    /// </summary>
    private static float resolutionMax = 501;

    // Animation Hashes
    private static int EnterHash = Animator.StringToHash("Enter");
    private static int ExitHash = Animator.StringToHash("Exit");
    
    private static AMIndex index;
    private static AMIndex Index
    {
        get
        {
            if (index == null)
                index = Resources.Load<AMIndex>("UI/Widgets/AngerManagementIndex");
            return index;
        }
    }
    
    public int minCycles = 4;
    public int maxCycles = 6;

    private AIBase parent;

    // Sprites
    public Image image;

    // Anim 
    public bool isClosed { get; private set; }
    public Animator anim;
    public float minCycleCD;
    public float maxCycleCD;
    public float animIntroTime;
    public float animExitTime;
    private Vector3 cachedAnimScale;
    private Vector3 cachedImageScale;

    // Position
    private float yOffset;

    private static Transform holder;

    // Public
    public static AngerManagement Claim(AIBase ai, float height)
    {
        // A destroyed first entry marks the pool stale, so the pool is emptied.
        if (pool.Count > 0 && pool[0] == null)
        {
            pool.Clear();
        }
        AngerManagement cm;
        if (pool.Count == 0)
        {
            if (holder == null)
            {
                holder = new GameObject("AMHolder").transform;
                holder.parent = CanvasController.self.transform;
                holder.localPosition = Vector3.zero;
                holder.localRotation = Quaternion.identity;
                holder.localScale = Vector3.one;
                holder.SetAsFirstSibling();
            }

            cm = (Instantiate(Resources.Load("UI/Widgets/AngerManagement"), holder) as GameObject).GetComponent<AngerManagement>();
            cm.transform.rotation = holder.rotation;
            float screenPercent = (float)Screen.height / resolutionMax;
            cm.transform.localScale *= screenPercent;
            // Scales are captured on creation and restored on reuse, so changes made while an icon
            // is in use do not carry over.
            cm.cachedAnimScale = cm.anim.transform.localScale;
            cm.cachedImageScale = cm.image.transform.localScale;
        }
        else
        {
            cm = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            cm.gameObject.SetActive(true);
            cm.anim.transform.localScale = cm.cachedAnimScale;
            cm.image.transform.localScale = cm.cachedImageScale;

        }
        cm.parent = ai;
        cm.yOffset = height;
        // Returned inactive with isClosed true, so nothing shows until Open is called.
        cm.gameObject.SetActive(false);
        cm.isClosed = true;
        if (cm.anim)
        {
            cm.anim.Rebind();
        }
        return cm;
    }

    public void Open()
    {
        isClosed = false;
        gameObject.SetActive(true);

        // Animation
        if(anim)
            anim.SetTrigger(EnterHash);

        StartCoroutine(DoCycles(Generator.Range(minCycles, maxCycles + 1)));
    }

    public void Close(bool release = true)
    {
        isClosed = true;
        // There is no already-closed guard here, unlike AlertIcon.Close, and an inactive icon is
        // only marked closed, not pooled.
        if (gameObject.activeSelf)
            StartCoroutine(DelayedClose(release));
        if (anim)
            anim.SetTrigger(ExitHash);
    }

    IEnumerator DelayedClose(bool release)
    {
        yield return new WaitForSeconds(animExitTime);
        gameObject.SetActive(false);
        if (release)
            Release();
    }

    public void Release()
    {
        gameObject.SetActive(false);
        pool.Add(this);
    }

    IEnumerator DoCycles(int cycles)
    {
        // Stops early once the icon is closed, and each pass waits a random time between
        // minCycleCD and maxCycleCD.
        while (cycles > 0 && !isClosed)
        {
            Cycle();
            cycles--;
            yield return new WaitForSeconds(Generator.Range(minCycleCD, maxCycleCD));
        }
    }

    public void Cycle()
    {
        // Keeps the current sprite when the index has none for the AI's type.
        Sprite next = Index.GetSprite(parent.myAIType);
        if (next)
            image.sprite = next;
    }

    public void UpdateAnchor(Vector3 position)
    {
        transform.position = position;
    }
}
