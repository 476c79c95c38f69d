/*
 * Describes a candidate sample's origin and detection details, the outcome recorded for each
 * submitted sample, and the user's auto-send preference, which is stored with Newtonsoft.Json.
 */
namespace Services.FileSubmission
{
    using Newtonsoft.Json;

    public class SampleCandidate
    {
        public string Path { get; set; }
        public string QuarantineId { get; set; }
        public TrustRating.TrustLevel Trust { get; set; }
        public bool Detected { get; set; }
        public string Reason { get; set; }
        public string ParentProcess { get; set; }
        public string Detection { get; set; }
    }

    public class SampleResult
    {
        public SampleCandidate Item;
        public string Sha256;
        public string Status;
        public string Message;
    }

    public class SubmissionSettings
    {
        public bool AutoSend { get; set; }
        public bool? FirstRunAnswered { get; set; }

        /// <summary>
        /// A FirstRunAnswered of null or false both count as unanswered, and sending is then
        /// treated as on while Choice reports Ask.
        /// </summary>
        public bool Effective
        {
            get
            {
                if (this.FirstRunAnswered != true)
                {
                    return true;
                }

                return this.AutoSend;
            }
        }

        /// <summary>
        /// Kept out of JSON because it is derived from the two stored properties.
        /// </summary>
        [JsonIgnore]
        public AutoSendChoice Choice
        {
            get
            {
                if (this.FirstRunAnswered != true)
                {
                    return AutoSendChoice.Ask;
                }

                return this.AutoSend ? AutoSendChoice.Always : AutoSendChoice.Never;
            }
        }
    }
}
