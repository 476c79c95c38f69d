/*
 * The time left on an offer as OfferEngine.Countdown splits it: whole days, then the remaining
 * hours, minutes and seconds. Past the end every number is zero and Over is set.
 */
namespace Services.Utils
{
    public sealed class OfferCountdown
    {
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public bool Over { get; set; }
    }
}
