/*
 * The stored record of a Pro subscription that ended: the end date the licence server gave
 * (yyyy-MM-dd, empty when unknown) and when this PC first saw the end (UTC ticks, 0 when not
 * seen). An empty record means no Pro subscription is known to have ended.
 */
namespace Services.Utils
{
    public sealed class ProEndedState
    {
        public string EndedDate { get; set; } = "";
        public long EndedSeenUtcTicks { get; set; }
    }
}
