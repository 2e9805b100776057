/*
 * Declares the P/Invoke signature, structure and flag values needed to call SHGetFileInfo from
 * shell32.dll.
 */
using System;
using System.Runtime.InteropServices;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// SHGetFileInfo of shell32.dll, for the file and folder icons of IconHelper.
    /// </summary>
    public static class Shell32
    {
        public const int MAX_PATH = 260;

        /// <summary>
        /// The fixed strings are 260 and 80 characters wide, and cbFileInfo must be the marshalled
        /// size of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [Flags]
        public enum SHGFI : uint
        {
            Icon = 0x000000100,
            LinkOverlay = 0x000008000,
            OpenIcon = 0x000000002,
            SmallIcon = 0x000000001,
            /// <summary>
            /// With this flag the path need not exist; dwFileAttributes, for example Directory or
            /// Normal, then decides which icon comes back.
            /// </summary>
            UseFileAttributes = 0x000000010
        }

        public enum FileAttribute : uint
        {
            Directory = 0x00000010,
            Normal = 0x00000080
        }

        /// <summary>
        /// With Icon set, hIcon receives an icon handle that the caller must release with
        /// DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }
}
