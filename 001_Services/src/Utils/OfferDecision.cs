/*
 * What OfferEngine.Next decided: an offer to show with the reason it was chosen, or no offer with
 * a suppression reason and a detail. Asked records whether a server was reached for this decision.
 */
namespace Services.Utils
{
    public sealed class OfferDecision
    {
        /// <summary>
        /// Null when no offer is to be shown.
        /// </summary>
        public OfferInfo Offer { get; set; }
        /// <summary>
        /// For an offer, "cached" or the server's reason; for no offer, the suppression reason.
        /// </summary>
        public string Why { get; set; }
        /// <summary>
        /// Only set by None: the finer reason behind Why.
        /// </summary>
        public string Detail { get; set; }
        public bool Asked { get; set; }

        /// <summary>
        /// No offer, with a why, a detail, and whether the server was asked.
        /// </summary>
        public static OfferDecision None(string why, string detail, bool asked)
        {
            return new OfferDecision { Offer = null, Why = why, Detail = detail, Asked = asked };
        }
    }
}
