using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Late-bound COM view of a Windows Script Host shortcut: calls go through IDispatch by DispId,
    /// as the interface lists only some members. The DispId values must match the WSH type library
    /// or property calls reach the wrong member.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("FullName")]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
      /// <summary>
      /// FullName is the default member and read-only, holding the path of the .lnk file.
      /// </summary>
      [DispId(0)]
      string FullName
      {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
      }

      [DispId(1000)]
      string Arguments
      {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1000)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1000)]
        [param: In, MarshalAs(UnmanagedType.BStr)]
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
        [param: In, MarshalAs(UnmanagedType.BStr)]
        set;
      }

      [DispId(1007)]
      string WorkingDirectory
      {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1007)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1007)]
        [param: In, MarshalAs(UnmanagedType.BStr)]
        set;
      }

      /// <summary>
      /// Writes the shortcut to disk; setting properties alone changes nothing until Save is
      /// called.
      /// </summary>
      [DispId(2001)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      void Save();
    }
}
