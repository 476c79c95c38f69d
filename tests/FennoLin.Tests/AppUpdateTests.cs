using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using Microsoft.Win32;
using Services.AppUpdate;
using Services.Interfaces;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The app update check as the program's container wires it, against an updates.ini stand-in on
    /// 127.0.0.1 that DevOverrides.ServerBase points the update hosts at.
    /// </summary>
    [Collection("registry")]
    public class AppUpdateTests : IDisposable
    {
        private const string OverridesKey = @"Software\DraleRel\DevOverrides";
        private const string Ini = "[File01]\r\nVersion=99.0.0.0\r\nFilename=TestSetup.exe\r\nSource={0}/files\r\nForce_Update=0\r\n";

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        private readonly string _base;
        private readonly string _body;
        private readonly object _oldServerBase;
        private readonly bool _hadUpdateFolder;
        private readonly byte[] _oldIni;
        private readonly bool _hadInstallId;

        public AppUpdateTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _base = "http://127.0.0.1:" + port;
            _body = string.Format(Ini, _base);
            _listener.Prefixes.Add(_base + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            using (var key = Registry.CurrentUser.CreateSubKey(OverridesKey))
            {
                _oldServerBase = key.GetValue("ServerBase");
                key.SetValue("ServerBase", _base);
            }
            _hadUpdateFolder = Directory.Exists(FileUtils.GetUpdateFolder());
            string ini = Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini");
            _oldIni = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\SpyZooka"))
            {
                _hadInstallId = key?.GetValue("InstallId") != null;
            }
        }

        public void Dispose()
        {
            _listener.Close();
            using (var key = Registry.CurrentUser.CreateSubKey(OverridesKey))
            {
                if (_oldServerBase != null) key.SetValue("ServerBase", _oldServerBase); else key.DeleteValue("ServerBase", false);
            }
            string ini = Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini");
            if (!_hadUpdateFolder)
            {
                try { Directory.Delete(FileUtils.GetUpdateFolder(), true); } catch (Exception) { }
                try { Directory.Delete(Path.GetDirectoryName(FileUtils.GetUpdateFolder()), false); } catch (Exception) { }
            }
            else if (_oldIni != null) File.WriteAllBytes(ini, _oldIni);
            else File.Delete(ini);
            if (!_hadInstallId)
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\SpyZooka", true))
                {
                    key?.DeleteValue("InstallId", false);
                }
            }
        }

        /// <summary>Sends updates.ini at its path and 404 for everything else (the licence scripts included).</summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                _requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                try
                {
                    if (context.Request.Url.AbsolutePath == "/fennolin/updates.ini")
                    {
                        byte[] data = Encoding.ASCII.GetBytes(_body);
                        context.Response.ContentLength64 = data.Length;
                        if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private sealed class Observer : IObserver<AppUpdateState>
        {
            public readonly BlockingCollection<AppUpdateState> States = new BlockingCollection<AppUpdateState>();
            public void OnNext(AppUpdateState value) => States.Add(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        private static AppUpdateState Next(Observer observer)
        {
            AppUpdateState state;
            Assert.True(observer.States.TryTake(out state, TimeSpan.FromSeconds(60)), "no next update state");
            return state;
        }

        [Fact]
        public void ACheckFetchesUpdatesIniFromTheOverriddenServerIntoTheUpdateFolder()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            var service = bootstrapper.Container.Resolve<IAppUpdateService>();
            Assert.Same(service, bootstrapper.Container.Resolve<IAppUpdateStateService>());

            var observer = new Observer();
            using (service.Subscribe(observer))
            {
                var start = Assert.IsType<AppUpdateStartState>(Next(observer));
                Assert.Equal(Services.Definitions.Constants.AppVersion, start.CurrentVersion.ToString());

                start.CheckForNewVersion();
                Assert.Equal(AppUpdateStateCode.CheckingForNewVersion, Next(observer).Code);
                var after = Next(observer);

                // The free channel asks with this install's id, its version and no licence hash.
                var iniRequests = _requests.Where(r => r.Contains("/fennolin/updates.ini?")).ToList();
                Assert.Equal(new[] { "HEAD", "GET" }, iniRequests.Select(r => r.Split(' ')[0]).ToArray());
                string query = iniRequests[1].Substring(iniRequests[1].IndexOf('?'));
                Assert.Contains("&ch=Free&lh=&", query);
                Assert.Contains("&v=" + Uri.EscapeDataString(Services.Definitions.Constants.AppVersion) + "&", query);
                Assert.Matches("^\\?iid=[A-Za-z0-9-]{8,64}&", query);
                Assert.Equal(_body, File.ReadAllText(Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini")));
                Assert.False(File.Exists(Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini.part")));

                // updates.ini is read through GetPrivateProfileString (kernel32), which Mono lacks: the
                // check counts as failed there, no version is offered and the service is back at the
                // start. Nothing is downloaded either way (the package link is not https).
                Assert.IsType<AppUpdateStartState>(after);
                Assert.DoesNotContain(_requests, r => r.Contains("/files/"));
            }
        }
    }
}
