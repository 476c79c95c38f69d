/*
 * WCF contract: one-way HandleMessage returns to the caller without a reply, while GetIdleState
 * answers with a bool.
 */
using System.ServiceModel;
using Services.IPC;

namespace Services.Interfaces.IPC
{
    [ServiceContract]
    public interface IIcpMessageService
    {
        [OperationContract(IsOneWay = true)]
        void HandleMessage(IpcMessageData message);

        [OperationContract]
        bool GetIdleState();
    }
}
