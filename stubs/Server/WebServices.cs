// Stand-in for the studio's web services (every host name the game uses reaches here by path):
//   POST /errors/SendErrorReport.php   Message, Stack, Game, Build, Version -> {code 0, Reports}
//   POST /api/Analytics/v2.php         S, Se, O, T -> {code 0, Count (events of that subject)}
//   GET  /Manifests/<version>.txt      -> the manifest {ManifestVersion, LiveAppVersion}
//   POST /VerifyReciept.php            Game, Platform, Payload, Sig, V -> an unpaid store: no payment
//                                      was taken, so {code 1} and no Sig; nothing passes it
//   /api/Leaderboards/*.php            see Leaderboards
// Everything is kept in memory; each request is logged (Log, and a console line).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace StandInServer
{
    public class WebServices
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Leaderboards Boards;
        readonly List<string> log = new List<string>();
        readonly List<NameValueCollection> errorReports = new List<NameValueCollection>(), events = new List<NameValueCollection>();
        public string LiveAppVersion = "1.0";
        public int Port { get; private set; }
        // The requests so far, one line each: method, path, fields (shortened) and the status answered.
        public string[] Log { get { lock (this) return log.ToArray(); } }

        public WebServices(Leaderboards boards) { Boards = boards; }

        // Port 0 takes a free one.
        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Accept);
        }

        public void Stop() => listener.Close();

        async Task Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query), form = HttpUtility.ParseQueryString(body);
            int status;
            object reply;
            string line = req.HttpMethod + " " + req.Url.AbsolutePath + " " + string.Join(" ", form.AllKeys.Concat(query.AllKeys).Where(k => k != null)
                .Select(k => k + "=" + Short(form[k] ?? query[k])));
            lock (this)
            {
                (status, reply) = Answer(req.HttpMethod, req.Url.AbsolutePath, query, form);
                line += " -> " + status;
                log.Add(line);
            }
            Console.WriteLine("[server] " + line);
            byte[] data = Encoding.UTF8.GetBytes(reply as string ?? JsonSerializer.Serialize(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = reply is string ? "text/plain" : "application/json";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static string Short(string s) => s.Length > 60 ? s.Substring(0, 60) + "…" : s;

        (int, object) Answer(string method, string path, NameValueCollection query, NameValueCollection form)
        {
            var manifest = Regex.Match(path, @"^/Manifests/(\d+)\.txt$");
            if (manifest.Success && method == "GET")
                return (200, new Dictionary<string, object> { { "ManifestVersion", int.Parse(manifest.Groups[1].Value) }, { "LiveAppVersion", LiveAppVersion } });
            if (method != "POST" && !path.StartsWith("/api/Leaderboards/"))
                return (405, "POST only");
            switch (path)
            {
                case "/errors/SendErrorReport.php":
                    errorReports.Add(form);
                    return (200, new Dictionary<string, object> { { "code", 0 }, { "Reports", errorReports.Count } });
                case "/api/Analytics/v2.php":
                    events.Add(form);
                    return (200, new Dictionary<string, object> { { "code", 0 }, { "Count", events.Count(e => e["S"] == form["S"]) } });
                case "/VerifyReciept.php":
                    return (200, new Dictionary<string, object> { { "code", 1 }, { "Debug", "No payment was taken for this " + (form["Platform"] ?? "store") + " receipt" } });
            }
            if (path.StartsWith("/api/Leaderboards/"))
                return Boards.Answer(path.Substring("/api/Leaderboards/".Length), method == "POST" ? form : query);
            return (404, "Not found");
        }
    }
}
