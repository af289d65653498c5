/*
 * Moves a remote multiplayer player toward the latest position the server relayed for it. Reports
 * older than one already seen (by move number) are dropped; the player eases toward the target,
 * faces where it goes and shows its run speed. While moving is disabled a scripted death motion
 * owns the transform.
 */
using UnityEngine;

public class Observer : IServerPosition
{
	private readonly NetworkPlayer owner;
	private Vector3 target;
	private int lastMove = int.MinValue;
	private bool enableMoving = true;

	public Observer(NetworkPlayer owner)
	{
		this.owner = owner;
		target = owner.transform.position;
	}

	public bool EnableMoving
	{
		set
		{
			enableMoving = value;
			if (value)
				target = owner.transform.position;
		}
	}

	public void OnStateChange(Vector3 pos, int moveNum)
	{
		if (moveNum < lastMove)
			return;
		lastMove = moveNum;
		target = pos;
	}

	public void PositionMove(Vector3 pos)
	{
		target = pos;
		owner.transform.position = pos;
		owner.props.position = pos;
	}

	public void LocalInput(Vector3 input)
	{
	}

	// Called each frame by NetworkPlayer.
	public void Follow(float deltaTime)
	{
		if (!enableMoving)
			return;
		Vector3 from = owner.transform.position;
		Vector3 to = Vector3.Lerp(from, target, 1f - Mathf.Exp(-12f * deltaTime));
		Vector3 flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
		if (flat.sqrMagnitude > 0.0001f)
			owner.transform.forward = flat.normalized;
		if (owner.Player != null && owner.Player.Anim)
			owner.Player.Anim.SetFloat(Player.SpeedHash, deltaTime > 0f && flat.magnitude / deltaTime > 1f ? 1f : 0f);
		owner.transform.position = to;
		owner.props.position = to;
	}
}
