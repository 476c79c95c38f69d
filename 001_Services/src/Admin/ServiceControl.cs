/*
 * Installs and runs the service by building sc command lines and handing them to Sc, which returns
 * sc's exit code. Exists and StartAndWait talk to the service control manager directly instead.
 * Each sc call stands alone, and its exit code goes back to the caller unread.
 */
using System;
using System.ServiceProcess;

namespace Services.Admin
{
    /// <summary>
    /// The lifecycle of the machine's service, done through sc commands: create or re-point,
    /// set automatic start, give it its recovery actions, start it and wait until it answers.
    /// </summary>
    public class ServiceControl : IServiceControl
    {
        private const string Name = ServiceSelfConfig.ServiceName;

        public Func<string, int> Sc { get; set; } = ServiceSelfConfig.RunSc;

        public bool Exists() => new ServiceProbe().Status() != null;

        /// <summary>
        /// The path is wrapped in escaped quotes, so for C:\Program Files\x\svc.exe sc receives
        /// binPath= "\"C:\Program Files\x\svc.exe\"" and the stored command keeps the spaced path
        /// as one token.
        /// </summary>
        public int Create(string binaryPath) => Sc.Invoke(
            "create " + Name + " binPath= \"\\\"" + binaryPath + "\\\"\"" +
            " type= own start= auto" + " obj= LocalSystem" +
            " DisplayName= \"" + ServiceSelfConfig.DisplayName + "\"");

        public int SetBinaryPath(string binaryPath) =>
            Sc.Invoke("config " + Name + " binPath= \"\\\"" + binaryPath + "\\\"\"");

        public int SetAutomatic() => Sc.Invoke("config " + Name + " start= auto");

        /// <summary>
        /// In sc's units, a failure restarts the service after 5 s, a second after 5 s and a third
        /// after 30 s, and the failure count resets after 86400 s, one day.
        /// </summary>
        public int SetRecovery() => Sc.Invoke(
            "failure " + Name + " reset= 86400 actions= restart/5000/restart/5000/restart/30000");

        /// <returns>True when it is running now; false when it would not start.</returns>
        public bool StartAndWait(TimeSpan wait)
        {
            using (var sc = new ServiceController(Name))
            {
                if (sc.Status != ServiceControllerStatus.Running &&
                    sc.Status != ServiceControllerStatus.StartPending)
                {
                    try { sc.Start(); }
                    catch (InvalidOperationException) { return false; }
                }
                // WaitForStatus throws when the wait runs out; that is swallowed, and the status
                // re-read after Refresh decides the result, since the controller otherwise keeps
                // its cached value.
                try { sc.WaitForStatus(ServiceControllerStatus.Running, wait); }
                catch (System.ServiceProcess.TimeoutException) { }
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
        }
    }
}
