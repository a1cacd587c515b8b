using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// COM shortcut interface; the Guid, the DispIds and the order of the vtable slots must match the
    /// registered type, or calls bind to the wrong members. Each _VtblGap{n}_{count} method stands for
    /// count slots of members left out.
    /// </summary>
    [DefaultMember("FullName")]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [CompilerGenerated]
    [TypeIdentifier]
    [ComImport]
    public interface IWshShortcut
    {
        /// <summary>
        /// DispId 0 is the default member, matching DefaultMember above.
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
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        // Description, Hotkey and IconLocation (get and set) and RelativePath (set).
        void _VtblGap1_7();

        /// <summary>
        /// The executable or document the shortcut starts.
        /// </summary>
        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        // WindowStyle (get and set).
        void _VtblGap2_2();

        [DispId(1007)]
        string WorkingDirectory
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        // Load.
        void _VtblGap3_1();

        /// <summary>
        /// Nothing set on the properties is written to the shortcut file until this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
