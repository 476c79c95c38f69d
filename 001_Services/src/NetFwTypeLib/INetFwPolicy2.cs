/*
 * COM import of the Windows Firewall policy (the HNetCfg.FwPolicy2 object of FirewallAPI.dll):
 * only the per-profile FirewallEnabled switch that the security checks read and turn on.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace NetFwTypeLib
{
    /// <summary>
    /// COM import of the firewall policy interface (dual); the Guid, DispIds and slot order must
    /// stay as they are to bind.
    /// </summary>
    [ComImport]
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [TypeIdentifier]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// Holds the slot of the CurrentProfileTypes getter (DispId 1), which comes first after
        /// IDispatch and is not read here.
        /// </summary>
        void _VtblGap1_1();

        /// <summary>
        /// Whether the firewall is on for one profile (pass a single profile, not a mask).
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        bool get_FirewallEnabled([In] NET_FW_PROFILE_TYPE2_ profileType);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void set_FirewallEnabled([In] NET_FW_PROFILE_TYPE2_ profileType, [In] bool Enabled);
    }
}
