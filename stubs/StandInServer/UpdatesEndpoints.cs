/*
 * The definitions API of the update hosts. Everything else these clients fetch is a static file
 * under DataFolder: fennolin/updates.ini and the package it names (program update),
 * definitions/latest.json and definitions/delta/<version>.pkg (definitions). The API answers from
 * those files and what the request says (the published version is the highest delta there):
 *   GET /api/definitions/delta?from=N  204 when N is the published version or newer, 200 with
 *       definitions/delta/<N+1>.pkg when that one step reaches it, else 409 (take the full one);
 *   GET /api/definitions/full          200 with definitions/full.pkg, 404 without one.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public sealed class UpdatesEndpoints : IEndpoints
    {
        public void Map(Server server)
        {
            server.Map("GET", "/api/definitions/delta", (request, response) =>
            {
                var query = Regex.Match(request.Query ?? "", "[?&]from=(-?\\d{1,9})(&|$)");
                if (!query.Success)
                {
                    Server.Reply(response, "{\"error\":\"from is required\"}", status: 400);
                    return;
                }
                int from = int.Parse(query.Groups[1].Value);
                int published = PublishedVersion(server);
                if (published <= 0) { response.StatusCode = 404; return; }
                if (from >= published) { response.StatusCode = 204; return; }
                string step = Path.Combine(server.DataFolder, "definitions", "delta", (from + 1) + ".pkg");
                if (from > 0 && from + 1 == published && File.Exists(step)) Send(response, step);
                else response.StatusCode = 409;
            });
            server.Map("GET", "/api/definitions/full", (request, response) =>
            {
                string full = Path.Combine(server.DataFolder, "definitions", "full.pkg");
                if (File.Exists(full)) Send(response, full);
                else response.StatusCode = 404;
            });
        }

        /// <summary>The highest version among definitions/delta/<version>.pkg, 0 when there is none.</summary>
        private static int PublishedVersion(Server server)
        {
            string deltas = Path.Combine(server.DataFolder, "definitions", "delta");
            if (!Directory.Exists(deltas)) return 0;
            int published = 0, v;
            foreach (string file in Directory.GetFiles(deltas, "*.pkg"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(file), out v) && v > published) published = v;
            return published;
        }

        private static void Send(HttpListenerResponse response, string path)
        {
            byte[] data = File.ReadAllBytes(path);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
