/*
 * Writes the licence value that the app asks the service to keep for the whole machine: the
 * ActivationCode under HKEY_LOCAL_MACHINE\SOFTWARE\SpyZooka (64-bit view), where the service, which
 * runs under another account, reads the same code as the app (SubscriptionUtils). Only that name
 * is accepted, and only with the characters of a licence code (letters, digits, dashes and spaces,
 * 4 to 64 letters and digits); option "delete" or an empty value removes it. A code written here
 * is only a code: the licence server alone decides whether it is valid. Handle returns null when
 * done, otherwise why the request was refused.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Services.Admin
{
    public static class LicenseKeyWriter
    {
        private const string ActivationCode = "ActivationCode";
        private const string DeleteOption = "delete";

        public static string Handle(string name, string value, string option)
        {
            if (!string.Equals(name, ActivationCode, StringComparison.Ordinal)) return "value not allowed";
            if (!string.IsNullOrEmpty(option) && option != DeleteOption) return "option not allowed";
            bool delete = option == DeleteOption || string.IsNullOrEmpty(value);
            string code = (value ?? "").Trim();
            if (!delete && !IsCode(code)) return "bad data";
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.CreateSubKey(@"SOFTWARE\SpyZooka", true))
                {
                    if (delete) key.DeleteValue(ActivationCode, false);
                    else key.SetValue(ActivationCode, code, RegistryValueKind.String);
                }
                return null;
            }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }

        private static bool IsCode(string code)
        {
            if (code.Length > 100 || !code.All(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == ' ')) return false;
            int letters = code.Count(c => c != '-' && c != ' ');
            return letters >= 4 && letters <= 64;
        }
    }
}
