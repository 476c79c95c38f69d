/*
 * Top-level groups that cleaning targets fall under.
 */
namespace Services.Cleaning
{
	public enum CleanGroup
	{
		Applications,
		Windows,
		Browsers
	}
}
