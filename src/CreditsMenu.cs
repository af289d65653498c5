/*
 * Shows the localized version word followed by the app version, and gives buttons actions to open
 * links and to close back to settings.
 */
using TMPro;
using UnityEngine;

public class CreditsMenu : MonoBehaviour
{
    public TextMeshProUGUI VersionText;
    public string emailHeader = string.Empty;
    public string emailBody = string.Empty;
    private void Start()
    {
        var versionText = Localization.Manager.Get("Vocab_Version") + ' ' + Application.version;
        if(VersionText) { VersionText.text = versionText; }
        
    }

    public void OpenMailMenu()
    {
    }

    public void OpenURL(string url)
    {
        Application.OpenURL(url);
    }

    public void ReturnToSettings()
    {
        CanvasController.self.CloseScreen(this.transform);
    }
}
