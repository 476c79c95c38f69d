/*
 * Builds a user's translation report as a multipart form and posts it to each base URL in turn
 * until one gives a usable answer. Build writes the text fields, serializes the items as one JSON
 * array through ItemsJson and attaches the screenshot only when it passes the size and PNG checks.
 * SendAsync moves to the next host after an exception or a 5xx status and hands any other response
 * to Parse, which maps the status and JSON body to an Outcome. MessageFor turns the resulting
 * Answer into a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Services.Localization
{
    /// <summary>One string in a translation report.</summary>
    public sealed class TranslationReportItem
    {
        public string Key { get; set; } = "";
        public string Text { get; set; } = "";
        public string Source { get; set; } = "";
        public bool Flagged { get; set; }
        /// <summary>
        /// Null or whitespace means no suggestion, and ItemsJson then leaves the field out.
        /// </summary>
        public string Suggested { get; set; }
    }

    public sealed class TranslationReportData
    {
        public string InstallId { get; set; } = "";
        public string Version { get; set; } = "";
        public string Lang { get; set; } = "";
        public string Screen { get; set; } = "";
        /// <summary>Sent as one JSON field.</summary>
        public List<TranslationReportItem> Items { get; set; } = new List<TranslationReportItem>();
        public string BetterWording { get; set; } = "";
        /// <summary>A raw PNG. The part is attached only when valid bytes are there.</summary>
        public byte[] ScreenshotPng { get; set; }
    }

    /// <summary>The wire shape of a translation report and its sending.</summary>
    public static class TranslationReport
    {
        public const string ApiPath = "/api/translation-report";
        /// <summary>
        /// These are the form field names; MessageFor also compares a rejection token with
        /// FieldItems.
        /// </summary>
        public const string FieldIid = "iid", FieldVersion = "v", FieldLang = "lang", FieldScreen = "screen",
            FieldItems = "items", FieldBetterWording = "better_wording", FieldScreenshot = "screenshot";
        public const string ScreenshotFileName = "screenshot.png";
        public const string ItemKey = "key", ItemText = "text", ItemSource = "source", ItemFlagged = "flagged",
            ItemSuggested = "suggested";
        /// <summary>Tried in order; the next host is used when one fails.</summary>
        public static string[] BaseUrls = { "https://registration.dralerel.com", "https://registration2.dralerel.com" };
        /// <summary>
        /// The text limits count UTF-16 characters, as Cut does, and MaxScreenshotBytes is
        /// 2,097,152.
        /// </summary>
        public const int MaxBetterWording = 2000, MaxSuggested = 2000, MaxScreenshotBytes = 2 * 1024 * 1024, MaxItems = 300;
        /// <summary>
        /// This is set on each HttpClient, so it bounds each host's attempt separately.
        /// </summary>
        public static TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>At most <see cref="MaxItems"/> rows; a suggestion is written only when one was given.</summary>
        public static string ItemsJson(IEnumerable<TranslationReportItem> items)
        {
            var rows = new Newtonsoft.Json.Linq.JArray();
            // Items past MaxItems are dropped without notice. Null strings go out empty, and a
            // suggestion is trimmed and cut to MaxSuggested.
            foreach (var i in items.Take(MaxItems))
            {
                var o = new Newtonsoft.Json.Linq.JObject
                {
                    [ItemKey] = i.Key ?? "", [ItemText] = i.Text ?? "", [ItemSource] = i.Source ?? "",
                    [ItemFlagged] = i.Flagged
                };
                if (!string.IsNullOrWhiteSpace(i.Suggested)) o[ItemSuggested] = Cut(i.Suggested.Trim(), MaxSuggested);
                rows.Add(o);
            }
            return rows.ToString(Newtonsoft.Json.Formatting.None);
        }

        static string Cut(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }

        public static MultipartFormDataContent Build(TranslationReportData d)
        {
            var form = new MultipartFormDataContent("----DraleRelTranslationReport" + Guid.NewGuid().ToString("N"));
            // Null values are sent as empty UTF-8 text, and names are quoted for the
            // Content-Disposition header.
            void Field(string name, string value) { form.Add(new StringContent(value ?? "", Encoding.UTF8), Quote(name)); }
            Field(FieldIid, d.InstallId);
            Field(FieldVersion, d.Version);
            Field(FieldLang, d.Lang);
            Field(FieldScreen, d.Screen);
            Field(FieldItems, ItemsJson(d.Items));
            Field(FieldBetterWording, Cut((d.BetterWording ?? "").Trim(), MaxBetterWording));
            // An empty, oversized or non-PNG screenshot is left out without error, and the report
            // still carries its text.
            if (d.ScreenshotPng != null && d.ScreenshotPng.Length > 0 && d.ScreenshotPng.Length <= MaxScreenshotBytes && IsPng(d.ScreenshotPng))
            {
                var png = new ByteArrayContent(d.ScreenshotPng);
                png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(png, Quote(FieldScreenshot), Quote(ScreenshotFileName));
            }
            return form;
        }

        static string Quote(string s) { return "\"" + s + "\""; }

        public static bool IsPng(byte[] b)
        {
            // Compares the fixed eight-byte PNG signature; the length test demands more than eight
            // bytes, so a buffer holding only the signature fails.
            return b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 &&
                b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A;
        }

        public enum Outcome { Sent, RateLimited, Rejected, Failed }

        public sealed class Answer
        {
            public Outcome Outcome { get; }
            public string Id { get; }
            /// <summary>The server's own token when it sent one, else a client token.</summary>
            public string Error { get; }
            public string Host { get; }
            public Answer(Outcome o, string id, string error, string host) { Outcome = o; Id = id; Error = error; Host = host; }
            public bool Ok { get { return Outcome == Outcome.Sent; } }
            public string Message { get { return MessageFor(this); } }
        }

        /// <summary>Never throws: a failure comes back as an <see cref="Answer"/>.</summary>
        public static async Task<Answer> SendAsync(TranslationReportData d, HttpMessageHandler handler = null,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // An exception from the EnableModernTls call is ignored so sending still goes ahead.
            try { Services.AppUpdate.UpdateSecurity.EnableModernTls(); } catch (Exception) { }
            // This is returned when every host fails; with no base URLs it is a network failure
            // with no host.
            Answer last = new Answer(Outcome.Failed, null, "network", null);
            foreach (string host in BaseUrls)
            {
                // A cancelled token stops the loop at once with cancelled. A timeout also throws
                // OperationCanceledException but leaves the token alone, so it counts as a network
                // failure and the next host is tried.
                try
                {
                    // The caller's handler is not disposed with the client, so it serves every
                    // host in turn; each attempt builds its own form body.
                    using (var http = handler != null ? new HttpClient(handler, false) : new HttpClient())
                    using (var body = Build(d))
                    {
                        http.Timeout = Timeout;
                        using (var resp = await http.PostAsync(host.TrimEnd('/') + ApiPath, body, ct).ConfigureAwait(false))
                        {
                            string text = resp.Content != null ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                            int status = (int)resp.StatusCode;
                            // Only a 5xx moves on to the next host; any lower status, 4xx
                            // included, returns at once through Parse.
                            if (status >= 500) { last = new Answer(Outcome.Failed, null, "http_" + status, host); continue; }
                            return Parse(status, text, host);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new Answer(Outcome.Failed, null, "cancelled", host); }
                catch (Exception) { last = new Answer(Outcome.Failed, null, "network", host); }
            }
            return last;
        }

        public static Answer Parse(int status, string body, string host)
        {
            Newtonsoft.Json.Linq.JObject o = null;
            // A body that is not a JSON object leaves o null, so ok is false and id and error are
            // null.
            try { o = Newtonsoft.Json.Linq.JObject.Parse(body ?? ""); }
            catch (Exception) { }
            // ok must be a JSON boolean true; the string "true" does not count.
            bool ok = o != null && o["ok"] != null && o["ok"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)o["ok"];
            string id = (string)o?["id"], error = (string)o?["error"];
            // Status 200 with {"ok":true,"id":"7"} is Sent. Status 200 without ok true falls
            // through every branch and is Failed, with the body's error or http_200.
            if (status >= 200 && status < 300 && ok) return new Answer(Outcome.Sent, id, null, host);
            // A rate_limited token wins over any status, and a 429 is rate limited whatever the
            // body says.
            if (error == "rate_limited" || status == 429) return new Answer(Outcome.RateLimited, null, "rate_limited", host);
            if (status >= 400 && status < 500) return new Answer(Outcome.Rejected, null, error ?? "http_" + status, host);
            return new Answer(Outcome.Failed, null, error ?? "http_" + status, host);
        }

        /// <summary>The localized message for an answer.</summary>
        public static string MessageFor(Answer a)
        {
            switch (a.Outcome)
            {
                case Outcome.Sent: return Loc.T("I18nQa.Report.Result.Sent");
                case Outcome.RateLimited: return Loc.T("I18nQa.Report.Result.RateLimited");
                case Outcome.Rejected:
                    // Screenshot rejections share one message and an items rejection has its own;
                    // any other token is put into the generic message.
                    if (a.Error == "screenshot_not_png" || a.Error == "screenshot_too_large") return Loc.T("I18nQa.Report.Result.Screenshot");
                    if (a.Error == FieldItems) return Loc.T("I18nQa.Report.Result.Items");
                    return Loc.F("I18nQa.Report.Result.Rejected", a.Error ?? "");
                // Every Failed answer, cancelled and network errors included, shares one message.
                default: return Loc.T("I18nQa.Report.Result.Failed");
            }
        }
    }
}
