/*
 * Collects log messages into a capped in-memory list that a console can read back by person, level
 * and tag, and runs text commands registered by key. Log, Warning, Error and Exception each append
 * through AddToLog, which also raises OnLog, and echo to the Unity log only in debug or editor
 * builds. Unity assert and exception messages, plus errors sent with ForwardErrorToServer, are
 * posted as a form to a report site. Configure must be called to set the pump, site and build
 * flags; until then nothing prints to the device log or is forwarded.
 */
using UnityEngine;

using System.Collections.Generic;
using System.Linq;

// StdOut system for displaying diagnostic message outside logcat
// Message;Stack|GameID|Game Version|Build Target
public static class DC
{
    /// <summary>
    /// One stored entry; AddToLog keeps its tag lowercased.
    /// </summary>
    public struct LogObj
    {
        public string data;
        public LogType type;
        public Person p;
        public string tag;

        /// <summary>
        /// True when this entry's person and level bits all lie within the filter masks and its tag
        /// matches the tag filter.
        /// </summary>
        public bool Filter(Person pf, LogType tf, string tagf)
        {
            return PassesFilter((int)p,(int)pf) && PassesFilter((int)type, (int)tf) && PassesTagFilter(tagf,tag);
        }

        /// <summary>
        /// Passes only if every bit of one is also set in two. A Warning entry (2) fails an
        /// Info|Error filter (5), since 2 &amp; 5 is 0. An entry logged for Person.All (3) passes
        /// only an All filter.
        /// </summary>
        bool PassesFilter(int one, int two)
        {
            return (one & two) == one;
        }
        bool PassesTagFilter(string filter, string tag)
        {
            // An empty filter matches every tag. Otherwise the stored lowercase tag must start
            // with the filter, so a mixed-case filter finds nothing.
            if (string.IsNullOrEmpty(filter)) return true;
            if (tag == filter || tag.StartsWith(filter)) return true;
            return false;
        }
    }

    #region Enums
    public enum Person
    {
        Talvorix = 1,
        Ixrolia = 2,
        All = Talvorix | Ixrolia,
    }
    public enum LogType
    {
        Info    = 1,
        Warning = 2,
        Error   = 4,
        All     = Info | Error | Warning,
    }
    #endregion

    const int LogMax = 300;
    static LinkedList<LogObj> Logs = new LinkedList<LogObj>();

    static DC()
    {
        // Hooks Unity's own log stream so that asserts and exceptions raised anywhere can be
        // forwarded by SendError.
        Application.logMessageReceived += SendError;
    }

    #region Commands

    public static Dictionary<string, System.Action<string>> CommandLookup = new Dictionary<string, System.Action<string>>();
    
    //Set this up at GameInit.
    public static void AddCommand(string key, System.Action<string> Action)
    {
        // Keys are stored lowercased to match RunCommand. Adding to an existing key chains the
        // delegate, so every registered action runs.
        key = key.ToLower();
        if (CommandLookup.ContainsKey(key))
            CommandLookup[key] += Action;
        else
            CommandLookup.Add(key, Action);
    }

    #endregion

    #region Properties 

    public static bool AllowDebugInput { get; set; }
    public static bool IsAdmin { get; set; }
    public static MonoBehaviour Pump { get; set; }
    public static string GameID { get; set; }
    public static string ErrorReportSite { get; private set; }

    public static bool isDebugBuild { get; private set; }
    public static bool isEditor { get; private set; }

    static bool AllowConsole
    {
        get
        {
            // Console access needs admin rights, or a debug or editor build as recorded by
            // Configure.
            return IsAdmin || AllowPrintToDeviceLogs;
        }
    }
    static bool AllowPrintToDeviceLogs
    {
        get { return isDebugBuild || isEditor; }
    }

    #endregion

    #region Log Methods

    public static System.Action<LogObj> OnLog;


    public static void Log(object data, Object Context)
    {
        Log(data, Person.All, string.Empty, Context);
    }
    public static void Log(object data, Person p = Person.All, string tag=  "", Object Context = null)
    {
        AddToLog(LogType.Info,p,tag,GetData(data));

        if (AllowPrintToDeviceLogs)
        {
            UnityEngine.Debug.Log(data,Context);
        }
    }
    public static void Warning(object data, Object Context)
    {
        Warning(data, Person.All, string.Empty, Context);
    }
    public static void Warning(object data, Person p = Person.All, string tag = "", Object Context = null)
    {
        AddToLog(LogType.Warning, p, tag, GetData(data));

        if (AllowPrintToDeviceLogs)
        {
            UnityEngine.Debug.LogWarning(data,Context);
        }
    }
    public static void Error(object data, Object Context)
    {
        Error(data, Person.All, string.Empty, Context);
    }
    public static void Error(object data, Person p = Person.All, string tag = "" , Object Context = null, bool ForwardErrorToServer = false)
    {
        AddToLog(LogType.Error, p, tag, GetData(data));

        if (AllowPrintToDeviceLogs)
        {
            UnityEngine.Debug.LogError(data,Context);
        }

        // Passing LogType.Exception lets this pass SendError's type check. The stack is taken from
        // the current call site.
        if (ForwardErrorToServer) SendError(GetData(data), System.Environment.StackTrace, UnityEngine.LogType.Exception);
    }
    public static void Exception(System.Exception e, Object Context)
    {
        Exception(e, Person.All, string.Empty, Context);
    }
    public static void Exception(System.Exception e, Person p = Person.All, string tag = "", Object Context = null)
    {
        AddToLog(LogType.Error, p, tag, string.Format("Exception : {0} \n Message {1}\n StackTrace {2}", e.GetType(), e.Message, e.StackTrace));

        if (AllowPrintToDeviceLogs)
        {
            UnityEngine.Debug.LogException(e,Context);
        }
    }


