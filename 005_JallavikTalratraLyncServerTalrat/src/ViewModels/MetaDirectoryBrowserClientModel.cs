/*
 * Lists the meta servers found by the shared MetaDirectoryLocator singleton in a grid-bound
 * collection, and enables OK only while a row is selected. The constructor attaches to the
 * locator's PropertyChanged and ListenerEnd events. SearchServers passes the local host's
 * addresses to the locator. Each change notification is moved onto the UI thread, where the
 * collection is rebuilt, and ListenerEnd hides the progress indicator. EndDialog has to run when
 * the dialog closes: it stops receiving and detaches both handlers, and until then the singleton
 * keeps references to this view model.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Linq.Expressions;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Client for the Phonverse service. 
    /// This client search one or more services which are hooked in the Phonverse service locator
    /// </summary>
    class MetaDirectoryBrowserClientModel : ControlsViewModelBase
    {
        #region Members

        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        private string m_sTitle;
        private ObservableCollection<metasrv> m_MetaServerCollection;
        /// <summary>
        /// The grid's current row; its setter also drives bOKEnabled, so selection and OK state
        /// stay in step.
        /// </summary>
        private metasrv m_GridSelectedItem;
        private bool m_bOKEnabled;
        /// <summary>
        /// Starts as default(Visibility), which is Visible, so the progress indicator shows until
        /// the locator raises ListenerEnd.
        /// </summary>
        private Visibility m_ProgressVisibility;
        private MetaDirectoryLocator m_MetaDirectoryLocator;

        #endregion

        #region Properties

        public string sTitle
        {
            get {return m_sTitle;}
            set
            {
                m_sTitle = value;
                RaisePropertyChanged(() => this.sTitle);
            }
        }

        public ObservableCollection<metasrv> MetaServerCollection
        {
            get { return m_MetaServerCollection; }
            set
            {
                m_MetaServerCollection = value;
                RaisePropertyChanged(() => this.MetaServerCollection);
            }
        }

        public metasrv GridSelectedItem
        {
            get { return m_GridSelectedItem; }
            set
            {
                m_GridSelectedItem = value;

                RaisePropertyChanged(() => GridSelectedItem);
                // Clearing the selection, for example by setting null through the binding,
                // disables OK again.
                if (m_GridSelectedItem!= null)
                    this.bOKEnabled = true;
                else 
                    this.bOKEnabled = false;
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public MetaDirectoryBrowserClientModel (string sTitle)
        {
            // The same locator instance is shared by every user of MetaDirectoryLocator.Instance,
            // which is why the handlers must be removed in EndDialog.
            m_MetaDirectoryLocator = MetaDirectoryLocator.Instance;
            // The handlers are attached to a shared singleton and are detached in EndDialog, when
            // the dialog closes.
            m_MetaDirectoryLocator.PropertyChanged += new PropertyChangedEventHandler(_MetaDirectory_PropertyChanged);
            m_MetaDirectoryLocator.ListenerEnd += new MetaDirectoryLocator.ListenerEndHandler(_MetaDirectory_ListenerEnd);

            // Created once here; the refresh handler clears and refills this same instance instead
            // of replacing it, so existing bindings keep working on one object.
            m_MetaServerCollection = new ObservableCollection<metasrv>();
            this.sTitle = sTitle;

            // Help for this dialog always opens the data-source anchor, whatever page hosts it.
            CommandBinding b = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(b);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Open help window
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Tools.ShowHelp(ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_DataSource"));
        }

        /// <summary>
        /// Provides help for CommandManager
        /// </summary>
        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #endregion

        /// <summary>
        /// property set/ and raise the property changed event
        /// </summary>
        public bool bOKEnabled
        {
            get { return m_bOKEnabled; }
            set
            {
                m_bOKEnabled = value;
                RaisePropertyChanged(() => this.bOKEnabled);
            }
        }

        public Visibility ProgressVisibility
        {
            get { return m_ProgressVisibility; }
            set
            {
                m_ProgressVisibility = value;
                RaisePropertyChanged(() => this.ProgressVisibility);
            }
        }

        #region Private functions

        /// <summary>
        /// The listening receive function is end
        /// </summary>
        private void _MetaDirectory_ListenerEnd()
        {
            m_Log.Trace("_MetaDirectory_ListenerEnd ENTER");
            // Dispatcher.Invoke runs the update on the UI thread and blocks the raising thread
            // until it has finished.
            Application.Current.Dispatcher.Invoke(
              System.Windows.Threading.DispatcherPriority.Normal,
              new Action(() =>
              {
                  try
                  {
                      // Hidden rather than Collapsed, so the indicator keeps its layout space and
                      // the dialog does not shift.
                      ProgressVisibility = Visibility.Hidden;
                  }
                  catch (Exception ex)
                  {
                      m_Log.Error("Error", ex);
                  }

              }));
        }

        /// <summary>
        /// If the property in the meta server class are changed
        /// </summary>
        void _MetaDirectory_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_Log.Trace("_MetaDirectory_PropertyChanged ENTER");
            Application.Current.Dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                try
                {
                    // Clear resets the collection, and a bound grid can push null into
                    // GridSelectedItem, which would also disable OK; the saved reference is put
                    // back after the refill.
                    metasrv tempEntry = GridSelectedItem;
                    m_MetaServerCollection.Clear();
                    // Any locator property change triggers a full rebuild from MetasrvList,
                    // whichever property actually changed.
                    foreach (var item in MetaDirectoryLocator.Instance.MetasrvList)
                    {
                        MetaServerCollection.Add(item);
                    }
                    // Notifies bindings of the property itself as well, in addition to the
                    // collection's own Add and Reset events.
                    RaisePropertyChanged(() => this.MetaServerCollection);
                    GridSelectedItem = tempEntry;
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                }
            }));
        }

        #endregion

        #region Public Function

        /// <summary>
        /// Parse the network interface list and search all active interfaces for a meta server
        /// </summary>
        public void SearchServers()
        {
            // Resolves every address registered for the local host name, IPv4 and IPv6 alike, and
            // hands all of them to the locator; DNS exceptions are not caught here and reach the
            // caller.
            System.Net.IPAddress[] addr = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            m_MetaDirectoryLocator.GetMetaserv(addr);
        }

        #endregion

        #region Base Class Functions

        /// <summary>
        /// The dialog is closed. Clean up all remaining connections
        /// </summary>
        public override void EndDialog(bool bIsCancel)
        {
            // The same teardown runs for OK and Cancel; bIsCancel is not read.
            m_MetaDirectoryLocator.EndReceive();
            m_MetaDirectoryLocator.PropertyChanged -= _MetaDirectory_PropertyChanged;
            m_MetaDirectoryLocator.ListenerEnd -= _MetaDirectory_ListenerEnd;
        }

        /// <summary>
        /// not in use
        /// </summary>
        internal override bool IsValid()
        {
            // This page always reports itself valid, so any navigation check based on IsValid
            // passes.
            return true;
        }

        #endregion
    }
}
