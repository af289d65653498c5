/*
 * An AI character's mood: calm, aware of the player, or fleeing.
 */
public enum AIState
{
	Idle,
	Alert,
	Panic
}
