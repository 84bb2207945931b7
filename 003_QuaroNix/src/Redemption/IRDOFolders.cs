using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Redemption
{
    //
    // 摘要:
    //     This interface encapsulates the Folders collection to make it usable by IDispatch
    //     clients. It is part of RDOFolders implementation and should never be created
    //     by itself.
    [ComImport]
    [TypeIdentifier]
    [CompilerGenerated]
    [Guid("E7707B13-1256-4BB0-A1AB-A59F1B6EEF9C")]
    [DefaultMember("_Item")]
    public interface IRDOFolders : System.Collections.IEnumerable
    {
        //
        // 摘要:
        //     Number of entries in the folder list
        [DispId(1)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            get;
        }

        //
        // 参数:
        //   Name:
        //     Folder name
        //
        //   Type:
        //     Intended container class for contents of the new folder. This determines which
        //     icons are displayed for the folder, which fields and groups of fields are displayed,
        //     which commands appear on the menus and toolbars, and which forms are called when
        //     specific actions are taken on the folder. See RDOFolder.DefaultItemType for
        //     a list of container classes and their corresponding item classes. You can create
        //     custom folder types. Optional
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOFolder Add([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Type);

        /// <summary>
        /// Index takes a position or a name through a variant. It is hidden from the editor because
        /// the default member _Item is the usual access.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOFolder Item([In][MarshalAs(UnmanagedType.Struct)] object Index);

        //
        // 摘要:
        //     Enumerate folders contained in the Folders collection
        [TypeLibFunc(TypeLibFuncFlags.FHidden | TypeLibFuncFlags.FRestricted)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }
}
