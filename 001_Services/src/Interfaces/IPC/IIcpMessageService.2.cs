/*
 * Declares the WCF contract for IPC. HandleMessage is one-way, so the caller gets no reply and
 * sees no service fault. GetIdleState is request-reply and returns a boolean.
 */
using Services.IPC;
using System.ServiceModel;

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
