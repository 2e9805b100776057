/*
 * Allows one instance per Windows user by means of a named mutex, then creates a named-pipe client
 * and passes it to a MessageManager; if either step fails, the app shuts itself down. Shutdown is
 * explicit, so the process runs until code calls Shutdown, and the Exit handler then asks the
 * MessageManager to save configuration. Unhandled dispatcher exceptions are logged, with one level
 * of inner exception, and end the app.
 */
namespace Jallavik.TalraTra.TalraTraInfoEx
{
    using System;
    using System.Windows;
    using NLog;
    using System.Windows.Threading;
    using System.Threading;
    using System.Security.Policy;
    using System.Security.Principal;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region --- Private Datamember
        //---------------------------------------------------------------------
        /// <summary>
        ///  Logging
        /// </summary>
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        private String sAppGuid = @"B30059D7-9C1F-4489-A8E2-EB235A1DEC7A";
        private MessageManager m_MessageManager;
        /// <summary>
        /// Kept in a static field so the mutex handle stays open for the life of the process; while
        /// it is open, a later start with the same name gets createdNew false.
        /// </summary>
        private static Mutex singleton;
        private NamedPipeClient m_NPClient;

        #endregion

        #region Constructor
        public App()
        {
            // With OnExplicitShutdown, closing windows never ends the process; only the Shutdown
            // calls in this class do.
            Application.Current.ShutdownMode = (ShutdownMode.OnExplicitShutdown);
        }

        #endregion

        #region --- App Events

        private void App_Startup(object sender, StartupEventArgs e)
        {
            this.Exit += new ExitEventHandler(App_Exit);
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            // The user's SID is part of the mutex name, so different users may each run one
            // instance while a second start by the same user is refused; the Global prefix makes
            // the name visible across sessions.
            String sSID = WindowsIdentity.GetCurrent().User.ToString();

            m_Log.Debug("Mutex: Global\\" + sAppGuid + sSID);
            bool bMutexRet;
            singleton = new Mutex(false, @"Global\" + sAppGuid + sSID, out bMutexRet);

            // bMutexRet is false when a mutex with this name already existed, meaning this user
            // already has an instance running.
            if (!bMutexRet)
            {
                m_Log.Debug("There is already another instance running!");
                Application.Current.Shutdown();
            }

            else
            {

                m_NPClient = new NamedPipeClient();
                m_MessageManager = new MessageManager(m_NPClient);

                if (!m_NPClient.Connect())
                {
                    m_Log.Debug("TalraTra not running!");
                    Application.Current.Shutdown();
                }

            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // m_MessageManager is still null when startup stopped at the mutex check, because
            // Shutdown there still raises Exit.
            if (m_MessageManager != null)
            {
                m_MessageManager.SaveConfigToRegistry();
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Exception currEx = e.Exception;
                int iReturn = -42;
                String strExceptionMessage = string.Empty;

                if (currEx == null)
                {
                    m_Log.Fatal("App_DispatcherUnhandledException - but e.Exception is null");

                    e.Handled = false;
                    Application.Current.Shutdown(iReturn);

                    return;
                }

                m_Log.ErrorException(currEx.Message, currEx);
                strExceptionMessage = currEx.Message;

                // Only the first inner exception is logged and used for the message; deeper
                // nesting is not walked.
                if (currEx.InnerException != null)
                {
                    currEx = currEx.InnerException;
                    m_Log.ErrorException("[InnerException]: " + currEx.Message, currEx);
                    strExceptionMessage = currEx.Message;

                }

                if (Application.Current != null)
                {
                    m_Log.Error("Application Shutdown!");
                    // Handled true stops WPF from ending the process on its own; the Shutdown that
                    // follows closes the app, so Exit runs and configuration is saved.
                    e.Handled = true;
                    this.Shutdown();
                }
                else
                {
                    m_Log.Error("Application is null!");
                }

            }
            catch (Exception ex)
            {
                m_Log.FatalException(ex.Message, ex);

                e.Handled = false;

                if (Application.Current != null)
                {
                    Application.Current.Shutdown(-1);
                    m_Log.Error("Application Shutdown!!");
                }
            }

            e.Handled = true;

        }
        #endregion



    }
}
