/*
 * Starts a looping Spin animation state on a character, either at once, after a delay, or on
 * demand. When syncing, the start point comes from real time modulo a shared cycle length, so
 * rotators started at different moments show the same phase.
 */
using UnityEngine;

public class CharacterRotator : MonoBehaviour
{
    public Animator animator;

    public bool syncToCycle;
    [Tooltip("-1: Don't play\n0: No Delay\n0.80f: Default Unlock anim time")]
    public float startDelay = -1;

    /// <summary>
    /// Cycle length in seconds, shared by all rotators. It starts at 5, and the branches that read
    /// the real clip length run only when it equals -1.
    /// </summary>
    static float animLength = 5;

    static int spinHash = Animator.StringToHash("Spin");

    void Awake()
    {
        if (animator == null)
            animator = GetComponent<Animator>();

        if (startDelay == 0)
        {
            // Normalized start time. At real time 12 with a length of 5, 12 % 5 = 2, so playback
            // starts 0.4 of the way into the cycle.
            animator.Play(spinHash, 0, syncToCycle ? ((Time.realtimeSinceStartup % animLength )) / animLength : 0f);
        } else if (startDelay > 0)
        {
            DoDelayedRun(syncToCycle, startDelay);
        }

        if (animLength == -1 && startDelay == 0)
        {
            animLength = animator.GetCurrentAnimatorStateInfo(0).length;
            DC.Log("Anim Length: " + animLength, DC.Person.All, "Character");
        }
    }

    public void Rebind()
    {
        animator.Rebind();
    }

    public void ForcePlay(bool sync = true)
    {
        if (!animator.enabled)
        {
            animator.enabled = true;
            animator.Rebind();
        }

        DC.Log("ForcePlay", DC.Person.All);
        animator.Play(spinHash, 0, sync ? ((Time.realtimeSinceStartup % animLength )) / animLength : 0f);

        if (animLength == -1)
        {
            animLength = animator.GetCurrentAnimatorStateInfo(0).length;
            DC.Log("Anim Length: " + animLength, DC.Person.All, "Character");
        }
    }

    public void DoDelayedRun(bool sync = true, float delay = 0.33f)
    {
        if (sync)
        {
            if (animLength == -1) animLength = 5f;
            // With a length of 5, real time 12 and a delay of 0.8: 12 % 5 = 2, and 5 - 2 =
            // 3. The loop then adds 5 until the wait is at least the delay, which gives 3
            // seconds.
            float wait = animLength - (Time.realtimeSinceStartup % animLength);
            while(wait < delay)
            {
                wait += animLength;
            }
            delay = wait;
        }

        StartCoroutine(DelayedStart(delay));
    }

    /// <summary>
    /// A disabled animator is enabled and rebound before playing, and Spin is played without a
    /// normalized time argument.
    /// </summary>
    System.Collections.IEnumerator DelayedStart(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (!animator.enabled)
        {
            animator.enabled = true;
            animator.Rebind();
        }

        animator.Play(spinHash);
    }
}
