/*
 * Shows a category's localized name and how many of its characters the player has obtained, as an
 * "obtained/total" label that Refresh rebuilds on demand.
 */
using UnityEngine;
using TMPro;

public class CategoryButton : MonoBehaviour
{
	public CharacterCategory myCategory;

	public TextMeshProUGUI label, count;

	RectTransform rt;
	public RectTransform rectTransform { get { if (!rt) rt = GetComponent<RectTransform>(); return rt; } }
	// Use this for initialization
	void Start ()
	{
		label.text = CharacterManager.GetLocalizedCategoryName(myCategory);
        Refresh();
	}

    public void Refresh()
    {
        // Null entries in the category list are skipped, so they count toward neither number. For
        // example, five non-null characters with two obtained show "2/5".
        int total = 0, obtained = 0;
        var characters = CharacterManager.GetCharacters(myCategory);
        for (int i = 0; i < characters.Count; i++)
        {
            if (characters[i] != null)
            {
                total++;
                if (characters[i].Obtained > 0) obtained++;
            }
        }
        count.text = obtained + "/" + total;
    }
	
	// Update is called once per frame
	void Update ()
	{
		
	}
}
