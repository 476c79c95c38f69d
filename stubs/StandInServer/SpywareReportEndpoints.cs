/*
 * The spyware report endpoint (Constants.SPYWARE_REPORT_URL, POST /api/spyware-report): takes the
 * JSON report that SpywareReport.Upload posts, checks that it is a report (an object with a Format
 * number and an Entries array), keeps it as spyware-reports/<ticket>.json under the data folder and
 * answers "ok:<ticket>". Anything else is answered 400 with {"result":"error"}.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;

namespace StandInServer
{
    public sealed class SpywareReportEndpoints : IEndpoints
    {
        public void Map(Server server)
        {
            server.Map("POST", "/api/spyware-report", (request, response) =>
            {
                if (!IsReport(request.Body))
                {
                    Server.Reply(response, "{\"result\":\"error\",\"message\":\"not a report\"}", status: 400);
                    return;
                }
                string ticket = DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string folder = Path.Combine(server.DataFolder, "spyware-reports");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, ticket + ".json"), request.Body);
                Server.Reply(response, "ok:" + ticket, "text/plain");
            });
        }

        /// <summary>A JSON object whose Format is a number and whose Entries is an array.</summary>
        private static bool IsReport(byte[] body)
        {
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(body ?? new byte[0], XmlDictionaryReaderQuotas.Max))
                {
                    var root = XElement.Load(reader);
                    var format = root.Element("Format");
                    var list = root.Element("Entries");
                    return (string)root.Attribute("type") == "object" && (string)format?.Attribute("type") == "number"
                        && (string)list?.Attribute("type") == "array";
                }
            }
            catch (Exception) { return false; }
        }
    }
}
