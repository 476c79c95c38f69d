/*
 * The areas of the app that statistics rows belong to. The values are implicit from zero and give
 * the display order of the rows: junk files first, then tracking cookies, then the registry, with
 * All last for rows that belong to no single area.
 */
namespace Services.Definitions
{
	public enum Apps
	{
		JunkFiles,
		TrackingCookies,
		Registry,
		All
	}
}
