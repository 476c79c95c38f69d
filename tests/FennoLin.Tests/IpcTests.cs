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
            // With no server listening, a send gives up instead of waiting for ever.
            Assert.True(Task.Run(() => new IpcService().SendIpcEvent(new IpcMessageData())).Wait(TimeSpan.FromSeconds(20)));
            server.StartIpcServer();

            // The other process's side: its Connect waits for the server's pipe to come up.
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
