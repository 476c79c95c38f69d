/*
 * Reads the text on the Windows clipboard: opens the clipboard, takes its Unicode text handle,
 * locks it and copies the string out. Returns an empty string when there is no text; native
 * failures reach the caller, which runs it under Bounded.
 */
using System;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public static class ClipboardHelper
    {
        const uint CF_UNICODETEXT = 13;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalUnlock(IntPtr hMem);

        public static string GetText()
        {
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                return "";
            if (!OpenClipboard(IntPtr.Zero))
                return "";
            try
            {
                var handle = GetClipboardData(CF_UNICODETEXT);
                if (handle == IntPtr.Zero)
                    return "";
                var pointer = GlobalLock(handle);
                if (pointer == IntPtr.Zero)
                    return "";
                try { return Marshal.PtrToStringUni(pointer) ?? ""; }
                finally { GlobalUnlock(handle); }
            }
            finally { CloseClipboard(); }
        }
    }
}
