/*
 * A player's state as the game reads and writes it: kept locally in single player
 * (SinglePlayer.SinglePlayerProps) and synced with the server in multiplayer
 * (DualClient.NetPlayerProps).
 */
using UnityEngine;

public interface IPlayerProperties
{
	Vector3 position { get; set; }
	Vector3 input { get; set; }
	bool FingerDown { get; set; }
	bool isDead { get; set; }
	bool IsRampaging { get; set; }
	bool IsShielding { get; set; }
	string DamageType { get; set; }
	int Coins { get; set; }
	int Health { get; set; }
	float Score { get; set; }
	float Charge { get; set; }
	float SpeedAdd { get; set; }
	float InVulnerable { get; set; }
	float RampageMeterTotal { get; set; }

	void EndGame();
	void Discharge();
	void OnModelLoaded(GameObject Model);
	void AbilityEndLocal(bool killed);
	void TempAbilityEndLocal(string lookup, bool killed);
	void AddChargeFunnel();
	void NotifyRampageMeter(float r);
	void Respawn(Vector3 pos);
	void DoDeath(DeathArgs args);
}
