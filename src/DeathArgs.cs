/*
 * How a player died: the damage type, the flat start and end points of the death motion (x and z
 * of the world), the coroutine playing it and, in multiplayer, the player who caused it.
 */
using UnityEngine;

public class DeathArgs
{
	public string Type;
	public Vector2 Start;
	public Vector2 End;
	public Coroutine Routine;
	public DualClient.NetPlayerProps mpSource;

	public override string ToString()
	{
		return string.Format("{0} {1}->{2}{3}", Type, Start, End, mpSource != null ? " by " + mpSource.Name : string.Empty);
	}
}
