/*
 * Simulated engine that fakes delays, alternating check failures and periodic download failures
 * with one counter shared by checks and downloads; the entry assembly's version is reported as
 * current.
 */
using Services.Interfaces;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Services.AppUpdate
{
    class AppUpdateDummyEngine : IAppUpdateEngine
    {
        private static Random RandomGenerator = new Random();
        private int _checkCount;

        public System.Version CurrentVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        public async Task<System.Version> GetLatestVersionAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(1));

            // Every second call throws; downloads advance the same counter, which shifts which
            // checks fail.
            if ((++this._checkCount) % 2 == 0)
                throw new Exception("Failed...");

            System.Version current = Assembly.GetEntryAssembly().GetName().Version;

            return new System.Version(current.Major + (_checkCount % 3 == 0 ? 0 : 1),
                current.Minor, current.Build, current.Revision);
        }

        public System.Version GetLatestVersion()
        {
            return GetLatestVersionAsync().GetAwaiter().GetResult();
        }

        public async Task<bool> DownloadUpdateAsync(Action<double> onProgress)
        {
            for(int i = 0; i < 10; ++i)
            {
                onProgress.Invoke(i / 10f);

                // Throws on every fourth increment; starting from count 1 the steps reach 2, 3, 4,
                // so the third step throws after reporting 0.2.
                if ((++this._checkCount) % 4 == 0)
                    throw new Exception("Failed...");

                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            onProgress.Invoke(1);
            return true;
        }

        public void InstallUpdate(bool startAfterInstall)
        {
        }
    }
}
