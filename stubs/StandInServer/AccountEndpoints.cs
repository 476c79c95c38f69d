/*
 * The licence, API and crash-report endpoints that the licence check, feature flags, usage stats,
 * install pings, offers and telemetry call (Constants.LicenseServerBases/NewServerOnlyBases,
 * ApiServerBases, the DSN given to Telemetry.Init).
 *  - Licence scripts (POST form p0, p1[, p2], each base64): this stand-in holds no licence, so every
 *    code is refused: check.php {"result":"invalid"}, computers.php {"result":"invalid_code"},
 *    remove.php base64 "200OKINVALID_CODE", lookup.php {"result":"pending"} (no checkout is ever
 *    paid). A request without p0 is answered 400.
 *  - POST /api/ping/install and /api/ping/uninstall (JSON object) and /api/usage (gzip of a JSON
 *    object with an "events" array) are kept under pings/ and usage/ in the data folder.
 *  - GET /api/offers/next: an ad service. No offer in the first 28 days after "installed" or
 *    without it; otherwise the intro offer (free) or the later offer (expired) unless this install
 *    (its iid's POST /api/offers/shown, or the shown list) has seen it.
 *  - POST /api/1/store/ and /api/1/envelope/ (project 1, the DSN of Constants.CrashReportDsn):
 *    crash reports and telemetry envelopes, kept under crash-reports/1/.
 * features.json is a static file in the data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandInServer
{
    public sealed class AccountEndpoints : IEndpoints
    {
        private readonly Dictionary<string, HashSet<string>> _shownByIid = new Dictionary<string, HashSet<string>>();
        private const string Project = "1";
        private int _count;

        public void Map(Server server)
        {
            server.Map("POST", "/check.php", (q, r) => Licence(q, r, "{\"result\":\"invalid\"}"));
            server.Map("POST", "/computers.php", (q, r) => Licence(q, r, "{\"result\":\"invalid_code\"}"));
            server.Map("POST", "/remove.php", (q, r) => Licence(q, r, Convert.ToBase64String(Encoding.ASCII.GetBytes("200OKINVALID_CODE"))));
            server.Map("POST", "/lookup.php", (q, r) => Licence(q, r, "{\"result\":\"pending\"}"));
            server.Map("POST", "/api/ping/install", (q, r) => Keep(server, "pings", "install", q.Text, r));
            server.Map("POST", "/api/ping/uninstall", (q, r) => Keep(server, "pings", "uninstall", q.Text, r));
            server.Map("POST", "/api/usage", (q, r) =>
            {
                string json;
                try { json = Gunzip(q.Body); } catch (Exception) { json = null; }
                if (json == null || !Regex.IsMatch(json, "^\\s*\\{[\\s\\S]*\"events\"\\s*:\\s*\\[")) { Server.Reply(r, "{\"result\":\"error\"}", status: 400); return; }
                Keep(server, "usage", "batch", json, r);
            });
            server.Map("POST", "/api/offers/shown", (q, r) =>
            {
                string iid = Field(q.Text, "iid"), offer = Field(q.Text, "offer_id");
                if (string.IsNullOrEmpty(iid) || string.IsNullOrEmpty(offer)) { Server.Reply(r, "{\"result\":\"error\"}", status: 400); return; }
                lock (_shownByIid) { Shown(iid).Add(offer); }
                Server.Reply(r, "{\"result\":\"ok\"}");
            });
            server.Map("GET", "/api/offers/next", (q, r) => Server.Reply(r, NextOffer(Query(q.Query))));
            foreach (string kind in new[] { "store", "envelope" })
            {
                string k = kind;
                server.Map("POST", "/api/" + Project + "/" + k + "/", (q, r) =>
                {
                    if (q.Body.Length == 0) { Server.Reply(r, "{\"result\":\"error\"}", status: 400); return; }
                    string id = Guid.NewGuid().ToString("N");
                    string folder = Path.Combine(server.DataFolder, "crash-reports", Project);
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, k + "-" + id + ".json"), q.Text);
                    Server.Reply(r, "{\"id\":\"" + id + "\"}");
                });
            }
        }

        private static void Licence(Received q, System.Net.HttpListenerResponse r, string refusal)
        {
            Dictionary<string, string> form = Query(q.Text);
            string code;
            if (!form.TryGetValue("p0", out code) || Decode(code).Length == 0) { Server.Reply(r, "{\"result\":\"error\"}", status: 400); return; }
            Server.Reply(r, refusal, refusal.StartsWith("{") ? "application/json" : "text/plain");
        }

        private void Keep(Server server, string folder, string kind, string json, System.Net.HttpListenerResponse r)
        {
            if (json == null || !json.TrimStart().StartsWith("{")) { Server.Reply(r, "{\"result\":\"error\"}", status: 400); return; }
            string dir = Path.Combine(server.DataFolder, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, kind + "-" + Interlocked.Increment(ref _count) + ".json"), json);
            Server.Reply(r, "{\"result\":\"ok\"}");
        }

        private string NextOffer(Dictionary<string, string> q)
        {
            DateTime installed;
            string text;
            if (!q.TryGetValue("installed", out text) || !DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out installed))
                return "{\"offer\":null,\"reason\":\"install_date_unknown\"}";
            if (DateTime.UtcNow - installed < TimeSpan.FromDays(28)) return "{\"offer\":null,\"reason\":\"first_28_days\"}";
            bool expired = q.TryGetValue("edition", out text) && text == "expired";
            string kind = expired ? "later" : "intro", id = kind + "-1";
            var seen = new HashSet<string>(q.TryGetValue("shown", out text) ? text.Split(',') : new string[0]);
            string iid;
            lock (_shownByIid) { if (q.TryGetValue("iid", out iid)) seen.UnionWith(Shown(iid)); }
            if (seen.Contains(id)) return "{\"offer\":null,\"reason\":\"nothing_due\"}";
            int percent = expired ? 40 : 50;
            return "{\"reason\":\"" + kind + "\",\"offer\":{\"id\":\"" + id + "\",\"kind\":\"" + kind + "\",\"percent_off\":" + percent
                + ",\"plan\":1,\"currency\":\"usd\",\"regular_amount\":2999,\"first_year_amount\":" + (2999 * (100 - percent) / 100)
                + ",\"text\":\"" + percent + "% off the first year\",\"title\":\"" + (expired ? "Welcome back" : "Intro offer")
                + "\",\"checkout_url\":\"https://dralerel.com/checkout?plan=1&offer=" + id + "\",\"ends_utc\":\""
                + DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"}}";
        }

        private HashSet<string> Shown(string iid)
        {
            HashSet<string> set;
            if (!_shownByIid.TryGetValue(iid, out set)) _shownByIid[iid] = set = new HashSet<string>();
            return set;
        }

        private static Dictionary<string, string> Query(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) d[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return d;
        }

        // A string field of a flat JSON object, or null.
        private static string Field(string json, string name)
        {
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static string Decode(string b64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)).Trim(); } catch (Exception) { return ""; }
        }

        private static string Gunzip(byte[] body)
        {
            using (var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
