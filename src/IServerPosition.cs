/*
 * Moves a multiplayer player from what the server reports (OnStateChange, with the sender's move
 * number), from a forced placement (PositionMove) or from local input; EnableMoving false hands
 * the player to a scripted motion (death fall or fly-away).
 */
using UnityEngine;

public interface IServerPosition
{
	void OnStateChange(Vector3 pos, int moveNum);
	void PositionMove(Vector3 pos);
	void LocalInput(Vector3 input);
	bool EnableMoving { set; }
}
