/*
 * The installed-apps report endpoint (Constants.BELVAREX_API + BELVAREX_STORE_INSTALLED_APPS,
 * POST /api/uninstaller/installed-apps): takes the JSON list of installed programs that
 * UninstallerReportService posts, checks that it is a list of programs (an array of objects, each
 * with a Name string), keeps it as installed-apps/<ticket>.json under the data folder and answers
 * {"result":"ok","count":n}. Anything else is answered 400 with {"result":"error"}.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;

namespace StandInServer
{
    public sealed class UninstallerEndpoints : IEndpoints
    {
        public void Map(Server server)
        {
            server.Map("POST", "/api/uninstaller/installed-apps", (request, response) =>
            {
                int count = Programs(request.Body);
                if (count < 0)
                {
                    Server.Reply(response, "{\"result\":\"error\",\"message\":\"not a list of programs\"}", status: 400);
                    return;
                }
                string ticket = DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string folder = Path.Combine(server.DataFolder, "installed-apps");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, ticket + ".json"), request.Body);
                Server.Reply(response, "{\"result\":\"ok\",\"count\":" + count + "}");
            });
        }

        /// <summary>How many programs the JSON array holds; -1 when it is not an array of objects with a Name string.</summary>
        private static int Programs(byte[] body)
        {
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(body ?? new byte[0], XmlDictionaryReaderQuotas.Max))
                {
                    var root = XElement.Load(reader);
                    if ((string)root.Attribute("type") != "array") return -1;
                    var items = root.Elements().ToList();
                    bool all = items.All(i => (string)i.Attribute("type") == "object" && (string)i.Element("Name")?.Attribute("type") == "string");
                    return all ? items.Count : -1;
                }
            }
            catch (Exception) { return -1; }
        }
    }
}
