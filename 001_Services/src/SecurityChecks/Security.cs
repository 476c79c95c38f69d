/*
 * Security finding severity, and which repair action, if any, applies.
 */
using NetFwTypeLib;

namespace Services.SecurityChecks
{
    public enum SecuritySeverity { Ok, Info, Warning, Critical }

    public enum SecurityRepair { None, OpenWindowsSecurity, EnableFirewallProfile }
}
