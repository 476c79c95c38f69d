/*
 * Bookkeeping for one release-health session: a random session id, the anonymous device id,
 * release and environment, the start time, an error count, a sequence number, whether the opening
 * update is still to be sent, and the status ("ok" until the session ends as "exited" or
 * "crashed"). ToEnvelope writes the current state as a session envelope (an envelope header, a
 * "session" item header and the session payload, one JSON document per line) without changing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;

namespace Services.Utils
{
    public sealed class TelemetrySession
    {
        private readonly string _sid = Guid.NewGuid().ToString();

        /// <summary>
        /// The anonymous device id; left out of the payload when empty.
        /// </summary>
        public string Did { get; set; }

        public string Release { get; set; }

        public string Environment { get; set; }

        public DateTime StartedUtc { get; } = DateTime.UtcNow;

        /// <summary>
        /// True until the opening update has been built; only that update carries init=true.
        /// </summary>
        public bool Init { get; set; } = true;

        public int Seq { get; set; }

        /// <summary>
        /// A field so Telemetry.NoteError can raise it with Interlocked from any thread.
        /// </summary>
        public int Errors;

        public string Status { get; set; } = "ok";

        public string ToEnvelope(DateTime utcNow)
        {
            DateTime now = utcNow.Kind == DateTimeKind.Local ? utcNow.ToUniversalTime() : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
            int errors = Volatile.Read(ref Errors);
            string status = string.IsNullOrEmpty(Status) ? "ok" : Status;
            // A crashed session counts its crash as an error even when none was noted before.
            if (status == "crashed" && errors < 1) errors = 1;
            var attrs = new Dictionary<string, object>
            {
                ["release"] = Release ?? "",
                ["environment"] = Environment ?? "",
            };
            var payload = new Dictionary<string, object>
            {
                ["sid"] = _sid,
                ["init"] = Init,
                ["started"] = Iso(StartedUtc),
                ["timestamp"] = Iso(now),
                ["seq"] = Seq,
                // Seconds since the start, never negative when the clock moved back.
                ["duration"] = Math.Round(Math.Max(0d, (now - StartedUtc).TotalSeconds), 3),
                ["status"] = status,
                ["errors"] = errors,
                ["attrs"] = attrs,
            };
            if (!string.IsNullOrEmpty(Did)) payload["did"] = Did;
            string header = JsonConvert.SerializeObject(new Dictionary<string, object> { ["sent_at"] = Iso(now) });
            string item = JsonConvert.SerializeObject(new Dictionary<string, object> { ["type"] = "session" });
            return header + "\n" + item + "\n" + JsonConvert.SerializeObject(payload) + "\n";
        }

        private static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
