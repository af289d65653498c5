/*
 * Fills a popup for the active character collection event. It removes the last child of the
 * collectable holder, instantiates either the event's own resource or a named widget, and writes
 * either a completion message with a localized deadline or a short banner with the remaining
 * count. Both the layout built and the way Close removes the screen depend on isCompleteScreen, so
 * that flag must be set before Open runs. When no event is active, Open leaves at once through
 * Close.
 */
using UnityEngine;
using TMPro;
using Localization;

public class CharacterEventScreen : MonoBehaviour
{
    public TextMeshProUGUI info;
    public TextMeshProUGUI deadline;
    public RectTransform collectableHolder, characterHolder;

    /// <summary>
    /// Selects the layout: true builds the character model, the text and the deadline and closes
    /// through CanvasController; false writes only the banner and destroys the object.
    /// </summary>
    public bool isCompleteScreen = true;

    void Open()
    {
        if (CharacterEventManager.ActiveEvent == null)
        {
            Close();
            return;
        }

        // Delete old holders
        if (collectableHolder.childCount > 0)
        {
            Object.Destroy(collectableHolder.GetChild(collectableHolder.childCount-1).gameObject);
        }

        // Load character resource
        GameObject mi = null;
        // An empty uiCollectRes falls back to the event's Resource; otherwise the asset is loaded
        // under the fixed UI/Widgets/CharacterChallenges/ path and the clone is cast with as, so
        // mi stays null for an asset that is not a GameObject and the block below is skipped.
        if (string.IsNullOrEmpty(CharacterEventManager.ActiveEvent.uiCollectRes))
        {
            mi = Object.Instantiate(CharacterEventManager.ActiveEvent.Resource, collectableHolder);
        }
        else
        {
            mi = Object.Instantiate(Resources.Load("UI/Widgets/CharacterChallenges/" + CharacterEventManager.ActiveEvent.uiCollectRes), collectableHolder) as GameObject;
        }
        if (mi != null)
        {
            MaterialController mc = MaterialController.CreateAndLink(mi, 3001);
            mc.EnableKeyword("LOCAL_NORMAL");

            Animator anim = mi.GetComponentInChildren<Animator>();
            // The animator is switched off so the collectable does not animate inside the popup.
            if (anim)
            {
                anim.enabled = false;
            }
        }

        // Load character UI (If we're using this popup to notify of a character completion)
        if (isCompleteScreen)
        {
            // The model comes from the character found by charID, while the name in the text comes
            // from allCharacters at charIndex; the count written is toCollect minus Collected,
            // e.g. 10 to collect with 4 collected shows 6.
            CharacterInfo ci = CharacterManager.FindCharacter(CharacterEventManager.ActiveEvent.charID);

            //Load character UI
            GameObject o = Object.Instantiate(ci.GetResource(), characterHolder);
            if (o != null)
            {
                CharacterUIMod cuim = CharacterUIMod.CreateAndLink(o, ci.uiScaler);
            }

            //Fill out text
            info.text = string.Format(Manager.Get("CharChallenge_FormatRich"), CharacterEventManager.ActiveEvent.toCollect - CharacterEventManager.Collected, Manager.Get(CharacterEventManager.ActiveEvent.resLocID), CharacterManager.allCharacters[CharacterEventManager.ActiveEvent.charIndex].LocalizedName);

            //Fill out deadline
            System.DateTime deadlineVal = CharacterEventManager.ActiveEvent.startTime.AddHours(CharacterEventManager.ActiveEvent.hoursTilEnd);
            // deadlineVal is startTime plus hoursTilEnd, e.g. a start on the 1st at 00:00 with 60
            // hours ends on the 3rd at 12:00; only its month, as a localized name, and its day
            // reach the text.
            string month = string.Empty;
            string day = string.Empty;
            switch(deadlineVal.Month)
            {
                case 1: month = Manager.Get("Date_January_Short"); break;
                case 2: month = Manager.Get("Date_February_Short"); break;
                case 3: month = Manager.Get("Date_March_Short"); break;
                case 4: month = Manager.Get("Date_April_Short"); break;
                case 5: month = Manager.Get("Date_May"); break;
                case 6: month = Manager.Get("Date_June"); break;
                case 7: month = Manager.Get("Date_July"); break;
                case 8: month = Manager.Get("Date_August_Short"); break;
                case 9: month = Manager.Get("Date_September_Short"); break;
                case 10: month = Manager.Get("Date_October_Short"); break;
                case 11: month = Manager.Get("Date_November_Short"); break;
                case 12: month = Manager.Get("Date_December_Short"); break;
            }

            day = deadlineVal.Day.ToString();
            // Other languages get the bare day number.
            if(Manager.Language == "English")
            {
                // 11 to 19 always take th, so 12 gives 12th rather than 12nd; otherwise the last
                // digit decides, e.g. 22 gives 22nd, 31 gives 31st and 10 gives 10th.
                if(deadlineVal.Day > 10 && deadlineVal.Day < 20)
                {
                    day += "th";
                }
                else
                {
                    switch (deadlineVal.Day % 10)
                    {
                        case 1: day += "st"; break;
                        case 2: day += "nd"; break;
                        case 3: day += "rd"; break;
                        default: day += "th"; break;
                    }
                }
            }

            // The localized deadline format receives the month name as its first argument and the
            // day string as its second.
            deadline.text = string.Format(Manager.Get("CharChallenge_Deadline"), month, day);
        }
        else
        {
            // Fill out text
            info.text = string.Format(Manager.Get("CharChallenge_Banner"), CharacterEventManager.ActiveEvent.toCollect - CharacterEventManager.Collected);
        }
    }

	public void Close()
    {
        // Complete screens are closed through CanvasController; banner instances are simply
        // destroyed.
        if(isCompleteScreen)
        {
            CanvasController.self.CloseScreen(transform);
        }
        else
        {
            Object.Destroy(this.gameObject);
        }
    }
}
