/*
 * Shows a small topmost window with a web page beside another toast window, whose handle and
 * screen position come from WindowsHelper, and closes itself when that toast disappears. Init
 * converts the toast's position to device-independent units and picks a side, starts navigation
 * with a progress grid in front, and starts a BackgroundWorker that polls the toast handle every
 * 500 ms. When polling ends, the completion handler detaches handlers and disposes the browser. It
 * then removes the browser from the window's keyboard input sinks through reflection, forces a
 * garbage collection, trims the working set and closes the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NLog;
using System.Windows.Navigation;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    /// <summary>
    /// Interaction logic for ToastWindow.xaml
    /// </summary>
    public partial class ToastWindow : Window
    {
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("psapi.dll")]
        public static extern bool EmptyWorkingSet(IntPtr hProcess);

        BackgroundWorker m_Worker = new BackgroundWorker();
        /// <summary>
        /// Handle watched by the worker; the window closes once it no longer names a window.
        /// </summary>
        IntPtr m_LyncToastWnd;

        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_MOVE = 0xF010;

        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        public ToastWindow(string sUri, WindowsHelper LyncToast)
        {
            m_Log.Trace("ToastWindow Constructor");
            InitializeComponent();

            m_LyncToastWnd = LyncToast.hWnd;
            Init(sUri, LyncToast);
        }

        public void Init(string sUri, WindowsHelper LyncToast)
        {
            m_Log.Trace("ToastWindow Init");
            Web.LoadCompleted += new LoadCompletedEventHandler(Web_LoadCompleted);

            Web.Source = new Uri(sUri);

            // Positioned before Show so the window appears beside the toast right away.
            SetToastPosition(LyncToast);

            Topmost = true;

            ProgressGrid.Visibility = System.Windows.Visibility.Visible;
            MainGrid.Visibility = System.Windows.Visibility.Collapsed;

            m_Worker.DoWork += new DoWorkEventHandler(m_Worker_DoWork);
            m_Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_Worker_RunWorkerCompleted);

            Visibility = Visibility.Visible;


            // Started from the UI thread, so RunWorkerCompleted comes back there, where
            // DisposeBrowser and Close can run.
            m_Worker.RunWorkerAsync();

            m_Log.Trace("ToastWindow Init End");

            this.Show();

        }

        /// <summary>
        /// Converts the toast's physical-pixel top, left and right to WPF device-independent units (96
        /// per inch). Example: left 2880 at 144 DPI gives 1920.
        /// </summary>
        private void SetToastPosition(WindowsHelper LyncToast)
        {
            float iLyncToastTop = LyncToast.Position.Top;
            float iLyncToastLeft = LyncToast.Position.Left;
            // Bottom stays unconverted; it is not used.
            float iLyncToastRight = LyncToast.Position.Right;
            int iLyncToastBottom = LyncToast.Position.Bottom;

            int iPrimaryScreenWidthInPixel = (int)SystemParameters.PrimaryScreenWidth;
            int iPrimaryScreenHeightInPixel = (int)SystemParameters.PrimaryScreenHeight;

            SizeF DPI = WindowsHelper.GetCurrentDpi();
            m_Log.Debug("DPI Height: " + DPI.Height + "  Width: " + DPI.Width);
            SizeF ToastScaleFactor = new SizeF() { Width = DPI.Width / 96, Height = DPI.Height / 96 };

            iLyncToastTop = iLyncToastTop / DPI.Height * 96;
            iLyncToastLeft = iLyncToastLeft / DPI.Width * 96;
            iLyncToastRight = iLyncToastRight / DPI.Width * 96;

            bool bIsToastOnSecondScreen = false;
            // A toast whose left edge lies beyond the primary screen's width counts as being on a
            // monitor to the right; the work area's width and height then become the bound, and
            // Left starts just right of the toast.
            if (iLyncToastLeft > iPrimaryScreenWidthInPixel)
            {
                iPrimaryScreenWidthInPixel = (int)SystemParameters.WorkArea.Width;
                iPrimaryScreenHeightInPixel = (int)SystemParameters.WorkArea.Height;
                Left = iLyncToastRight + 1;
                bIsToastOnSecondScreen = true;
            }

            m_Log.Debug("bIsToastOnSecondScreen: " + bIsToastOnSecondScreen.ToString());

            // A negative left edge means a monitor left of the primary one, so the window goes to
            // the toast's left side.
            if (iLyncToastLeft < 0)
            {
                Left = iLyncToastLeft - Width - 1;
            }
            else
            {
                // The window goes right of the toast unless it would pass the bound. Example:
                // bound 1920, toast left 1500 and right 1800, Width 300: 1800 + 300 = 2100 > 1920,
                // so Left = 1500 - 300 - 1 = 1199.
                if (iLyncToastRight + Width > iPrimaryScreenWidthInPixel)
                {
                    Left = iLyncToastLeft - Width - 1;
                }
                else
                {
                    Left = iLyncToastRight + 1;
                }

                // These checks move the window back to the right side when placing it on the left
                // would cross onto the primary screen (second screen) or past x = 0 (primary
                // screen). In the example above, 1500 - 300 = 1200 is not below 0, so Left stays
                // 1199.
                if (bIsToastOnSecondScreen)
                {
                    if (iLyncToastLeft - Width < (int)SystemParameters.PrimaryScreenWidth)
                    {
                        Left = iLyncToastRight + 1;
                    }
                }
                else
                {
                    if (iLyncToastLeft - Width < 0)
                    {
                        Left = iLyncToastRight + 1;
                    }
                }
            }

            // Top is aligned with the toast's converted top and is not clamped.
            Top = iLyncToastTop;
            m_Log.Debug("Lync ToastPos: top:" + iLyncToastTop + " left:" + iLyncToastLeft + " right:" + iLyncToastRight + " bIsToastOnSecondScreen:" + bIsToastOnSecondScreen.ToString());
            m_Log.Debug("jallavik ToastPos: top:" + Top + " left:" + Left);
            m_Log.Debug("PrimaryScreen Width:" + (int)SystemParameters.PrimaryScreenWidth + " Height:" + SystemParameters.PrimaryScreenHeight);
            m_Log.Debug("WorkArea Width:" + (int)SystemParameters.WorkArea.Width + " Height:" + (int)SystemParameters.WorkArea.Height);
        }

        private void m_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // There is no timeout; the worker keeps polling for as long as the toast window
            // exists.
            while (IsWindow(m_LyncToastWnd))
            {
                System.Threading.Thread.Sleep(500);

            }
        }

        private void m_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_Worker.DoWork -= new DoWorkEventHandler(m_Worker_DoWork);
            m_Worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(m_Worker_RunWorkerCompleted);
            Web.LoadCompleted -= new LoadCompletedEventHandler(Web_LoadCompleted);

            DisposeBrowser();
            Close();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SYSCOMMAND:
                    // The low four bits of a WM_SYSCOMMAND wParam are masked off before comparing
                    // with SC_MOVE; setting handled keeps the move command from default
                    // processing.
                    int command = wParam.ToInt32() & 0xfff0;
                    if (command == SC_MOVE)
                    {
                        handled = true;
                    }
                    break;
                default: break;
            }

            return IntPtr.Zero;
        }

        private void Web_LoadCompleted(object sender, NavigationEventArgs e)
        {
            m_Log.Trace("Web_LoadCompleted");

            // Invoke runs the swap synchronously on the window's dispatcher, so the page replaces
            // the progress grid.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.MainGrid.Visibility = System.Windows.Visibility.Visible;

                ProgressGrid.Visibility = System.Windows.Visibility.Collapsed;
            }));
        }



        public void DisposeBrowser()
        {
            Web.Dispose();

            // GetWindowElement climbs from the browser to its containing Window; if there is none,
            // nothing is left to unregister.
            var hwnd = GetWindowElement(Web);
            if (hwnd == null)
                return;


            // The private fields _swh, _sourceWindow and _keyboardInputSinkChildren are read
            // through reflection to reach the keyboard input sites registered with the window's
            // source window.
            var hwndHelperField = typeof(Window).GetField("_swh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var hwndHelper = hwndHelperField.GetValue(hwnd);

            var sourceWindowField = hwndHelper.GetType().GetField("_sourceWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var sourceWindow = sourceWindowField.GetValue(hwndHelper);

            var siblingsField = sourceWindow.GetType().GetField("_keyboardInputSinkChildren", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var siblings = siblingsField.GetValue(sourceWindow);

            var siblingsEnumerable = siblings as System.Collections.Generic.IEnumerable<System.Windows.Interop.IKeyboardInputSite>;
            if (siblingsEnumerable == null)
                return;


            // The site whose Sink is the browser is unregistered, so the window no longer holds it
            // among its keyboard children.
            var webSiblingPair = siblingsEnumerable.FirstOrDefault(s => (object)s.Sink == (object)Web);
            if (webSiblingPair != null)
                webSiblingPair.Unregister();


            // A forced collection and a wait for finalizers come before EmptyWorkingSet, which
            // asks Windows to trim the current process's resident pages once the browser is
            // released.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);

        }

        private static Window GetWindowElement(DependencyObject element)
        {
            // Returns null when no Window ancestor exists, including when element starts as null.
            while (element != null && !(element is Window))
                element = VisualTreeHelper.GetParent(element);

            return element as Window;
        }

    }
}
