/*
 * Connects the game to the Facebook SDK: it initializes the SDK, signs the player in and out,
 * loads their id, name and friend ids, and downloads profile pictures. InitalizePlugin leads
 * through FB.Init and InitCallback to FinalizeInit. FinalizeInit handles a session saved from an
 * earlier run. Login and Logout share the single pending callback in currentAction and complete it
 * from OnLogin or WaitForLogout. A successful profile fetch fills UserID, UserName and FBIDs, then
 * re-authenticates the leaderboards and empties their cached lists.
 */
using Facebook.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using static Tools_Shared;
using UnityEngine;

public class Facebook_Ramp : ISocial, IPluginInitalize
{
    public Facebook_Ramp()
    {
    }

    public string Name
    {
        get { return "Facebook"; }
    }

    public InitalizeState InitalizeState { get; private set; }

    /// <summary>
    /// When the SDK is not yet up, FB.Init finishes asynchronously through InitCallback; otherwise
    /// FinalizeInit runs straight away inside this call.
    /// </summary>
    public void InitalizePlugin()
    {
        InitalizeState = InitalizeState.Started;

        if (!FB.IsInitialized)
        {
            FB.Init(InitCallback);
        }
        else
        {
            FinalizeInit();
        }
    }

    /// <summary>
    /// Callback of the one login or logout in progress; while it is non-null, further Login and
    /// Logout calls are ignored, and it is cleared before being invoked so the callback can start a
    /// new action.
    /// </summary>
    private SocialCallbackArgs currentAction = null;

    public bool LoggedIn
    {
        get { return FB.IsLoggedIn; }
    }

    public string UserID { get; private set; }

    public string UserName { get; private set; }

    /// <summary>
    /// When another action is pending or the player is already signed in, this returns without ever
    /// invoking args.
    /// </summary>
    public void Login(SocialCallbackArgs args)
    {
        if (currentAction != null)
        {
            return;
        }

        if (LoggedIn)
        {
            return;
        }

        currentAction = args;

        FB.LogInWithReadPermissions(new string[] { "user_friends" }, OnLogin);
    }

    public void Logout(SocialCallbackArgs args)
    {
        if (currentAction != null)
        {
            return;
        }

        if (!LoggedIn)
        {
            return;
        }

        currentAction = args;
        FB.LogOut();

        // A null args, as FinalizeInit passes, starts no coroutine, so that logout completes
        // without any callback.
        if (currentAction != null)
        {
            CoroutinePump.StartCoroutine(WaitForLogout());
        }
    }

    /// <summary>
    /// Friend ids from the last profile fetch; empty until one succeeds, and kept as they were when
    /// a fetch fails.
    /// </summary>
    public string[] FBIDs = new string[] { };

    public class FacebookProfilePicArgs : SocialCallbackArgs
    {
        public FacebookProfilePicArgs(string Id, Action<SocialCallbackArgs> Callback)
            : base(Callback)
        {
            ID = Id;
        }
        public string ID { get; private set; }
        public Texture texture { get; private set; }

        /// <summary>
        /// On an error or cancel, texture stays null, but Invoke runs in every outcome, so the
        /// callback must check texture itself.
        /// </summary>
        public void Begin()
        {
            FB.API(ID + "/picture", HttpMethod.GET, k =>
            {
                if (!string.IsNullOrEmpty(k.Error))
                {
                    DC.Error("Unable to download Profile Pic for id " + ID + ":" + k.Error, DC.Person.All, string.Empty, null, false);
                }
                else if (k.Cancelled)
                {
                    DC.Log("Profile Pic Cancelled", DC.Person.All, string.Empty, null);
                }
                else
                {
                    texture = k.Texture;
                }

                Invoke();
            });
        }
    }

    public static void GetPicture(FacebookProfilePicArgs args)
    {
        args.Begin();
    }

    /// <summary>
    /// Checks FB.IsLoggedIn each time the coroutine resumes, and only hands back the stored
    /// callback once the SDK reports the session gone.
    /// </summary>
    private IEnumerator WaitForLogout()
    {
        while (FB.IsLoggedIn)
        {
            yield return 0;
        }

        SocialCallbackArgs s = currentAction;
        currentAction = null;
        s.Invoke();
    }

    private void InitCallback()
    {
        if (FB.IsInitialized)
        {
            FinalizeInit();
        }
        else
        {
            DC.Log("Failed to Initialize the Facebook SDK", DC.Person.All, string.Empty, null);
            InitalizeState = InitalizeState.Failed;
        }
    }

