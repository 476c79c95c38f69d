/*
 * Asks the license server for the computers on an activation code and releases another computer
 * from it. Both calls send base64-encoded, URL-escaped fields to each base URL from Bases in turn
 * and stop at the first usable answer; a transport error is logged and the next base is tried.
 * ParseComputers and ParseRemove turn raw bodies into ComputersAnswer and RemoveAnswer.
 * ComputersLine turns a list answer into a localized summary line. HttpPost and Bases can be
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Services.AdvancedTools;
using Services.Definitions;
using Services.Localization;

namespace Services.Utils
{
    //the computers activated with a license code, as the license server lists them
    public sealed class ServerComputerList : ISubscriptionComputers
    {
        public Action<string> Log { get; set; }
        public bool Available { get { return true; } }

        /// <summary>
        /// Takes the base URL, script name and field string, and returns the response body.
        /// </summary>
        public Func<string, string, string, string> HttpPost { get; set; } = DefaultPost;
        public Func<string[]> Bases { get; set; } = Constants.NewServerOnlyBases;

        //null = no usable server answer
        public List<SubscriptionComputer> List(string activationCode, string thisMachineId)
        {
            // Returns null both when no base answered and when the result was not "ok".
            ComputersAnswer parsed = Read(activationCode, thisMachineId);
            return parsed == null || !parsed.Ok ? null : parsed.Computers;
        }

        public ComputersAnswer Read(string activationCode, string thisMachineId)
        {
            // The code is cleaned and the machine id lowercased; each is then base64-encoded and
            // escaped, and Ver appends the extra query fields.
            string fields = "p0=" + B64(CleanCode(activationCode)) + "&p1=" + B64((thisMachineId ?? "").ToLowerInvariant()) + Ver;
            foreach (string b in Bases())
            {
                ComputersAnswer got = ParseComputers(SafePost(b, "computers.php", fields));
                // Any parsed answer with a result stops the loop, even "try_later" or an error
                // result; only null moves on to the next base.
                if (got != null) return got; //the first real answer wins
            }
            return null;
        }

        //takes another computer off the code: p0 = code, p1 = this pc, p2 = the pc to remove (all base64)
        public RemoveAnswer Remove(string activationCode, string thisMachineId, string otherComputerId)
        {
            // The id being removed is also trimmed before lowercasing, so " ABC " and "abc" name
            // the same computer.
            string fields = "p0=" + B64(CleanCode(activationCode)) + "&p1=" + B64((thisMachineId ?? "").ToLowerInvariant()) + "&p2=" + B64((otherComputerId ?? "").Trim().ToLowerInvariant()) + Ver;
            foreach (string b in Bases())
            {
                RemoveAnswer answer = ParseRemove(SafePost(b, "remove.php", fields));
                // Offline stands both for a transport failure and for an unknown phrase, so either
                // one moves on to the next base.
                if (answer != RemoveAnswer.Offline) return answer; //the server answered: that is the answer
            }
            return RemoveAnswer.Offline; //no server answered: nothing was removed anywhere
        }

        //the license code as the server knows it (no dashes/spaces)
        public static string CleanCode(string code) { return (code ?? "").Replace("-", "").Replace(" ", "").Trim(); }
        /// <summary>
        /// Base64 can contain +, / and =, so it is escaped to survive form or URL encoding.
        /// </summary>
        static string B64(string s) { return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""))); }
        static string Ver { get { return Constants.LicenseQueryExtras(); } }

        //computers.php answer: {"result":"ok","computers_total":1,"computers":[...],"email":"..."}
        public static ComputersAnswer ParseComputers(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JObject j;
            try { j = JObject.Parse(json); } catch (Exception) { return null; } //garbled = not a server answer, try the next base
            string result = (string)j["result"];
            if (string.IsNullOrEmpty(result)) return null;
            ComputersAnswer a = new ComputersAnswer { Result = result };
            // A non-ok answer is returned with Total 0 and an empty list.
            if (!a.Ok) return a; //an answer with no list
            a.Total = (int?)j["computers_total"] ?? 0;
            // "email" is preferred over "license_email"; the value is trimmed and kept only if
            // IsValidEmail accepts it.
            string emailText = ((string)j["email"] ?? (string)j["license_email"])?.Trim();
            if (SpywareReport.IsValidEmail(emailText)) a.Email = emailText;
            JArray rows = j["computers"] as JArray;
            // Rows that are not JSON objects are skipped instead of failing the whole parse.
            if (rows != null) foreach (JObject row in rows.OfType<JObject>())
            {
                a.Computers.Add(new SubscriptionComputer
                {
                    MachineId = (string)row["machine_id"] ?? "",
                    ComputerId = (string)row["computer_id"] ?? "",
                    MachineIdShort = (string)row["machine_id_short"] ?? ShortId((string)row["machine_id"]),
                    Name = (string)row["name"] ?? "",
                    ActivatedUtc = Utc((string)row["activated_utc"]),
                    LastSeenUtc = Utc((string)row["last_seen_utc"]),
                    IsThisPc = (bool?)row["this_pc"] == true
                });
            }
            return a;
        }

        //the short id derived from a long one: its first 6 chars
        static string ShortId(string machineId) { return string.IsNullOrEmpty(machineId) ? "" : machineId.Substring(0, Math.Min(6, machineId.Length)).ToLowerInvariant(); }

        public static bool IsTryLater(ComputersAnswer a) { return a != null && (a.Result == "try_later" || a.Result == "server_busy"); }

        static DateTime? Utc(string s)
        {
            DateTime t;
            // Text without a zone is taken as UTC, and text with an offset is converted to UTC;
            // unparseable or empty text gives null.
            return string.IsNullOrEmpty(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
                ? (DateTime?)null
                : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        //remove.php answer body: base64 of one ASCII phrase
        public static RemoveAnswer ParseRemove(string body)
        {
            string text;
            // A body that is not valid base64 is treated as no answer and returns Offline.
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String((body ?? "").Trim())); }
            catch (Exception) { return RemoveAnswer.Offline; }
            switch (text.Trim())
            {
                case "200OKRELEASED": return RemoveAnswer.Released;
                case "200OKNOT_REGISTERED": return RemoveAnswer.NotRegistered;
                case "200OKNOT_AUTHORIZED": return RemoveAnswer.NotAuthorized;
                case "200OKINVALID_CODE": return RemoveAnswer.InvalidCode;
                case "200OKTRY_LATER": return RemoveAnswer.TryLater;
                case "200OKSERVER_BUSY": return RemoveAnswer.ServerBusy;
                default: return RemoveAnswer.Offline; //unknown phrase = never sure that the server's job is done
            }
        }

        public static string ComputersLine(ComputersAnswer a, out string whyNot)
        {
            whyNot = null;
            if (a == null)
            {
                whyNot = "no answer from computers.php";
                return null;
            }
            if (!a.Ok)
            {
                whyNot = "computers.php answered " + a.Result;
                return null;
            }
            int shown = a.Computers.Count;
            int total = a.Total;
            // A total below 1, or more rows than the total, is treated as inconsistent. Example:
            // total 3 with 2 rows passes; total 3 with 4 rows fails.
            if (total < 1 || shown > total)
            {
                whyNot = "computers=" + shown + ", computers_total=" + total + "";
                return null;
            }
            // The localized text receives the total first and the listed count second.
            return Loc.P("Engine.License.ActivatedOn", total, shown);
        }

        string SafePost(string baseUrl, string script, string fields)
        {
            try { return HttpPost(baseUrl, script, fields); }
            catch (Exception ex)
            {
                if (Log != null) Log("[Subscription] " + baseUrl + script + ": " + ex.Message);
                return null; //this base failed - the caller takes the next one
            }
        }

        static string DefaultPost(string baseUrl, string script, string fields)
        {
            // Uses the shared license timeout for both the connect and the read/write limit, with
            // the default user agent.
            return LicenseRequest.Send(baseUrl, script, fields, (int)Constants.LICENSE_SERVER_TIMEOUT.TotalMilliseconds, null);
        }
    }
}
