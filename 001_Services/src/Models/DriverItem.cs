namespace Services.Models
{
    /// <summary>
    /// One installed driver, as the drivers updater lists it.
    /// </summary>
    public class DriverItem
    {
    }
}
