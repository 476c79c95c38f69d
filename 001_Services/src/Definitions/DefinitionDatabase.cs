/*
 * Looks up a file in the definition store by hash and turns a matching row into a
 * FileSpywareDefinition. Match hashes the file itself through the cached FileHashes, while
 * MatchHashes takes hashes already known. Both try the MD5 index first, confirm against the row's
 * SHA-256 when the row has one, and can fall back to a SHA-256 lookup. Hit then builds the result
 * and hands the name and category to ThreatClassifier.Remember.
 */
using System;
using System.Data.SQLite;

namespace Services.Definitions
{
    /// <summary>
    /// One definition record as returned by IDefinitionQueries; a null or empty Sha256 means an MD5
    /// match alone counts as a hit.
    /// </summary>
    public sealed class DefinitionRow
    {
        public string Name { get; set; } = "";
        public string Category { get; set; }
        public string Sha256 { get; set; }
        public DateTime? SuspiciousSince { get; set; }
    }

    /// <summary>
    /// Matching is hash-only: the definition list carries no filenames, so
    /// a file is checked (cheaply, MD5 first) against every downloaded
    /// definition, and a hit reports whatever the definition says.
    /// </summary>
    public static class DefinitionMatcher
    {
        public static Services.Models.Antispyware.FileSpywareDefinition Match(
            string path, IDefinitionQueries q)
        {
            // With a sha256-only index both hashes are taken in the same
            // pass, so the file is read once.
            bool sha256Only = false;
            // If reading HasSha256Only throws, matching carries on as if the index were not
            // sha256-only.
            try { sha256Only = q.HasSha256Only; } catch (Exception) { }
            var h = FileHashes.Get(path, sha256Only);
            if (h == null || h.Md5 == null) return null;
            var row = q.ByMd5(h.Md5);
            if (row != null)
            {
                if (string.IsNullOrEmpty(row.Sha256)) return Hit(row, "md5", h);
                // The row demands a SHA-256 that the first pass skipped, so the file is hashed
                // again with SHA-256; a row whose SHA-256 differs is not a hit and falls through.
                if (h.Sha256 == null) h = FileHashes.Get(path, true);
                if (h != null && string.Equals(
                    h.Sha256, row.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Hit(row, "sha256", h);
            }
            // A sha256-only index is also searched by sha256 directly.
            if (sha256Only && h != null && h.Sha256 != null)
            {
                var row2 = q.BySha256(h.Sha256);
                if (row2 != null) return Hit(row2, "sha256", h);
            }
            return null;
        }

        /// <summary>
        /// Lookup from hashes already computed elsewhere, so the file is
        /// not read again.
        /// </summary>
        public static Services.Models.Antispyware.FileSpywareDefinition MatchHashes(
            string md5, string sha256, IDefinitionQueries q)
        {
            if (string.IsNullOrEmpty(md5) && string.IsNullOrEmpty(sha256))
                return null;
            // Hashes are lowercased to line up with the lowercase hex that FileHashes.Hex
            // produces.
            var h = new FileHashes.Result
            {
                Md5 = md5?.ToLowerInvariant(),
                Sha256 = sha256?.ToLowerInvariant()
            };
            var row = string.IsNullOrEmpty(h.Md5) ? null : q.ByMd5(h.Md5);
            if (row != null)
            {
                if (string.IsNullOrEmpty(row.Sha256)) return Hit(row, "md5", h);
                if (string.Equals(h.Sha256, row.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    return Hit(row, "sha256", h);
            }
            // Unlike Match, this SHA-256 lookup runs whenever a SHA-256 was given, not only for
            // sha256-only indexes, so it also catches an MD5 row whose SHA-256 disagreed.
            if (!string.IsNullOrEmpty(h.Sha256))
            {
                var row2 = q.BySha256(h.Sha256);
                if (row2 != null) return Hit(row2, "sha256", h);
            }
            return null;
        }

        private static Services.Models.Antispyware.FileSpywareDefinition Hit(
            DefinitionRow r, string by, FileHashes.Result h)
        {
            Services.Definitions.ThreatClassifier.Remember(r.Name, r.Category);
            return new Services.Models.Antispyware.FileSpywareDefinition(r.Name ?? "")
            {
                Category = r.Category,
                MatchedBy = by,
                Md5 = h.Md5,
                Sha256 = h.Sha256,
                SuspiciousSince = r.SuspiciousSince
            };
        }
    }
}
