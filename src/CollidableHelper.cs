/*
 * Tints a building's child meshes purple while SetCollideFlag keeps being called. FixedUpdate
 * clears the flag every physics step, so it stays set only while calls keep arriving. Update
 * builds a timer up to one second before switching all renderers to a shared purple copy of their
 * material. Once the flag drops, it drains the timer at twice that speed before switching back.
 */
using UnityEngine;

public class CollidableHelper : MonoBehaviour 
{
	private bool HitShowPurple;
	private bool ShowingPurple;

	private float PurpleBuildingTimer;

	private Material SharedNonPurple;
	private Material SharedPurple;

	public void SetCollideFlag()
	{
		HitShowPurple = true;
	}

	private void UpdatePurple()
	{
		MeshRenderer[] mesh = GetComponentsInChildren<MeshRenderer>(true);

		if(mesh.Length == 0)
		{
			return;
		}

		if(ShowingPurple)
		{
			if(!SharedNonPurple)
			{
				SharedNonPurple = mesh[0].sharedMaterial;
			}

			// The purple copy is made once from the first renderer's material. The keyword is
			// disabled on the original so the two materials stay distinct.
			if(!SharedPurple && SharedNonPurple)
			{
				SharedPurple = new Material(SharedNonPurple);
				SharedPurple.EnableKeyword("PURPLE_ON");
				SharedNonPurple.DisableKeyword("PURPLE_ON");
			}
			
			if(SharedPurple)
			{
				for(int e = 0; e < mesh.Length; e++)
				{
					mesh[e].sharedMaterial = SharedPurple;
				}
			}
		}
		else if(SharedNonPurple)
		{
			for(int e = 0; e < mesh.Length; e++)
			{
				mesh[e].sharedMaterial = SharedNonPurple;
			}
		}
	}
	
	private void Update()
	{
		if(HitShowPurple)
		{
			PurpleBuildingTimer += Time.deltaTime;
			if(PurpleBuildingTimer > 1f)
			{
				PurpleBuildingTimer = 1f;
				if(!ShowingPurple)
				{
					ShowingPurple = true;
					UpdatePurple();
				}
			}
		}
		else if(ShowingPurple)
		{
			PurpleBuildingTimer -= Time.deltaTime * 2;
			if(PurpleBuildingTimer < 0)
			{
				PurpleBuildingTimer = 0;
				ShowingPurple = false;
				UpdatePurple();
			}
		}
		else
		{
			// A partial build-up is dropped as soon as the flag stops, so purple needs one
			// unbroken second of hits.
			PurpleBuildingTimer = 0;
		}
	}

	private void FixedUpdate()
	{
		HitShowPurple = false;
	}
}
