/*
 * Holds one playable character's display settings, selection weights, speed overrides and owned
 * count, and turns the count into a short save record. Reading unlockState or Obtained can differ
 * from the stored value: a global unlock-all flag and a temporary unlock time change what callers
 * see. Writing Obtained advances the character challenge, may request notification registration
 * and saves through CharacterManager. Model and grayscale material are loaded from Resources paths
 * built from the category and asset names. EnemyLoaderData links a three-character id to a
 * character's index and AI odds.
 */
using Localization;
using UnityEngine;

public partial class CharacterInfo
{
    /// <summary>
    /// Shared prefix for every model and grayscale material path built below.
    /// </summary>
    public static string resourceBasePath = "Characters/";

    //Displayed stuff
    public string visualName;
    public string resource;
    /// <summary>
    /// The first three characters act as the character's id in save records, localization tags and
    /// enemy loader matching, so this must be at least three characters long or Substring throws.
    /// </summary>
    public string devName = "000_Name";
    public string grayscale = "DefaultGrayscale";
    public string themeName = "Default";
    public CharacterCategory category;
    public string footstepSFX = "Player_Footstep_Normal";
    public string rampagestepSFX = "Player_Footstep_Large";
    public string productID = string.Empty;
    public float uiScaler = 1f;
    public float purchasePrice = 0.99f;
    public float alertIconOffset = 20f;
    public float rampageScale = 3f;

    //Weights for selection
    public float unlockOdds = 1f; //the higher the number, the more often that type of character is used -- get can this character from the open cases
    public float randomizerOdds = 1f; //get this boss from the randomizer mode
    public float aiOdds = 1f; //get this character for your Battleground opponents
    public float borrowOdds = 1f; //get this character as the borrowed character
    public float purchaseOdds = 1f; //Get this character to be offered for purchase if you haven't already
    //Values for how fast they move
    public float playerSpeed = -1f; //player speed (-1 = don't change)
    public float aiSpeed = -1f; //ai speed (-1 = don't change)

    private int _unlockState = 0;
    public int unlockState
    {
        get
        {
            // With unlock-all on, every stored state except 9 reads as 10: stored 0 reads 10,
            // stored 9 stays 9. The setter always stores the raw value.
            if (CharacterManager.UnlockAllPurchases && _unlockState != 9) return 10; //9 is assigned for premium shop purchases
            return _unlockState;
        }
        set
        {
            _unlockState = value;
        }
    }

    public int myIndex;
    public int selectPriority; //used to set sort order for selecting ai
    public int enemyLoaderIndex;
    private int obtained = 0;

    /// <summary>
    /// MinValue means no temporary unlock; Obtained counts one extra only until this UTC time
    /// passes.
    /// </summary>
    internal System.DateTime tempUnlockEndTime = System.DateTime.MinValue;

    public int Obtained
    {
        get
        {
            // Example: an end time 30 seconds ahead gives negative seconds, so a stored 2 reads as
            // 3; after it passes it reads 2 again. The bonus never reaches the save, which uses
            // the raw field.
            return obtained + (System.DateTime.UtcNow.Subtract(tempUnlockEndTime).TotalSeconds < 0 ? 1 : 0);
        }
        set
        {
            DC.Log("Obtained modified: " + obtained + "->" + value + " for " + devName, DC.Person.All, "Characters");

            // Only increases advance the challenge, by the difference: 1 to 3 advances by 2.
            // Registration is requested only when going up from zero.
            if (value > obtained)
            {
                if (ChallengeManager.CharacterChallenge != null) ChallengeManager.CharacterChallenge.AdvanceCount(value - obtained);

                if (obtained == 0 && !NotificationManager.RegisteredForNotifications)
                {
                    NotificationManager.ShouldRegisterState = 1;
                }
            }

            obtained = value;
            // Every assignment saves at once, even an unchanged value; DeserializeData writes the
            // field directly, so loading causes no save or challenge progress.
            CharacterManager.Save();
        }// set Obtained
    }// obtained

    //Localized text
    public string LocalizationTag { get { return "Character_" + devName.Substring(0, 3) + "_Name"; } }
    public string LocalizedName { get { return Localization.Manager.Get(LocalizationTag); } }


    //Save 
    public string SerializeToSave(bool includeDevNameTag)
    {
        string output = string.Empty;

        if (includeDevNameTag)
            output += devName.Substring(0, 3) + ">";

        // Record is "000>o:2" with the tag or "o:2" without; it stores the raw count, excluding
        // any temporary unlock.
        output += "o:" + obtained;

        return output;
    }

    public void DeserializeData(string data)
    {
        //First split by commas
        string[] splitData = data.Split(',');
        for (int i = 0; i < splitData.Length; i++)
        {
            //Data should look like "[attribute]:[argument]"
            if (splitData[i] != null)
            {
                // Unknown keys are ignored. If the number fails to parse, TryParse sets obtained
                // to 0.
                string[] subsplit = splitData[i].Split(':');

                switch (subsplit[0])
                {
                    case "o":
                        int.TryParse(subsplit[1], out obtained);
                        break;
                }
            }
        }
    }


    //Resources-- load the model from file
    public GameObject GetResource()
    {
        // Path shape is "Characters/<category>_<category dev name>/<resource>"; on a miss the
        // error is logged and null is returned.
        GameObject tmp = Resources.Load<GameObject>(resourceBasePath + category.ToString() + "_" + CharacterManager.CategoryDevName[category] + "/" + resource);
        if (tmp != null)
            return tmp;

        DC.Error("Unable to load model for: " + devName + " at " + resourceBasePath + category.ToString() + "_" + CharacterManager.CategoryDevName[category] + "/" + resource);
        return null;
    }

    public Material GetGrayscale()
    {
        // Resources.Load returns null when no material has this name.
        return Resources.Load<Material>(resourceBasePath + "Materials/" + grayscale);
    }

    public class EnemyLoaderData
    {
        public int index;
        public string devIndex = string.Empty;
        public float chooseOdds = -1f;
        /// <summary>
        /// Takes the first character whose id prefix equals devIndex. chooseOdds of -1 means unset
        /// and is filled from that character's aiOdds; any preset value is kept. With no match,
        /// index keeps its earlier value.
        /// </summary>
        public void Init(CharacterInfo[] allChars)
        {
            for (int i = 0; i < allChars.Length; i++)
            {
                //Verify this is the right dev name
                if (allChars[i].devName.Substring(0, 3) == devIndex)
                {
                    index = allChars[i].myIndex;
                    if (chooseOdds == -1)
                        chooseOdds = allChars[i].aiOdds;
                    return;
                }
            }// for each game model
        }// init
    }// enemy loader data
}
