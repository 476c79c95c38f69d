/*
 * Browser engine families that the suite tells apart.
 */
namespace Services.Browsers
{
	public enum BrowserEngine
	{
		Chromium,
		Gecko,
		IE
	}
}
