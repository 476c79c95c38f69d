/*
 * Declares both ends of IPC: the client sends a message or asks for idle state, getting a boolean
 * each time, and the server starts, stops and raises MessageRecieved.
 */
using Services.IPC;
using System;

namespace Services.Interfaces.IPC
{
    public interface IIpcClientService
    {
        bool SendIpcEvent(IpcMessageData ipcMessageData);

        bool GetIdleState();
    }

    public interface IIpcServerService
    {
        void StartIpcServer();

        void StopIpcServer();

        event EventHandler<IpcMessageRecievedEventArgs> MessageRecieved;
    }
}
