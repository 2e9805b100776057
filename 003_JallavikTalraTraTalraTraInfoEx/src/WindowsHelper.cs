using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    /// <summary>
    /// A top-level window: its handle, title and position in screen pixels.
    /// </summary>
    public class WindowsHelper
    {
        public IntPtr hWnd;
        public string Title;
        public RECT Position;

        /// <summary>
        /// Dots per inch of the screen, 96 unscaled.
        /// </summary>
        public static SizeF GetCurrentDpi()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                return new SizeF(g.DpiX, g.DpiY);
            }
        }
    }

    /// <summary>
    /// The top-level windows of the desktop, topmost first.
    /// </summary>
    public class Windows : List<WindowsHelper>
    {
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// bInvisible also lists hidden windows, bNoTitle also windows without a title.
        /// </summary>
        public Windows(bool bInvisible, bool bNoTitle)
        {
            EnumWindows((hWnd, lParam) =>
            {
                StringBuilder sbTitle = new StringBuilder(256);
                GetWindowText(hWnd, sbTitle, sbTitle.Capacity);
                RECT rect;
                if ((bInvisible || IsWindowVisible(hWnd)) && (bNoTitle || sbTitle.Length > 0) && GetWindowRect(hWnd, out rect))
                    Add(new WindowsHelper { hWnd = hWnd, Title = sbTitle.ToString(), Position = rect });
                return true;
            }, IntPtr.Zero);
        }
    }
}
