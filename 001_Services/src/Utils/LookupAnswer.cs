/*
 * HasCode needs a result of "ok" or "paid" and a non-empty code. A default instance reads
 * "offline" with an empty code, and Offline shares that one instance.
 */
namespace Services.Utils
{
    //a license lookup answer; Offline = no server answer
    public sealed class LookupAnswer
    {
        public bool HasCode { get { return (Result == "ok" || Result == "paid") && Code.Length > 0; } }
        public string Result { get; set; } = "offline";
        public string Code { get; set; } = "";

        public static readonly LookupAnswer Offline = new LookupAnswer();
    }
}
