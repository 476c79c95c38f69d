/*
 * Decides whether a program reading a real or decoy credential file should raise an alert, and
 * defines the alert record and the saved state of alerts and allowed programs. ShouldAlert checks
 * its exits in order: no target, no program, the tool's own executables, the allowed list,
 * antivirus folders and known readers. It then applies the decoy rule or the real-secret rule,
 * based on trust.
 */
using System.Collections.Generic;
using System.Linq;
using Services.TrustRating;

namespace Services.SecretsGuard
{
    public class SecretRead
    {
        public string Path { get; set; }
        public string Kind { get; set; }
        public bool Decoy { get; set; }
    }

    public class SecretsAlert
    {
        public string Id { get; set; }
        public System.DateTime TimeUtc { get; set; }
        public string Program { get; set; }
        public string Trust { get; set; }
        public string Publisher { get; set; }
        public string DownloadedFrom { get; set; }
        public System.DateTime? FileCreatedUtc { get; set; }
        public System.Collections.Generic.List<int> Pids { get; set; } = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<SecretRead> Read { get; set; } = new System.Collections.Generic.List<SecretRead>();
        public string Decision { get; set; } = "";
        public string QuarantineId { get; set; }
    }

    public class SecretsState
    {
        public System.Collections.Generic.List<string> Allowed { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<SecretsAlert> Alerts { get; set; } = new System.Collections.Generic.List<SecretsAlert>();
    }

    public static class SecretsRules
    {
        /// <summary>
        /// Programs commonly used to run scripts, fetch, pack or copy files. When one of them reads
        /// a decoy, it alerts whatever its trust, unless an earlier exit applies.
        /// </summary>
        private static readonly HashSet<string> ScriptHosts = new HashSet<string>(
            new[] { "powershell.exe", "pwsh.exe", "powershell_ise.exe", "python.exe", "pythonw.exe", "py.exe", "node.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "cmd.exe", "curl.exe", "certutil.exe", "bitsadmin.exe", "tar.exe", "7z.exe", "rar.exe", "winrar.exe", "robocopy.exe", "xcopy.exe" }, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unknown and Suspicious count as untrusted throughout; every other trust level counts as
        /// trusted.
        /// </summary>
        public static bool ShouldAlert(SecretTarget target, bool decoy, string exePath, Services.TrustRating.TrustLevel trust, System.Collections.Generic.ICollection<string> avFolders, System.Collections.Generic.ICollection<string> allowed)
        {
            if (target == null && !decoy)
                return false;
            if (string.IsNullOrEmpty(exePath))
                return false;
            var name = System.IO.Path.GetFileName(exePath);

            // Executables with this name prefix are exempt if they run from the application's own
            // folder or are trusted. An untrusted copy elsewhere goes on to the normal checks.
            if (name.StartsWith("DraleRel", System.StringComparison.OrdinalIgnoreCase))
            {
                var ownDir = System.AppDomain.CurrentDomain.BaseDirectory ?? "";
                var inOwnDir = ownDir.Length > 0 && exePath.StartsWith(ownDir.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase);
                if (inOwnDir || (trust != Services.TrustRating.TrustLevel.Unknown && trust != Services.TrustRating.TrustLevel.Suspicious))
                    return false;
            }
            // Matches the exact path, using the collection's own comparison.
            if (allowed != null && allowed.Contains(exePath))
                return false;
            if (avFolders != null && avFolders.Any(f => exePath.StartsWith(f.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase)))
            {
                if (trust != Services.TrustRating.TrustLevel.Unknown && trust != Services.TrustRating.TrustLevel.Suspicious)
                    return false;
            }

            // Known readers exit here only when trusted, as programs in antivirus folders do
            // above. So for a decoy, a trusted program in either group does not alert, even if its
            // name is a script host.
            if (SecretTargets.Readers.Contains(name))
            {
                if (trust != Services.TrustRating.TrustLevel.Unknown && trust != Services.TrustRating.TrustLevel.Suspicious)
                    return false;
            }
            var unknown = trust == Services.TrustRating.TrustLevel.Unknown || trust == Services.TrustRating.TrustLevel.Suspicious;

            // For example, a trusted powershell.exe that is not a listed reader and reads a decoy
            // returns true. A trusted, unlisted editor reading a decoy returns false.
            if (decoy)
            {
                if (unknown)
                    return true;
                if (ScriptHosts.Contains(name))
                    return true;
                return false;
            }
            // Here target is never null. A real secret alerts only when an untrusted program that
            // is not one of the target's owners reads it: an Unknown app.exe reading a target
            // whose Owners lack app.exe returns true.
            if (!unknown)
                return false;
            if (!target.Owners.Contains(name))
                return true;
            return false;
        }
    }
}
