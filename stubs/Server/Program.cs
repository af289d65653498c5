// Stand-in for the studio's servers, on loopback only: starts the web services (WebServices) on
// 127.0.0.1, port SERVER_PORT (default 5080), and runs until Ctrl+C. SERVER_TOURNAMENT_MINUTES sets
// how long each tournament lasts (default: weekly, ending Mondays 00:00 UTC).
using System;
using System.Globalization;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static void Main()
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("SERVER_PORT"), out int p) ? p : 5080;
            TimeSpan? length = double.TryParse(Environment.GetEnvironmentVariable("SERVER_TOURNAMENT_MINUTES"), NumberStyles.Float, CultureInfo.InvariantCulture, out double m) && m > 0
                ? TimeSpan.FromMinutes(m) : (TimeSpan?)null;
            var web = new WebServices(new Leaderboards(length));
            web.Start(port);
            Console.WriteLine("[server] web services on 127.0.0.1:" + web.Port + "; tournament ends " + web.Boards.End.ToString("u"));
            // The arena's game server starts here too, beside the web services.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            web.Stop();
        }
    }
}
