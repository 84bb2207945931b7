using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Redemption
{
    //
    // 摘要:
    //     This interface encapsulates the MAPI store object to make it usable by IDispatch
    //     clients. It is part of the RDOSession implementation and should never be created
    //     by itself.
    [ComImport]
    [TypeIdentifier]
    [CompilerGenerated]
    [Guid("1EDC0526-2A75-4DBC-B532-B3402B699B1B")]
    public interface IRDOStore : _MAPIProp
    {
        //
        // 参数:
        //   FolderType:
        //     Folder type
        [EditorBrowsable(EditorBrowsableState.Never)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(105)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOFolder GetDefaultFolder([In] rdoDefaultFolders FolderType);

        /// <summary>
        /// EntryID is the hex entry id string. The lookup fails when the id is not in this store.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOMail GetMessageFromID([In][MarshalAs(UnmanagedType.BStr)] string EntryID, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Flags);

        /// <summary>
        /// Used to resolve a stored folder id, such as a root rdo id, back to a folder object in
        /// this store.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOFolder GetFolderFromID([In][MarshalAs(UnmanagedType.BStr)] string EntryID, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Flags);
    }
}
