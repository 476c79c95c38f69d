using System;

namespace Services.IPC
{
    /// <summary>
    /// Raised by the IPC server for each message it receives.
    /// </summary>
    public class IpcMessageRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IpcMessageRecievedEventArgs"/> class
        /// </summary>
        /// <param name="ipcMessageData">IPC message data</param>
        public IpcMessageRecievedEventArgs(IpcMessageData ipcMessageData)
        {
            IpcMessageData = ipcMessageData;
        }

        /// <summary>
        /// The message received
        /// </summary>
        public IpcMessageData IpcMessageData { get; private set; }
    }
}
