/*
 * The state a category's row takes on the results page, as ResultRows.StateOf picks it. The first
 * value is the default, so a row nobody has set reads as not checked rather than as clean or found.
 */
namespace Services.Utils
{
    /// <summary>
    /// What a results row shows: not reached, nothing found, items found, optional items only,
    /// found items shown as their own kind of result, or a Pro-only category that stays locked.
    /// </summary>
    public enum ResultRowState
    {
        NotChecked,
        Clean,
        Found,
        Optional,
        Separate,
        ProLocked
    }
}
