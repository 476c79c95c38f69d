/*
 * System hooks for performance modes: power plans, candidate apps to sleep or close, services,
 * brightness, notifications, battery and full-screen checks, and machine registry DWORDs.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Services.BackgroundApps;

namespace Services.Modes
{
    public interface IModeSystem
    {
        string ActivePowerPlan();
        void SetPowerPlan(string guid);

        List<ModeCandidate> Candidates();

        /// <summary>
        /// Sleep returns the SleptProcess list that Wake later takes back, so the caller must keep
        /// that list between the two calls.
        /// </summary>
        List<SleptProcess> Sleep(ModeCandidate c);
        int CloseExtras(ModeCandidate c);
        int Wake(List<SleptProcess> slept);

        string ForegroundExe();

        bool StopService(string name);
        void StartService(string name);

        int? Brightness();
        void SetBrightness(int percent);

        /// <summary>
        /// Nullable getters pair with setters that also accept null, so a value read before a
        /// change can be passed back unchanged.
        /// </summary>
        int? ToastsEnabled();
        void SetToastsEnabled(int? value);

        bool HasBattery();
        bool OnBatteryBelow(int percent);
        bool FullScreenGameRunning();

        int? MachineDword(string key, string name);
        void SetMachineDword(string key, string name, int? value);
    }
}
