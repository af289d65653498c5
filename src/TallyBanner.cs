/*
 * Base banner: LoadInData stores the data, sets the format text, links the button to OnClick and
 * calls OnShow.
 */
using UnityEngine;
using TMPro;
using UI;
using UnityEngine.UI;

public class TallyBanner : MonoBehaviour {
    [HideInInspector]
    public TallyBannerData myData;

    public TextMeshProUGUI dynamicText;
    public Button clickable;

    public virtual void LoadInData(TallyBannerData data) {
        myData = data;
        if(dynamicText != null && !string.IsNullOrEmpty(data.format)) {
            dynamicText.text = data.format;
        }
        if(clickable != null) {
            // A button click passes this banner to the data's OnClick action.
            clickable.onClick.AddListener(() => { data.OnClick.Invoke(this); });
        }
        // OnShow runs at the end, after the text and the button are set.
        myData.OnShow.Invoke(this);
    }

	// Use this for initialization
	void Start () {
	    
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
