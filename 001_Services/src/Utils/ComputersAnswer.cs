/*
 * Holds a parsed computers.php answer. Ok holds only when Result is exactly "ok"; otherwise Total
 * stays 0 and Computers stays empty.
 */
using System.Collections.Generic;

namespace Services.Utils
{
    //the whole computers.php answer
    public sealed class ComputersAnswer
    {
        public int Total { get; set; }
        public string Email { get; set; }
        public bool Ok { get { return Result == "ok"; } }
        public string Result { get; set; } = "";
        public List<SubscriptionComputer> Computers { get; set; } = new List<SubscriptionComputer>();
    }
}
