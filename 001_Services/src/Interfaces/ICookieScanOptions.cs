/*
 * A single switch that covers cleaning all cookies.
 */
namespace Services.Interfaces
{
	public interface ICookieScanOptions
	{
		bool IsAllCookiesEnabled { get; set; }
	}
}
