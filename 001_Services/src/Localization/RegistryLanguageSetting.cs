/*
 * Stores the interface-language code as a string value under the current user's Software\DraleRel
 * key, and offers an in-memory variant with the same Get and Set contract. Get returns null when
 * nothing is stored.
 */
using System;
using Microsoft.Win32;

namespace Services.Localization
{
    /// <summary>
    /// The chosen UI language, stored per user in the registry.
    /// </summary>
    public sealed class RegistryLanguageSetting : ILanguageSetting
    {
        public const string ValueName = "UiLanguage";

        public string Get()
        {
            try
            {
                // Opened read-only. A missing key, a value that is not a string or any exception
                // all give null.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\DraleRel", false))
                {
                    return key?.GetValue(ValueName) as string;
                }
            }
            catch (Exception) { return null; }
        }

        public void Set(string code)
        {
            // Creates the key when it is absent. Unlike Get, exceptions here reach the caller.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel"))
            {
                if (key == null) { return; }
                // A null or empty code removes the stored value instead of writing an empty
                // string.
                if (string.IsNullOrEmpty(code))
                {
                    if (key.GetValue(ValueName) != null) { key.DeleteValue(ValueName, false); }
                }
                else
                {
                    key.SetValue(ValueName, code);
                }
            }
        }
    }

    /// <summary>
    /// The chosen UI language, kept in memory only.
    /// </summary>
    public sealed class MemoryLanguageSetting : ILanguageSetting
    {
        /// <summary>
        /// Keeps null or empty exactly as given, whereas the registry version removes the value.
        /// </summary>
        public string Value { get; set; }

        public string Get() { return Value; }

        public void Set(string code) { Value = code; }
    }
}
