/*
 * Bands rise in order, so Normal < Warm < TooHot compares by heat.
 */
namespace Services.DiskHealth
{
	/// <summary>Plain-English temperature band.</summary>
	public enum TempLevel
	{
		Normal,
		Warm,
		TooHot
	}
}
