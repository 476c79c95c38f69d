/*
 * IPC server lifecycle: start and stop, with received messages raised through MessageRecieved.
 */
using System;
using Services.IPC;

namespace Services.Interfaces.IPC
{
    public interface IIpcServerService
    {
        void StartIpcServer();

        void StopIpcServer();

        event EventHandler<IpcMessageRecievedEventArgs> MessageRecieved;
    }
}
