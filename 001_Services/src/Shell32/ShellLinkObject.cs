using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace Shell32
{
    /// <summary>
    /// COM import of the Shell link object (IShellLinkDual2), called through IDispatch: only the
    /// target path that the shortcut check reads.
    /// </summary>
    [ComImport]
    [Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShellLinkObject
    {
        [DispId(1610743808)]
        string Path
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1610743808)]
            get;
        }
    }
}
