/*
 * Shows a web page in a window titled with the remote contact's name, with size and position
 * restored from ConfigurationStore, clamped to the virtual screen and saved back on close. One
 * constructor shows the window at once. The other keeps it hidden while a BackgroundWorker polls a
 * toast window handle every 500 ms, and shows it only after that handle stops naming a window. A
 * progress grid covers the page until the browser reports that loading is done. Closing sets a
 * flag so a worker that finishes later does not show the window again.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using NLog;
using System.Windows.Navigation;
using System.Runtime.InteropServices;
using Microsoft.Lync.Model.Conversation;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    /// <summary>
    /// Interaction logic for InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow : Window
    {
        ConfigurationStore m_Config;
        public Microsoft.Lync.Model.Conversation.Conversation oConversation = null;
        string m_sRemoteContactName = "";
        /// <summary>
        /// Native handle of the toast that must disappear before this window is shown; only the
        /// second constructor sets it.
        /// </summary>
        IntPtr m_LyncToastWnd;

        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_MOVE = 0xF010;

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool IsWindow(IntPtr hWnd);

        private string m_sUri = "";
        private BackgroundWorker m_Worker = new BackgroundWorker();
        /// <summary>
        /// Set in InfoWindow_Closing and checked by LyncToastClosed, so a window closed while still
        /// hidden is not shown when the worker ends.
        /// </summary>
        private bool m_bIsClosed = false;

        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Konstruktor for non Lync Caller
        /// Displays InfoWindow immediatelly.
        /// </summary>
        /// <param name="sUri"></param>
        /// <param name="config"></param>
        public InfoWindow(string sUri, ConfigurationStore config, Conversation oConversationIN, string sRemoteContactName)
        {
            m_Log.Trace("This is InfoWindow (1) Enter");
            Init(sUri, config, oConversationIN, sRemoteContactName, true);
            ShowInfoWindow();
            m_Log.Trace("This is InfoWindow (1) Exit");
        }

        /// <summary>
        /// Konstruktor for Lyncclient
        /// Displays InfoWindow after Lync Toast closing.
        /// </summary>
        /// <param name="sUri"></param>
        /// <param name="config"></param>
        /// <param name="oConversationIN"></param>
        /// <param name="sRemoteContactName"></param>
        /// <param name="LyncToast"></param>
        public InfoWindow(string sUri, ConfigurationStore config, Conversation oConversationIN, string sRemoteContactName, WindowsHelper LyncToast)
        {
            m_Log.Trace("This is InfoWindow (2)");
            this.m_LyncToastWnd = LyncToast.hWnd;

            Init(sUri, config, oConversationIN, sRemoteContactName, false);

            m_Worker.DoWork += new DoWorkEventHandler(WaitForLyncToastClosing);
            m_Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LyncToastClosed);
            // The polling loop runs on a pool thread; RunWorkerCompleted is raised back on the UI
            // thread the worker was started from, where ShowInfoWindow can touch the window.
            m_Worker.RunWorkerAsync();
            m_Log.Trace("This is InfoWindow (2) Exit");
        }

        private void Init(string sUri, ConfigurationStore config, Conversation oConversationIN, string sRemoteContactName, bool bShowGrid = false)
        {
            InitializeComponent();
            Closing += this.InfoWindow_Closing;
            Visibility = Visibility.Hidden;    //Don't show InfoWindow befor LayncToast is closed

            oConversation = oConversationIN;
            m_sRemoteContactName = sRemoteContactName;
            m_Config = config;
            m_sUri = sUri;

            Web.LoadCompleted += new LoadCompletedEventHandler(Web_LoadCompleted);
            // Setting Source starts navigation right away; Web_LoadCompleted later hides the
            // progress grid.
            Web.Source = new Uri(sUri);

            int iWindowHeight = 0;
            int iWindowWidth = 0;
            int iWindowTop = 0;
            int iWindowLeft = 0;

            // The saved values go through SizeToFit before MoveIntoView because the move rules use
            // the already clamped height and width.
            m_Config.GetInfoWindowPosition(out iWindowTop, out iWindowLeft, out iWindowHeight, out iWindowWidth);

            SizeToFit(ref iWindowHeight, ref iWindowWidth);
            MoveIntoView(ref iWindowTop, ref iWindowLeft, iWindowWidth, iWindowHeight);

            this.Height = iWindowHeight;
            this.Width = iWindowWidth;

            Top = iWindowTop;
            Left = iWindowLeft;

            Title = m_sRemoteContactName;

        }

        private void WaitForLyncToastClosing(object sender, DoWorkEventArgs e)
        {
            // IsWindow turns false once the handle no longer names an existing window; there is no
            // timeout, so the worker ends only when the toast is gone.
            while (IsWindow(m_LyncToastWnd))
            {
                System.Threading.Thread.Sleep(500);

            }
        }

        private void ShowInfoWindow()
        {
            m_Log.Trace("Call ShowInfoWindow");
            Visibility = Visibility.Visible;
            this.Show();
            Topmost = false;
        }

        private void LyncToastClosed(object sender, RunWorkerCompletedEventArgs e)
        {
            m_Log.Trace("This is m_Worker_RunWorkerCompleted m_bIsClosed is " + m_bIsClosed.ToString());
            if (m_bIsClosed == true) return;

            try
            {
                // Both handlers are detached after the single run; the worker is not started
                // again.
                m_Worker.DoWork -= new DoWorkEventHandler(WaitForLyncToastClosing);
                m_Worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(LyncToastClosed);
                ShowInfoWindow();
            }
            catch (Exception ex)
            {
                m_Log.TraceException("Window Close", ex);
            }
        }

        private void InfoWindow_Closing(object sender, CancelEventArgs e)
        {
            m_Log.Trace("This is InfoWindow_Closing");
            m_bIsClosed = true;

            // The position stored below is the window's current Top, Left, Height and Width in WPF
            // device-independent units.
            Web.Dispose();

            Web.LoadCompleted -= new LoadCompletedEventHandler(Web_LoadCompleted);
            Closing -= this.InfoWindow_Closing;

            //Store position
            m_Config.SetInfoWindowPosition(Top, Left, Height, Width);
        }

        private void SizeToFit(ref int iWindowHeight, ref int iWindowWidth)
        {
            m_Log.Trace("SizeToFit Heigh=" + iWindowHeight.ToString() + " Width = " + iWindowWidth.ToString());
            // Only oversized values are clamped: a saved height of 2000 on a 1080-high virtual
            // screen becomes 1080, and smaller or zero values pass unchanged.
            if (iWindowHeight > SystemParameters.VirtualScreenHeight)
            {
                iWindowHeight = (int)SystemParameters.VirtualScreenHeight;
            }

            if (iWindowWidth > SystemParameters.VirtualScreenWidth)
            {
                iWindowWidth = (int)SystemParameters.VirtualScreenWidth;
            }
        }

        private void MoveIntoView(ref int iWindowTop, ref int iWindowLeft, int iWindowWidth, int iWindowHeight)
        {
            // The window is pulled back only when more than half of it lies past the bottom or
            // right. Example: top 900, height 400, screen height 1080 gives 900 + 200 = 1100 >
            // 1080, so top becomes 1080 - 400 = 680.
            if ((iWindowTop + (iWindowHeight / 2)) > SystemParameters.VirtualScreenHeight)
            {
                iWindowTop = (int)SystemParameters.VirtualScreenHeight - iWindowHeight;
            }

            if ((iWindowLeft + (iWindowWidth / 2)) > SystemParameters.VirtualScreenWidth)
            {
                iWindowLeft = (int)SystemParameters.VirtualScreenWidth - iWindowWidth;
            }

            // Runs after the bottom and right fixes, because those can push top or left past the
            // virtual screen's top or left edge when the window is larger than the screen.
            if (iWindowTop < SystemParameters.VirtualScreenTop)
            {
                iWindowTop = (int)SystemParameters.VirtualScreenTop;
            }

            if (iWindowLeft < SystemParameters.VirtualScreenLeft)
            {
                iWindowLeft = (int)SystemParameters.VirtualScreenLeft;
            }
        }

        private void Web_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // BeginInvoke at Background priority queues the hide behind pending input and
            // rendering work on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                ProgressGrid.Visibility = System.Windows.Visibility.Hidden;
            }));
        }
    }
}
