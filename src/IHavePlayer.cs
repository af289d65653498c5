/*
 * The component that carries a Player (single-player or network), its synced properties and
 * whether it is the player controlled on this device.
 */
public interface IHavePlayer : IMessenger
{
	Player Player { get; }
	IPlayerProperties props { get; }
	bool isLocalPlayer { get; }
}
