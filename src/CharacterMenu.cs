/*
 * Runs a character-select screen made of two horizontal scroll strips: one holds category buttons
 * loaded from resources, and the other holds character buttons rebuilt for whichever category has
 * focus. Clicks, and a drag that is slowing down, set a destination (catDest or charDest). Update
 * eases the strip content toward that destination each frame, with -Vector3.one meaning no
 * destination, and any active touch cancels a pending destination. As the character strip moves,
 * each button is offset and scaled by its distance from the strip centre, and a character near the
 * centre takes focus. The focused character sets the name label and the play/purchase, rent and
 * share buttons from CharacterManager's obtained, unlock and borrow data. Purchase, ad and share
 * results come back through callbacks that refresh the same display.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CharacterMenu : MonoBehaviour
{
	/// <summary>
	/// OnLoseFocus hides these and OnGainFocus shows them again; null entries are skipped both
	/// times.
	/// </summary>
	public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];

	public TextMeshProUGUI totalCount;

	public TextMeshProUGUI characterLabel;

	public TextMeshProUGUI rentalsLabel;

	/// <summary>
	/// Used when the focused character is obtained, or is the borrowed one with runs left;
	/// otherwise nameColorLocked is used.
	/// </summary>
	public Color nameColorUnlocked;

	public Color nameColorLocked;

	public Button PlayPurchaseButton;

	public Button ShareButton;

	public Button RentButton;

	public Button LockedSButton;

	/// <summary>
	/// These sprites are swapped onto PlayPurchaseButton and ShareButton by
	/// RefreshPlayPurchaseButton.
	/// </summary>
	public Sprite redButton;

	public Sprite goldButton;

	public Sprite purpleButton;

	/// <summary>
	/// Shown only while the focused category is CharacterCategory.CategoryB.
	/// </summary>
	public RectTransform BuddyButton;

	public RectTransform LockedLabel;

	public CategoryButton[] categories;

	public CharacterButton charButtonPrefab;

	/// <summary>
	/// Pool of buttons that LoadCharacterSlider grows or trims to match the focused category; it
	/// starts empty.
	/// </summary>
	public CharacterButton[] characters = new CharacterButton[0];

	public ScrollRect categorySlider;

	public ScrollRect characterSlider;

	/// <summary>
	/// The strip snaps to the nearest button only when it moved no more than this since the last
	/// recorded position, meaning it has nearly stopped coasting.
	/// </summary>
	public float categoryDeltaSnapThreshold;

	public float characterDeltaSnapThreshold;

	/// <summary>
	/// Gap added to a button's width to get the spacing between button centres.
	/// </summary>
	public float categoryBuffer;

	public float characterBuffer;

	/// <summary>
	/// UpdateCharacterPosScale reads the offset and scale fields: each Region is the unscaled width
	/// over which its curve time runs from 0 to 1 across the strip centre.
	/// </summary>
	public float characterOffsetMax;

	public float characterOffsetRegion;

	public float characterScaleMin;

	public float characterScaleMax;

	public float characterScaleRegion;

	/// <summary>
	/// Width of the band around curve time 0.5 inside which a character takes focus during free
	/// scrolling.
	/// </summary>
	public float characterLabelNormDist;

	/// <summary>
	/// Fraction of the remaining gap covered each frame; with 0.2 a gap of 100 becomes 80, then 64.
	/// </summary>
	public float categoryLerpMove = 0.2f;

	public float characterLerpMove = 0.2f;

	/// <summary>
	/// -Vector3.one marks "no destination"; Update tests for this value before easing.
	/// </summary>
	public Vector3 catDest = -Vector3.one;

	public Vector3 charDest = -Vector3.one;

	public AnimationCurve offsetCurve;

	public AnimationCurve scaleCurve;

	public GameObject confetti;

	/// <summary>
	/// LateUpdate checks this so a resize before Init does not lay out empty strips.
	/// </summary>
	private bool hasInit;

	private CharacterButton focused;

	/// <summary>
	/// Content position recorded on the last frame without a touch; Update compares against it to
	/// detect movement and measure speed.
	/// </summary>
	public Vector3 lastCatPos = -Vector3.one;

	public Vector3 lastCharPos = -Vector3.one;

	/// <summary>
	/// Set by PurchaseSuccessCallback so LateUpdate fires the select animation one frame later.
	/// </summary>
	private bool doAnim;

	private bool markToRefresh;

	/// <summary>
	/// Set when a CategoryA purchase starts; OnGainFocus uses it to detect a purchase that finished
	/// while the menu was unfocused.
	/// </summary>
	private bool inPurchase;

	private void Init()
	{
		if (!CharacterManager.hasInit)
		{
			CharacterManager.Init();
		}
		// Each Init uses up one remaining borrow run; a count already at zero or below is left
		// alone.
		if (CharacterManager.borrowsRemaining > 0)
		{
			CharacterManager.borrowsRemaining--;
		}
		PlayPurchaseButton.onClick.AddListener(delegate
		{
			PurchasePlay();
		});
		ShareButton.onClick.AddListener(delegate
		{
			ShareSelected();
		});
		// includeInactive is true so the listener is wired even while the buddy button is hidden.
		Button button = BuddyButton.GetComponentInChildren<Button>(true);
		if (button != null)
		{
			button.onClick.AddListener(delegate
			{
				BuddyButtonPressed();
			});
		}
		// Each CategoryButton prefab under this resources path becomes one category, in the order
		// LoadAll returns them; categories[0] is loaded first, so at least one prefab must exist.
		CategoryButton[] prefabs = Resources.LoadAll<CategoryButton>("UI/Widgets/CharacterSelect");
		categories = new CategoryButton[prefabs.Length];
		RectTransform content = categorySlider.content;
		for (int i = 0; i < prefabs.Length; i++)
		{
			categories[i] = UnityEngine.Object.Instantiate(prefabs[i].gameObject, content).GetComponent<CategoryButton>();
			button = categories[i].GetComponentInChildren<Button>();
			if (button != null)
			{
				// Copied to a local so each listener captures its own button; capturing
				// categories[i] would read the shared loop index when clicked.
				CategoryButton cb = categories[i];
				button.onClick.AddListener(delegate
				{
					CategoryClick(cb);
				});
			}
		}
		// Categories are laid out before the characters load, and RefreshData runs last so the
		// labels and count reflect the loaded buttons.
		RefreshCategorySlider();
		LoadCharacterSlider(categories[0].myCategory);
		RefreshData();
		hasInit = true;
	}

	private void Open()
	{
		// Buttons with characterIndex -1 are skipped.
		for (int i = 0; i < characters.Length; i++)
		{
			if (characters[i].characterIndex != -1)
			{
				characters[i].ForceRefresh(resetAnim: true);
			}
		}
		// Focuses the category of CharacterManager.Current. CategoryClick only sets catDest, so
		// the position is applied here at once, recorded as lastCatPos so Update sees no movement,
		// and the destination is cleared.
		for (int j = 0; j < categories.Length; j++)
		{
			if (categories[j].myCategory == CharacterManager.Current.category)
			{
				CategoryClick(categories[j]);
				categorySlider.StopMovement();
				categorySlider.content.localPosition = catDest;
				lastCatPos = categorySlider.content.localPosition;
				catDest = -Vector3.one;
				break;
			}
		}
		// The strip now holds that category's characters; the Selected one is found and jumped to
		// in the same way.
		for (int k = 0; k < characters.Length; k++)
		{
			if (characters[k].characterIndex == CharacterManager.Selected)
			{
				focused = characters[k];
				CharacterClick(characters[k]);
				characterSlider.StopMovement();
				characterSlider.content.localPosition = charDest;
				lastCharPos = characterSlider.content.localPosition;
				charDest = -Vector3.one;
				break;
			}
		}
		RefreshData();
		UpdateCharacterPosScale();
		inPurchase = false;
		// Calling Update directly applies the snap logic to the new positions before the next
		// frame.
		Update();
	}

	private void OnGainFocus()
	{
		for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
		{
			if ((bool)ShutOffOnFocusLoss[i])
			{
				ShutOffOnFocusLoss[i].gameObject.SetActive(true);
			}
		}
		for (int j = 0; j < characters.Length; j++)
		{
			characters[j].gameObject.SetActive(true);
			// Characters already obtained restart their rotation when the menu regains focus.
			if (CharacterManager.allCharacters[characters[j].characterIndex].Obtained > 0)
			{
				CharacterRotator rotator = characters[j].GetComponentInChildren<CharacterRotator>();
				if ((bool)rotator)
				{
					rotator.ForcePlay(true);
				}
			}
		}
		// A popup purchase that completed while unfocused shows up here as Obtained == 1 on the
		// focused character, so it gets the same success handling as a direct purchase.
		if (inPurchase && focused != null && CharacterManager.allCharacters[focused.characterIndex].Obtained == 1)
		{
			PurchaseSuccessCallback();
		}
		inPurchase = false;
	}

	/// <summary>
	/// Hides every character button and listed rect; OnGainFocus reverses this.
	/// </summary>
	private void OnLoseFocus()
	{
		for (int i = 0; i < characters.Length; i++)
		{
			characters[i].gameObject.SetActive(false);
		}
		for (int j = 0; j < ShutOffOnFocusLoss.Length; j++)
		{
			if ((bool)ShutOffOnFocusLoss[j])
			{
				ShutOffOnFocusLoss[j].gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Lays buttons out evenly, with half the slider width as padding at each end so the first and
	/// last buttons can reach the centre. Example: button width 100, buffer 20, slider 500, four
	/// categories: spacing 120, content 860, positions -180, -60, 60, 180, and content x 180
	/// centres category 0.
	/// </summary>
	private void RefreshCategorySlider(bool maintainPosition = false)
	{
		RectTransform content = categorySlider.content;
		RectTransform sliderRect = categorySlider.GetComponent<RectTransform>();
		float startX = content.localPosition.x;
		float spacing = categories[0].rectTransform.sizeDelta.x + categoryBuffer;
		float width = sliderRect.rect.width;
		content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, spacing * (float)(categories.Length - 1) + width);
		for (int i = 0; i < categories.Length; i++)
		{
			categories[i].rectTransform.localPosition = new Vector3(0f - (content.sizeDelta.x / 2f - width / 2f) + (float)i * spacing, 0f, 0f);
		}
		// maintainPosition keeps the old scroll offset after a resize instead of returning to the
		// first button.
		if (maintainPosition)
		{
			content.localPosition = new Vector3(startX, 0f, 0f);
		}
		else
		{
			content.localPosition = new Vector3(0f - categories[0].rectTransform.localPosition.x, 0f, 0f);
		}
		catDest = -Vector3.one;
	}

	/// <summary>
	/// Same layout as the category strip, but uses the prefab's width and moves buttons through
	/// SetPosition.
	/// </summary>
	private void RefreshCharacterSlider(bool maintainPosition = false)
	{
		Vector3 position = default(Vector3);
		RectTransform content = characterSlider.content;
		RectTransform sliderRect = characterSlider.GetComponent<RectTransform>();
		float startX = content.localPosition.x;
		float spacing = charButtonPrefab.rectTransform.sizeDelta.x + characterBuffer;
		float width = sliderRect.rect.width;
		content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, spacing * (float)(characters.Length - 1) + width);
		for (int i = 0; i < characters.Length; i++)
		{
			position.x = 0f - (content.sizeDelta.x / 2f - width / 2f) + (float)i * spacing;
			position.y = 0f;
			position.z = 0f;
			characters[i].SetPosition(position);
		}
		if (maintainPosition)
		{
			content.localPosition = new Vector3(startX, 0f, 0f);
		}
		else
		{
			// The value content.sizeDelta.x / 2 - width / 2 is the negative of the first button's
			// x, so the first character is centred.
			content.localPosition = new Vector3(content.sizeDelta.x / 2f - width / 2f, 0f, 0f);
		}
		charDest = -Vector3.one;
		// Offsets and scales depend on position, so they are recomputed after every layout.
		UpdateCharacterPosScale();
	}

	private void LoadCharacterSlider(CharacterCategory category)
	{
		// Logs the category and count, then reuses existing button objects so only the difference
		// is destroyed or created.
		List<CharacterInfo> infos = CharacterManager.GetCharacters(category, 9);
		DC.Log("Loading characters for: " + category + "; num: " + infos.Count, DC.Person.All, "Characters");
		if (characters.Length != infos.Count)
		{
			List<CharacterButton> buttons = new List<CharacterButton>(characters);
			if (characters.Length > infos.Count)
			{
				// Removes from the end backwards so the remaining indexes in buttons stay valid
				// while the extras are destroyed.
				for (int index = characters.Length - 1; index > infos.Count - 1; index--)
				{
					buttons.RemoveAt(index);
					UnityEngine.Object.Destroy(characters[index].gameObject);
				}
			}
			else
			{
				for (int i = characters.Length; i < infos.Count; i++)
				{
					// New buttons are clones of the prefab placed under the prefab's own parent;
					// cb is a local per iteration, so each click handler gets its own button.
					CharacterButton cb = UnityEngine.Object.Instantiate(charButtonPrefab.gameObject, charButtonPrefab.rectTransform.parent).GetComponent<CharacterButton>();
					Button button = cb.GetComponentInChildren<Button>();
					if (button != null)
					{
						button.onClick.AddListener(delegate
						{
							CharacterClick(cb);
						});
					}
					buttons.Add(cb);
				}
			}
			characters = buttons.ToArray();
		}
		// Each button is enabled and bound to the character at the same position in infos.
		for (int j = 0; j < characters.Length; j++)
		{
			characters[j].gameObject.SetActive(true);
			characters[j].LoadCharacter(infos[j].myIndex);
		}
		RefreshCharacterSlider();
	}

	/// <summary>
	/// The old focus is cleared before the category loads, and catDest is the negated button
	/// position so the button eases to the centre. StopMovement removes inertia that would fight
	/// the easing.
	/// </summary>
	public void CategoryClick(CategoryButton button)
	{
		OffFocusCharacter();
		OnFocusCategory(button);
		catDest = -button.rectTransform.localPosition;
		categorySlider.StopMovement();
	}

	public void CharacterClick(CharacterButton button)
	{
		// The character strip is eased in the same way as the category strip.
		OnFocusCharacter(button);
		charDest = -button.rectTransform.localPosition;
		characterSlider.StopMovement();
	}

	private void OnFocusCategory(CategoryButton button)
	{
		// Loading a category focuses its first character and removes any purchase confetti.
		LoadCharacterSlider(button.myCategory);
		if (characters.Length > 0)
		{
			focused = characters[0];
			OnFocusCharacter(characters[0]);
		}
		if ((bool)confetti)
		{
			UnityEngine.Object.Destroy(confetti);
		}
		BuddyButton.gameObject.SetActive(button.myCategory == CharacterCategory.CategoryB);
	}

	private void OnFocusCharacter(CharacterButton button)
	{
		// Confetti removal and the slider sound happen only when focus moves to a different
		// button.
		if (focused != button && confetti != null)
		{
			UnityEngine.Object.Destroy(confetti);
		}
		if (focused != button && button != null)
		{
			AudioManager.PlaySoundEffect("UI_Slider", base.transform.position);
		}
		focused = button;
		// The name becomes "???" only when the character is not obtained and its unlockState is
		// exactly 9.
		characterLabel.text = ((CharacterManager.allCharacters[button.characterIndex].Obtained == 0 && CharacterManager.allCharacters[button.characterIndex].unlockState == 9) ? "???" : CharacterManager.allCharacters[button.characterIndex].LocalizedName);
		// Locked colour unless the character is obtained, or is the borrowed one with runs left.
		characterLabel.color = ((CharacterManager.allCharacters[button.characterIndex].Obtained == 0 && (CharacterManager.borrowed != button.characterIndex || CharacterManager.borrowsRemaining <= 0)) ? nameColorLocked : nameColorUnlocked);
		RefreshPlayPurchaseButton();
	}

	private void OffFocusCharacter()
	{
		if (focused != null)
		{
			characterLabel.text = string.Empty;
			focused = null;
			if ((bool)confetti)
			{
				UnityEngine.Object.Destroy(confetti);
			}
		}
	}

	/// <summary>
	/// While a finger is down and moving, the pending destination is dropped so the drag wins. The
	/// position is recorded whenever any touch exists, so Update does not treat the drag as
	/// coasting.
	/// </summary>
	public void CategorySliderMoved(Vector2 delta)
	{
		if (Input.touchCount > 0 && Input.touches[0].phase != TouchPhase.Ended && Input.touches[0].phase != TouchPhase.Canceled)
		{
			catDest = -Vector3.one;
		}
		if (Input.touchCount > 0)
		{
			lastCatPos = categorySlider.content.localPosition;
		}
	}

	public void CharacterSliderMoved(Vector2 delta)
	{
		if (Input.touchCount > 0 && Input.touches[0].phase != TouchPhase.Ended && Input.touches[0].phase != TouchPhase.Canceled)
		{
			charDest = -Vector3.one;
		}
		if (Input.touchCount > 0)
		{
			// Subtracting delta.x divided by the content's world x scale keeps lastCharPos one
			// step behind, so Update still sees movement and refreshes the offsets and scales.
			lastCharPos = characterSlider.content.localPosition - Vector3.right * delta.x / characterSlider.content.lossyScale.x;
		}
	}

	/// <summary>
	/// Curve time is dist / (region * lossyScale.x / 2) + 0.5, clamped to 0..1. Example: region
	/// 400, scale 1, dist 100 gives 0.75; dist 0 gives 0.5. The offset takes the sign of dist and
	/// is zero at the centre. Scale blends from min to max by scaleCurve.
	/// </summary>
	private void UpdateCharacterPosScale(bool freeFocus = false)
	{
		bool anyFocused = false;
		for (int i = 0; i < characters.Length; i++)
		{
			if (!(characters[i] != null))
			{
				continue;
			}
			float dist = characters[i].GetDist(characterSlider.transform.position);
			float offsetTime = Mathf.Clamp(dist / (characterOffsetRegion * base.transform.lossyScale.x / 2f) + 0.5f, 0f, 1f);
			float scaleTime = Mathf.Clamp(dist / (characterScaleRegion * base.transform.lossyScale.x / 2f) + 0.5f, 0f, 1f);
			float offset = offsetCurve.Evaluate(offsetTime) * characterOffsetMax * ((dist != 0f) ? (Mathf.Abs(dist) / dist) : 0f);
			float scaleBlend = scaleCurve.Evaluate(scaleTime);
			float scale = characterScaleMin * (1f - scaleBlend) + characterScaleMax * scaleBlend;
			characters[i].UpdatePosAndScale(offset, scale);
			// In free mode every character inside the band around 0.5 is focused in turn, so the
			// last one in array order keeps focus. If none is in the band, focus is cleared below.
			// Example: characterLabelNormDist 0.1 gives the band 0.45 to 0.55.
			if (freeFocus && offsetTime >= 0.5f - characterLabelNormDist / 2f && offsetTime <= 0.5f + characterLabelNormDist / 2f)
			{
				OnFocusCharacter(characters[i]);
				anyFocused = true;
			}
		}
		if (!anyFocused && freeFocus && focused != null)
		{
			OffFocusCharacter();
		}
	}

	private void RefreshData()
	{
		for (int i = 0; i < categories.Length; i++)
		{
			categories[i].Refresh();
		}
		for (int j = 0; j < characters.Length; j++)
		{
			characters[j].Refresh();
		}
		RefreshPlayPurchaseButton();
		if (focused != null)
		{
			// The name colour is repeated here because ownership or borrow state may have changed
			// since focus was set.
			characterLabel.color = ((CharacterManager.allCharacters[focused.characterIndex].Obtained == 0 && (CharacterManager.borrowed != focused.characterIndex || CharacterManager.borrowsRemaining <= 0)) ? nameColorLocked : nameColorUnlocked);
		}
		// Counts only characters with unlockState 9 or more, and shows owned among them, for
		// example "3/10".
		int obtainedCount = 0;
		int totalCharacters = 0;
		for (int k = 0; k < CharacterManager.allCharacters.Length; k++)
		{
			if (CharacterManager.allCharacters[k] != null && CharacterManager.allCharacters[k].unlockState >= 9)
			{
				totalCharacters++;
				if (CharacterManager.allCharacters[k].Obtained > 0)
				{
					obtainedCount++;
				}
			}
		}
		totalCount.text = obtainedCount + "/" + totalCharacters;
	}

	/// <summary>
	/// Shows or hides children of PlayPurchaseButton and RentButton by index, so the child order in
	/// the prefab must match these indexes.
	/// </summary>
	private void RefreshPlayPurchaseButton()
	{
		// With no focused character, both the play and share buttons are turned off.
		if (focused == null || CharacterManager.allCharacters[focused.characterIndex] == null)
		{
			PlayPurchaseButton.gameObject.SetActive(value: false);
			PlayPurchaseButton.transform.GetChild(0).gameObject.SetActive(value: true);
			PlayPurchaseButton.transform.GetChild(1).gameObject.SetActive(value: false);
			PlayPurchaseButton.transform.GetChild(2).gameObject.SetActive(value: false);
			PlayPurchaseButton.transform.GetChild(3).gameObject.SetActive(value: false);
			LockedLabel.gameObject.SetActive(value: false);
			ShareButton.enabled = false;
			PlayPurchaseButton.enabled = false;
			return;
		}
		// Locked case: not obtained and unlockState below 10, or exactly 11 or 12. Play and share
		// are hidden and the locked button is shown; 11 shows event progress, 12 shows text chosen
		// by devName prefix, and any other value shows LockedLabel.
		if (CharacterManager.allCharacters[focused.characterIndex].Obtained == 0 && (CharacterManager.allCharacters[focused.characterIndex].unlockState < 10 || CharacterManager.allCharacters[focused.characterIndex].unlockState == 11 || CharacterManager.allCharacters[focused.characterIndex].unlockState == 12))
		{
			PlayPurchaseButton.gameObject.SetActive(value: false);
			ShareButton.gameObject.SetActive(value: false);
			LockedSButton.gameObject.SetActive(value: true);
			if (CharacterManager.allCharacters[focused.characterIndex].unlockState == 11)
			{
				LockedLabel.gameObject.SetActive(value: false);
				rentalsLabel.gameObject.SetActive(value: true);
				if (CharacterEventManager.ActiveEvent != null)
				{
					// Remaining count is toCollect - Collected; for example 10 and 7 gives 3.
					rentalsLabel.text = string.Format(Localization.Manager.Get("CharChallenge_Format"), CharacterEventManager.ActiveEvent.toCollect - CharacterEventManager.Collected, Localization.Manager.Get(CharacterEventManager.ActiveEvent.resLocID), CharacterManager.allCharacters[CharacterEventManager.ActiveEvent.charIndex].LocalizedName);
				}
				else
				{
					rentalsLabel.text = Localization.Manager.Get("CharChallenge_Missed");
				}
			}
			else if (CharacterManager.allCharacters[focused.characterIndex].unlockState == 12)
			{
				LockedLabel.gameObject.SetActive(value: false);
				rentalsLabel.gameObject.SetActive(value: true);
				// devName needs at least three characters for Substring. Prefixes without a case
				// leave the label text unchanged.
				switch (CharacterManager.allCharacters[focused.characterIndex].devName.Substring(0, 3))
				{
				case "054":
					rentalsLabel.text = string.Format(Localization.Manager.Get("Trophy_CharSelect_Locked"), "1st");
					break;
				case "055":
					rentalsLabel.text = string.Format(Localization.Manager.Get("Trophy_CharSelect_Locked"), "2nd");
					break;
				case "056":
					rentalsLabel.text = string.Format(Localization.Manager.Get("Trophy_CharSelect_Locked"), "3rd");
					break;
				}
			}
			else
			{
				LockedLabel.gameObject.SetActive(value: true);
				rentalsLabel.gameObject.SetActive(value: false);
			}
			RentButton.gameObject.SetActive(value: false);
			return;
		}
		// Characters with the two listed devName prefixes use the gold sprite and child 2 while
		// not obtained, instead of child 1.
		bool isSpecial = CharacterManager.allCharacters[focused.characterIndex].devName.Substring(0, 3) == "022" || CharacterManager.allCharacters[focused.characterIndex].devName.Substring(0, 3) == "037";
		PlayPurchaseButton.GetComponent<Image>().sprite = ((isSpecial && CharacterManager.allCharacters[focused.characterIndex].Obtained == 0) ? goldButton : redButton);
		if (CharacterManager.allCharacters[focused.characterIndex].Obtained == 0)
		{
			// Child 0 shows when any borrow with runs left exists; child 1 shows when there is
			// none and the character is not special.
			PlayPurchaseButton.transform.GetChild(0).gameObject.SetActive(CharacterManager.borrowed != -1 && CharacterManager.borrowsRemaining > 0);
			PlayPurchaseButton.transform.GetChild(1).gameObject.SetActive((CharacterManager.borrowed == -1 || CharacterManager.borrowsRemaining <= 0) && !isSpecial);
			PlayPurchaseButton.transform.GetChild(2).gameObject.SetActive(isSpecial);
			// Rent path: nothing is borrowed, or this is the borrowed character and
			// borrowsRemaining is not -1. With runs left it shows the count; otherwise it shows
			// the price, where "0.00" turns 1.5 into "$1.50".
			if (!isSpecial && (CharacterManager.borrowed == -1 || (focused.characterIndex == CharacterManager.borrowed && CharacterManager.borrowsRemaining != -1)))
			{
				ShareButton.gameObject.SetActive(value: false);
				RentButton.gameObject.SetActive(value: true);
				RentButton.transform.GetChild(0).gameObject.SetActive(CharacterManager.borrowsRemaining <= 0);
				RentButton.transform.GetChild(1).gameObject.SetActive(CharacterManager.borrowsRemaining <= 0);
				RentButton.transform.GetChild(2).gameObject.SetActive(CharacterManager.borrowsRemaining > 0);
				if (CharacterManager.borrowsRemaining > 0)
				{
					rentalsLabel.gameObject.SetActive(value: true);
					rentalsLabel.text = string.Format(Localization.Manager.Get("Rental_RunsLeft"), CharacterManager.borrowsRemaining);
				}
				else
				{
					rentalsLabel.gameObject.SetActive(value: false);
					PlayPurchaseButton.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true).text = "$" + CharacterManager.allCharacters[focused.characterIndex].purchasePrice.ToString("0.00");
				}
			}
			else
			{
				// Another character is borrowed: the price is shown. Non-special characters get
				// the rent button in its no-runs form, and special ones get a disabled purple
				// share button.
				PlayPurchaseButton.transform.GetChild(0).gameObject.SetActive(value: false);
				PlayPurchaseButton.transform.GetChild(1).gameObject.SetActive(!isSpecial);
				PlayPurchaseButton.transform.GetChild(2).gameObject.SetActive(isSpecial);
				PlayPurchaseButton.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true).text = "$" + CharacterManager.allCharacters[focused.characterIndex].purchasePrice.ToString("0.00");
				if (!isSpecial)
				{
					ShareButton.gameObject.SetActive(value: false);
					RentButton.gameObject.SetActive(value: true);
					RentButton.transform.GetChild(0).gameObject.SetActive(value: true);
					RentButton.transform.GetChild(1).gameObject.SetActive(value: true);
					RentButton.transform.GetChild(2).gameObject.SetActive(value: false);
					rentalsLabel.gameObject.SetActive(value: false);
				}
				else
				{
					RentButton.gameObject.SetActive(value: false);
					ShareButton.gameObject.SetActive(value: true);
					ShareButton.GetComponent<Image>().sprite = purpleButton;
					ShareButton.transform.GetChild(0).gameObject.SetActive(value: false);
					ShareButton.transform.GetChild(1).gameObject.SetActive(value: true);
					ShareButton.enabled = false;
				}
			}
		}
		else
		{
			// Owned characters show the play child and an enabled red share button, with renting
			// hidden.
			PlayPurchaseButton.transform.GetChild(0).gameObject.SetActive(value: true);
			PlayPurchaseButton.transform.GetChild(1).gameObject.SetActive(value: false);
			PlayPurchaseButton.transform.GetChild(2).gameObject.SetActive(value: false);
			ShareButton.gameObject.SetActive(value: true);
			ShareButton.GetComponent<Image>().sprite = redButton;
			ShareButton.transform.GetChild(0).gameObject.SetActive(value: true);
			ShareButton.transform.GetChild(1).gameObject.SetActive(value: false);
			ShareButton.enabled = true;
			RentButton.gameObject.SetActive(value: false);
			rentalsLabel.gameObject.SetActive(value: false);
		}
		// Shared tail for every non-locked path: the play button is re-enabled and the locked
		// widgets are hidden.
		PlayPurchaseButton.gameObject.SetActive(value: true);
		PlayPurchaseButton.enabled = true;
		PlayPurchaseButton.transform.GetChild(3).gameObject.SetActive(value: false);
		LockedLabel.gameObject.SetActive(value: false);
		LockedSButton.gameObject.SetActive(value: false);
	}

	private void Start()
	{
	}

	private void Update()
	{
		// touching also counts ended touches; it only controls whether last positions are
		// recorded.
		bool touching = Input.touchCount > 0;
		if (Input.touchCount > 0 && Input.touches[0].phase != TouchPhase.Ended && Input.touches[0].phase != TouchPhase.Canceled)
		{
			catDest = -Vector3.one;
			charDest = -Vector3.one;
		}
		if (catDest != -Vector3.one)
		{
			// Eases by a fixed fraction each frame, then snaps exactly and clears the destination
			// once within 0.01 on x.
			categorySlider.content.localPosition = Vector3.Lerp(categorySlider.content.localPosition, catDest, categoryLerpMove);
			if (Mathf.Abs(categorySlider.content.localPosition.x - catDest.x) <= 0.01f)
			{
				categorySlider.content.localPosition = catDest;
				catDest = -Vector3.one;
			}
		}
		if (charDest != -Vector3.one)
		{
			characterSlider.content.localPosition = Vector3.Lerp(characterSlider.content.localPosition, charDest, characterLerpMove);
			if (Mathf.Abs(characterSlider.content.localPosition.x - charDest.x) <= 0.01f)
			{
				characterSlider.content.localPosition = charDest;
				charDest = -Vector3.one;
			}
		}
		// Once the category strip coasts slowly with no destination and no touch, the category
		// nearest this transform is clicked. The scan stops with no click if a category is already
		// exactly centred, and stops early once distances start rising, which relies on the
		// categories being ordered left to right.
		if (lastCatPos != categorySlider.content.localPosition)
		{
			if (catDest == -Vector3.one && !touching && Mathf.Abs(categorySlider.content.localPosition.x - lastCatPos.x) <= categoryDeltaSnapThreshold)
			{
				CategoryButton categoryButton = null;
				float closestDist = float.MaxValue;
				for (int i = 0; i < categories.Length; i++)
				{
					if (categories[i].transform.localPosition == -categorySlider.content.localPosition)
					{
						categoryButton = null;
						break;
					}
					float dist = Vector3.Distance(categories[i].rectTransform.position, base.transform.position);
					if (dist < closestDist)
					{
						categoryButton = categories[i];
						closestDist = dist;
					}
					else if (dist >= closestDist)
					{
						break;
					}
				}
				if (categoryButton != null)
				{
					CategoryClick(categoryButton);
				}
			}
			// During a touch the old position is kept, so the drag distance keeps growing and the
			// snap is held back.
			if (!touching)
			{
				lastCatPos = categorySlider.content.localPosition;
			}
		}
		if (!(lastCharPos != characterSlider.content.localPosition))
		{
			return;
		}
		// Focus follows the centre band only while there is no programmatic destination; during
		// eased moves the clicked focus is kept.
		UpdateCharacterPosScale(charDest == -Vector3.one);
		if (charDest != -Vector3.one || touching || !(Mathf.Abs(characterSlider.content.localPosition.x - lastCharPos.x) <= characterDeltaSnapThreshold))
		{
			if (!touching)
			{
				lastCharPos = characterSlider.content.localPosition;
			}
			return;
		}
		CharacterButton characterButton = null;
		float closestCharDist = float.MaxValue;
		// Nearest character by absolute distance, with the same early stop once distances start
		// rising.
		for (int j = 0; j < characters.Length; j++)
		{
			float charDist = Mathf.Abs(characters[j].GetDist(characterSlider.transform.position));
			if (charDist < closestCharDist)
			{
				characterButton = characters[j];
				closestCharDist = charDist;
			}
			else if (charDist >= closestCharDist)
			{
				break;
			}
		}
		if (characterButton != null)
		{
			CharacterClick(characterButton);
		}
		if (!touching)
		{
			lastCharPos = characterSlider.content.localPosition;
		}
	}

	private void LateUpdate()
	{
		// Relayout waits until LateUpdate after a resize, and both strips keep their scroll
		// offsets. The flag is cleared even before Init, so those resizes are dropped.
		if (markToRefresh && hasInit)
		{
			RefreshCategorySlider(maintainPosition: true);
			RefreshCharacterSlider(maintainPosition: true);
		}
		markToRefresh = false;
		if (doAnim)
		{
			// Fires the select trigger on the animator under the first child of the focused
			// button's Holder, one frame after a purchase.
			Animator animator = focused.Holder.transform.GetChild(0).GetComponentInChildren<Animator>(includeInactive: true);
			if ((bool)animator)
			{
				DC.Log("Animate: " + animator.gameObject.name, DC.Person.All, "Characters");
				animator.SetTrigger(Player.SelectHash);
			}
			doAnim = false;
		}
	}

	private void OnRectTransformDimensionsChange()
	{
		markToRefresh = true;
	}

	/// <summary>
	/// Obtained characters become current and play at once. For other categories, the borrowed
	/// character with runs left also just plays; otherwise a purchase starts. CategoryA uses popups
	/// for two devName prefixes and relies on OnGainFocus to see the result.
	/// </summary>
	private void PurchasePlay()
	{
		if (focused == null)
		{
			return;
		}
		CharacterInfo characterInfo = CharacterManager.allCharacters[focused.characterIndex];
		if (characterInfo == null)
		{
			return;
		}
		if (characterInfo.Obtained > 0)
		{
			CharacterManager.Current = characterInfo;
			ReturnToMain();
			return;
		}
		if (characterInfo.category != CharacterCategory.CategoryA)
		{
			if (CharacterManager.borrowed != characterInfo.myIndex || CharacterManager.borrowsRemaining <= 0)
			{
				CharacterManager.PurchaseCharacter(characterInfo, delegate
				{
					PurchaseSuccessCallback();
				});
			}
			else
			{
				ReturnToMain();
			}
			return;
		}
		inPurchase = true;
		switch (characterInfo.devName.Substring(0, 3))
		{
		case "022":
			CanvasController.self.OpenPopup("Pop05_Coinbox", new EasyDictionary().Add("Reset", false));
			break;
		case "037":
			CanvasController.self.OpenPopup("Pop12_FatLady", new EasyDictionary().Add("Reset", false));
			break;
		default:
			CharacterManager.PurchaseCharacter(characterInfo, delegate
			{
				PurchaseSuccessCallback();
			});
			break;
		}
	}

	/// <summary>
	/// Clears the borrow when the borrowed character was bought, sets the character as current,
	/// spawns confetti aligned to this transform, and refreshes the display. With animNextFrame the
	/// animation waits for LateUpdate.
	/// </summary>
	private void PurchaseSuccessCallback(bool animNextFrame = true)
	{
		if (focused == null)
		{
			return;
		}
		AudioManager.PlaySoundEffect("UI_CharacterPurchase", base.transform.position);
		CharacterInfo characterInfo = CharacterManager.allCharacters[focused.characterIndex];
		if (characterInfo == null)
		{
			return;
		}
		if (focused.characterIndex == CharacterManager.borrowed)
		{
			CharacterManager.borrowed = -1;
			CharacterManager.borrowsRemaining = -1;
		}
		if (!animNextFrame)
		{
			Animator animator = focused.Holder.transform.GetChild(0).GetComponentInChildren<Animator>(includeInactive: true);
			if ((bool)animator)
			{
				animator.SetTrigger(Player.SelectHash);
			}
		}
		else
		{
			doAnim = true;
		}
		CharacterManager.Current = characterInfo;
		confetti = AssetCatalog.Instantiate("UI_NewCharacter", base.transform.position);
		AudioManager.PlaySoundEffect("SFX_UI_CharUnlock", base.transform.position);
		if ((bool)confetti)
		{
			confetti.transform.parent = base.transform;
			confetti.transform.rotation = base.transform.rotation;
		}
		RefreshData();
	}

	/// <summary>
	/// Opens a store page chosen by the focused character's three-character devName prefix;
	/// prefixes without a case leave url empty and nothing opens.
	/// </summary>
	private void BuddyButtonPressed()
	{
		if (focused == null)
		{
			return;
		}
		string url = string.Empty;
		switch (CharacterManager.allCharacters[focused.characterIndex].devName.Substring(0, 3))
		{
		case "015":
			url = "https://play.google.com/store/apps/details?id=com.example.critterescape";
			break;
		case "016":
			url = "https://play.google.com/store/apps/details?id=com.example.gearmania";
			break;
		case "017":
			url = "https://play.google.com/store/apps/details?id=com.example.littlebigfoot";
			break;
		case "018":
			url = "https://play.google.com/store/apps/details?id=com.example.dashgalactic";
			break;
		case "019":
			url = "https://play.google.com/store/apps/details?id=com.example.mightandmayhem";
			break;
		case "020":
			url = "https://play.google.com/store/apps/details?id=com.example.halos";
			break;
		case "021":
			url = "https://play.google.com/store/apps/details?id=com.example.idlemayhem";
			break;
		case "040":
			url = "https://play.google.com/store/apps/details?id=com.example.wonkyship";
			break;
		}
		if (!string.IsNullOrEmpty(url))
		{
			Application.OpenURL(url);
		}
	}

	/// <summary>
	/// The share image is made asynchronously; ShareSuccessful receives the texture.
	/// </summary>
	public void ShareSelected()
	{
		if (focused != null)
		{
			ShareImageSetup.CreateShareImage(0, focused.characterIndex, ShareSuccessful);
		}
	}

	private void ShareSuccessful(Texture2D tex)
	{
		// A constant suffix is appended to the localized line, and the result is used as a format
		// string with the focused character's name; focus is read when the callback runs.
		CanvasController.self.OpenPopup("Pop10_Post", new EasyDictionary().Add("Tex2D", tex).Add("MessageCopy", string.Format(Localization.Manager.Get(ShareImageSetup.characterLineLocID) + "http://www.games-studio.example/goboom/", CharacterManager.allCharacters[focused.characterIndex].LocalizedName)).Add("BCClose", true));
	}

	public void RentSelected()
	{
		// With no runs left, or when a different character is borrowed, an ad is offered to start
		// a rental, and an error popup shows if no ad is ready. Tapping the borrowed character
		// while runs remain buys it instead.
		if (CharacterManager.borrowsRemaining <= 0 || (focused != null && CharacterManager.borrowed != focused.characterIndex))
		{
			IServiceAds service = PM.Get<IServiceAds>();
			if (service != null && service.AdReady)
			{
				service.RunAd(new ServiceAdsArgs(AdCallback));
			}
			else
			{
				CanvasController.self.OpenPopup("Pop03_WatchAdError");
			}
		}
		else if (focused != null && focused.characterIndex == CharacterManager.borrowed)
		{
			CharacterManager.PurchaseCharacter(CharacterManager.allCharacters[focused.characterIndex], delegate
			{
				PurchaseSuccessCallback();
			});
		}
	}

	/// <summary>
	/// A completed ad grants five runs to the focused character, replacing any earlier borrow; a
	/// dead local player has CharacterManager.Selected re-applied.
	/// </summary>
	private void AdCallback(ServiceAdsArgs args)
	{
		DC.Log("AD Callback " + args.Completed + ":" + focused, DC.Person.All, string.Empty);
		if (!args.Completed)
		{
			CanvasController.self.OpenPopup("Pop03_WatchAdError");
			return;
		}
		if (focused != null)
		{
			CharacterManager.borrowsRemaining = 5;
			CharacterManager.borrowed = focused.characterIndex;
			if (Player.Local != null && Player.Local.props.isDead)
			{
				Player.Local.SelectedCharacter = CharacterManager.Selected;
			}
		}
		RefreshData();
	}

	/// <summary>
	/// Selected is never set to the borrowed character. If the focus is missing or borrowed, any
	/// other character within 10 units of the strip centre is used, and the last match in the array
	/// wins.
	/// </summary>
	public void StartGameWithSelected()
	{
		if (Player.Local == null)
		{
			return;
		}
		if (focused != null && focused.characterIndex != CharacterManager.borrowed)
		{
			CharacterManager.Selected = focused.characterIndex;
		}
		else
		{
			for (int i = 0; i < characters.Length; i++)
			{
				if (characters[i] != null && Mathf.Abs(characters[i].GetDist(characterSlider.transform.position)) <= 10f && characters[i].characterIndex != CharacterManager.borrowed)
				{
					CharacterManager.Selected = characters[i].characterIndex;
				}
			}
		}
		CanvasController.self.OpenScreen("MainMenu");
		if ((bool)confetti)
		{
			UnityEngine.Object.Destroy(confetti);
		}
	}

	/// <summary>
	/// Weighted pick among owned characters. Example: odds 1 and 3 give a total of 4; a roll of 2.5
	/// passes 1, then reaches 4 at the second character, which becomes current.
	/// </summary>
	public void StartGameWithRandom()
	{
		if (!(Player.Local == null))
		{
			List<CharacterInfo> owned = new List<CharacterInfo>();
			float totalOdds = 0f;
			for (int i = 0; i < CharacterManager.allCharacters.Length; i++)
			{
				if (CharacterManager.allCharacters[i].Obtained > 0)
				{
					owned.Add(CharacterManager.allCharacters[i]);
					totalOdds += CharacterManager.allCharacters[i].randomizerOdds;
				}
			}
			float roll = Generator.Range(0f, totalOdds);
			float cumulative = 0f;
			for (int j = 0; j < owned.Count; j++)
			{
				cumulative += owned[j].randomizerOdds;
				if (cumulative >= roll)
				{
					CharacterManager.Current = owned[j];
					break;
				}
			}
			CanvasController.self.OpenScreen("GameMenuSP");
			if ((bool)confetti)
			{
				UnityEngine.Object.Destroy(confetti);
			}
		}
	}

	/// <summary>
	/// Leaving the menu also removes any purchase confetti.
	/// </summary>
	public void ReturnToMain()
	{
		CanvasController.self.OpenScreen("MainMenu");
		if ((bool)confetti)
		{
			UnityEngine.Object.Destroy(confetti);
		}
	}
}
