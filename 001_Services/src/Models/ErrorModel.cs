namespace Services.Models
{
    /// <summary>
    /// One error found by a scan, as the error fixer takes it.
    /// </summary>
    public class ErrorModel
    {
    }
}
