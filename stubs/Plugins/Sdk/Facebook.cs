// Stand-in for the Facebook Unity SDK: signs in a local profile (GAME_PROFILE_NAME); Graph answers that profile with no friends, pictures are blank.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void FacebookDelegate<T>(T result) where T : IResult;
    public enum HttpMethod { GET, POST, DELETE }

    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
        bool Cancelled { get; }
    }
    public interface ILoginResult : IResult { AccessToken AccessToken { get; } }
    public interface IGraphResult : IResult { Texture2D Texture { get; } }

    class Result : ILoginResult, IGraphResult
    {
        public string Error { get; set; }
        public IDictionary<string, object> ResultDictionary { get; set; }
        public bool Cancelled { get; set; }
        public AccessToken AccessToken { get; set; }
        public Texture2D Texture { get; set; }
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }
        public IEnumerable<string> Permissions { get; internal set; }
        public string UserId { get; internal set; }
    }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

        public static void Init(InitDelegate onInitComplete = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void ActivateApp() { }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            var token = new AccessToken { UserId = "10" + SdkLocal.ProfileDigits(13), Permissions = new[] { "public_profile" }.Concat(permissions ?? new string[0]).Distinct().ToArray() };
            AccessToken.CurrentAccessToken = token;
            callback?.Invoke(new Result { AccessToken = token });
        }

        public static void LogOut() { AccessToken.CurrentAccessToken = null; }

        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            var r = new Result();
            var token = AccessToken.CurrentAccessToken;
            string path = query.Split('?')[0].Trim('/');
            var fields = query.Contains("fields=") ? query.Substring(query.IndexOf("fields=") + 7).Split('&')[0].Split(',') : new[] { "id", "name" };
            if (path.EndsWith("/picture"))
                r.Texture = new Texture2D(50, 50);
            else if (token == null)
                r.Error = "An active access token must be used to query information about the current user.";
            else if (path == "me" || path == token.UserId)
            {
                var d = new Dictionary<string, object>();
                foreach (var f in fields)
                {
                    if (f == "id") d["id"] = token.UserId;
                    else if (f == "name") d["name"] = SdkLocal.ProfileName;
                    else if (f == "friends" && token.Permissions.Contains("user_friends"))
                        d["friends"] = new Dictionary<string, object> { { "data", new List<object>() } };
                }
                r.ResultDictionary = d;
            }
            else
                r.Error = "Unsupported get request. Object with ID '" + path + "' does not exist.";
            callback?.Invoke(r);
        }
    }
}
