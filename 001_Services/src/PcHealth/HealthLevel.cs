/*
 * PC health rating, from Unknown through Good and Warn to Bad.
 */
using Microsoft.Win32;

namespace Services.PcHealth
{
    public enum HealthLevel { Unknown, Good, Warn, Bad }
}
