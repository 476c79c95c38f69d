/*
 * Declares read-only access to the scanner settings.
 */
namespace Services.Interfaces
{
    public interface IScanningService
    {
        IScannerSettings Settings { get; }
    }
}
