/*
 * Decides whether the process at the other end of the pipe may talk to the service, turning its
 * image path and session id into one Result plus a human-readable reason. The checks run cheapest
 * first and stop at the first failure, so a refused caller gets exactly one reason. Signature
 * checking, signer reading and the list of pinned test thumbprints are replaceable delegates.
 * IsAllowed collapses the outcome to yes or no.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Services.AppUpdate;
using Services.TrustRating;

namespace Services.Admin
{
    /// <summary>
    /// The service runs as LocalSystem, so it must know who is asking before it acts.
    ///
    /// Three questions, in order: is what knocked the pipe our program in its install folder,
    /// does it run for a signed-in user, and is that file validly signed by us.
    ///
    /// A test build only believes a certificate it has been told about (test-signing.txt);
    /// without one it checks the path only, and says so.
    /// </summary>
    public static class CallerCheck
    {
        public const string Publisher = "FennoLin, LLC";

        /// <summary>Who is on the other end of the pipe.</summary>
        public enum Result
        {
            Allowed,
            /// A test build with no test certificate on this PC: only the path was checked.
            AllowedPathOnly,
            /// A copy somewhere else, or not DraleRel at all.
            WrongFile,
            /// No valid signature, or the signer could not be read.
            NotSigned,
            /// Signed by somebody else entirely.
            WrongSigner,
            /// Runs in session 0 (a service), not for a signed-in user.
            WrongSession,
        }

        /// <summary>The signing certificate of a file, as far as the checks need it.</summary>
        public sealed class Signer
        {
            public string Name;
            public string Subject;
            public string Thumbprint;
            public string Issuer;
            public string[] Ekus;
            public string IssuerKeyId;
        }

        /// <summary>
        /// Whether a signer is ours: by its simple name, by the organisation in its subject,
        /// or by the update checks' own publisher rule.
        /// </summary>
        public static bool IsPublisher(Signer c)
        {
            if (c == null) return false;
            // Ordinal comparisons: a signer whose name differs only in case is not treated as
            // ours.
            if (string.Equals(c.Name, Publisher, StringComparison.Ordinal)) return true;
            // Subject parts are split on commas outside quotes and trimmed, so a part such as O=Name or O="Name"
            // is compared after the O= prefix and any surrounding quotes are removed.
            foreach (var part in Regex.Split(c.Subject ?? "", ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
            {
                var p = part.Trim();
                if (p.StartsWith("O=", StringComparison.Ordinal) &&
                    string.Equals(p.Substring(2).Trim('"'), Publisher, StringComparison.Ordinal))
                    return true;
            }
            // When neither the simple name nor an O= part matches, the decision passes entirely to
            // the update checks' publisher rule.
            return UpdateSecurity.IsOurPublisher(c.Subject, c.Issuer, c.Ekus, c.IssuerKeyId);
        }

        public static string TestSigningFile =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "DraleRel", "test-signing.txt");

        /// True only in test builds.
        public static bool IsTestBuild = false;

        /// <summary>
        /// Lines of test-signing.txt that parse as an SHA-1 thumbprint, one per line.
        /// Read only in a test build.
        /// </summary>
        public static Func<string[]> TestThumbprints = () =>
        {
            if (!IsTestBuild)
                return new string[0];
            try
            {
                // Each line is trimmed, stripped of spaces and upper-cased, so a thumbprint
                // written in spaced lower-case pairs still matches; lines that are not then
                // exactly 40 characters, such as blanks, are dropped. Any read error yields an
                // empty list, which in a test build means path-only checking.
                return File.Exists(TestSigningFile)
                    ? File.ReadAllLines(TestSigningFile)
                          .Select(l => l.Trim().Replace(" ", "").ToUpperInvariant())
                          .Where(l => l.Length == 40).ToArray()
                    : new string[0];
            }
            catch (Exception) { return new string[0]; }
        };

        /// <summary>Verifies the file's embedded signature; 0 means valid.</summary>
        public static Func<string, int> VerifySignature = p => Authenticode.VerifyEmbeddedOnly(p);

        public static Func<string, Signer> SignerOf = p =>
        {
            try
            {
                // CreateFromSignedFile reads the certificate of the file's signer; any failure,
                // including on an unsigned file, returns null, which Check reports as NotSigned.
                using (var signed = X509Certificate.CreateFromSignedFile(p))
                using (var cert = new X509Certificate2(signed))
                {
                    return new Signer
                    {
                        Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                        Subject = cert.Subject,
                        Thumbprint = cert.Thumbprint,
                        Issuer = cert.Issuer,
                        Ekus = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                                    .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>())
                                    .Select(o => o.Value).ToArray(),
                        IssuerKeyId = UpdateSecurity.IssuerKeyIdOf(cert),
                    };
                }
            }
            catch (Exception) { return null; }
        };

        /// <summary>
        /// Every refusal and AllowedPathOnly fill why with a reason; why stays null only for
        /// Allowed.
        /// </summary>
        public static Result Check(string imagePath, string installFolder, int sessionId, out string why)
        {
            why = null;
            // The path test comes first, so a file outside the install folder is refused without
            // its signature ever being read.
            if (!AdminPolicy.IsAllowedCaller(imagePath, installFolder))
            {
                why = "not DraleRel in its install folder: " + imagePath;
                return Result.WrongFile;
            }
            // Checked before the signature.
            if (sessionId == 0)
            {
                why = "runs in session 0 (a service), not for a signed-in user";
                return Result.WrongSession;
            }
            // When IsTestBuild is false the default delegate returns no thumbprints, so only the
            // publisher rule can admit a signed file.
            var pinned = TestThumbprints();
            if (IsTestBuild && pinned.Length == 0)
            {
                why = "test build without a test certificate on this PC: path checked only";
                return Result.AllowedPathOnly;
            }
            int code = VerifySignature(imagePath);
            if (code != 0)
            {
                // The verifier's code is shown as eight hex digits; a negative code prints in
                // two's complement, for example -1 as 0xFFFFFFFF.
                why = "no valid signature (0x" + code.ToString("X8") + ")";
                return Result.NotSigned;
            }
            var s = SignerOf(imagePath);
            if (s == null) { why = "signer unreadable"; return Result.NotSigned; }
            if (IsPublisher(s))
                return Result.Allowed;
            // Pinned by exact thumbprint.
            if (pinned.Contains(s.Thumbprint?.ToUpperInvariant()))
                return Result.Allowed;
            why = "signed by someone else: " + s.Subject;
            return Result.WrongSigner;
        }

        /// <summary>
        /// AllowedPathOnly counts as allowed, so a test build without a test certificate accepts
        /// any caller that passes the path and session checks.
        /// </summary>
        public static bool IsAllowed(Result r) =>
            r == Result.Allowed || r == Result.AllowedPathOnly;
    }
}
