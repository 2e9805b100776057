/*
 * Starts the WPF admin application and keeps it to one running copy. OnStartup finds another
 * process with the same name, reports it and shuts down; otherwise the normal startup continues.
 * App_Startup reads the first command-line argument to choose a start mode, stores that mode in
 * ConfigManager, then shows MainWindow modally and ends the application when the window closes.
 * Unhandled dispatcher exceptions are logged, shown to the user and also end the application.
 */
using System;
using System.Windows;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Diagnostics;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Milliseconds taken from DateTime ticks at the start of App_Startup and passed to
        /// MainWindow so it can measure time from launch.
        /// </summary>
        public long lStartTime;          // StartTime for performance check

        /// <summary>
        /// The window is stored in ConfigManager before ShowDialog, so other code can reach it
        /// while the dialog blocks here; the result is the window's DialogResult, or null if none
        /// was set.
        /// </summary>
        private Nullable<bool> ShowStartWindow()
        {
            m_Log.Debug("StartupStandardMode");

            MainWindow mwindow = new MainWindow(lStartTime);
            ConfigManager.Instance._MainWindow = mwindow;
            return mwindow.ShowDialog();
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Ticks are 100 ns units, so dividing by TicksPerMillisecond gives milliseconds, e.g.
            // 20,000 ticks become 2 ms.
            lStartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            String startarg = "";

            // Only the first argument is used, and it is lowercased, so "-Setup" matches "-setup";
            // no argument or an unknown one keeps Normal mode.
            if (e.Args.Length > 0)
            {
                startarg = e.Args[0];
                startarg = startarg.ToLower();

                m_Log.Trace("Argument: " + startarg);
            }

            E_STARTTYPE eStartMode = E_STARTTYPE.Normal;

            if (startarg == "-setup")
            {
                eStartMode = E_STARTTYPE.Wizard;
            }
            if (startarg == "-uninstall")
            {
                eStartMode = E_STARTTYPE.UnInstall;
            }
            if (startarg == "-update")
            {
                eStartMode = E_STARTTYPE.Update;
            }

            if (startarg == "-repair")
            {
                eStartMode = E_STARTTYPE.Repair;
            }



            m_Log.Trace("Start Mode: " + eStartMode.ToString());
            ConfigManager.Instance.eStartType = eStartMode;

            // Elapsed milliseconds since lStartTime, covering the argument parsing above.
            long lInit_time = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            m_Log.Trace("Start TimeLeft " + (lInit_time - lStartTime).ToString());


            m_Log.Info("*** StartUp Mode: {0}", eStartMode);


            Nullable<bool> ret = ShowStartWindow();


            if (ret != null)
            {
                m_Log.Info("Admin Result {0}", ret);
            }

            // Runs once the modal window has closed, whatever its result was.
            Shutdown();
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered first, so exceptions raised later in startup also reach the handler.
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            Process currentProcess = Process.GetCurrentProcess();

            // The count includes this process, so more than one means another copy with the same
            // name is already running.
            if (Process.GetProcessesByName(currentProcess.ProcessName).Length > 1)
            {
                m_Log.Debug("App ist running:" + currentProcess.ProcessName);

                String productName = ResourceServices.GetProductName();

                MessageBox.Show(ResourceServices.GetResourceText(Application.Current.Resources, "error_AppIsRunning"), productName,
                        MessageBoxButton.OK, MessageBoxImage.Error
                        );


                // base.OnStartup, which raises the Startup event, is skipped on this path.
                Application.Current.Shutdown();
            }
            else
            {
                m_Log.Debug("App ist not running:" + currentProcess.ProcessName);
                base.OnStartup(e);
            }
        }


        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Exception x = e.Exception;
                // Exit code used only when the event carries no exception.
                int unhandleValue = -42;
                string strErr = string.Empty;

                if (x == null)
                {
                    m_Log.Fatal("App_DispatcherUnhandledException - but e.Exception is null");
                    e.Handled = false;
                    Application.Current.Shutdown(unhandleValue);
                    return;
                }

                m_Log.Error(x.Message, x);

                strErr = x.Message;

                // Only one level of inner exception is unwrapped, and its message replaces the
                // outer one in the text shown to the user.
                if (x.InnerException != null)
                {
                    x = x.InnerException;
                    m_Log.Error("[InnerException]: " + x.Message, x);

                    strErr = x.Message; 
                }

                string searchInterceptorTitle = Jallavik.Shared.Pcoem.OEMGetString("PN_SEARCHINTERCEPTOR_SHORT");
                string strMsg = Common.ResourceServices.GetResourceText(Application.Current.Resources, "ErrorMsg_UnexpectedException");
                // Fallback text for a missing or blank resource entry.
                if (string.IsNullOrWhiteSpace(strMsg) == true)
                    strMsg = "Sorry. Application has to be aborted. See logfile for details.";
                
                strMsg = strMsg + Environment.NewLine + Environment.NewLine +  "Error Text: " + strErr;


                MessageBox.Show(strMsg, searchInterceptorTitle,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);

                if (Application.Current != null)
                {
                    m_Log.Error("Application Shutdown!");

                    // Marking the exception handled stops WPF's default crash handling, so the
                    // application ends through the Shutdown call below instead.
                    e.Handled = true;
                    ConfigManager.Instance.bExitInProgress = true;
                    Shutdown();
                }
                else
                {
                    m_Log.Error("Application ist null!");
                }
            }
            catch (Exception xx)
            {
                // If the handler itself fails, the original exception is left unhandled and the
                // application exits with code -1.
                m_Log.Fatal(xx.Message, xx);
                e.Handled = false;
                if (Application.Current != null)
                {
                    Application.Current.Shutdown(-1);
                    m_Log.Error("Application Shutdown!!");
                }
            }
        }
    }
}
