/*
 * Shows one character model inside a UI button and renders it as locked or unlocked. LoadCharacter
 * instantiates the character's prefab under Holder; Refresh then swaps its materials between the
 * original and a grayscale or blackscale one, and toggles particles and the rotator animation. A
 * character counts as locked when it has not been obtained and is not the borrowed character with
 * borrows remaining. SetPosition, UpdatePosAndScale and GetDist let a containing layout place and
 * scale the button.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterButton : MonoBehaviour
{
    public int characterIndex = -1;
    RectTransform rt;
    public RectTransform Content;
    public CharacterRotator rotator;
    public Animator Holder;
    Vector3 defaultPos;
    public float currentOffset;

    public RectTransform rectTransform { get { if (rt == null) rt = GetComponent<RectTransform>(); return rt; } }

    /// <summary>
    /// Shared by all buttons and loaded on the first character load.
    /// </summary>
    static Material blackScaleMat = null;

    MaterialController mat;

	/// <summary>
	/// True for the Refresh right after a load or ForceRefresh(true), so an unlock plays the
	/// rotator at once rather than after the 0.8 s delay.
	/// </summary>
	bool initRefresh = false;

    public bool locked = false;

    ParticleSystem[] particleSystems = new ParticleSystem[0];

    public void LoadCharacter(int index)
    {
        // Reloading the same index does nothing; a new index destroys the previous model first.
        if (characterIndex == index) return;
        if (Holder.transform.childCount > 0)
        {
            Destroy(Holder.transform.GetChild(0).gameObject);
        }
        characterIndex = index;
        var prefab = CharacterManager.allCharacters[index].GetResource();
        // A missing prefab or failed instantiation resets characterIndex to -1, which makes
        // Refresh return early.
        if (!prefab)
        {
            characterIndex = -1;
            return;
        }
        GameObject charObj = Instantiate(prefab, Holder.transform.position, Holder.transform.rotation, Holder.transform);
        if (charObj == null)
        {
            characterIndex = -1;
            return;
        }
        CharacterUIMod mod = CharacterUIMod.CreateAndLink(charObj, CharacterManager.allCharacters[index].uiScaler);
        mat = mod.matCon;
        if (blackScaleMat == null)
        {
            blackScaleMat = Resources.Load<Material>(CharacterInfo.resourceBasePath + "Materials/Blackscale");
        }
        particleSystems = charObj.GetComponentsInChildren<ParticleSystem>();
        // locked is set to the opposite of the real state, so Refresh sees a change and applies
        // the material, rotator and particle setup to the new model.
        locked = !(CharacterManager.allCharacters[characterIndex].Obtained == 0 && !(characterIndex == CharacterManager.borrowed && CharacterManager.borrowsRemaining > 0));
		initRefresh = true;
        DC.Log("character loaded in for button: " + CharacterManager.allCharacters[characterIndex].devName);
        Refresh();
    }

    public void Refresh()
    {
        if (characterIndex == -1) return;
        // temp is the state the character should be in now; work is done only when it differs from
        // locked.
        bool temp = CharacterManager.allCharacters[characterIndex].Obtained == 0 && !(characterIndex == CharacterManager.borrowed && CharacterManager.borrowsRemaining > 0);
        if (locked != temp)
        {
            DC.Log("Updating shader, " + CharacterManager.allCharacters[characterIndex].devName + " now locked: " + temp);
            if (!temp)
            {
                mat.RevertMaterial();
                if (rotator != null)
                {
					if (initRefresh) rotator.ForcePlay();
					else rotator.DoDelayedRun(false, 0.8f);
                }
            }
            else
            {
                // unlockState 9 uses the shared blackscale material; other states use the
                // character's own grayscale material. The rotator is reset to its rest pose with
                // its animator off.
                mat.SetMaterial(CharacterManager.allCharacters[characterIndex].unlockState == 9 ? blackScaleMat : CharacterManager.allCharacters[characterIndex].GetGrayscale());
                mat.EnableKeyword("LOCAL_NORMAL");
                if (rotator != null)
                {
                    rotator.Rebind();
                    rotator.animator.enabled = false;
                    rotator.transform.localRotation = Quaternion.identity;
                }
            }
            for (int i = 0; i < particleSystems.Length; i++)
            {
                // Particles are shown only while the character is unlocked.
                particleSystems[i].gameObject.SetActive(!temp);
            }
            locked = CharacterManager.allCharacters[characterIndex].Obtained == 0 && !(characterIndex == CharacterManager.borrowed && CharacterManager.borrowsRemaining > 0);
        }

		initRefresh = false;
    }

	public void ForceRefresh(bool resetAnim = false)
	{
		// ForceRefresh uses the same inversion as LoadCharacter, so Refresh reapplies the visuals
		// even if nothing changed.
		locked = !(CharacterManager.allCharacters[characterIndex].Obtained == 0 && !(characterIndex == CharacterManager.borrowed && CharacterManager.borrowsRemaining > 0));
		if (resetAnim)
		{
			initRefresh = true;
		}
		Refresh();
	}

    public float GetDist(Vector3 pos)
    {
        // Signed world-space x distance; positive when the button is to the right of pos.
        return rectTransform.position.x - pos.x;
    }

    public void SetPosition(Vector3 pos)
    {
        defaultPos = pos;
        transform.localPosition = pos;
    }

    public void UpdatePosAndScale(float offset, float scale)
    {
        // Moves only Content along x, leaving the button's own position from SetPosition
        // unchanged.
        Content.localPosition = Vector3.right * offset;
        Content.localScale = Vector3.one * scale;
        currentOffset = offset;
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
