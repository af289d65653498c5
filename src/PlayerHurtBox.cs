/*
 * A trigger volume on the player that reports AI units entering behind it to those units. Start
 * finds the IHavePlayer under the same root. It also makes sure a frozen, kinematic,
 * never-sleeping Rigidbody exists so trigger events fire.
 */
#pragma warning disable 0168 // variable declared but not used.
#pragma warning disable 0219 // variable assigned but not used.
#pragma warning disable 0414 // private field assigned but not used.

using UnityEngine;

public class PlayerHurtBox : MonoBehaviour
{
	public bool acceptAllWhenVulnerable = false;
	public IHavePlayer player;
	
	void Start()
	{
		player = transform.root.GetComponentInChildren<IHavePlayer>();
		// Rigidbody required for physics on raycast layer to trigger onTriggerEnter events.
		Rigidbody rigid = GetComponent<Rigidbody>();
		if(!rigid)
		{
			rigid = gameObject.AddComponent<Rigidbody>();
		}

		if(rigid)
		{	
			rigid.sleepThreshold = -1;
			rigid.constraints = RigidbodyConstraints.FreezeAll;
			rigid.isKinematic = true;
		}
	}
	
	public void OnTriggerEnter(Collider other)
	{
		if(other.gameObject.transform.root == gameObject.transform.root)
		{
			return;
		}
		AIBase AI = other.GetComponent<AIBase>();
		if(!AI) return;
		// A dot product of -0.5 or less puts the AI at least 120 degrees from forward, which is
		// the rear cone.
		if(Vector3.Dot((AI.transform.position - transform.position).normalized, transform.forward) <= -0.5f)
			AI.OnCollideWithPlayerHurtBox(player);
	}
}
