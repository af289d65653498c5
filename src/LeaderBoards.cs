/*
 * Client of the studio's leaderboard web service (https://api.example/api/Leaderboards/). The
 * player is known by API.ID, made on this device on first use and kept in PlayerPrefs; Authenticate
 * tells the service which social account (Facebook or Google Play) it belongs to, and a reply "ID"
 * takes over an ID the service already had for that account. Every reply is a JSON object:
 * "data" is the list of entries {ID, Name, SIM, Rank, Score, SID, Type}; the tournament reply
 * also has "Exp" (when it ends, UTC) and "Name" (this player's name there), and "Last" {Rank, Exp} once
 * a tournament this player played has ended: Tournament settles that place once, through
 * LeaderboardRewardScreen.RankSet with the new tournament's end. Replies are kept until
 * Clear or a new score; a failed request answers with an empty "data" list.
 *   POST Authenticate.php  ID, Name, SID, Type        -> {ID}
 *   GET  Global.php?ID=                              POST Global.php ID, Score
 *   POST Friends.php  ID, Friends (comma-separated Facebook ids)
 *   GET  Tournament.php?ID=                          POST Tournament.php ID, Score
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class LeaderBoards
{
	private const string Host = "https://api.example/api/Leaderboards/";

	public enum SID_SurType { Facebook, GooglePlay }

	public static class API
	{
		public static string ID
		{
			get
			{
				string id = PlayerPrefs.GetString("LB_ID", string.Empty);
				if (string.IsNullOrEmpty(id))
				{
					id = Guid.NewGuid().ToString("N");
					PlayerPrefs.SetString("LB_ID", id);
					PlayerPrefs.Save();
				}
				return id;
			}
		}

		public static void Authenticate(Action<IDictionary> onDone)
		{
			WWWForm form = Form();
			foreach (ISocial s in PM.GetAll<ISocial>())
			{
				if (s == null || !s.LoggedIn || string.IsNullOrEmpty(s.UserID))
					continue;
				form.AddField("Name", s.UserName ?? string.Empty);
				form.AddField("SID", s.UserID);
				form.AddField("Type", (int)(s is Facebook_Ramp ? SID_SurType.Facebook : SID_SurType.GooglePlay));
				break;
			}
			Send("Authenticate.php", form, d =>
			{
				if (d != null && d.Contains("ID") && d["ID"] != null && !string.IsNullOrEmpty(d["ID"].ToString()))
				{
					PlayerPrefs.SetString("LB_ID", d["ID"].ToString());
					PlayerPrefs.Save();
				}
				if (onDone != null)
					onDone(d);
			});
		}
	}

	public static class Global
	{
		private static IDictionary cache;

		public static void Get(Action<IDictionary> onDone)
		{
			if (cache != null)
				onDone(cache);
			else
				Send("Global.php?ID=" + WWW.EscapeURL(API.ID), null, d => { cache = d; onDone(d); });
		}

		// Keeps the best score on this device and submits it.
		public static void Set(int score)
		{
			int best = Mathf.Max(score, PlayerPrefs.GetInt("LB_Best", 0));
			PlayerPrefs.SetInt("LB_Best", best);
			cache = null;
			WWWForm form = Form();
			form.AddField("Score", best);
			Send("Global.php", form, null);
		}

		public static void Clear()
		{
			cache = null;
		}
	}

	public static class Friends
	{
		private static IDictionary cache;

		public static void Get(Action<IDictionary> onDone, string[] fbIds)
		{
			if (cache != null)
			{
				onDone(cache);
				return;
			}
			WWWForm form = Form();
			form.AddField("Friends", fbIds == null ? string.Empty : string.Join(",", fbIds));
			Send("Friends.php", form, d => { cache = d; onDone(d); });
		}

		public static void Clear()
		{
			cache = null;
		}
	}

	public static class Tournament
	{
		private static IDictionary cache;

		public static string FriendlyName { get; private set; }

		// A Get asked while a score is on its way waits for the board that comes back with it.
		private static List<Action<IDictionary>> waiting;

		public static void Get(Action<IDictionary> onDone)
		{
			if (waiting != null)
				waiting.Add(onDone);
			else if (cache != null)
				onDone(cache);
			else
				Send("Tournament.php?ID=" + WWW.EscapeURL(API.ID), null, d => Keep(d, onDone));
		}

		public static void Add(int score, Action<IDictionary> onDone)
		{
			WWWForm form = Form();
			form.AddField("Score", score);
			if (waiting == null)
				waiting = new List<Action<IDictionary>>();
			Send("Tournament.php", form, d =>
			{
				List<Action<IDictionary>> then = waiting;
				waiting = null;
				Keep(d, onDone);
				if (then != null)
					foreach (Action<IDictionary> a in then)
						a(d);
			});
		}

		public static void Clear()
		{
			cache = null;
		}

		private static void Keep(IDictionary d, Action<IDictionary> onDone)
		{
			if (!d.Contains("error"))
				cache = d;
			if (d.Contains("Name") && d["Name"] != null)
				FriendlyName = d["Name"].ToString();
			IDictionary last = d.Contains("Last") ? d["Last"] as IDictionary : null;
			if (last != null && d.Contains("Exp") && PlayerPrefs.GetString("LB_Settled", string.Empty) != last["Exp"].ToString())
			{
				PlayerPrefs.SetString("LB_Settled", last["Exp"].ToString());
				LeaderboardRewardScreen.RankSet(int.Parse(last["Rank"].ToString()), DateTime.Parse(d["Exp"].ToString()));
			}
			if (onDone != null)
				onDone(d);
		}
	}

	private static WWWForm Form()
	{
		WWWForm form = new WWWForm();
		form.AddField("ID", API.ID);
		return form;
	}

	// GET when form is null, else POST; the reply object goes to onDone.
	private static void Send(string page, WWWForm form, Action<IDictionary> onDone)
	{
		Tools_Shared.CoroutinePump.StartCoroutine(Request(Host + page, form, onDone));
	}

	private static IEnumerator Request(string url, WWWForm form, Action<IDictionary> onDone)
	{
		WWW www = form == null ? new WWW(url) : new WWW(url, form);
		yield return www;
		IDictionary reply = null;
		if (string.IsNullOrEmpty(www.error))
			reply = MiniJSON_LBF.Json.Deserialize(www.text) as IDictionary;
		if (reply == null)
		{
			DC.Error("Leaderboard request failed: " + url + " " + www.error, DC.Person.All, "Leaderboards");
			reply = new Dictionary<string, object> { { "error", www.error ?? "bad reply" }, { "data", new List<object>() } };
		}
		if (onDone != null)
			onDone(reply);
	}
}
