/*
 * Imports Win32 DestroyIcon, which IconHelper calls to free shell icon handles.
 */
using System;
using System.Runtime.InteropServices;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public class User32
    {
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }
}
