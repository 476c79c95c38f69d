/*
 * The blocker's ruling; Allow is zero, so an unset verdict reads as Allow.
 */
namespace Services.Blocker
{
	public enum BlockerVerdict
	{
		/// <summary>Nothing matched — let it run.</summary>
		Allow,
		/// <summary>Refuse without bothering the user.</summary>
		BlockSilently,
		/// <summary>Ask the user first.</summary>
		Ask
	}
}
