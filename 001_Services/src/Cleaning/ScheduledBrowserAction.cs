/*
 * What a scheduled clean does with open browsers; CloseAndClean is zero, so it is the default.
 */
namespace Services.Cleaning
{
	public enum ScheduledBrowserAction
	{
		/// <summary>Close the browsers and clean them.</summary>
		CloseAndClean,
		/// <summary>Clean them the next time instead.</summary>
		CleanNextTime,
		/// <summary>Carry on without them.</summary>
		Skip
	}
}
