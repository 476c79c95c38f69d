/*
 * Answers file and folder questions for footprint checks: existence, listings, size, and MD5 or
 * SHA-256 hashes. Each call catches every exception and reports absence instead, as false, an
 * empty list, -1 or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Services.Footprints
{
    /// <summary>Production filesystem adapter (per-call failures -> absent). I/O: read metadata/hash only.</summary>
    public sealed class RealFootprintFileSystem : IFootprintFileSystem
    {
        /// <summary>
        /// Listings keep only the first this-many entries the file system returns.
        /// </summary>
        public const int MaxEntriesPerFolder = 5000; // deliberate safety cap so a huge folder cannot stall

        public bool FileExists(string path)
        { try { return File.Exists(path); } catch (Exception) { return false; } }

        public bool DirectoryExists(string path)
        { try { return Directory.Exists(path); } catch (Exception) { return false; } }

        public IEnumerable<string> FileNames(string dir)
        {
            // ToList runs the lazy enumeration inside the try, so errors raised while listing are
            // caught here; only bare names, not full paths, are returned.
            try { return Directory.EnumerateFiles(dir).Take(MaxEntriesPerFolder).Select(Path.GetFileName).ToList(); }
            catch (Exception) { return new string[0]; }
        }

        public IEnumerable<string> DirectoryNames(string dir)
        {
            try { return Directory.EnumerateDirectories(dir).Take(MaxEntriesPerFolder).Select(Path.GetFileName).ToList(); }
            catch (Exception) { return new string[0]; }
        }

        public long FileSize(string path)
        { try { return new FileInfo(path).Length; } catch (Exception) { return -1; } }

        public string Md5(string path)
        { try { return Services.Utils.MD5Utils.ComputeFileHash(path); } catch (Exception) { return null; } }

        public string Sha256(string path)
        {
            try
            {
                // Sharing read, write and delete lets a file that another process holds open still
                // be hashed; the result is 64 lowercase hex characters.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (SHA256 sha = SHA256.Create())
                { return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2"))); }
            }
            catch (Exception) { return null; }
        }
    }
}
