/*
 * Kinds of trace a footprint can leave, from files to root certificates.
 */
namespace Services.Footprints
{
	public enum FootprintKind
	{
		Folder,
		File,
		RegKey,
		Task,
		Service,
		ExtensionId,
		HijackUrl,
		Proxy,
		Dns,
		RootCert
	}
}
