/*
 * The API server's reputation endpoints. POST /api/fp-report (FalsePositiveReporter) takes a
 * false-positive report: a JSON object with a Detection and an MD5 or SHA-256 in hex; it is kept as
 * fp-reports/<n>.json under the data folder and answered 200 {"result":"ok"}. POST /api/samples
 * (FileSubmissionService) takes a sample ZIP whose entries are encrypted with the traditional
 * PKWARE cipher under the agreed password: the server opens it, checks that the entry named by a
 * SHA-256 holds content with that hash and that info.json names the same hash, keeps the archive
 * as samples/<sha256>.zip and answers 200. Anything else is answered 400.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace StandInServer
{
    public sealed class ReputationEndpoints : IEndpoints
    {
        private const string SamplePassword = "infected";

        public void Map(Server server)
        {
            server.Map("POST", "/api/fp-report", (request, response) =>
            {
                var report = Json(request.Body);
                string detection = (string)report?.Element("Detection");
                string md5 = (string)report?.Element("Md5"), sha = (string)report?.Element("Sha256");
                if (string.IsNullOrWhiteSpace(detection) || !(Hex(md5, 32) || Hex(sha, 64)))
                {
                    Server.Reply(response, "{\"result\":\"error\"}", status: 400);
                    return;
                }
                Keep(server, "fp-reports", Guid.NewGuid().ToString("N") + ".json", request.Body);
                Server.Reply(response, "{\"result\":\"ok\"}");
            });
            server.Map("POST", "/api/samples", (request, response) =>
            {
                Dictionary<string, byte[]> entries;
                try { entries = Open(request.Body); } catch (Exception) { entries = null; }
                string sha = entries?.Keys.FirstOrDefault(k => Hex(k, 64));
                var info = entries != null && entries.ContainsKey("info.json") ? Json(entries["info.json"]) : null;
                if (sha == null || Sha256(entries[sha]) != sha.ToLowerInvariant() || !string.Equals((string)info?.Element("Sha256"), sha, StringComparison.OrdinalIgnoreCase))
                {
                    Server.Reply(response, "{\"result\":\"error\"}", status: 400);
                    return;
                }
                Keep(server, "samples", sha.ToLowerInvariant() + ".zip", request.Body);
                Server.Reply(response, "{\"result\":\"ok\"}");
            });
        }

        private static void Keep(Server server, string folder, string name, byte[] body)
        {
            string dir = Path.Combine(server.DataFolder, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), body);
        }

        private static XElement Json(byte[] body)
        {
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(body ?? new byte[0], XmlDictionaryReaderQuotas.Max))
                {
                    var root = XElement.Load(reader);
                    return (string)root.Attribute("type") == "object" ? root : null;
                }
            }
            catch (Exception) { return null; }
        }

        private static bool Hex(string s, int length)
        {
            return s != null && s.Length == length && Regex.IsMatch(s, "^[0-9a-fA-F]+$");
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>The entries of the archive by name, each decrypted and inflated (local headers only).</summary>
        private static Dictionary<string, byte[]> Open(byte[] zip)
        {
            var entries = new Dictionary<string, byte[]>();
            var r = new BinaryReader(new MemoryStream(zip));
            while (r.BaseStream.Position + 30 <= zip.Length && r.ReadUInt32() == 0x04034b50)
            {
                r.ReadUInt16();
                ushort flags = r.ReadUInt16(), method = r.ReadUInt16();
                r.ReadUInt32();
                r.ReadUInt32();
                int size = (int)r.ReadUInt32();
                r.ReadUInt32();
                int nameLength = r.ReadUInt16(), extraLength = r.ReadUInt16();
                string name = Encoding.UTF8.GetString(r.ReadBytes(nameLength));
                r.ReadBytes(extraLength);
                byte[] data = r.ReadBytes(size);
                if ((flags & 1) == 0 || method != 8) throw new InvalidDataException("not an encrypted deflated entry");
                var body = Decrypt(data).Skip(12).ToArray();
                using (var inflated = new MemoryStream())
                {
                    using (var deflate = new DeflateStream(new MemoryStream(body), CompressionMode.Decompress)) deflate.CopyTo(inflated);
                    entries[name] = inflated.ToArray();
                }
            }
            return entries;
        }

        private static byte[] Decrypt(byte[] data)
        {
            uint[] keys = { 305419896, 591751049, 878082192 };
            foreach (char c in SamplePassword) Update(keys, (byte)c);
            var plain = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                uint temp = (keys[2] | 2) & 0xFFFF;
                plain[i] = (byte)(data[i] ^ (byte)((temp * (temp ^ 1)) >> 8));
                Update(keys, plain[i]);
            }
            return plain;
        }

        private static void Update(uint[] keys, byte b)
        {
            keys[0] = Crc(keys[0], b);
            keys[1] = (keys[1] + (keys[0] & 0xFF)) * 134775813 + 1;
            keys[2] = Crc(keys[2], (byte)(keys[1] >> 24));
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