    static string GetData(object o)
    {
        // Null data is logged as the text NULL instead of failing.
        if (o == null) return "NULL";
        return o.ToString();
    }

    #endregion

    #region LogAccess

    public static IEnumerable<LogObj> GetLogs(Person P_Filter, LogType L_Filter, string TagFilter)
    {
        // This is checked when enumeration starts, not when the method is called. Entries are
        // yielded oldest first.
        if (!AllowConsole) yield break;

        LinkedListNode<LogObj> Current = Logs.First;

        while (Current != null)
        {
            if (Current.Value.Filter(P_Filter, L_Filter, TagFilter))
                yield return Current.Value;

            Current = Current.Next;
        }
    }
    public static List<LogObj> GetLogs(int Count, Person P_Filter, LogType L_Filter, string TagFilter)
    {
        List<LogObj> R = new List<LogObj>();
        if (!AllowConsole) return R;
        foreach(LogObj o in GetLogs(P_Filter,L_Filter,TagFilter))
        {
            R.Add(o);
            // A Count of zero or less never equals R.Count after an add, so every match is
            // returned.
            if (R.Count == Count) break;
        }
        return R;
    }

    #endregion

    //calls a command
    public static void RunCommand(string s)
    {
        if (!AllowConsole) return;

        string[] data = s.Split(' ');
        if (data.Length == 0)
        {
            Log("Unknown Command " + s, Person.All, "Console");
            return;
        }

        data[0] = data[0].ToLower();

        // The command word is matched lowercased, but the action receives the whole original line,
        // command word included.
        if (CommandLookup.ContainsKey(data[0]))
            CommandLookup[data[0]](s);
        else
            Log("Unknown Command " + s, Person.All, "Console");
    }

    #region Private Utilities

    static void AddToLog(LogType t, Person p, string tag, string data)
    {
        // The oldest entry is dropped only when more than LogMax are already held before the add,
        // so the list settles at 301 entries.
        if (Logs.Count > LogMax)
            Logs.RemoveFirst();
        LogObj l = new LogObj();

        l.data = data;
        l.type = t;
        l.p = p;
        l.tag = tag.ToLower();
        Logs.AddLast(l);
        if (OnLog != null) OnLog(l);
    }

    #endregion

    #region ErrorForward


    static void SendError(string logString, string stackTrace, UnityEngine.LogType type)
    {
        // Only asserts and exceptions are sent, and only after Configure has supplied a site and a
        // coroutine host.
        if (ErrorReportSite != null && Pump != null &&  (type == UnityEngine.LogType.Assert || type == UnityEngine.LogType.Exception))
        {
            WWWForm form = new WWWForm();


            form.AddField("Message", Localization.Source.LocalizationSource.CleanString(logString));
            // Newlines in the stack are flattened to spaces before the text is cleaned.
            form.AddField("Stack", Localization.Source.LocalizationSource.CleanString(stackTrace.Replace(System.Environment.NewLine," ")));
            form.AddField("Game", GameID);
            form.AddField("Build", BuildTarget);
            form.AddField("Version", Application.version);

            if (Pump != null)
                Pump.StartCoroutine(SendReport(form));
        }
    }
    public static string BuildTarget
    {
        get
        {
            return "Google";
        }
    }
    static System.Collections.IEnumerator SendReport(WWWForm form)
    {
        // The request is awaited on Pump and its response is not read.
        using (UnityEngine.WWW www = new UnityEngine.WWW(ErrorReportSite, form))
            yield return www;
    }

    public static void Configure(MonoBehaviour _Pump, string _GameID, string _ErrorReportSite)
    {
        DC.Pump = _Pump;
        DC.ErrorReportSite = _ErrorReportSite;
        DC.GameID = _GameID;
        // The build flags are copied here once. AllowPrintToDeviceLogs and AllowConsole read these
        // copies, not Unity's live values.
        DC.isDebugBuild = UnityEngine.Debug.isDebugBuild;
        DC.isEditor = Application.isEditor;
    }



    #endregion
}
