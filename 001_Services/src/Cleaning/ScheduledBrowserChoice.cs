/*
 * The user's standing choice for open browsers. Its members are in a different order from
 * ScheduledBrowserAction (CleanNextTime is 0 here but 1 there), so map between the two by name,
 * not by number.
 */
namespace Services.Cleaning
{
	public enum ScheduledBrowserChoice
	{
		/// <summary>Clean the next time instead of this one.</summary>
		CleanNextTime,
		/// <summary>Close the browsers when the user is away.</summary>
		CloseIfAway,
		/// <summary>Carry on and scan without them.</summary>
		Skip
	}
}
