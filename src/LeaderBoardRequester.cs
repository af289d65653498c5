/*
 * Fetches one leaderboard, tournament, friends or global as set by _RequestType, and passes the
 * result to the caller's delegate along with this requester. Only one request may be in flight:
 * Request is ignored until RecieveData has delivered the previous result.
 */
using Facebook.Unity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LeaderBoardRequester : MonoBehaviour
{
    public delegate void LeaderBoardRequest(IDictionary data, LeaderBoardRequester requester);
    public RequestType _RequestType;
    public GameObject Prefab;

    [HideInInspector] public LeaderboardScreen Container;

    private LeaderBoardRequest current;

    public void Request(LeaderBoardRequest r)
    {
        if (current != null)
            return;
        current = r;
        switch (_RequestType)
        {
            case RequestType.Friends:
                // Friends requests pass the Facebook IDs held by Facebook_Ramp, or null when that
                // service is absent.
                Facebook_Ramp f = PM.Get<Facebook_Ramp>();
                string[] i = null;
                if (f != null)
                {
                    i = f.FBIDs;
                }
                Debug.Log("Facebook IDs " + MiniJSON_LBF.Json.Serialize(i));
                LeaderBoards.Friends.Get(RecieveData, i);
                break;
            case RequestType.Global:
                LeaderBoards.Global.Get(RecieveData);
                break;
            case RequestType.Tournament:
                LeaderBoards.Tournament.Get(RecieveData);
                break;
        }
    }

    public void Select()
    {
        if (Container != null)
            Container.SelectTab(this);
    }

    private void RecieveData(IDictionary data)
    {
        // current is cleared before the callback runs, so the callback can start a new request.
        LeaderBoardRequest r = current;
        current = null;
        r(data, this);
    }

    public enum RequestType
    {
        Tournament,
        Friends,
        Global,
    }
}
