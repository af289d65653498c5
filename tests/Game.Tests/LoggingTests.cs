/*
 * Boots only to the Loading screen, then checks that DC passes each log record to OnLog
 * subscribers and that an exception logged through Unity is posted as a form to the error-report
 * endpoint on Hosts.Server, which points at a local HttpListener for the length of the test.
 */
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using UnityEngine;
using Xunit;

public class LoggingTests
{
    public LoggingTests() => Play.BootToLoading();

    [Fact] // J76
    public void DCKeepsTheLogAndExceptionsArePostedToTheErrorSite()
    {
        DC.LogObj last = default;
        DC.OnLog += l => last = l;
        DC.Log("hello log", DC.Person.All, "Test");
        Assert.Equal("hello log", last.data);
        // The tag is stored in lower case.
        Assert.Equal("test", last.tag);

        // Gives a port from 20000 to 39999; a process id of 45678 gives 20000 + 5678 = 25678.
        int port = 20000 + System.Environment.ProcessId % 20000;
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        string saved = Hosts.Server;
        Hosts.Server = "127.0.0.1:" + port;
        try
        {
            // The listener starts waiting before the exception is logged, so the post cannot
            // arrive unseen.
            var got = listener.GetContextAsync();
            Debug.LogException(new System.InvalidOperationException("boom"));
            Assert.True(Play.Until(() => got.IsCompleted, 300));
            var ctx = got.Result;
            NameValueCollection form = HttpUtility.ParseQueryString(new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd());
            ctx.Response.Close();
            Assert.Equal("/errors/SendErrorReport.php", ctx.Request.Url.AbsolutePath);
            Assert.Contains("boom", form["Message"]);
            Assert.Equal("GoBoom", form["Game"]);
        }
        finally { Hosts.Server = saved; }
    }
}
