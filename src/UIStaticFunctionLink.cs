/*
 * Gives a button a target that opens the game's store listing in the browser, and chooses a
 * start-up function from an inspector enum in Start.
 */
using UnityEngine;

public class UIStaticFunctionLink : MonoBehaviour
{
	public void OpenStorePageToRate()
	{
		Application.OpenURL("https://play.google.com/store/apps/details?id=com.torlanex.rampage");
	}

    void Start()
    {
        switch (startFunction)
        {
            case StartFunction.None:
                break;
            case StartFunction.SetiOSVersion:
                break;
        }
    }

    public StartFunction startFunction;

    public enum StartFunction
    {
        None, SetiOSVersion
    }
}
