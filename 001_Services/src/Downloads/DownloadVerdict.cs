/*
 * Fine is zero, so an unset verdict reads as Fine.
 */
namespace Services.Downloads
{
	/// <summary>What the downloads-folder check decides about a downloaded installer.</summary>
	public enum DownloadVerdict
	{
		Fine,
		Unknown,
		Bundler,
		Spyware
	}
}
