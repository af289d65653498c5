/*
 * When the animator enters this state, passes the configured State number to a NotificationBanner
 * on the same object; without that component it does nothing.
 */
using UnityEngine;

public class ForwardAnimatorState : StateMachineBehaviour
{
    public int State;
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        NotificationBanner nb = animator.GetComponent<NotificationBanner>();
        if (nb != null)
        {
            nb.SetState(State);
            base.OnStateEnter(animator, stateInfo, layerIndex);
        }
    }
}
