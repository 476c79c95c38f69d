/*
 * MD5 digests as lowercase hex, the form the definition database stores and matches against:
 * ComputeFileHash hashes a file's bytes and ComputeHash the UTF-8 bytes of a text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Services.Utils
{
    public static class MD5Utils
    {
        /// <summary>
        /// The file is read as a stream with others allowed to read and write it, so a file that
        /// another program holds open can still be hashed. A missing or unreadable file throws.
        /// </summary>
        public static string ComputeFileHash(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Null is hashed as the empty text, so it gives the digest of zero bytes.
        /// </summary>
        public static string ComputeHash(string text)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
            }
        }

        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
