/*
 * One discount offer as the license server's /next answer describes it. OfferEngine.Parse fills it
 * with the cleaned values and IsUsable validates it; it is also stored as the cached offer in the
 * offer state file. Amounts are in the currency's smallest unit.
 */
using System;

namespace Services.Utils
{
    public sealed class OfferInfo
    {
        public string Id { get; set; }
        /// <summary>
        /// Lowercased; one of OfferEngine.Kinds for a usable offer.
        /// </summary>
        public string Kind { get; set; }
        public int PercentOff { get; set; }
        public int Plan { get; set; }
        /// <summary>
        /// Lowercased three-letter currency code.
        /// </summary>
        public string Currency { get; set; }
        public long RegularAmount { get; set; }
        public long FirstYearAmount { get; set; }
        public string Text { get; set; }
        public string CheckoutUrl { get; set; }
        /// <summary>
        /// The server's own title after OfferEngine.CleanTitle; "" means the translated title is used.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// yyyy-MM-dd after OfferEngine.CleanDay; "" means the offer names no sale day.
        /// </summary>
        public string SaleDay { get; set; }
        public DateTime EndsUtc { get; set; }
    }
}
