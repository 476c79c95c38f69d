/*
 * Copies a registry tree recursively into dst: every value of src with its value kind, and every
 * subkey, overwriting values of the same name.
 */
using Microsoft.Win32;

namespace Services.Settings
{
    public static class Test
    {
        public static void CopyTo(this RegistryKey src, RegistryKey dst)
        {
            foreach (string name in src.GetValueNames())
            {
                dst.SetValue(name, src.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), src.GetValueKind(name));
            }

            foreach (string name in src.GetSubKeyNames())
            {
                using (RegistryKey subKey = src.OpenSubKey(name, false))
                {
                    // CreateSubKey opens an existing subkey instead of failing, so the copy merges
                    // into dst.
                    using (var newSubKey = dst.CreateSubKey(name))
                    {
                        CopyTo(subKey, newSubKey);
                    }
                }
            }
        }
    }
}
