/*
 * Stand-in for the SharpRaven error-reporting client (not served by the package registry here).
 * Capture turns an event into the JSON that an error-tracking server's store endpoint takes and
 * posts it to the server the DSN names, with the DSN's key in the X-Sentry-Auth header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SharpRaven.Data;

namespace SharpRaven
{
    /// <summary>A DSN: scheme://public_key@host[:port]/project_id.</summary>
    public class Dsn
    {
        public Dsn(string dsn)
        {
            var uri = new Uri(dsn);
            PublicKey = uri.UserInfo.Split(':')[0];
            ProjectID = uri.AbsolutePath.Trim('/');
            SentryUri = new Uri(uri.Scheme + "://" + uri.Authority + "/api/" + ProjectID + "/store/");
        }

        public string PublicKey { get; }
        public string ProjectID { get; }
        public Uri SentryUri { get; }
    }

    public class RavenClient
    {
        public RavenClient(string dsn)
        {
            CurrentDsn = new Dsn(dsn);
        }

        public Dsn CurrentDsn { get; }

        public int Timeout { get; set; } = 5000;
        public string Release { get; set; }
        public string Environment { get; set; }

        private readonly List<Breadcrumb> _trail = new List<Breadcrumb>();

        /// <summary>Keeps a breadcrumb; the next events carry the trail (the last 100).</summary>
        public void AddTrail(Breadcrumb breadcrumb)
        {
            lock (_trail)
            {
                _trail.Add(breadcrumb);
                if (_trail.Count > 100) _trail.RemoveAt(0);
            }
        }

        /// <summary>Sends the event; returns its id, or null when the server did not take it.</summary>
        public string Capture(SentryEvent @event)
        {
            var id = Guid.NewGuid().ToString("N");
            var body = new Dictionary<string, object>
            {
                ["event_id"] = id,
                ["timestamp"] = DateTime.UtcNow.ToString("s"),
                ["level"] = @event.Level.ToString().ToLowerInvariant(),
                ["platform"] = "csharp",
                ["message"] = @event.Message?.Message ?? @event.Exception?.Message,
                ["release"] = Release,
                ["environment"] = Environment,
                ["extra"] = @event.Extra,
                ["tags"] = @event.Tags,
            };
            if (@event.Fingerprint.Count > 0) body["fingerprint"] = @event.Fingerprint;
            lock (_trail)
            {
                if (_trail.Count > 0)
                {
                    body["breadcrumbs"] = new { values = _trail.Select(b => new { timestamp = b.Timestamp.ToString("s"), category = b.Category, message = b.Message, level = b.Level.ToString().ToLowerInvariant(), data = b.Data }).ToList() };
                }
            }
            if (@event.Exception != null)
            {
                body["exception"] = new[]
                {
                    new { type = @event.Exception.GetType().FullName, value = @event.Exception.Message, stacktrace = @event.Exception.StackTrace }
                };
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(CurrentDsn.SentryUri);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = Timeout;
                request.Headers["X-Sentry-Auth"] = "Sentry sentry_version=7, sentry_client=SharpRaven/2.4, sentry_key=" + CurrentDsn.PublicKey;
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (request.GetResponse())
                {
                }
                return id;
            }
            catch (WebException)
            {
                // Only a WebException gives null in this stub, so any other exception thrown while
                // the body is serialised or the request is sent reaches the caller; SharpRaven's
                // client catches every failure while sending and returns null.
                return null;
            }
        }
    }
}
