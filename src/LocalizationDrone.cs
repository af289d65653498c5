/*
 * Keeps a Text and/or a TextMeshProUGUI on the same GameObject showing the phrase for PhraseID.
 * While enabled, it subscribes to Manager for that ID so the text refreshes when the phrase
 * changes.
 */
using Localization;
using UnityEngine;
using UnityEngine.UI;

public class LocalizationDrone : MonoBehaviour
{
    private bool Subbed;

    public string _PhraseID = "NULL";

    private Text text;

    private TMPro.TextMeshProUGUI text2;

    public string PhraseID
    {
        get
        {
            return _PhraseID;
        }
        set
        {
            // Unsubscribes under the old ID before switching, so the handler is not left
            // registered for the previous phrase.
            if (value != _PhraseID)
            {
                UnSub();
                _PhraseID = value;
                Sub();
                UpdateText();
            }
        }
    }

    private void OnEnable()
    {
        Sub();
        UpdateText();
    }

    private void OnDisable()
    {
        UnSub();
    }

    private void Sub()
    {
        // The Subbed flag keeps repeated calls from registering the handler twice.
        if (!Subbed)
        {
            Manager.Sub(_PhraseID, UpdateText);
        }
        Subbed = true;
    }

    private void UnSub()
    {
        if (Subbed)
        {
            Manager.UnSub(_PhraseID, UpdateText);
        }
        Subbed = false;
    }

    private void UpdateText()
    {
        // Components are looked up only while neither one is cached.
        if (!text && !text2)
        {
            text = GetComponent<Text>();
            text2 = GetComponent<TMPro.TextMeshProUGUI>();
        }
        if (!(text == null) || !(text2 == null))
        {
            string phrase = Manager.Get(PhraseID);
            // A "***" result leaves the current text untouched.
            if (!(phrase == "***"))
            {
                if ((bool)this.text)
                {
                    this.text.text = phrase;
                }
                if ((bool)text2)
                {
                    text2.text = phrase;
                }
            }
        }
    }
}
