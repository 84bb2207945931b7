using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Redemption
{
    //
    // 摘要:
    //     This interface provides access to MAPI store objects and is also used as a base
    //     for other RDO classes. It is part of the RDOMail implementation and should never
    //     be created by itself.
    [ComImport]
    [TypeIdentifier]
    [CompilerGenerated]
    [Guid("D85047E0-7767-4D48-86B6-28BDB5728ABB")]
    [DefaultMember("Subject")]
    public interface IRDOMail : _MAPIProp
    {
        //
        // 摘要:
        //     Object subject
        [DispId(0)]
        string Subject
        {
            [TypeLibFunc(TypeLibFuncFlags.FBindable | TypeLibFuncFlags.FRequestEdit | TypeLibFuncFlags.FDisplayBind)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
            [TypeLibFunc(TypeLibFuncFlags.FBindable | TypeLibFuncFlags.FRequestEdit | TypeLibFuncFlags.FDisplayBind)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        //
        // 摘要:
        //     MAPI IPM_ message class
        [DispId(30)]
        string MessageClass
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(30)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(30)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// DeleteFlags is optional. With no flags given, Redemption uses its default delete
        /// behavior.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(55)]
        void Delete([In][Optional][MarshalAs(UnmanagedType.Struct)] object DeleteFlags);
    }
}