    private void FinalizeInit()
    {
        DC.Log("Initalized Facebook", DC.Person.All, string.Empty, null);

        // A session saved from an earlier run is signed out if it lacks user_friends; otherwise
        // the profile is fetched and unlock progress advances.
        if (FB.IsLoggedIn)
        {
            if (!HasPermission("user_friends"))
            {
                Logout(null);
            }
            else
            {
                FB.API("/me?fields=id,name,friends", Facebook.Unity.HttpMethod.GET, RetrievedProfileInfo);
                // Progress counts only while the character's Obtained is 0, and the unlock is
                // enabled first if needed. This runs at every startup with a saved session and
                // also in OnLogin, so each of those adds one to currentValue.
                if (CharacterManager.FindCharacter(CharacterUnlockManager.FacebookUnlock.characterID).Obtained == 0)
                {
                    if (!CharacterUnlockManager.FacebookUnlock.enabled)
                    {
                        CharacterUnlockManager.FacebookUnlock.Enable();
                    }
                    CharacterUnlockManager.FacebookUnlock.currentValue++;
                }

            }
        }
        // The state becomes Initalized whichever branch ran, even while a Logout(null) is still
        // completing.
        InitalizeState = InitalizeState.Initalized;
        FB.ActivateApp();
    }

    /// <summary>
    /// Returns false when nobody is signed in; otherwise it scans the current access token's
    /// granted permissions for an exact match.
    /// </summary>
    public bool HasPermission(string permission)
    {
        if (!FB.IsLoggedIn)
        {
            return false;
        }

        foreach (string s in AccessToken.CurrentAccessToken.Permissions)
        {
            if (s.FastEquals(permission))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// UserID is cleared first and stays empty until RetrievedProfileInfo fills it. Error and
    /// cancel only log, and the pending callback is invoked in all three outcomes.
    /// </summary>
    private void OnLogin(ILoginResult result)
    {
        UserID = string.Empty;

        if (!string.IsNullOrEmpty(result.Error))
        {
            DC.Error("Unable to login " + result.Error, DC.Person.All, string.Empty, null, false);
        }
        else if (result.Cancelled)
        {
            DC.Log("User cancelled login", DC.Person.All, string.Empty, null);
        }
        else
        {
            if (CharacterManager.FindCharacter(CharacterUnlockManager.FacebookUnlock.characterID).Obtained == 0)
            {
                if (!CharacterUnlockManager.FacebookUnlock.enabled)
                {
                    CharacterUnlockManager.FacebookUnlock.Enable();
                }
                CharacterUnlockManager.FacebookUnlock.currentValue++;
            }
            FB.API("/me?fields=id,name,friends", Facebook.Unity.HttpMethod.GET, RetrievedProfileInfo);
        }

        SocialCallbackArgs a = currentAction;
        currentAction = null;
        a.Invoke();
    }

    private void RetrievedProfileInfo(IGraphResult result)
    {
        if (!string.IsNullOrEmpty(result.Error))
        {
            DC.Error("Unable to get info " + result.Error, DC.Person.All, string.Empty, null, false);
        }
        else if (result.Cancelled)
        {
            DC.Log("User cancelled Info?", DC.Person.All, string.Empty, null);
        }
        else if (result.ResultDictionary != null)
        {
            // The id and name keys are read without a ContainsKey check, unlike friends.
            UserID = result.ResultDictionary["id"].ToString();
            UserName = result.ResultDictionary["name"].ToString();

            if (result.ResultDictionary.ContainsKey("friends"))
            {
                var t = (System.Collections.IDictionary)result.ResultDictionary["friends"];
                if (t != null)
                {
                    // Example: data holding one entry with id "a" and one with only a name gives
                    // FBIDs = ["a"].
                    var d = (System.Collections.IList)t["data"];

                    List<string> r = new List<string>();
                    for (int i = 0; i < d.Count; i++)
                    {
                        var m = (System.Collections.IDictionary)d[i];
                        if (m != null)
                        {
                            if (m.Contains("id"))
                            {
                                r.Add(m["id"].ToString());
                            }
                        }
                    }

                    FBIDs = r.ToArray();
                }
            }


            // Leaderboards are re-authenticated and their cached lists emptied, so they reload for
            // the newly known player.
            LeaderBoards.API.Authenticate(null);
            LeaderBoards.Global.Clear();
            LeaderBoards.Friends.Clear();
            LeaderBoards.Tournament.Clear();
        }
        else
        {
            DC.Error("Info Result isn't dictionary!", DC.Person.All, string.Empty, null, false);
        }
    }
}
