/*
 * The common shape of a scan result, which names the fix type that applies.
 */
namespace Services.Interfaces
{
	public interface IFix
	{
		Services.Definitions.FixTypes FixType { get; }
	}
}
