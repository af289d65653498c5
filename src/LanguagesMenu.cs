/*
 * Lets the player pick one of ten languages. Each button's click passes its language name to
 * SetLanguage, which asks Localization to switch and stores the choice in PlayerPrefs so it lasts
 * across restarts.
 */
using UnityEngine;
using UnityEngine.UI;

using Localization;

public class LanguagesMenu : MonoBehaviour
{
    public Button English;
    public Button Spanish;
    public Button German;
    public Button French;
    public Button Italian;
    public Button Portuguese;
    public Button Russian;
    public Button Japanese;
    public Button Korean;
    public Button Chinese;

    private void Start()
    {
        UpdateButtons();

        English.onClick.AddListener(() => SetLanguage("English"));
        Spanish.onClick.AddListener(() => SetLanguage("Spanish"));
        German.onClick.AddListener(() => SetLanguage("German"));
        French.onClick.AddListener(() => SetLanguage("French"));
        Italian.onClick.AddListener(() => SetLanguage("Italian"));
        Portuguese.onClick.AddListener(() => SetLanguage("Portuguese"));
        Russian.onClick.AddListener(() => SetLanguage("Russian"));
        Japanese.onClick.AddListener(() => SetLanguage("Japanese"));
        Korean.onClick.AddListener(() => SetLanguage("Korean"));
        Chinese.onClick.AddListener(() => SetLanguage("Chinese"));
    }
    /// <summary>
    /// Reads an empty string when no language has been saved. Setting it stores the name only when
    /// Manager.SetLanguage reports success through its callback, so a failed switch leaves the old
    /// choice stored.
    /// </summary>
    public static string CachedLanguage
    {
        get { return PlayerPrefs.GetString("CachedLanguage", string.Empty); }
        set { Manager.SetLanguage(value, (b) => { if (b) { PlayerPrefs.SetString("CachedLanguage", value); PlayerPrefs.Save(); } }, false); }
    }

    private void SetLanguage(string language)
    {
        CachedLanguage = language;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
    }

    public void ReturnToSettings()
    {
        CanvasController.self.CloseScreen(this.transform);
    }
}
