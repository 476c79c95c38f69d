/*
 * What the lab knows about one file. Only the verdict is read: "malware" or "pup" turns an
 * otherwise unknown download into a finding, and anything else leaves it unknown.
 */
namespace Services.Reputation
{
    /// <summary>The lab's answer about a file, as the download check reads it.</summary>
    public class ReputationInfo
    {
        /// <summary>The lab's verdict, in lower case: "malware", "pup", or another word when it's neither.</summary>
        public string Verdict { get; set; }
    }
}
