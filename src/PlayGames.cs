/*
 * Signs in to Google Play Games through the Prime31 plugin. InitalizePlugin subscribes to the
 * authentication events and tries a silent sign-in. Login tries an interactive sign-in. Both event
 * handlers finish through InvokeCurrent, which also handles the startup attempt that has no
 * callback. A successful sign-in stores the player's name and id and refreshes the leaderboards.
 */
using Prime31;
using System.Collections;
using static Tools_Shared;

public class PlayGames : ISocial, IPluginInitalize
{
    public PlayGames()
    {
    }

    public string Name
    {
        get { return "GooglePlay"; }
    }
    public InitalizeState InitalizeState { get; private set; }
    public void InitalizePlugin()
    {
        InitalizeState = InitalizeState.Started;
        // The handlers are subscribed before the first sign-in attempt so its result is caught.
        GPGManager.authenticationFailedEvent += FailedLogin;
        GPGManager.authenticationSucceededEvent += SuccessLogin;
        DC.Log("Attempting Auth for " + Name, DC.Person.All, string.Empty, null);
        PlayGameServices.attemptSilentAuthentication();
    }

    /// <summary>
    /// Callback of the pending login or logout; null during the startup sign-in.
    /// </summary>
    private SocialCallbackArgs currentArgs;

    public bool LoggedIn
    {
        get { return PlayGameServices.isSignedIn(); }
    }

    public string UserID { get; private set; }

    public string UserName { get; private set; }

    public void Login(SocialCallbackArgs args)
    {
        if (currentArgs != null)
        {
            return;
        }

        if (LoggedIn)
        {
            return;
        }

        currentArgs = args;

        // Login uses interactive authentication, and its result arrives through
        // SuccessLogin or FailedLogin.
        PlayGameServices.authenticate();
    }

    public void Logout(SocialCallbackArgs args)
    {
        if (currentArgs != null)
        {
            return;
        }

        if (!LoggedIn)
        {
            return;
        }

        currentArgs = args;

        PlayGameServices.signOut();
        // With null args no coroutine starts and the sign-out completes unannounced.
        if (currentArgs != null)
        {
            CoroutinePump.StartCoroutine(WaitForLogout());
        }
    }

    /// <summary>
    /// The field is cleared before invoking, and a null field is skipped, so events with nothing
    /// pending do no harm.
    /// </summary>
    private void InvokeCurrent()
    {
        SocialCallbackArgs t = currentArgs;
        currentArgs = null;
        if (t != null)
            t.Invoke();
    }

    private IEnumerator WaitForLogout()
    {
        while (LoggedIn)
        {
            yield return 0;
        }
        InvokeCurrent();
    }

    private void FailedLogin(string s)
    {
        DC.Log("Failed to Login  " + s + " for " + Name, DC.Person.All, string.Empty, null);
        InvokeCurrent();
    }

    private void SuccessLogin(string s)
    {
        DC.Log("Succeeded to Login  " + s + " for " + Name, DC.Person.All, string.Empty, null);

        // The name and id are read from the local player info only after authentication succeeds.
        GPGPlayerInfo g = PlayGameServices.getLocalPlayerInfo();
        UserName = g.name;
        UserID = g.playerId;
        LeaderBoards.API.Authenticate(null);
        LeaderBoards.Global.Clear();
        LeaderBoards.Friends.Clear();
        LeaderBoards.Tournament.Clear();
        InvokeCurrent();
    }
}
