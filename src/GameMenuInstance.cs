/*
 * The HUD that is open now. A HUD that has been destroyed (scene change) reads as null.
 */
public static class GameMenuInstance
{
	private static IRecievePlayerStatus _active;

	public static IRecievePlayerStatus active
	{
		get { return (_active as UnityEngine.Object) ? _active : null; }
		set { _active = value; }
	}
}
