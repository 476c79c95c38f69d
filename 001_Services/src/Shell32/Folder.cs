/*
 * Declares a COM interop view of the Shell Folder object, embedded by type identity, with members
 * for the title, the item list, name parsing and detail columns. Strings cross the COM boundary as
 * BSTRs, and results come back as interface pointers.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace Shell32
{
    [ComImport]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [TypeIdentifier]
    [DefaultMember("Title")]
    public interface Folder
    {
        [DispId(0)]
        string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// The DispId values must match the Shell's dispatch members; changing one would bind this
        /// method to a different member.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems Items();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In] [MarshalAs(UnmanagedType.BStr)] string bName);

        /// <summary>
        /// vItem is marshaled as a VARIANT, so any object can be passed, and iColumn picks the
        /// detail column.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743817)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDetailsOf([In] [MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
    }
}
