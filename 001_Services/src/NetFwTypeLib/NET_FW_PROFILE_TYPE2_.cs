/*
 * The firewall profiles that INetFwPolicy2.FirewallEnabled is indexed by; the values are the
 * profile numbers the security checks use (Domain 1, Private 2, Public 4).
 */
namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4
    }
}
