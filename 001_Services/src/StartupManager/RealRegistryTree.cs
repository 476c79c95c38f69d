/*
 * Adds subkey listing to the real registry, plus typed reads over any IRegistryAccess that never
 * throw. Each read turns a missing value, a wrong type or an exception into null or false, so
 * callers can probe keys without handling errors.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Services.Rescue;

namespace Services.StartupManager
{
    /// <summary>The real registry with subkey enumeration added.</summary>
    public class RealRegistryTree : RealRegistry, IRegistryTree
    {
        public IEnumerable<string> SubKeyNames(string root, string key)
        {
            // Both the hive and the subkey are disposed before the result is returned, and a
            // missing key gives an empty array.
            try { using (var x = Base(root)) using (var k = x.OpenSubKey(key))
                      return k == null ? new string[0] : k.GetSubKeyNames(); }
            catch (Exception) { return new string[0]; }   // a missing or unreadable key enumerates nothing, never throws
        }
    }

    /// <summary>Typed convenience reads over the registry access.</summary>
    public static class RegistryTreeExtensions
    {
        /// <summary>
        /// A null name becomes "". A value that exists but isn't a string gives null, the same as a
        /// missing one.
        /// </summary>
        public static string GetString(this IRegistryAccess r, string root, string key, string name)
        { try { return r.TryGet(root, key, name ?? "", out var v, out _) ? v as string : null; } catch (Exception) { return null; } }   // non-string values read as null

        /// <summary>
        /// A stored int is returned as is. Anything else is turned into text and parsed, so "42"
        /// gives 42 and "abc" gives null.
        /// </summary>
        public static int? GetInt(this IRegistryAccess r, string root, string key, string name)
        { try { if (!r.TryGet(root, key, name ?? "", out var v, out _) || v == null) return null; if (v is int i) return i; return int.TryParse(Convert.ToString(v), out var n) ? n : (int?)null; } catch (Exception) { return null; } }   // never throws: null when missing or not a number

        /// <summary>
        /// True when the value exists, whatever its type or content.
        /// </summary>
        public static bool Has(this IRegistryAccess r, string root, string key, string name)
        { try { return r.TryGet(root, key, name ?? "", out _, out _); } catch (Exception) { return false; } }   // a throwing probe counts as not present
    }
}
