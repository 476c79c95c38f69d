/*
 * Client side of IPC: sends a message and queries idle state, both returning bools.
 */
using Services.IPC;

namespace Services.Interfaces.IPC
{
    public interface IIpcClientService
    {
        bool SendIpcEvent(IpcMessageData ipcMessageData);

        bool GetIdleState();
    }
}
