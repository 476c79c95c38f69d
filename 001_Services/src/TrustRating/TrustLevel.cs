/*
 * Trust verdict for an item, with Checking as the default first value.
 */
namespace Services.TrustRating
{
    public enum TrustLevel { Checking, System, Safe, Unknown, Suspicious, Setting, Caution }
}
