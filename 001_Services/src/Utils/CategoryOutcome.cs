namespace Services.Utils
{
    /// <summary>How much of one category the scan actually managed to check.</summary>
    public enum CategoryOutcome { Complete, Partial, NotChecked }
}
