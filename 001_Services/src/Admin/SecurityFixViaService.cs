/*
 * Both sides of the SecurityFix command. Fix runs in the client and reduces a scan item to an id
 * and one option string. Handle runs in the service, rebuilds a minimal item from those two values
 * and applies it with machine scope. The option carries a firewall profile, a TCP tuning level or
 * the word "critical", and a "|restart" suffix on success tells the client a restart is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Rescue;
using Services.SecurityChecks;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// Routes a security fix with a machine-wide part to the service, which runs as
    /// LocalSystem. Which fixes belong here is decided by SecurityFixService, not by a
    /// second list.
    /// </summary>
    public static class SecurityFixViaService
    {
        public const string FirewallId = "firewall";

        private const string TcpAutoTuningId = "TCP receive window auto-tuning";

        private static readonly HashSet<string> TcpLevels =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "disabled", "highlyrestricted", "restricted", "normal", "experimental",
            };

        /// <summary>True when this process is neither the service nor elevated.</summary>
        public static Func<bool> Active = () => !AdminChannel.InService && !UacUtils.IsProcessElevated;

        public static Func<AdminRequest, AdminResponse> Send = r => AdminChannel.Send(r);

        /// <summary>null = the service could not be asked; false = it refused or failed,
        /// with its reason in <paramref name="why"/>.</summary>
        public static bool? Fix(SecurityCheckItem item, out bool restart, out string why)
        {
            restart = false;
            why = null;
            var req = new AdminRequest { Command = "SecurityFix", Name = item.Id ?? item.Name };
            // The branches are exclusive and the firewall repair is tested first, so a critical
            // TCP item sends its level, not "critical", and the service then treats it as
            // Warning.
            if (item.Repair == SecurityRepair.EnableFirewallProfile)
            {
                req.Name = FirewallId;
                req.Option = item.FirewallProfile.ToString();
            }
            else if ((item.Id ?? item.Name) == TcpAutoTuningId)
            {
                // The level travels as the client shows it.
                req.Option = (item.CurrentStatus ?? "normal").Trim();
            }
            else if (item.Severity == SecuritySeverity.Critical)
            {
                req.Option = "critical";
            }
            // An exception and a null result are the same "could not ask".
            AdminResponse r;
            try { r = Send(req); }
            catch (Exception) { r = null; }
            if (r == null) return null;
            if (!r.Ok) { why = r.Message; return false; }
            // Matches the "fixed|restart" answer that Handle gives when the repair needs a
            // restart.
            restart = (r.Message ?? "").EndsWith("|restart", StringComparison.Ordinal);
            return true;
        }

        /// <summary>
        /// The service side: enables a known firewall profile, or applies a fix that has a
        /// machine-wide part. Anything else is denied.
        /// </summary>
        public static AdminResponse Handle(string id, string option,
            Func<SecurityFixService> make = null)
        {
            id = (id ?? "").Trim();
            if (id == FirewallId)
            {
                int p;
                // The option must parse as a whole number listed in FirewallProfiles; anything
                // else is denied before the firewall is touched.
                if (!int.TryParse(option, out p) || !SecurityCheckService.FirewallProfiles.Contains(p))
                    return AdminResponse.Denied("unknown firewall profile");
                if (!SecurityCheckService.EnableFirewallProfile(p, null))
                    return AdminResponse.Failed("the firewall stayed off");
                return AdminResponse.Success("fixed");
            }
            if (!SecurityFixService.HasMachinePart(id))
                return AdminResponse.Denied("not a machine-wide fix");
            // Only the id and option reach the repair, and the other fields are derived here. A
            // TCP level is kept only when it is one of the five names, ignoring case, so
            // "Restricted" passes as given while any other text becomes "normal". Severity, by
            // contrast, needs the exact lower-case "critical".
            var item = new SecurityCheckItem
            {
                Id = id,
                Name = id,
                Category = SecurityFixService.IsSecurityHole(id) ? "Security Holes" : "Optimizations",
                Severity = option == "critical" ? SecuritySeverity.Critical : SecuritySeverity.Warning,
                CurrentStatus = id == TcpAutoTuningId && TcpLevels.Contains(option ?? "") ? option : "normal",
            };
            SecurityFixService svc;
            if (make == null)
            {
                svc = new SecurityFixService();
                svc.Rescue = new RescueCenter(null);
            }
            else
            {
                svc = make();
            }
            // The scope is set on injected services too, so a service supplied through make also
            // runs as a machine-wide repair.
            svc.Scope = SecurityFixService.FixScope.Machine;
            var result = svc.Fix(item);
            if (result == null || !result.Fixed)
                return AdminResponse.Failed((result != null ? result.Message : null) ?? "not fixed");
            return AdminResponse.Success(result.NeedsRestart ? "fixed|restart" : "fixed");
        }
    }
}
