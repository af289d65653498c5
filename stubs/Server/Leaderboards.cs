// Stand-in for the studio's leaderboard service (client: src/LeaderBoards.cs), kept in memory.
// A player is its client-made ID; SIM is its number here. Authenticate links a social account
// (SID, Type 0 Facebook / 1 Google Play, Name) to the ID, or answers the ID that account already has.
// Global ranks every player's best score; Friends ranks a Facebook player with its Facebook friends
// (nothing for a player not signed in with Facebook); Tournament ranks the best scores sent since the
// current tournament began, and ends it at End (then the next one begins). Entries are
// {Rank, Score, SIM, Name (others' social name), SID, Type, ID (only the asker's own row, so it
// reads "You")}; lists hold the top 50 and the asker's own row. The tournament reply adds "Exp" (its
// end, UTC), "Name" (the asker's name there) and "Last" {Rank, Exp}: the asker's place in the last
// ended tournament it played.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace StandInServer
{
    public class Leaderboards
    {
        class Player { public string ID, Name = "", SID = ""; public int Type = -1, SIM, Best = -1; }

        const int Top = 50;
        readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        readonly Dictionary<string, int> tournament = new Dictionary<string, int>();
        readonly Dictionary<string, (int Rank, DateTime Exp)> last = new Dictionary<string, (int, DateTime)>();
        readonly TimeSpan? length;
        // When the current tournament ends (UTC); set it to now to end it.
        public DateTime End;

        public Leaderboards(TimeSpan? length)
        {
            this.length = length;
            DateTime now = DateTime.UtcNow;
            int days = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
            End = length.HasValue ? now + length.Value : now.Date.AddDays(days == 0 ? 7 : days);
        }

        public (int, object) Answer(string page, NameValueCollection f)
        {
            string id = f["ID"];
            if (string.IsNullOrEmpty(id)) return (400, Reply("no ID"));
            if (!players.TryGetValue(id, out Player me))
                players[id] = me = new Player { ID = id, SIM = players.Count + 1 };
            int.TryParse(f["Score"], out int score);
            switch (page)
            {
                case "Authenticate.php":
                    if (!string.IsNullOrEmpty(f["SID"]))
                    {
                        int type = int.TryParse(f["Type"], out int t) ? t : -1;
                        me = players.Values.FirstOrDefault(p => p.SID == f["SID"] && p.Type == type) ?? me;
                        me.SID = f["SID"];
                        me.Type = type;
                        me.Name = f["Name"] ?? "";
                    }
                    return (200, new Dictionary<string, object> { { "ID", me.ID } });
                case "Global.php":
                    if (f["Score"] != null) me.Best = Math.Max(me.Best, score);
                    return (200, Reply(null, List(players.Values.Where(p => p.Best >= 0), p => p.Best, me)));
                case "Friends.php":
                    var friends = (f["Friends"] ?? "").Split(',');
                    return (200, Reply(null, me.Type != 0 ? new List<object>() :
                        List(players.Values.Where(p => p == me || p.Type == 0 && friends.Contains(p.SID)), p => Math.Max(p.Best, 0), me)));
                case "Tournament.php":
                    Roll();
                    if (f["Score"] != null) tournament[id] = Math.Max(score, tournament.TryGetValue(id, out int had) ? had : 0);
                    var r = Reply(null, List(players.Values.Where(p => tournament.ContainsKey(p.ID)), p => tournament[p.ID], me));
                    r["Exp"] = Time(End);
                    r["Name"] = me.Name != "" ? me.Name : "Player " + me.SIM;
                    if (last.TryGetValue(id, out var l))
                        r["Last"] = new Dictionary<string, object> { { "Rank", l.Rank }, { "Exp", Time(l.Exp) } };
                    return (200, r);
            }
            return (404, Reply("no page " + page));
        }

        // Ends the tournaments whose time is up, noting each player's place.
        void Roll()
        {
            while (DateTime.UtcNow >= End)
            {
                int rank = 0;
                foreach (var kv in tournament.OrderByDescending(kv => kv.Value))
                    last[kv.Key] = (++rank, End);
                tournament.Clear();
                End += length ?? TimeSpan.FromDays(7);
            }
        }

        static string Time(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss");

        static Dictionary<string, object> Reply(string error, List<object> data = null)
        {
            var d = new Dictionary<string, object> { { "data", data ?? new List<object>() } };
            if (error != null) d["error"] = error;
            return d;
        }

        static List<object> List(IEnumerable<Player> who, Func<Player, int> score, Player me)
        {
            var ranked = who.OrderByDescending(score).ThenBy(p => p.SIM).ToList();
            return ranked.Select((p, i) => (p, i)).Where(x => x.i < Top || x.p == me).Select(x =>
            {
                var e = new Dictionary<string, object> { { "Rank", x.i + 1 }, { "Score", score(x.p) }, { "SIM", x.p.SIM } };
                if (x.p == me) e["ID"] = me.ID;
                else if (x.p.Name != "") e["Name"] = x.p.Name;
                if (x.p.SID != "") { e["SID"] = x.p.SID; e["Type"] = x.p.Type; }
                return (object)e;
            }).ToList();
        }
    }
}
