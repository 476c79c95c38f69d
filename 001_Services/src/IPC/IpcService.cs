using Newtonsoft.Json;
using Services.Interfaces.IPC;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Services.IPC
{
    /// <summary>
    /// Manages Inter-Process communication
    /// </summary>
    public class IpcService : IIpcService
    {
        private CancellationTokenSource _ctsIcpServer;

        /// <summary>
        /// Name of the IPC named pipe
        /// </summary>
        private readonly string PIPE_NAME = "brivenor-pipe-97b02356-9684-4389-b38b-51ad165604f1";

        /// <summary>
        /// Initializes a new instance of the <see cref="IpcService"/> class
        /// </summary>
        public IpcService()
        {
            // Replaced by StartIpcServer when a previous StopIpcServer has cancelled it.
            _ctsIcpServer = new CancellationTokenSource();
        }

        /// <summary>
        /// Starts the IPC server
        /// </summary>
        public void StartIpcServer()
        {
            if (_ctsIcpServer.IsCancellationRequested)
            {
                _ctsIcpServer = new CancellationTokenSource();
            }
            var token = _ctsIcpServer.Token;

            //Start a new IPC server
            Task.Factory.StartNew(() =>
            {
               //Keep on listening for other clients to come in with more messages
               while (true)
               {
                   // Each pass serves one client and one message; the server stream is disposed
                   // afterwards and a fresh one is created for the next sender.
                   using (var ipcNamedPipeServerStream = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                   {
                       ipcNamedPipeServerStream.WaitForConnectionAsync(token).GetAwaiter().GetResult();

                       using (var sr = new StreamReader(ipcNamedPipeServerStream))
                       {
                           string msg = null;
                           while (true)
                           {
                               // Cancellation is checked here, between reads, as well as while
                               // waiting for a connection.
                               token.ThrowIfCancellationRequested();

                               if (!ipcNamedPipeServerStream.IsConnected) break;

                               // ReadLine returns null at end of stream; empty lines are skipped and
                               // reading ends at the first non-empty line or at end of stream.
                               msg = sr.ReadLine();
                               if (msg == null || msg.Length > 0)
                               {
                                   break;
                               }
                           }

                           if (string.IsNullOrEmpty(msg)) continue;

                           // Only the first non-empty line is used, so each message must be a
                           // single line of JSON.
                           try
                           {
                               var recievedMessage = JsonConvert.DeserializeObject<IpcMessageData>(msg);

                               // Handlers run on the background listener thread, not on the thread
                               // that called StartIpcServer.
                               RaiseMessageRecieved(recievedMessage);
                           }
                           catch (Exception)
                           {
                               //Keep listening for the next message
                           }
                       }
                   }
               }
            });
        }

        /// <summary>
        /// Stops the IPC server
        /// </summary>
        public void StopIpcServer()
        {
            _ctsIcpServer.Cancel();
        }

        /// <summary>
        /// Sends an IPC event
        /// </summary>
        /// <param name="ipcMessageData">IPC message data</param>
        public void SendIpcEvent(IpcMessageData ipcMessageData)
        {
            try
            {
                // Default formatting produces no line breaks, which the server's line-based read
                // relies on.
                var serializedMessage = JsonConvert.SerializeObject(ipcMessageData);
                // The name must match the server's; with no server name given, the pipe is on the
                // local machine.
                using (var ipcNamedPipeClientStream = new NamedPipeClientStream(PIPE_NAME))
                {
                    // Waits up to five seconds for a server pipe instance; with none the event is
                    // dropped.
                    ipcNamedPipeClientStream.Connect(5000);

                    using (var sw = new StreamWriter(ipcNamedPipeClientStream))
                    {
                        sw.WriteLine(serializedMessage);
                        // Flushes so the line reaches the pipe before the streams are closed.
                        sw.Flush();
                    }
                }
            }
            catch (Exception)
            {
                //Nothing we can do
            }
        }

        /// <summary>
        /// Raised when there is a message recieved
        /// </summary>
        public event EventHandler<IpcMessageRecievedEventArgs> MessageRecieved;

        /// <summary>
        /// Raises the <see cref="MessageRecieved"/> event
        /// </summary>
        /// <param name="ipcMessageData">IPC message data</param>
        private void RaiseMessageRecieved(IpcMessageData ipcMessageData)
        {
            if (MessageRecieved != null)
            {
                MessageRecieved(this, new IpcMessageRecievedEventArgs(ipcMessageData));
            }
        }
    }
}
