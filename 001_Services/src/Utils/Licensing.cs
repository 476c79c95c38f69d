/*
 * Licensing clients: one lists the computers on a subscription for an activation code, given this
 * machine's id, and the other registers this PC's seat by serial.
 */
using System.Collections.Generic;
using RestSharp;
using Services.Licensing;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace Services.Utils
{
    public interface ISubscriptionComputers
    {
        bool Available { get; }
        List<SubscriptionComputer> List(string activationCode, string thisMachineId);
    }

    public interface ILicenseSeatClient
    {
        bool AnswerIsActivationCall { get; }
        SeatAnswer RegisterThisPc(string serial);
    }
}
