using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Redemption
{
    //
    // 摘要:
    //     This interface encapsulates the items collection to make it usable by IDispatch
    //     clients. It is part of RDOItems implementation and should never be created by
    //     itself.
    [CompilerGenerated]
    [ComImport]
    [TypeIdentifier]
    [Guid("F8408EB8-6B65-4704-810C-29795E67C0DD")]
    [DefaultMember("_Item")]
    public interface IRDOItems : System.Collections.IEnumerable
    {
        //
        // 摘要:
        //     Number of entries in the messages collection
        [DispId(1)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            get;
        }

        //
        // 参数:
        //   Type:
        //     Default item type. It is used only for calendar folders and indicates the type
        //     of items to create. The possible values are: 0 - Appointment; 1 - Meeting; 2
        //     - Appointment exception; 3 - Meeting exception; 4 - Recurring appointment; 5
        //     - Recurring meeting; 6 - Meeting cancellation; 7 - Meeting request; 8 - Meeting
        //     response negative; 9 - Meeting response positive; 10 - Meeting response tentative;
        //     11 - Recurring appointment exception; 12 - Recurring meeting exception; 30 -
        //     Sharing request; 31 - Sharing negative response; 32 - Sharing accept; 33 - Sharing
        //     tentative; 34 - Scheduling request; 35 - Create contact by mapi; 36 - Create
        //     distribution list by mapi; 37 - Call note item; 39 - Call ask item; 6E - Notification
        //     item; 38 - SMS item. Optional
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOMail Add([In][Optional][MarshalAs(UnmanagedType.Struct)] object Type);

        /// <summary>
        /// Hidden item accessor for a position or an entry id. The default member _Item is the
        /// normal route.
        /// </summary>
        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RDOMail Item([In][MarshalAs(UnmanagedType.Struct)] object Index);
    }
}
