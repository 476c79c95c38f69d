using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using Autofac;
using Services.Interfaces.IPC;
using Services.IPC;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    [Collection("registry")]
    public class IpcTests
    {
        [Fact]
        public void AMessageSentByTheClientRaisesTheServersEvent()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            var server = bootstrapper.Container.Resolve<IIpcService>();
            var received = new BlockingCollection<IpcMessageRecievedEventArgs>();
            server.MessageRecieved += (s, e) => received.Add(e);
            server.StartIpcServer();

            // The other process's side; a message sent before the pipe is up is lost, so it is sent again.
            var client = new IpcService();
            IpcMessageRecievedEventArgs message = null;
            var clock = Stopwatch.StartNew();
            while (message == null && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Task.Run(() => client.SendIpcEvent(new IpcMessageData()));
                received.TryTake(out message, 1000);
            }
            server.StopIpcServer();

            Assert.NotNull(message);
            Assert.NotNull(message.IpcMessageData);
        }
    }
}
