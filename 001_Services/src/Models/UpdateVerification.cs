/*
 * Result of verifying an update: not checked, confirmed, still old, or unreadable.
 */
using System.Runtime.CompilerServices;
using Services.Definitions;
using Services.Modes;

namespace Services.Models
{
    public enum UpdateVerification { NotChecked, Confirmed, StillOld, Unreadable }
}
