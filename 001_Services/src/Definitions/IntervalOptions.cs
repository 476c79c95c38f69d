/*
 * How often a recurring job repeats; Daily is zero and so the default.
 */
namespace Services.Definitions
{
	public enum IntervalOptions
	{
		Daily,
		Weekly,
		Monthly
	}
}
