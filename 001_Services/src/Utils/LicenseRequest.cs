/*
 * Sends one license-server request. Hosts that LicenseServers flags as old get a GET with the
 * fields in the URL; all others get a form-encoded POST. Build works out the method, URL and body,
 * and Send issues the request with HttpWebRequest and returns the response text. SendOverride is
 * consulted after Build, so tests see exactly the request that would be sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Services.Definitions;

namespace Services.Utils
{
    //one place for the license server's HTTP call: POST (old servers: GET)
    public static class LicenseRequest
    {
        //seam: used in unit tests (null = really send the request)
        public static Func<string, string, string, string> SendOverride;

        //does this server take the query as a URL (old servers) or as a body?
        public static bool UsesUrlForm(string baseUrl) { return LicenseServers.IsOldHost(baseUrl); }

        //the whole request, derived the same way for both forms (tests inspect it without any request being sent)
        public static void Build(string baseUrl, string script, string fields, out string method, out string url, out string body)
        {
            // Leading ? and & are trimmed so either form is well formed. Example: "&p0=a&p1=b"
            // becomes "p0=a&p1=b"; an empty query adds no "?".
            string query = (fields ?? "").TrimStart('?', '&');
            if (UsesUrlForm(baseUrl))
            {
                method = "GET";
                url = baseUrl + script + (query.Length > 0 ? "?" + query : "");
                body = null;
                return;
            }
            method = "POST";
            url = baseUrl + script;
            body = query;
        }

        public static string Send(string baseUrl, string script, string fields, int timeoutMs, string userAgent = null)
        {
            string method, url, body;
            Build(baseUrl, script, fields, out method, out url, out body);
            if (SendOverride != null) return SendOverride(method, url, body);
            // Adds TLS 1.2 to the process-wide protocol set without removing the others; any
            // failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Method = method;
            req.KeepAlive = true;
            req.UserAgent = userAgent ?? Constants.UserAgent;
            if (body != null)
            {
                // The body length is set before the stream is written, as HttpWebRequest requires
                // for a sized post.
                req.ServicePoint.Expect100Continue = false; //the form post is small: no 100-continue handshake wanted
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // A non-success status makes GetResponse throw a WebException; callers such as
            // SafePost catch it and try the next base.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
