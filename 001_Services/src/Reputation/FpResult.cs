/*
 * Outcome values for FpResult: sent, queued, rejected, or off.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Services.Reputation
{
    public enum FpResult { Sent, Queued, Rejected, Off }
}
