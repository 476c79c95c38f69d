/*
 * The key an unknown item is kept under: the same file seen through the same kind of entry at the
 * same place is one item, however its letters are cased.
 */
namespace Services.Reputation
{
    public static class UnknownItems
    {
        public static string KeyOf(string sha256, string entryType, string path)
        {
            return ((sha256 ?? "") + "|" + (entryType ?? "") + "|" + (path ?? "")).ToLowerInvariant();
        }
    }
}
