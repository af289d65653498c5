/*
 * A popup whose Open reads an optional OnClose callback and BroadcastClose flag. Close asks the
 * canvas controller to close the screen with this object's name, then calls back.
 */
using UnityEngine;

public class BasicPopup : MonoBehaviour 
{
    private System.Action OnClose;

    private bool broadcastClose = true;

    public void Open(EasyDictionary dict)
    {
        if (dict == null)
            return;
        OnClose = dict.Get<System.Action>("OnClose", null);
        broadcastClose = dict.Get<bool>("BroadcastClose", true);
    }

    public void Close()
    {
        CanvasController.self.CloseScreen(name, broadcastClose);
        if (OnClose != null) OnClose();
    }
}
