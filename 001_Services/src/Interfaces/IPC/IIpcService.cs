using System;
using Services.IPC;

namespace Services.Interfaces.IPC
{
    /// <summary>
    /// Defines the contract for the Inter Process Communication service
    /// </summary>
    public interface IIpcService
    {
        /// <summary>
        /// Starts the IPC (Inter Process Communication) server
        /// </summary>
        void StartIpcServer();

        /// <summary>
        /// Stops the IPC (Inter Process Communication) server
        /// </summary>
        void StopIpcServer();

        /// <summary>
        /// Sends a message to the IPC (Inter Process Communication) server
        /// </summary>
        /// <param name="ipcMessageData">IPC message data</param>
        void SendIpcEvent(IpcMessageData ipcMessageData);

        /// <summary>
        /// Raised when there is a message recieved
        /// </summary>
        event EventHandler<IpcMessageRecievedEventArgs> MessageRecieved;
    }
}
