using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace IWshRuntimeLibrary
{
    /// <summary>
    /// COM import of the Windows Script Host shell (IWshShell3), called through IDispatch: only
    /// the member that creates shortcuts.
    /// </summary>
    [ComImport]
    [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>
        /// Returns an IWshShortcut for the .lnk path; nothing is written until Save.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In] [MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    /// <summary>
    /// COM import of a Windows Script Host shortcut, called through IDispatch.
    /// </summary>
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1001)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(1002)]
        string Hotkey
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1002)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1002)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
