/*
 * Loads the COM object registered for a named Disk Cleanup handler, initializes it for a drive,
 * then either reads its space used or asks it to purge. Each request runs its whole life inside
 * one delegate on a fresh STA thread: registry lookup, creation, initialization, the call,
 * Deactivate and release. The caller waits at most Limit for that thread. Scans pass the caller's
 * cancellation token to the handler through Callback, while purges get one that never cancels. A
 * handler with no key, no CLSID or an unsuccessful initialization is skipped quietly, so SpaceUsed
 * returns null and Purge returns false.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace Services.WindowsCleanup
{
    /// <summary>Talks to the Disk Cleanup handlers registered under the
    /// VolumeCaches key through IEmptyVolumeCache: how much each one holds
    /// and the purge itself.</summary>
    public class VolumeCacheApi : IVolumeCacheApi
    {
        // One subkey per handler, read from HKLM in the 64-bit view.
        const string Root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\";

        /// <summary>How long a handler is given to answer. A vendor handler can
        /// show its own UI or sit on a network call: after this the item is
        /// reported unavailable instead of blocking the app.</summary>
        public static TimeSpan Limit = TimeSpan.FromSeconds(60);

        public long? SpaceUsed(string handler, string drive, CancellationToken token)
        {
            long? result = null;
            RunSta(() => WithHandler(handler, drive, c =>
            {
                // The result stays null unless the handler ran and returned a non-negative
                // HRESULT. An aborted scan therefore reports nothing rather than a partial size.
                if (c.GetSpaceUsed(out long used, new Callback(token)) >= 0) result = used;
            }));
            return result;
        }

        public bool Purge(string handler, string drive, long bytes)
        {
            bool ok = false;
            RunSta(() => WithHandler(handler, drive, c =>
            {
                // The handler is measured first; without a target of our own
                // it is asked to free what it reports.
                c.GetSpaceUsed(out long used, new Callback(CancellationToken.None));
                // Clean passes the scanned Bytes here. Only a target of zero or less makes the
                // handler's own figure the amount to free.
                int r = c.Purge(bytes > 0 ? bytes : used,
                                new Callback(CancellationToken.None));
                // Any non-negative HRESULT, S_FALSE included, counts as success.
                ok = r >= 0;
            }));
            return ok;
        }

        /// <summary>Every call runs on an STA thread of its own, as Disk
        /// Cleanup does: a handler that shows a dialog or hangs costs only
        /// that thread.</summary>
        static void RunSta(Action a)
        {
            Exception error = null;
            // An exception inside the delegate is stored and rethrown on the calling thread, so it
            // reaches the caller like a direct call would.
            var thread = new Thread(() => { try { a(); } catch (Exception x) { error = x; } })
            {
                IsBackground = true, // don't keep the process alive on a hang
            };
            // The apartment must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Past the limit the item is reported as not answered and the
            // thread is left behind: the app never stops over it.
            if (!thread.Join(Limit)) throw new TimeoutException("Windows cleanup handler didn't answer");
            if (error != null) throw error;
        }

        static void WithHandler(string handler, string drive, Action<IEmptyVolumeCache> use)
        {
            // The 64-bit registry view is read explicitly, so a 32-bit process sees the same
            // handler keys as a 64-bit one.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(Root + handler, false))
            {
                // Default value of the handler key is its IEmptyVolumeCache
                // CLSID.
                string clsid = key?.GetValue(null) as string;
                // A missing key also ends here, so key is non-null from this point on.
                if (string.IsNullOrEmpty(clsid)) return;
                // A malformed CLSID string throws here, and the exception reaches the caller
                // through RunSta.
                var type = Type.GetTypeFromCLSID(new Guid(clsid));
                if (type == null) return;
                object com = Activator.CreateInstance(type);
                try
                {
                    // IEmptyVolumeCache2 is initialized with the key name too;
                    // the plain one stays for handlers that don't offer it.
                    var cache = (IEmptyVolumeCache)com;
                    // button starts as zero because only InitializeEx fills it.
                    IntPtr display, description, button = IntPtr.Zero;
                    uint flags;
                    var r = com is IEmptyVolumeCache2 c2
                        ? c2.InitializeEx(key.Handle.DangerousGetHandle(), drive, handler, out display, out description, out button, out flags)
                        : cache.Initialize(key.Handle.DangerousGetHandle(), drive, out display, out description, out flags);
                    // The returned strings are freed before the result is checked, so they are
                    // released on failure too.
                    FreeIf(display);
                    FreeIf(description);
                    if (com is IEmptyVolumeCache2) FreeIf(button);
                    // Any result other than S_OK, S_FALSE included, returns without calling use.
                    if (r != 0) return;
                    // Deactivate runs even when use throws, and its own failure is ignored.
                    try { use(cache); }
                    finally { try { cache.Deactivate(out _); } catch (Exception) { } }
                }
                finally
                {
                    // Release the handler whether it answered or not.
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com); } catch (Exception) { }
                }
            }
        }

        static void FreeIf(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p); }

        /// <summary>The callback handed to every handler. Returning E_ABORT
        /// from ScanProgress asks the handler to stop, which is how a scan
        /// gets cancelled.</summary>
        class Callback : IEmptyVolumeCacheCallBack
        {
            const int S_OK = 0;
            /// <summary>
            /// E_ABORT is the HRESULT returned to stop a scan.
            /// </summary>
            const int E_ABORT = unchecked((int)0x80004004);

            readonly CancellationToken _t;
            public Callback(CancellationToken t) { _t = t; }
            public int ScanProgress(long spaceUsed, uint flags, string status)
                => _t.IsCancellationRequested ? E_ABORT : S_OK;
            /// <summary>
            /// Purges are never asked to stop, so a purge cannot be cancelled once it has started.
            /// </summary>
            public int PurgeProgress(long freed, long toFree, uint flags, string status)
                => S_OK;
        }

        /// <summary>
        /// With InterfaceIsIUnknown, the declaration order sets the vtable slots, so these methods
        /// must not be reordered.
        /// </summary>
        [ComImport]
        [Guid("8FCE5227-04DA-11d1-A004-00805F8ABE06")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEmptyVolumeCache
        {
            // HRESULTs are returned rather than thrown; the string outs are
            // freed by the caller.
            [PreserveSig]
            int Initialize(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string volume,
                out IntPtr displayName, out IntPtr description, out uint flags);
            [PreserveSig]
            int GetSpaceUsed(out long spaceUsed, IEmptyVolumeCacheCallBack callback);
            [PreserveSig]
            int Purge(long spaceToFree, IEmptyVolumeCacheCallBack callback);
            [PreserveSig]
            int ShowProperties(IntPtr hwnd);
            [PreserveSig]
            int Deactivate(out uint flags);
        }

        /// <summary>
        /// The base methods are declared again first, so InitializeEx lands in the slot after them.
        /// </summary>
        [ComImport]
        [Guid("02b7e3ba-4db3-11d2-b2d9-00c04f8eec8c")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEmptyVolumeCache2
        {
            [PreserveSig]
            int Initialize(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string volume,
                out IntPtr displayName, out IntPtr description, out uint flags);
            [PreserveSig]
            int GetSpaceUsed(out long spaceUsed, IEmptyVolumeCacheCallBack callback);
            [PreserveSig]
            int Purge(long spaceToFree, IEmptyVolumeCacheCallBack callback);
            [PreserveSig]
            int ShowProperties(IntPtr hwnd);
            [PreserveSig]
            int Deactivate(out uint flags);
            [PreserveSig]
            int InitializeEx(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string volume,
                [MarshalAs(UnmanagedType.LPWStr)] string keyName,
                out IntPtr displayName, out IntPtr description, out IntPtr buttonText, out uint flags);
        }

        [ComImport]
        [Guid("6E793361-73C6-11D0-8469-00AA00442901")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEmptyVolumeCacheCallBack
        {
            [PreserveSig]
            int ScanProgress(long spaceUsed, uint flags,
                [MarshalAs(UnmanagedType.LPWStr)] string status);
            [PreserveSig]
            int PurgeProgress(long spaceFreed, long spaceToFree, uint flags,
                [MarshalAs(UnmanagedType.LPWStr)] string status);
        }
    }
}
