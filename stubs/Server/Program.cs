// Stand-in for the studio's servers, on loopback only: starts the web services (WebServices) on
// 127.0.0.1, port SERVER_PORT (default 5080), and runs until Ctrl+C. SERVER_TOURNAMENT_MINUTES sets
// how long each tournament lasts (default: weekly, ending Mondays 00:00 UTC). The arena's game server
// (GameServer) listens on 127.0.0.1, port SERVER_GAME_PORT (default 12000, the port DualClient names);
// SERVER_LOBBY_SECONDS (default 20) and SERVER_MATCH_SECONDS (default 120, the HUD clock) time a match.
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
            var game = new GameServer();
            if (double.TryParse(Environment.GetEnvironmentVariable("SERVER_LOBBY_SECONDS"), NumberStyles.Float, CultureInfo.InvariantCulture, out double l) && l > 0)
                game.LobbySeconds = l;
            if (double.TryParse(Environment.GetEnvironmentVariable("SERVER_MATCH_SECONDS"), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0)
                game.MatchSeconds = s;
            game.Start(int.TryParse(Environment.GetEnvironmentVariable("SERVER_GAME_PORT"), out int g) ? g : 12000);
            Console.WriteLine("[server] game server on 127.0.0.1:" + game.Port + "; lobby " + game.LobbySeconds + " s, match " + game.MatchSeconds + " s");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            game.Stop();
            web.Stop();
        }
    }
}
