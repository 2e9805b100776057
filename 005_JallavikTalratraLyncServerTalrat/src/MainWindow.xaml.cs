/*
 * Hosts the main window, bound to the ConfigManager singleton, and gives it the command bindings
 * of whichever page ConfigManager currently shows. The constructor wires the wizard's close
 * request, the closing handler, and a handler for every window's Loaded event that copies a
 * ModelBase DataContext's command bindings. Closing goes through ConfigManager.SaveAndExit unless
 * an exit is already in progress.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NLog;
using System.ComponentModel;
using System.Threading;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        private long lStartTime = 0;


        public MainWindow(long _lStartTime)
        {
            lStartTime = _lStartTime;
            InitializeComponent();

            // In wizard start mode the current page must be a WizardViewModel, or this cast
            // throws.
            if (ConfigManager.Instance.eStartType == E_STARTTYPE.Wizard)
            {
                ((WizardViewModel)ConfigManager.Instance.CurrentMainPage).RequestClose += Wizard_RequestClose;
            }

            this.Topmost = true;
            Thread.Sleep(5);
            this.Focus();

            this.DataContext = ConfigManager.Instance;
            this.Closing += new CancelEventHandler(MainWindow_Closing);

            // The command bindings of the shown page (Save, Close, Undo, Help) handle the commands
            // its buttons raise; a dialog window takes those of its DataContext when it loads.
            ConfigManager.Instance.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrentMainPage") SetPageCommandBindings(); };
            SetPageCommandBindings();
            EventManager.RegisterClassHandler(typeof(Window), LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                ModelBase model = ((Window)s).DataContext as ModelBase;
                // The main window is skipped because SetPageCommandBindings already gives it the
                // page's bindings.
                if (s != this && model != null) ((Window)s).CommandBindings.AddRange(model.CommandBindings);
            }));
        }

        private void SetPageCommandBindings()
        {
            // Clearing first keeps the previous page's bindings from staying active next to the
            // new page's.
            CommandBindings.Clear();
            CommandBindings.AddRange(ConfigManager.Instance.CurrentMainPage.CommandBindings);
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Converts ticks to milliseconds so the value can be subtracted from the start time
            // given to the constructor.
            long lLoad = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;;
            m_Log.Trace("Start TimeLeft to Window Load " + (lLoad - lStartTime).ToString());

            // Raising and then dropping Topmost brings the window to the front without keeping it
            // above other windows.
            this.Topmost = true;
            Thread.Sleep(5);
            this.Topmost = false;
        }

        void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ConfigManager.Instance.bExitInProgress == true)
            {
                // SaveAndExit is not called again once an exit is in progress.
                e.Cancel = false;
                return;
            }

            // A true result from SaveAndExit cancels the close.
            e.Cancel = ConfigManager.Instance.SaveAndExit(true);
        }

        private void Wizard_RequestClose(object sender, EventArgs e)
        {
            if (ConfigManager.Instance.bStartAdminAfterWizard == true)
            {
                // The window stays open.
                ConfigManager.Instance.eStartType = E_STARTTYPE.Normal;
            }
            else
            {
                this.Close();
            }
        }
    }
}
