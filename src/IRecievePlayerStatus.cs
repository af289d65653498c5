/*
 * The in-game HUD (single player GameMenu, multiplayer GameMenu_Multi) that players report to.
 */
using UnityEngine;

public interface IRecievePlayerStatus
{
	void SetCurrentScore(IHavePlayer player, float value);
	void SetCoins(IHavePlayer player, int value);
	void OnHealthUpdated(IHavePlayer player, int newVal);
	void SetRampageMeter(IHavePlayer player, float ratio);
	void EnableRampageMeter(IHavePlayer player);
	void SetAbilityTimer(IHavePlayer player, float time, int colorMod);
	void TryShock(Vector3 pos, float magnitude);
	void ToggleLoad(bool open);
	void Finish();
}
