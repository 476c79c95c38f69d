/*
 * A readable /next answer from the license server: the usable offer, or none together with the
 * server's lowercased reason ("bad_offer" when the offer it sent could not be used).
 */
namespace Services.Utils
{
    public sealed class OfferAnswer
    {
        /// <summary>
        /// Null when the server chose no offer or the offer it sent was unusable.
        /// </summary>
        public OfferInfo Offer { get; set; }
        public string Reason { get; set; }
    }
}
