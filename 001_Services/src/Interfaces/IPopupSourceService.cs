/*
 * A shared holder for where a popup came from, along with related scan flags.
 */
namespace Services.Interfaces
{
	public partial interface IPopupSourceService
	{
		string SourcePopup { get; set; }
		bool IsFreeScan { get; set; }
		bool IsIronSource { get; set; }
		bool IsTelranix { get; set; }
		string ScanNotificationCount { get; set; }
	}
}
