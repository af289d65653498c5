/*
 * Desynchronises animators: on the first entry into a state, crossfades back into the same state
 * at a random normalized time between 0 and 1.
 */
using UnityEngine;

public class AnimationOffset : StateMachineBehaviour {
	bool hasRandomized = false;
	public bool doRandomize = true;
	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if(doRandomize && !hasRandomized) {
			hasRandomized = true;
			animator.CrossFade(stateInfo.shortNameHash, 0.01f, layerIndex, Generator.Range(0f, 1f));
		}
		base.OnStateEnter(animator, stateInfo, layerIndex);
	}
}
