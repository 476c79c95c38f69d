/*
 * Declares the Shell folder item and its item collection as dispatch-only COM interfaces, so
 * managed code can walk a Shell folder's items and read each item's name, size, folder flag, link
 * and folder. Each call goes through IDispatch by the DispId attached to the member, so those
 * numbers, not the order of members, must agree with the Shell's own type library. FolderItem2
 * adds no members of its own and exposes only what it inherits from FolderItem.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace Shell32
{
    /// <summary>
    /// COM import of the Shell folder item collection; enumerated through _NewEnum (DispId -4).
    /// </summary>
    [ComImport]
    [Guid("744129E0-CBE5-11CE-8350-444553540000")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItems : IEnumerable
    {
        [DispId(1610743808)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743808)]
            get;
        }

        /// <summary>
        /// The new modifier replaces IEnumerable.GetEnumerator, so a foreach over the collection
        /// calls this dispatch member and receives the COM variant enumerator wrapped as a .NET
        /// IEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// COM import of the Shell folder item: only the members the recycle bin count and the shortcut check read.
    /// </summary>
    [ComImport]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    public interface FolderItem
    {
        /// <summary>
        /// DispId 0 is the dispatch default value, which is why DefaultMember names this property.
        /// </summary>
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// Marshaled as a bare IDispatch object, so a caller must cast it to a declared dispatch
        /// interface before reading from it.
        /// </summary>
        [DispId(1610743813)]
        object GetLink
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [DispId(1610743813)]
            get;
        }

        [DispId(1610743814)]
        object GetFolder
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [DispId(1610743814)]
            get;
        }

        [DispId(1610743816)]
        bool IsFolder
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743816)]
            get;
        }

        [DispId(1610743821)]
        int Size
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743821)]
            get;
        }
    }

    /// <summary>
    /// COM import of the extended Shell folder item.
    /// </summary>
    [ComImport]
    [Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem2 : FolderItem
    {
    }
}
