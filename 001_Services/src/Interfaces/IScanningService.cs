/*
 * Exposes the scanner settings in use as a read-only property.
 */
namespace Services.Interfaces
{
    public interface IScanningService
    {
        IScannerSettings Settings { get; }
    }
}
