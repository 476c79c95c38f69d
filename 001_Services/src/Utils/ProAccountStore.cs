/*
 * The Pro account that the licence server named with a valid answer for an activation code, kept
 * in one JSON file under the user's local application data (SpyZooka\pro-account.json). The code
 * itself is not written: the file holds the SHA-256 of the cleaned code, and Load returns the
 * account only for that same code. Any read or write failure reads as "no account". Nothing here
 * makes the product Pro.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Services.Utils
{
    public sealed class ProAccount
    {
        public string Email { get; set; }
    }

    public static class ProAccountStore
    {
        private static readonly string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "pro-account.json");

        private sealed class Stored
        {
            public string CodeHash { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// The account stored for activationCode, or null (no code, no file, another code's file).
        /// </summary>
        public static ProAccount Load(string activationCode)
        {
            string hash = Hash(activationCode);
            if (hash == null) return null;
            try
            {
                if (!System.IO.File.Exists(File)) return null;
                Stored s = JsonConvert.DeserializeObject<Stored>(System.IO.File.ReadAllText(File));
                return s != null && s.CodeHash == hash ? new ProAccount { Email = s.Email } : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Keeps the account email the licence server gave for activationCode, replacing any other.
        /// </summary>
        public static void Save(string activationCode, string email)
        {
            string hash = Hash(activationCode);
            string e = (email ?? "").Trim();
            if (hash == null || e.Length == 0 || e.Length > 254) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(new Stored { CodeHash = hash, Email = e }, Formatting.Indented));
            }
            catch (Exception) { }
        }

        // Dashes and spaces do not count, so differently written copies of a code match.
        private static string Hash(string activationCode)
        {
            string code = (activationCode ?? "").Replace("-", "").Replace(" ", "").Trim();
            if (code.Length == 0) return null;
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(code)).Select(b => b.ToString("x2")));
        }
    }
}
