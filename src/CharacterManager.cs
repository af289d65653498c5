/*
 * Holds the static table of characters plus the per-character enemy spawn tables, and tracks which
 * character is selected, borrowed, owned and bought. Init must run first: it loads ownership from
 * PlayerPrefs into the table, stamps each record's myIndex, resolves every enemy-loader entry
 * against characters with unlockState of at least 9, and hooks up the unlock, event and manifest
 * handlers. Ownership goes out through Save as a semicolon-separated string and comes back through
 * Load, which Reset and RelockCharacter reuse. Selected and borrowed share state: while a borrow
 * is set, Selected and Current report it, and each actual change of either notifies
 * onCharacterChange. Purchases complete at once for a zero price, or else go through an IStore
 * with CharacterPurchaseArgs, whose success handler increments Obtained.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using Localization;

/// <summary>
/// Global stuff for LIVE characters only
/// </summary>
public class CharacterManager : MonoBehaviour {
	/// <summary>A delegate used for manager events that happen in Character change</summary>
	public delegate void CharacterSimpleEvent();

	/// <summary>The event that occurs when a character changes (mostly for ThemeManager.cs)</summary>
	public static CharacterSimpleEvent onCharacterChange = ThemeManager.CharacterChanged;
	
	/// <summary>
	/// Backing field for borrowed. -1 means no borrow; any other value is an allCharacters index
	/// that Selected and Current report in place of selected while it is set.
	/// </summary>
	private static int bor = -1;
	/// <summary>Temporary tracking of how many borrows are left</summary>
	public static int borrowsRemaining = -1;
	/// <summary>
	/// Index of the chosen character in allCharacters. -1 means it has not been read from
	/// PlayerPrefs yet; the Selected getter reads it lazily on first access and fires
	/// onCharacterChange at that moment.
	/// </summary>
	private static int selected = -1;

	/// <summary>
	/// Order here fixes each record's myIndex, which Init assigns by position, so moving entries
	/// changes indices held at run time and the integer read from the SelectedCharacter preference.
	/// Saved ownership and the SelectedChar preference are keyed instead by the first three
	/// characters of devName. Load, FindCharacter, Quick and the devIndex strings in
	/// EnemyLoaderLookups all use that prefix, and FindCharacter returns the first entry that has
	/// it, so a repeated prefix would hide later entries from it. Fields an entry leaves out keep
	/// the defaults declared on CharacterInfo, and enemyLoaderIndex picks a row of
	/// EnemyLoaderLookups by position.
	/// </summary>
	public static CharacterInfo[] allCharacters = {
		#region CategoryA,
		//These have 0 purchase odds, 0 unlock odds, and 0 borrow odds.
		new CharacterInfo { 
			//DEV_11_Coin_Box [022_CoinBox]
			devName = "022_Coinbox", visualName = "Banksy", resource = "022_Coinbox", 
			selectPriority = 0, uiScaler = .8f,
			category = CharacterCategory.CategoryA, 
			borrowOdds = 0f, unlockOdds = 0f, purchaseOdds = 0f, unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char022_CoinBox", purchasePrice = 2.99f
		},
		new CharacterInfo {
			//DEV_9_Big_Mama [037_BigMama]
			devName = "037_BigMama", visualName = "The Fat Lady", resource = "037_BigMama", 
			selectPriority = 1, uiScaler = .8f,
			category = CharacterCategory.CategoryA, 
			borrowOdds = 0f, unlockOdds = 0f, purchaseOdds = 0f, unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char037_BigMama", purchasePrice = 1.99f
		},
		new CharacterInfo {
			//DEV_12_Trophy_Gold [054_TrophyGold]
			devName = "054_TrophyGold", visualName = "King Bombo", resource = "054_TrophyGold",
			selectPriority = 2, uiScaler = .8f,
			category = CharacterCategory.CategoryA, 
			borrowOdds = 0f, unlockOdds = 0f, purchaseOdds = 0f, unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char054_TrophyGold", purchasePrice = 2.99f
		},
		new CharacterInfo {
			//DEV_13_Trophy_Silver [055_TrophySilver]
			devName = "055_TrophySilver", visualName = "Lady Perry", resource = "055_TrophySilver",
			selectPriority = 3,
			category = CharacterCategory.CategoryA, 
			borrowOdds = 0f, unlockOdds = 0f, purchaseOdds = 0f, unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char055_TrophySilver", purchasePrice = 1.99f
		},
		new CharacterInfo {
			//DEV_14_Trophy_Bronze [056_TrophyBronze]
			devName = "056_TrophyBronze", visualName = "LeBronze", resource = "056_TrophyBronze",
			selectPriority = 4,
			category = CharacterCategory.CategoryA, 
			borrowOdds = 0f, unlockOdds = 0f, purchaseOdds = 0f, unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char056_TrophyBronze", purchasePrice = 0.99f
		},
		#endregion
		#region Category01, Townies
		new CharacterInfo {
			//DEV_15_Sparky [001_Sparky]
			devName = "001_Sparky", visualName = "Sparky", resource = "001_Sparky",
			selectPriority = 0,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
		},
		new CharacterInfo {
			//DEV_16_Timmy [002_Timmy]
			devName = "002_Timmy", visualName = "Timmy", resource = "002_Timmy",
			selectPriority = 1,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char002_Timmy",
			enemyLoaderIndex = 1
		},
		new CharacterInfo {
			//DEV_17_Kathy [003_Kathy]
			devName = "003_Kathy", visualName = "Kathy", resource = "003_Kathy",
			selectPriority = 2,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char003_Kathy",
			enemyLoaderIndex = 2
		},
		new CharacterInfo { //(black-and-white)
			//DEV_22_Black_and_White [057_BettyBoom]
			devName = "057_BettyBoom", visualName = "Betty Boom", resource = "057_BettyBoom",
			selectPriority = 3,
			unlockOdds = 0.05f,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char057_BettyBoom",
			themeName = "BW"
		},
		new CharacterInfo {
			//DEV_25_Hipster [049_Hipster]
			devName = "049_Hipster", visualName = "Hipster", resource = "049_Hipster",
			selectPriority = 4, uiScaler = .9f,
			unlockOdds = 0.50f,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			themeName = "Hipster",
			productID = "Char049_Hipster", enemyLoaderIndex = 14
		},
		new CharacterInfo {
			//DEV_34_1920s_Costume [058_Bombshell]
			devName = "058_Bombshell", visualName = "Blonde Bombshell", resource = "058_Bombshell",
			selectPriority = 5,
			borrowOdds = 0f,
			unlockOdds = 0.05f,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char058_Bombshell",
			themeName = "1920s"
		},
		new CharacterInfo {
			//DEV_40_Commodore [029_Commodore]
			devName = "029_Commodore", visualName = "The Commodore", resource = "029_Commodore", uiScaler = .9f,
			selectPriority = 6,
			unlockOdds = .01f,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			enemyLoaderIndex = 3,
			playerSpeed = 55.0f, 
			productID = "Char029_Commodore", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_74_New_Pin_Up_Model_PIN_UP_MODEL [071_Rosie]
			devName = "071_Rosie", visualName = "Rosie", resource = "071_Rosie",
			selectPriority = 7,
			unlockOdds = .1f,
			category = CharacterCategory.Category01, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char071_Rosie", themeName = "PinUp"
		},
		new CharacterInfo {
			//Advanced Countdown [009_Chris]
			devName = "009_Chris", visualName = "Chris", resource = "009_Chris",
			selectPriority = 50,
			category = CharacterCategory.Category01, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		new CharacterInfo {
			//Advanced Countdown [010_Billy]
			devName = "010_Billy", visualName = "Billy", resource = "010_Billy",
			selectPriority = 51, uiScaler = .8f,
			category = CharacterCategory.Category01, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			themeName = "Night"
		},
		new CharacterInfo {
			//Advanced Countdown [011_Eric]
			devName = "011_Eric", visualName = "Eric", resource = "011_Eric",
			selectPriority = 52,
			category = CharacterCategory.Category01, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		new CharacterInfo {
			//Advanced Countdown [012_Tyler]
			devName = "012_Tyler", visualName = "Tyler", resource = "012_Tyler",
			selectPriority = 53,
			category = CharacterCategory.Category01, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		#endregion
		#region Category02, Baddies
		new CharacterInfo {
			//DEV_19_Crackles [004_Crackles]
			devName = "004_Crackles", visualName = "Crackle", resource = "004_Crackles",
			selectPriority = 0,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, purchaseOdds = 0f, aiSpeed = 55f,
			enemyLoaderIndex = 3,
			purchasePrice = 0f, 
			productID = "Char004_Crackle", themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_20_Bombo [005_Bombo]
			devName = "005_Bombo", visualName = "Bombo", resource = "005_Bombo",
			selectPriority = 1,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 3,
			productID = "Char005_Bombo", themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_21_Dudd [006_Dudd]
			devName = "006_Dudd", visualName = "Dudd", resource = "006_Dudd",
			selectPriority = 2,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char006_Dudd", themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_23_Terrance [007_Terrance]
			devName = "007_Terrance", visualName = "Dynamike", resource = "007_Terrance",
			selectPriority = 3,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char007_Terrance", enemyLoaderIndex = 3,themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_24_Blitzin [008_Blitzin]
			devName = "008_Blitzin", visualName = "Blitzin'", resource = "008_Blitzin",
			selectPriority = 5,
			unlockOdds = .10f,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char008_Blitzin", enemyLoaderIndex = 3,themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_41_Powder_Keg [023_PowderKeg]
			devName = "023_PowderKeg", visualName = "Bam Bam", resource = "023_PowderKeg",
			selectPriority = 7,
			unlockOdds = .10f,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 3,
			productID = "Char023_PowderKeg",themeName = "Enemy"
		},
		new CharacterInfo {
			//Advanced Countdown [024_TNTcrate]
			devName = "024_TNTcrate", visualName = "Boom Box", resource = "024_TNTcrate",
			selectPriority = 50,
			category = CharacterCategory.Category02, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 3,themeName = "Enemy"
		},
		new CharacterInfo {
			//DEV_42_Firework [025_Firework]
			devName = "025_Firework", visualName = "Katy P.", resource = "025_Firework",
			selectPriority = 4,
			unlockOdds = .01f,
			category = CharacterCategory.Category02, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 3,
			productID = "Char025_Firework",themeName = "Enemy"
		},
		#endregion
		#region Category03, Foodies
		new CharacterInfo {
			//DEV_30_Hotdog [030_Hotdog]
			devName = "030_Hotdog", visualName = "Oscar", resource = "030_Hotdog",
			selectPriority = 1, uiScaler = .8f,
			category = CharacterCategory.Category03,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 15,
			productID = "Char030_Hotdog"
		},
		new CharacterInfo {
			//Advanced countdown [031_HotdogNaked]
			devName = "031_HotdogNaked", visualName = "The Streaker", resource = "031_HotdogNaked",
			selectPriority = 50, uiScaler = .8f,
			category = CharacterCategory.Category03, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 7
		},
		new CharacterInfo {
			//DEV_31_Kale [032_Kale]
			devName = "032_Kale", visualName = "Kale", resource = "032_Kale",
			selectPriority = 3,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 6,
			themeName = "Hipster",
			productID = "Char032_Kale"
		},
		new CharacterInfo {
			//DEV_32_Ketchup [033_Ketchup]
			devName = "033_Ketchup", visualName = "Mr. Ketchup Bottle", resource = "033_Ketchup",
			selectPriority = 4, uiScaler = .8f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 6,
			productID = "Char033_Ketchup"
		},
		new CharacterInfo {
			//DEV_48_Mr_Bean [046_Greenbean]
			devName = "046_Greenbean", visualName = "Mr. Bean", resource = "046_Greenbean",
			selectPriority = 5, uiScaler = .8f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char046_Greenbean",
			enemyLoaderIndex = 6
		},
		new CharacterInfo {
			//DEV_26_Donut [014_Donut]
			devName = "014_Donut", visualName = "Sprinkles", resource = "014_Donut",
			selectPriority = 0,
			unlockOdds = .5f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, 
			productID = "Char014_Donut",
			aiSpeed = 55f, enemyLoaderIndex = 7
		},
		new CharacterInfo {
			//DEV_44_Soda_Pop [051_Soda]
			devName = "051_Soda", visualName = "Pop", resource = "051_Soda",
			selectPriority = 6, uiScaler = .8f,
			unlockOdds = .1f,
			category = CharacterCategory.Category03,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char051_Soda", enemyLoaderIndex = 12
		},
		new CharacterInfo {
			//DEV_37_Mr_Jimmy_Crack_Corn [064_Corn]
			devName = "064_Corn", visualName = "Jimmy Crack", resource = "064_Corn",
			selectPriority = 7, uiScaler = .8f,
			unlockOdds = .1f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char064_Corn", enemyLoaderIndex = 12
		},
		new CharacterInfo {
			//DEV_38_Big_Dill [068_Pickle]
			devName = "068_Pickle", visualName = "Big Dill", resource = "068_Pickle",
			selectPriority = 8, uiScaler = .8f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "068_Pickle", enemyLoaderIndex = 12
		},
		new CharacterInfo {
			//DEV_68_New_Puffy_model [069_Puffy]
			devName = "069_Puffy", visualName = "Puffy", resource = "069_Puffy",
			selectPriority = 9,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, 
			productID = "Char069_Puffy",
			aiSpeed = 55f, enemyLoaderIndex = 7
		},
		new CharacterInfo {
			//DEV_69_Slow_Cook_Puffy [070_BurntPuffy]
			devName = "070_BurntPuffy", visualName = "Crispy", resource = "070_BurntPuffy",
			selectPriority = 51,
			category = CharacterCategory.Category03, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 7,
			themeName = "Charred"
		},
		new CharacterInfo {
			//DEV_29_Gluten [052_Gluten]
			devName = "052_Gluten", visualName = "Gluten", resource = "052_Gluten",
			selectPriority = 52, uiScaler = .8f,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, 
			productID = "Char052_Gluten",
			aiSpeed = 55f, enemyLoaderIndex = 6
		},
		new CharacterInfo {
			//DEV_35_IceCream [053_IceCream]
			devName = "053_IceCream", visualName = "Jerry", resource = "053_IceCream",
			selectPriority = 11, uiScaler = .8f,
			unlockOdds = .5f,
			category = CharacterCategory.Category03, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char053_IceCream", enemyLoaderIndex = 12
		},
		#endregion
		#region Category04, Critters
		new CharacterInfo {
			//Advanced Countdown [026_Pugger]
			devName = "026_Pugger", visualName = "Pugger Mugger", resource = "026_Pugger",
			selectPriority = 50,
			category = CharacterCategory.Category04,
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			enemyLoaderIndex = 5,
			themeName = "Night"
		},
		new CharacterInfo {
			//DEV_27_Boston [027_Boston]
			devName = "027_Boston", visualName = "Boston Gentleman", resource = "027_Boston",
			selectPriority = 1,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char027_Boston",
			enemyLoaderIndex = 5
		},
		new CharacterInfo {
			//DEV_28_AlleyCat [028_AlleyCat]
			devName = "028_AlleyCat", visualName = "Alley Cat", resource = "028_AlleyCat",
			selectPriority = 2,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char028_AlleyCat", enemyLoaderIndex = 4,themeName = "Night"
		},
		new CharacterInfo {
			//DEV_49_Chicken [036_Chicken]
			devName = "036_Chicken", visualName = "Cluck", resource = "036_Chicken",
			selectPriority = 51,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char036_Chicken",
			enemyLoaderIndex = 8
		},
		new CharacterInfo {
			//DEV_50_Giraffe [038_Giraffe]
			devName = "038_Giraffe", visualName = "Stumpy", resource = "038_Giraffe",
			selectPriority = 4, uiScaler = .8f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char038_Giraffe", enemyLoaderIndex = 8
		},
		new CharacterInfo {
			//DEV_57_Black_Cat [039_BlackCat]
			devName = "039_BlackCat", visualName = "Mr. Whiskers", resource = "039_BlackCat",
			selectPriority = 5,
			unlockOdds = .5f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char039_BlackCat", enemyLoaderIndex = 4,themeName = "Night"
		},
		new CharacterInfo {
			//DEV_65_Unicorn [047_Unicorn]
			devName = "047_Unicorn", visualName = "Unicorn", resource = "047_Unicorn",
			selectPriority = 6,
			unlockOdds = .01f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char047_Unicorn",
			themeName = "Rainbow",
			enemyLoaderIndex = 13
		},
		new CharacterInfo {
			//DEV_71_Weenerdog [048_WeinerDog]
			devName = "048_WeinerDog", visualName = "Weiner", resource = "048_WeinerDog",
			selectPriority = 7,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char048_WeinerDog",
			enemyLoaderIndex = 5
		},
		new CharacterInfo {
			//DEV_54_Fat_Cat [061_Tomcat]
			devName = "061_Tomcat", visualName = "Peeping Tomcat", resource = "061_Tomcat",
			selectPriority = 52,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char061_Tomcat",
			enemyLoaderIndex = 4
		},
		new CharacterInfo {
			//DEV_58_Dog_Doc [067_Doc]
			devName = "067_Doc", visualName = "Doc", resource = "067_Doc",
			selectPriority = 9,
			unlockOdds = .5f,
			category = CharacterCategory.Category04,
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char067_Doc",
			enemyLoaderIndex = 8
		},
		#endregion
		#region Category05, Fidgets
		new CharacterInfo {
			//Advanced Countdown [013_TVset]
			devName = "013_TVset", visualName = "Boob Tube", resource = "013_TVset",
			selectPriority = 50,
			category = CharacterCategory.Category05, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f,
			themeName = "BW"
		},
		new CharacterInfo {
			//DEV_45_iPhone [034_iPhone]
			devName = "034_iPhone", visualName = "Steve", resource = "034_iPhone",
			selectPriority = 1, uiScaler = .8f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char034_iPhone", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_55_Fridge [035_Fridge]
			devName = "035_Fridge", visualName = "Fridge", resource = "035_Fridge",
			selectPriority = 53, uiScaler = .8f,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f, 
			productID = "Char035_Fridge",
			aiSpeed = 55f, enemyLoaderIndex = 12, themeName = "Frozen"
		},
		new CharacterInfo {
			//DEV_59_Rubiks_Cube [041_RubiksCube]
			devName = "041_RubiksCube", visualName = "Mr. Rubik", resource = "041_RubiksCube",
			selectPriority = 3,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char041_RubiksCube", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_60_Coin [059_Coin]
			devName = "059_Coin", visualName = "Cha-Ching", resource = "059_Coin",
			selectPriority = 4,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char059_Coin", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_33_AngryPixel [060_AngryPixel]
			devName = "060_AngryPixel", visualName = "Angry Pixel", resource = "060_AngryPixel",
			footstepSFX="Player_Footstep_Plop",
			rampagestepSFX = "Player_Footstep_Plop",
			selectPriority = 5,
			unlockOdds = .1f*2f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			productID = "Char060_AngryPixel",
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_46_Fidget [062_Fidget]
			devName = "062_Fidget", visualName = "Fidget", resource = "062_Fidget",
			selectPriority = 6,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char062_Fidget", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_66_LawnGnome [063_LawnGnome]
			devName = "063_LawnGnome", visualName = "Mr. Snickles", resource = "063_LawnGnome",
			selectPriority = 54,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f,
			productID = "Char063_LawnGnome",
			aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_39_COPPER [065_Copper]
			devName = "065_Copper", visualName = "Robert Cop", resource = "065_Copper",
			selectPriority = 8, uiScaler = .8f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f,
			productID = "Char065_Copper",
			aiSpeed = 55f, enemyLoaderIndex = 11
		},
		new CharacterInfo {
			//DEV_36_Firefighter [066_Firefighter]
			devName = "066_Firefighter", visualName = "Matchstick", resource = "066_Firefighter",
			selectPriority = 9,
			unlockOdds = .1f,
			category = CharacterCategory.Category05, 
			unlockState = 10,
			playerSpeed = 55.0f,
			productID = "Char066_Firefighter",
			aiSpeed = 55f, enemyLoaderIndex = 10,themeName = "Charred"
		},
		new CharacterInfo {
			//Advanced Countdown [072_Firefighter2]
			devName = "072_Firefighter2", visualName = "Fire Water", resource = "072_Firefighter2",
			selectPriority = 51,
			category = CharacterCategory.Category05, 
			unlockState = 9,
			playerSpeed = 55.0f,
			productID = "Char072_Firefighter2",
			aiSpeed = 55f, enemyLoaderIndex = 10
		},
		new CharacterInfo {
			//Advanced Countdown [073_RubiksCube]
			devName = "073_RubiksCube", visualName = "Dr. Rubik", resource = "073_RubiksCube",
			selectPriority = 52,
			category = CharacterCategory.Category05, 
			unlockState = 9,
			playerSpeed = 55.0f, productID = "Char073_RubiksCube", aiSpeed = 55f
		},
		new CharacterInfo {//[045_Facebook]
			devName = "045_Facebook", visualName = "Ike", resource = "045_Facebook",
			selectPriority = 10,
			category = CharacterCategory.Category05, 
			unlockState = 9,
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		#endregion
		#region Category06, BigBooms
		new CharacterInfo {
			//DEV_52_Charlie [042_Charlie]
			devName = "042_Charlie", visualName = "Charlie's Cheeseburgers", resource = "042_Charlie",
			selectPriority = 50,
			borrowOdds = 0f,
			unlockOdds = .05f,
			category = CharacterCategory.Category06, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char042_Charlie", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_10_Statue [043_StatueBooming]
			devName = "043_StatueBooming", visualName = "Lady Boom", resource = "043_StatueBooming",
			selectPriority = 1,
			unlockOdds = .5f,
			category = CharacterCategory.Category06, 
			unlockState = 10,
			playerSpeed = 55.0f,
			productID = "Char043_StatueBooming",
			aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_51_Captain_Boom [044_CaptainBoom]
			devName = "044_CaptainBoom", visualName = "Captain Boom", resource = "044_CaptainBoom",
			selectPriority = 2,
			rampageScale = 1f,
			unlockOdds = .01f,
			category = CharacterCategory.Category06, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char044_CaptainBoom",aiSpeed = 55f
			, enemyLoaderIndex = 11
		},
		new CharacterInfo {
			//DEV_64_Mustache [050_Mustache]
			devName = "050_Mustache", visualName = "Mustachio", resource = "050_Mustache",
			selectPriority = 3,
			category = CharacterCategory.Category06, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char050_Mustache", aiSpeed = 55f
		},
		#endregion
		#region Category07, Buddies
		new CharacterInfo {
			//DEV_1_CritterEscape [015_CritterEscape]
			devName = "015_CritterEscape", visualName = "Muck Critter", resource = "015_CritterEscape",
			selectPriority = 0,
			unlockOdds = 0.30f,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char015_CritterEscape", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_2_Scrub [040_Scrub]
			devName = "040_Scrub", visualName = "Scrub", resource = "040_Scrub",
			selectPriority = 1,
			unlockOdds = 0.05f,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char040_WonkyCat",
			themeName = "Space"
		},
		new CharacterInfo {
			//DEV_3_BanditGirl [019_BanditGirl]
			devName = "019_BanditGirl", visualName = "Bandit Girl", resource = "019_BanditGirl",
			selectPriority = 2,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f,
			productID = "Char019_BanditGirl", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_4_LittleBigFoot [017_LittleBigfoot]
			devName = "017_LittleBigfoot", visualName = "Little Bigfoot", resource = "017_LittleBigfoot",
			selectPriority = 3,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char017_LittleBigfoot",
		},
		new CharacterInfo {
			//DEV_5_JiggleWatt [016_JiggleWatt]
			devName = "016_JiggleWatt", visualName = "Jiggle Watt", resource = "016_JiggleWatt",
			footstepSFX="Player_Footstep_Plop",
			rampagestepSFX = "Player_Footstep_Plop",
			selectPriority = 50,
			borrowOdds = 0f,
			unlockOdds = 0.05f,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char016_JiggleWatt", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_7_DashGalactic [018_Dash]
			devName = "018_Dash", visualName = "Dash Galactic", resource = "018_Dash",
			selectPriority = 5,
			unlockOdds = 0.30f,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, productID = "Char018_Dash", aiSpeed = 55f
		},
		new CharacterInfo {
			//DEV_8_Halo [020_Halo]
			devName = "020_Halo", visualName = "Halo", resource = "020_Halo",
			selectPriority = 6,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			playerSpeed = 55.0f, aiSpeed = 55f,
			productID = "Char020_Halo",
			themeName = "White"
		},
		new CharacterInfo {
			//DEV_6_Knight [021_Knight]
			devName = "021_Knight", visualName = "Sir Knight", resource = "021_Knight",
			selectPriority = 7,
			category = CharacterCategory.CategoryB, 
			unlockState = 10,
			purchasePrice = 0f, purchaseOdds = 0f,
			productID = "Char021_Knight",
			playerSpeed = 55.0f, aiSpeed = 55f
		},
		#endregion
	};

	/// <summary>The index into EnemyLoaderLookups used by the selected character.</summary>
	public static int EnemyLoaderIndex = 0;

	/// <summary>
	/// One spawn table per enemyLoaderIndex value, addressed by position: the chosen character's
	/// enemyLoaderIndex is copied into EnemyLoaderIndex, which picks a row here. The 16 rows, 0 to
	/// 15, must keep their order and cover every enemyLoaderIndex set above, the largest being 15.
	/// Each row maps an AI type to candidate entries whose devIndex is a three-character devName
	/// prefix; entries that list chooseOdds set it, and the others keep that field's default. Init
	/// resolves every entry against the characters whose unlockState is at least 9, so a devIndex
	/// must name one of those.
	/// </summary>
	public static Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>[] EnemyLoaderLookups = new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>[]{
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"},new CharacterInfo.EnemyLoaderData{devIndex = "029", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "071", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "026", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "027", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "028", chooseOdds = .05f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "003"},new CharacterInfo.EnemyLoaderData{devIndex = "001", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "026", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "027", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "028", chooseOdds = .05f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "001", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "026", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "027", chooseOdds = .05f},new CharacterInfo.EnemyLoaderData{devIndex = "028", chooseOdds = .05f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "001"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "071"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "006" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "023"},new CharacterInfo.EnemyLoaderData{devIndex = "024"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "026"},new CharacterInfo.EnemyLoaderData{devIndex = "027"},new CharacterInfo.EnemyLoaderData{devIndex = "048"},new CharacterInfo.EnemyLoaderData{devIndex = "036", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "067", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "038", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "002", chooseOdds = .5f},new CharacterInfo.EnemyLoaderData{devIndex = "003", chooseOdds = .5f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "028"},new CharacterInfo.EnemyLoaderData{devIndex = "039"},new CharacterInfo.EnemyLoaderData{devIndex = "061", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "036", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "067", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "038", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "002", chooseOdds = .5f},new CharacterInfo.EnemyLoaderData{devIndex = "003", chooseOdds = .5f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "030"},new CharacterInfo.EnemyLoaderData{devIndex = "014"},new CharacterInfo.EnemyLoaderData{devIndex = "069"},new CharacterInfo.EnemyLoaderData{devIndex = "051"},new CharacterInfo.EnemyLoaderData{devIndex = "053"},new CharacterInfo.EnemyLoaderData{devIndex = "031", chooseOdds = .05f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "032"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "046"},new CharacterInfo.EnemyLoaderData{devIndex = "068"},new CharacterInfo.EnemyLoaderData{devIndex = "064"},new CharacterInfo.EnemyLoaderData{devIndex = "052"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "026"},new CharacterInfo.EnemyLoaderData{devIndex = "027"},new CharacterInfo.EnemyLoaderData{devIndex = "048"},new CharacterInfo.EnemyLoaderData{devIndex = "028"},new CharacterInfo.EnemyLoaderData{devIndex = "039"},new CharacterInfo.EnemyLoaderData{devIndex = "061", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "036", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "067"},new CharacterInfo.EnemyLoaderData{devIndex = "038"},new CharacterInfo.EnemyLoaderData{devIndex = "002", chooseOdds = .5f},new CharacterInfo.EnemyLoaderData{devIndex = "003", chooseOdds = .5f}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "072"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "066"},new CharacterInfo.EnemyLoaderData{devIndex = "070"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "026"},new CharacterInfo.EnemyLoaderData{devIndex = "028"},new CharacterInfo.EnemyLoaderData{devIndex = "066", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "030"},new CharacterInfo.EnemyLoaderData{devIndex = "014"},new CharacterInfo.EnemyLoaderData{devIndex = "033"},new CharacterInfo.EnemyLoaderData{devIndex = "051"},new CharacterInfo.EnemyLoaderData{devIndex = "053"},new CharacterInfo.EnemyLoaderData{devIndex = "068"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"},new CharacterInfo.EnemyLoaderData{devIndex = "069"},new CharacterInfo.EnemyLoaderData{devIndex = "014"},new CharacterInfo.EnemyLoaderData{devIndex = "053"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "032"},new CharacterInfo.EnemyLoaderData{devIndex = "052"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
		new Dictionary<AIManager.AIType, List<CharacterInfo.EnemyLoaderData>>{{AIManager.AIType.Pedestrian, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "032"},new CharacterInfo.EnemyLoaderData{devIndex = "002"},new CharacterInfo.EnemyLoaderData{devIndex = "046"},new CharacterInfo.EnemyLoaderData{devIndex = "068"},new CharacterInfo.EnemyLoaderData{devIndex = "064"},new CharacterInfo.EnemyLoaderData{devIndex = "052"},new CharacterInfo.EnemyLoaderData{devIndex = "031", chooseOdds = .1f},new CharacterInfo.EnemyLoaderData{devIndex = "003"}}},{AIManager.AIType.Soldier, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "004" }}},{AIManager.AIType.Kamikaze, new List<CharacterInfo.EnemyLoaderData>{new CharacterInfo.EnemyLoaderData{devIndex = "005"},new CharacterInfo.EnemyLoaderData{devIndex = "007"}}},{AIManager.AIType.Jumper, new List<CharacterInfo.EnemyLoaderData> {new CharacterInfo.EnemyLoaderData { devIndex = "025" }}}},
	};

	#region Quick Reference
	/// <summary>Cached lookups of characters that are referenced often</summary>
	public class Quick {
		private static CharacterInfo coin;
		/// <summary>
		/// Resolves prefix 059 through FindCharacter on first read and keeps the record. If the
		/// lookup returns null nothing is cached, so every later read searches again and reports
		/// the failure again.
		/// </summary>
		public static CharacterInfo Coin {
			get {
				if (coin == null)
					coin = CharacterManager.FindCharacter("059");

				return coin;
			}
		}
	}
	#endregion

	/// <summary>A simple thing to bundle up arguments to make it easy to prepare for a character, the rest is up to ICharacterPurchase</summary>
	public class CharacterPurchaseArgs : IStorePurchaseArgs {

		/// <summary>The character info to make sure it is unlocked</summary>
		public CharacterInfo ci;

		/// <summary>Constructor for this call - Purchases a character, on success calls the onSuccess, fail calls the onFailure</summary>
		/// <param name="ci">The character to wrap it all around</param>
		public CharacterPurchaseArgs(CharacterInfo ci, Action onSuccess, Action onFailure) :
			base(ci.productID.ToLower(), onSuccess, onFailure) {
			// The base constructor receives the lowercased productID. Whatever onSuccess it stored
			// is then replaced by PurchaseSuccess, and the caller's callback is appended after it,
			// so the bookkeeping on ci runs before the caller is notified. Appending a null Action
			// leaves the delegate unchanged, so onSuccess may be omitted. onFailure stays as the
			// base set it.
			this.onSuccess = PurchaseSuccess;
			
			this.onSuccess += onSuccess;
			// ci is kept so PurchaseSuccess updates the exact record passed in. The callbacks only
			// run after construction, so assigning ci last is enough.
			this.ci = ci;
		}



		/// <summary>As a success consider it obtained, run rating checks as well</summary>
		private void PurchaseSuccess() {
			// The store may complete a purchase before the manager was initialized
			if (!hasInit) {
				Init();
			}
			
			// Obtained is a count, not a flag: a repeat success raises it past 1, and the
			// ownership checks in this class test Obtained > 0 or Obtained == 0.
			ci.Obtained++;

			// This is a purchase event
			RatingController.PurchaseRule.CheckValue++;

			// This is a unique character
			RatingController.CharacterRule.CheckValue++;

		}
	}

	#region INIT
	/// <summary>
	/// Set to true only at the end of Init and never cleared, so the first-call blocks in Init run
	/// once per run. This also lets PurchaseCharacter, RestoreCharacterPurchase and PurchaseSuccess
	/// call Init lazily.
	/// </summary>
	public static bool hasInit {
		get;
		private set;
	}
	/// <summary>Initializes this manager, loads saved character data, sets indices and sets up enemy loader lookups</summary>
	public static void Init() {
		// The guard keeps repeated calls from reloading PlayerPrefs over in-memory ownership; only
		// the enemy-loader rebuild below repeats.
		if (!hasInit) {
			// An empty argument makes Load fall back to the CharacterDataV1 preference, or to its
			// default string when that key is absent, so saved ownership is applied to the records
			// on the first call.
			Load(string.Empty);
			
			// myIndex mirrors the array position. The Current setter and the localized display
			// name in CharacterInfo both read it, so they depend on this loop having run.
			for (int i = 0; i < allCharacters.Length; ++i) {
				allCharacters[i].myIndex = i;
			}
		}

		// Unlike the guarded blocks, this rebuild runs on every Init call, so repeated calls
		// re-initialize every enemy loader entry against the current unlockState values.
		List<CharacterInfo> trimList = new List<CharacterInfo>();
		for (int i = 0; i < allCharacters.Length; ++i) {
			// allCharacters uses only the states 9 and 10, so this filter keeps every character. A
			// record with a lower unlockState would be left out of enemy loader resolution.
			if (allCharacters[i].unlockState >= 9)
				trimList.Add(allCharacters[i]);
		}
		// The same array is handed to every EnemyLoaderData.Init, so all entries resolve against
		// one snapshot of eligible records.
		CharacterInfo[] trimmedList = trimList.ToArray();

		// Only these four AI types are walked, so a row keyed by any other AIType would keep its
		// entries uninitialized. A missing key is skipped rather than indexed, so a row may leave
		// out a type.
		for (int i = 0; i < EnemyLoaderLookups.Length; ++i) {
			if (EnemyLoaderLookups[i].ContainsKey(AIManager.AIType.Pedestrian)) {
				foreach (CharacterInfo.EnemyLoaderData eld in EnemyLoaderLookups[i][AIManager.AIType.Pedestrian]) {
					// Each entry receives the whole trimmed list, not just the characters of one
					// category.
					eld.Init(trimmedList);
				}
			}
			if (EnemyLoaderLookups[i].ContainsKey(AIManager.AIType.Soldier)) {
				foreach (CharacterInfo.EnemyLoaderData eld in EnemyLoaderLookups[i][AIManager.AIType.Soldier]) {
					eld.Init(trimmedList);
				}
			}
			if (EnemyLoaderLookups[i].ContainsKey(AIManager.AIType.Kamikaze)) {
				foreach (CharacterInfo.EnemyLoaderData eld in EnemyLoaderLookups[i][AIManager.AIType.Kamikaze]) {
					eld.Init(trimmedList);
				}
			}
			if (EnemyLoaderLookups[i].ContainsKey(AIManager.AIType.Jumper)) {
				foreach (CharacterInfo.EnemyLoaderData eld in EnemyLoaderLookups[i][AIManager.AIType.Jumper]) {
					eld.Init(trimmedList);
				}
			}
		}

		// Runs only on the first call, after the loader entries are prepared, because hasInit
		// flips only at the end of this method. The unlock and event managers therefore start
		// after ownership and myIndex are in place.
		if (!hasInit) {
			CharacterUnlockManager.Init();
			CharacterEventManager.Init();

			// Registered only on the first call, so each manifest update reaches OnManifestUpdated
			// once rather than once per Init.
			Manifest.SubManifestChanges(OnManifestUpdated);
		}

		// Set last so that both !hasInit blocks above see false on the first call.
		hasInit = true;
	}
	#endregion

	/// <summary>
	/// Within this class, written only by OnManifestUpdated. It stays false until a manifest
	/// carrying LiveAppVersion arrives and parses.
	/// </summary>
	public static bool UnlockAllPurchases = false;
	/// <summary>
	/// Compares the running build's version with the manifest's LiveAppVersion as floats. For
	/// example, app 1.5 against live 1.4 gives true, and 1.4 against 1.4 gives false. Invariant
	/// culture keeps '.' as the decimal separator whatever the device locale. A manifest without
	/// the key leaves the flag untouched.
	/// </summary>
	private static void OnManifestUpdated(System.Collections.IDictionary data) {
		if (data.Contains("LiveAppVersion")) {
			try {
				float curVer = float.Parse(Application.version, System.Globalization.CultureInfo.InvariantCulture);
				float liveVer = float.Parse(data["LiveAppVersion"].ToString(), System.Globalization.CultureInfo.InvariantCulture);

				// Strictly greater, so an equal or older running version sets false.
				UnlockAllPurchases = (curVer > liveVer);
			}
			catch (Exception e) {
				// A value that is not a plain float, such as 1.2.3, makes Parse throw. Only the
				// message is reported, and UnlockAllPurchases keeps its previous value.
				DC.Error(e.Message);
			}
		}
	}

	#region Simple Save/Load
	/// <summary>Saves the character info in simple method;<para />ex: characterID>o:1; + characterID>o:0; + characterID>o:0;</summary>
	public static void Save() {
		// Builds one string with a segment per non-null record, each being the
		// SerializeToSave(true) output followed by ';'. Load reads the same layout back by
		// splitting on ';' and then on '>', the same prefix>payload form that Reset assembles by
		// hand.
		string data = string.Empty;
		for (int i = 0; i < allCharacters.Length; ++i) {
			if (allCharacters[i] != null) {
				data += allCharacters[i].SerializeToSave(true) + ";";
			}
		}
		// CharacterDataV1 is the same key Load reads, so the two must stay in step.
		PlayerPrefs.SetString("CharacterDataV1", data);
		DC.Log("Character Data saved: " + data);

		//THIS SHOULD BE WHERE THIS LIVES, since if you quit the game quick, it won't save
		SaveData.Save();
	}
	/// <summary>
	/// Rewrites ownership for every character. The string starts with 001 owned once and adds an
	/// o:0 segment for each other prefix, for example 001&gt;o:1;002&gt;o:0;003&gt;o:0;... Load
	/// only touches characters named in the string, so listing all of them is what gives every
	/// record a segment. Load then Save commits the result to PlayerPrefs.
	/// </summary>
	public static void Reset() {
		//UNLOCK 001
		string data = "001>o:1;";
		for (int i = 0; i < allCharacters.Length; ++i) {
			// Substring(0, 3) is the same prefix Load matches on. Skipping 001 keeps its o:1
			// segment as the only entry for it.
			if (allCharacters[i].devName.Substring(0, 3) != "001") {
				data += allCharacters[i].devName.Substring(0, 3) + ">o:0;";
			}
		}
		CharacterManager.Load(data);
		CharacterManager.Save();
	}

	/// <summary>ONLY USED FOR THAT CHARACTER GRID</summary>
	public static void RelockCharacter(int index) {
		// Feeds Load a single segment for this character's prefix, so only its record is
		// deserialized with o:0 and all the others keep their in-memory state. Save then writes
		// the whole table. index is an allCharacters position.
		CharacterManager.Load(allCharacters[index].devName.Substring(0, 3) + ">o:0;");
		CharacterManager.Save();
	}


	/// <summary>
	/// Each ';'-separated segment is split on '&gt;' into a three-character prefix and a payload
	/// that is handed to DeserializeData. Records with no matching segment keep their current
	/// values, so a partial string updates only the characters it names.
	/// </summary>
	private static void Load(string data = "") {
		if (string.IsNullOrEmpty(data)) {//If data is null or empty, lets go for PlayerPref data if any
			data = PlayerPrefs.GetString("CharacterDataV1", "001>o:1;");	//By default, Sparky is unlocked
		}
		DC.Log("Character data loaded: " + data);


		// A List copy is needed because matched records are removed from it. Once a record
		// consumes a segment it is gone, so each record takes at most one segment per call. A
		// later segment with an already-used prefix moves on to the next record with that prefix,
		// or is dropped. allCharacters itself is never shortened.
		List<CharacterInfo> charlist = new List<CharacterInfo>(allCharacters);
		string[] sss = data.Split(new char[] { ';' });
		for (int i = 0; i < sss.Length; ++i) {
			// The empty segment after the final ';' yields ss[0] == "", which matches no
			// three-character prefix, so ss[1] is never read for it.
			string[] ss = sss[i].Split(new char[] { '>' });
			for (int c = 0; c < charlist.Count; ++c) {
				if (charlist[c] != null && charlist[c].devName.Substring(0, 3) == ss[0]) {
					// ss[1] is the text between the first and second '>'. A payload containing a
					// further '>' is split again, and only ss[1] is passed on.
					charlist[c].DeserializeData(ss[1]);
					charlist.RemoveAt(c);
					// break moves on to the next segment as soon as one record has taken this one.
					break;
				}
			}
		}
	}
	#endregion


	/// <summary>Main way of obtaining a character (FYI, success calls on this class is used to update ratings the purchase type)</summary>
	/// <param name="ci">Characterinfo for character</param>
	/// <param name="onSuccess">Optional success callback, called right away for free characters</param>
	/// <param name="onFailure">Only used on real stores</param>
	public static void PurchaseCharacter(CharacterInfo ci, Action onSuccess = null, Action onFailure = null) {
		// Runs Init first so saved ownership and myIndex are loaded before Obtained changes.
		if (!hasInit) {
			Init();
		}

		//Free purchase!
		if (ci.purchasePrice == 0f) {
			// A price of exactly 0 completes at once without the store: Obtained rises, onSuccess
			// runs if given, and onFailure is never called on this path. The rating counters
			// bumped in PurchaseSuccess are not touched here.
			ci.Obtained++;

			if (null != onSuccess)
				onSuccess();

			// Returning here keeps free characters from ever reaching the store.
			return;
		}

		// The store is looked up per purchase. If the lookup returns null, the request is dropped
		// and neither callback fires. A found store receives CharacterPurchaseArgs, whose success
		// path increments Obtained before the caller's onSuccess runs.
		IStore store = PM.Get<IStore>();
		DC.Log("Store Found " + store);
		if (store != null) {
			store.BeginPurchase(new CharacterPurchaseArgs(ci, onSuccess, onFailure));
		}
	}

	
	/// <summary>Use to restore previous purchase</summary>
	public static void RestoreCharacterPurchase(CharacterInfo ci) {
		if (!hasInit) {
			// Same lazy Init as PurchaseCharacter, so a restore before Init still lands on loaded
			// data.
			Init ();
		}

		//PURCHASE ONLY ONE SINCE YOU KNOW IF YOU DID BEFORE
		if (ci.Obtained == 0)
			ci.Obtained++;
	}


	/// <summary>
	/// Gets localized category name.
	/// </summary>
	/// <returns>The localized category name.</returns>
	/// <param name="category">Category.</param>
	public static string GetLocalizedCategoryName(CharacterCategory category) {
		// Substring(8) drops the eight letters of "Category" from the enum name, so Category01
		// builds the key Category_01_Name and CategoryA builds Category_A_Name. An enum member
		// must keep that prefix and be longer than eight characters, or the key changes shape or
		// Substring throws.
		return Localization.Manager.Get("Category_" + ((category).ToString()).Substring(8) + "_Name");
	}

	/// <summary>
	/// Gives an internal label to each of the eight CharacterCategory values, separate from the
	/// localized names that GetLocalizedCategoryName returns. The indexer throws for a key that is
	/// missing, so a new enum member needs an entry here.
	/// </summary>
	public static Dictionary<CharacterCategory, string> CategoryDevName = new Dictionary<CharacterCategory, string> {
		{CharacterCategory.Category01, "Townies"},
		{CharacterCategory.Category02, "Baddies"},
		{CharacterCategory.Category03, "Foodies"},
		{CharacterCategory.Category04, "Critters"},
		{CharacterCategory.Category05, "Fidgets"},
		{CharacterCategory.Category06, "BigBooms"},
		{CharacterCategory.CategoryA, "Specials"},
		{CharacterCategory.CategoryB, "Buddies"}
	};



	/// <summary>
	/// Outputs the characters of a category, sorted by select priority
	/// </summary>
	/// <returns>The characters.</returns>
	/// <param name="category">Category.</param>
	public static List<CharacterInfo> GetCharacters(CharacterCategory category, int unlockLevel = 9) {
		// Filters by category and by unlockState at or above unlockLevel. The default 9 admits
		// both states used in allCharacters, while 10 leaves out records set to 9. Example for
		// Category01 with the default: priorities 0 to 7 come first, then 50 to 53; with 10, only
		// the 0 to 7 group is returned.
		List<CharacterInfo> cl = new List<CharacterInfo>();
		for (int i = 0; i < allCharacters.Length; ++i) {
			// Null slots are skipped, as in Save and Load.
			if (allCharacters[i] != null &&
				allCharacters[i].category == category && allCharacters[i].unlockState >= unlockLevel) {
				cl.Add(allCharacters[i]);
			}
		}
		// List.Sort is not stable, so records given equal selectPriority may come back in either
		// order.
		cl.Sort((CharacterInfo a, CharacterInfo b) => {
			return a.selectPriority.CompareTo(b.selectPriority);
		});
		// A new list is built per call, so callers may sort or trim it without touching
		// allCharacters.
		return cl;
	}

	/// <summary>Finds a character by the first three characters of its dev name</summary>
	public static CharacterInfo FindCharacter(string id) {
		// Compares id with the first three characters of each devName and returns the first match,
		// so an id must be exactly three characters, such as "059". With no match it reports an
		// error and returns null, and callers such as Quick.Coin receive that null.
		for (int i = 0; i < allCharacters.Length; ++i) {
			if (id == allCharacters[i].devName.Substring(0, 3)) {
				return allCharacters[i];
			}
		}
		DC.Error("Unable to find character " + id, DC.Person.All, "Characters");
		return null;
	}




	/// <summary>
	/// The getter reports the borrowed index when one is set and the chosen index otherwise. The
	/// setter changes the chosen character, persists its prefix and ends any borrow of a different
	/// character.
	/// </summary>
	public static int Selected {
		get {
			// -1 marks the first read; later reads skip straight to the borrow check.
			if (selected == -1) {
				// There are three cases. If SelectedChar is present, the stored prefix is read. If
				// neither key is present, this branch is also taken and falls back to 001. If only
				// SelectedCharacter is present, a stored array index is read instead. The setter
				// always writes SelectedChar, so after any selection this branch is taken.
				if (PlayerPrefs.HasKey("SelectedChar") || !PlayerPrefs.HasKey("SelectedCharacter")) {
					string charId = PlayerPrefs.GetString("SelectedChar", "001");
					for (int i = 0; i < allCharacters.Length; i++) {
						if (charId == allCharacters[i].devName.Substring(0, 3)) {
							// Only the first record with the stored prefix is chosen, in the same
							// way as FindCharacter.
							selected = i;
							break;
						}
					}
				} else {
					// The stored integer is taken directly as an allCharacters position, so it
					// matches the intended character only while the array order is unchanged.
					selected = PlayerPrefs.GetInt("SelectedCharacter", 0);
				}

				// EnemyLoaderIndex follows the chosen character, never a borrowed one, here and in
				// the setter.
				EnemyLoaderIndex = allCharacters[selected].enemyLoaderIndex;

				// Listeners hear about the restored selection on this first read, before any
				// explicit set.
				if (onCharacterChange != null)
					onCharacterChange();
			}

			// Checked after the lazy load, so the first read still restores selected and notifies
			// listeners even while a borrow is set.
			if (borrowed != -1)
				return borrowed;

			return selected;
		}

		set {
			// Only a real change of the chosen index runs the full path: the three-character
			// prefix is saved under SelectedChar, SaveData is flushed, EnemyLoaderIndex is
			// refreshed and listeners are notified. Setting the same index falls through to the
			// else branch below.
			if (selected != value) {
				selected = value;

				PlayerPrefs.SetString("SelectedChar", allCharacters[selected].devName.Substring(0, 3));
				// SaveData.Save runs on every change of the chosen index, just as Save calls it
				// after writing ownership.
				SaveData.Save();

				EnemyLoaderIndex = allCharacters[selected].enemyLoaderIndex;

				if (onCharacterChange != null)
					onCharacterChange();

				//if you change out of a borrow, lets swap back AND remove borrows remaining
				if (selected != borrowed) {
					// Ends a borrow of a different character. The borrowed setter notifies
					// listeners again when its value changes, so a change that also ends a borrow
					// notifies twice. Selecting the borrowed index itself keeps the borrow and its
					// remaining count.
					borrowed = -1;
					borrowsRemaining = -1;
				}

				// A dead local player is switched at once. Selected is read back through the
				// getter, which here equals the new selection or a still-active borrow of that
				// same index.
				if (Player.Local != null && Player.Local.props.isDead) {
					Player.Local.SelectedCharacter = Selected;
				}
			} else if (borrowed != -1 && selected != borrowed) {//if weren't switching to a normal character, and we're using a borrow, lets swap back
				// Reached when value equals the current selection while a borrow of another
				// character is active. For example, with selected 5 and borrowed 12, setting
				// Selected = 5 clears the borrow and its count, so Selected reads 5 again. Setting
				// the same index with no borrow active does nothing.
				borrowed = -1;
				borrowsRemaining = -1;
				EnemyLoaderIndex = allCharacters[selected].enemyLoaderIndex;

				if (onCharacterChange != null)
					onCharacterChange();

				if (Player.Local != null && Player.Local.props.isDead) {
					Player.Local.SelectedCharacter = Selected;
				}
			}
		}
	}

	/// <summary>
	/// The getter returns the borrowed record while a borrow is set. The setter goes through
	/// Selected using myIndex, which only Init assigns.
	/// </summary>
	public static CharacterInfo Current {
		get { return allCharacters[Selected]; }
		set { Selected = value.myIndex; }
	}

	#region CHARACTER_PURCHASING
	//Probably could use global random, but this is more special, give it a move from players, this fights for consistancy of random
	public static CharacterInfo ObtainNewCharacter(float dupeMods = 1f) {
		// Makes a weighted draw over characters with unlockState of at least 10. The first pass
		// sums their weights into max, a single value is drawn from Generator, and the second pass
		// adds up the same weights in the same order until the sum reaches that value. Both loops
		// must therefore keep identical filters and weight formulas.
		float max = 0f;
		for (int i = 0; i < allCharacters.Length; ++i) {
			if (allCharacters[i] != null && allCharacters[i].unlockState >= 10) {
				// Each weight is unlockOdds, scaled by dupeMods when Obtained > 0. The default 1
				// leaves the odds unchanged, values below 1 make repeats rarer, and values above 1
				// make them more frequent.
				max += allCharacters[i].unlockOdds * ((allCharacters[i].Obtained > 0) ? dupeMods : 1f);
			}
		}
		float rand = Generator.Range(0f, max);
		float add = 0f;
		for (int i = 0; i < allCharacters.Length; ++i) {
			if (allCharacters[i] != null && allCharacters[i].unlockState >= 10) {
				add += allCharacters[i].unlockOdds * ((allCharacters[i].Obtained > 0) ? dupeMods : 1f);
				// Example: unlockOdds 0.5 for an owned character and 0.1 for an unowned one, with
				// dupeMods 0.5, give weights 0.25 and 0.1 and max 0.35. If rand is 0.3, the first
				// sum of 0.25 falls short, so the second character is returned when add becomes
				// 0.35.
				if(add >= rand) {
					DC.Log("Obtained character [" + allCharacters[i].devName + ":" + allCharacters[i].visualName + "]!", DC.Person.All, "Characters");
					return allCharacters[i];
				}
			}
		}
		// Reached only if no running sum reaches rand, for instance when no character has
		// unlockState of at least 10. Callers then get null.
		return null;
	}

	/// <summary>
	/// Index of a temporarily used character, or -1. The Selected setter resets it together with
	/// borrowsRemaining, but assigning it here leaves borrowsRemaining and EnemyLoaderIndex
	/// unchanged.
	/// </summary>
	public static int borrowed {
		get {
			return bor;
		}
		set {
			// Listeners fire only on an actual change, so assigning the current value, including
			// -1 when no borrow exists, notifies no one.
			if (bor != value) {
				bor = value;

				if (onCharacterChange != null) {
					onCharacterChange();
				}
			}
		}
	}
	#endregion
}
