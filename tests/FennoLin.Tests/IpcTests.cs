using System;
using System.Collections.Concurrent;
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

            // The other process's side: its Connect waits until the server's pipe is up.
            var client = new IpcService();
            Task.Run(() => client.SendIpcEvent(new IpcMessageData()));
            IpcMessageRecievedEventArgs message;
            received.TryTake(out message, TimeSpan.FromSeconds(20));
            server.StopIpcServer();

            Assert.NotNull(message);
            Assert.NotNull(message.IpcMessageData);
        }
    }
}
