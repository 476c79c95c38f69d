/*
 * Carries the running error counts for the registry and for tracking cookies during a live scan,
 * both set once at construction.
 */
namespace Services.Models
{
    public class LiveStatisticsScanProgressStatus
    {
        public uint LiveRegistryErrors { get; private set; }
        public uint LiveTrackingCookiesErrors { get; private set; }

        public LiveStatisticsScanProgressStatus(uint liveRegistryErrors, uint liveTrackingCookiesErrors)
        {
            LiveRegistryErrors = liveRegistryErrors;
            LiveTrackingCookiesErrors = liveTrackingCookiesErrors;
        }
    }
}
