/*
 * Static wrappers over PlayerPrefs for coins, stats, settings and tutorial progress. Each setter
 * writes its key and then calls PlayerPrefs.Save. The static constructor applies the current
 * quality the first time the class is touched during play.
 */
using UnityEngine;

public class SaveData : MonoBehaviour 
{
	static SaveData()
	{
		if(Application.isPlaying)Rampage_Quality.SetQuality(Rampage_Quality.CurrentQuality);
	}

	public static void Save()
	{
		PlayerPrefs.Save();
	}

	public static int Coins
	{
		get
		{
			return PlayerPrefs.GetInt("Coins", 0);
		}
		set
		{
			PlayerPrefs.SetInt("Coins", value);
			DC.Log("Coins set to: " + value, DC.Person.All, "SaveData");
			Save();
		}
	}

	public static class Statistics
	{
		public static int Deaths
		{
			get
			{
				return PlayerPrefs.GetInt("Stats_Death", 0);
			}
			set
			{
				PlayerPrefs.SetInt("Stats_Death", value);
				Save();
			}
		}
	}

	public static int HighScore
	{
		get
		{
			return PlayerPrefs.GetInt("HighScore", 0);
		}
		set
		{
			PlayerPrefs.SetInt("HighScore", value);
			Save();
			// Every write, lower or higher, is also sent to the global leaderboard.
			LeaderBoards.Global.Set(value);
		}
	}
	public static int RampagesUsed
	{
		get
		{
			return PlayerPrefs.GetInt("RampagesUsed", 0);
		}
		set
		{
			PlayerPrefs.SetInt("RampagesUsed", value);
			Save();
		}
	}

	public static int ControlScheme
	{
		get
		{
			return PlayerPrefs.GetInt("ControlScheme", (int)SixAxisProcessing.ControlSchemes.Rolling);
		}
		set
		{
			PlayerPrefs.SetInt("ControlScheme", value);
			Save();
		}
	}
	/// <summary>
	/// The getter returns Restrictive whatever the setter stored.
	/// </summary>
	public static int HealthSceme
	{
		get
		{
			return (int)Health_REF.HealthModes.Restrictive;
		}
		set
		{
			PlayerPrefs.SetInt("HealthScheme", value);
			Save();
		}
	}
	/// <summary>
	/// Booleans are stored inverted, with 0 meaning true. AllowShadows and AllowCameraShake default
	/// to true (default 0), while AllowVibration and DoReminders default to false (default 1).
	/// </summary>
	public static bool AllowShadows
	{
		get
		{
			return PlayerPrefs.GetInt("AllowShadows", 0) == 0;
		}
		set
		{
			PlayerPrefs.SetInt("AllowShadows", value == true ? 0:1);
			Save();
		}
	}

	public static bool AllowVibration
	{
		get
		{
			return PlayerPrefs.GetInt("AllowVibration", 1) == 0;
		}
		set
		{
			PlayerPrefs.SetInt("AllowVibration", value == true ? 0:1);
			Save();
		}
	}

	public static bool AllowCameraShake
	{
		get
		{
			return PlayerPrefs.GetInt("AllowCameraShake", 0) == 0;
		}
		set
		{
			PlayerPrefs.SetInt("AllowCameraShake", value == true ? 0:1);
			Save();
		}
	}

	public static int QualityLevel
	{
		get
		{
			return PlayerPrefs.GetInt("QualityLevel", (int)(Rampage_Quality.DefaultQuality()));
		}
		set
		{
			PlayerPrefs.SetInt("QualityLevel", value);
			Save();
		}
	}

    /// <summary>
    /// Reading returns only the music flag, but writing sets both music and sound effects.
    /// </summary>
    public static bool MuteAudio
	{
		get { return AudioManager.MuteMusic; }
		set { AudioManager.MuteMusic = value; AudioManager.MuteSFX = value; Save(); }
	}

	public static bool DoReminders
	{
		get
		{
			return PlayerPrefs.GetInt("DoReminders", 1) == 0;
		}
		set
		{
			PlayerPrefs.SetInt("DoReminders", value == true ? 0:1);
			Save();
		}
	}
	
	public static int TutorialLevel
	{
		get
		{
			return PlayerPrefs.GetInt("Tutorial", 0);
		}
		set
		{
			PlayerPrefs.SetInt("Tutorial", value);
			Save();
		}
	}

	/// <summary>
	/// Returns "{}" when the key was never written.
	/// </summary>
	public static string Manifest
	{
		get
		{
			return PlayerPrefs.GetString("Manifest", "{}");
		}
		set
		{
			PlayerPrefs.SetString("Manifest", value);
			Save();
		}
	}
}
