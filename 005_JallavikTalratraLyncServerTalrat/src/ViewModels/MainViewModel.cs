/*
 * Builds the six tab pages once and exposes them as a read-only list, with a parallel list of tab
 * entries. It tracks the current page both as an object and as an index. It wires the standard
 * Save, Close, Undo and Help commands to the ConfigManager singleton; each binding is registered
 * as a class binding for ConfigManager and also added to this object's CommandBindings.
 * Configuration changes force WPF to re-query CanExecute, whose handlers depend on bHasChanged and
 * eConfigStatus. Save, Close and Undo are enabled only while the status is FREE.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Windows;
using System.Windows.Input;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class MainViewModel : ModelBase
    {
        #region private members

        /// <summary>
        /// logger
        /// </summary>
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled once by CreatePages. Its order fixes the tab indexes: 0 general, 1 policies, 2
        /// users, 3 data source, 4 log, 5 about. The constructor and CurrentPageIndex both rely on
        /// this order.
        /// </summary>
        private ReadOnlyCollection<ControlsViewModelBase> m_Pages;

        private ControlsViewModelBase m_CurrentPage;

        private static object m_SyncRoot = new Object();

        private ObservableCollection<TabItemModel> m_TabList = new ObservableCollection<TabItemModel>();

        private ConfigManager m_Config;

        #endregion

        /// <summary>
        /// Set by the CurrentPage setter to the page being left. It stays null until the first real
        /// page switch, because the constructor's first assignment replaces a null page.
        /// </summary>
        public ControlsViewModelBase LastCurrentPage;

        /// <summary>
        /// Holds the index that was current before the most recent index change, starting at 0.
        /// </summary>
        public int LastCurrentPageIndex;

        #region public members
        public ObservableCollection<TabItemModel> TabList
        {
            get
            {
                return m_TabList;
            }
        }

        #endregion

        #region constructor
        /// <summary>
        /// m_Pages is always null in a new instance, so CreatePages always runs here before any
        /// index is read.
        /// </summary>
        public MainViewModel()
        {
            if (m_Pages == null)
                CreatePages();

            CurrentPage = m_Pages[0];

            // Each tab title is paired with a page by fixed index, so these six lines must follow
            // the order in CreatePages.
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabGeneral"), m_Pages[0]));
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabPolicies"), m_Pages[1]));
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabUsers"), m_Pages[2]));
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabDataSource"), m_Pages[3]));
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabLogConfig"), m_Pages[4]));
            // add about page to list of tabs
            m_TabList.Add(new TabItemModel(ResourceServices.GetResourceText(Application.Current.Resources, "tabAbout"), m_Pages[5]));

            // command has to be registered to make this work...
            // http://msdn.microsoft.com/en-us/library/system.windows.input.commandmanager_methods.aspx
            CommandBinding binding = new CommandBinding(ApplicationCommands.Save, SaveExecuted, SaveCanExecute);
            // Each binding is registered twice: as a class binding for the ConfigManager type, and
            // on this view model's own CommandBindings.
            CommandManager.RegisterClassCommandBinding(typeof(ConfigManager), binding);
            CommandBindings.Add(binding);

            CommandBinding bindingClose = new CommandBinding(ApplicationCommands.Close, CloseExecuted, CloseCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(ConfigManager), bindingClose);
            CommandBindings.Add(bindingClose);

            CommandBinding bindingUndo = new CommandBinding(ApplicationCommands.Undo, UndoExecuted, UndoCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(ConfigManager), bindingUndo);
            CommandBindings.Add(bindingUndo);

            CommandBinding bindingHelp = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(ConfigManager), bindingHelp);
            CommandBindings.Add(bindingHelp);
            
            // listen on config changes
            m_Config = ConfigManager.Instance;
            // Subscribes to the singleton for the lifetime of this view model. Every property
            // change goes to Config_PropertyChanged.
            m_Config.PropertyChanged += new PropertyChangedEventHandler(Config_PropertyChanged);  

            // Assigns the same page set above, so the setter returns early without raising a
            // notification.
            CurrentPage = m_Pages[0];
        }
       
        #endregion

        #region private methods

        void Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // WPF re-queries CanExecute on its own mainly after input events. This call makes
            // Save, Close and Undo refresh as soon as bHasChanged or eConfigStatus changes.
            CommandManager.InvalidateRequerySuggested(); 
        }
       
        #endregion

        #region public members

        /// <summary>
        /// CurrentPage
        /// </summary>
        public ControlsViewModelBase CurrentPage
        {
            get
            {
                return m_CurrentPage;
            }
            set
            {
                // Reselecting the same page changes nothing: IsCurrentPage, LastCurrentPage and
                // the notification are all left alone.
                if (value == m_CurrentPage)
                    return;

                // The old page loses IsCurrentPage before the new one gains it. As long as every
                // change goes through this setter, at most one page has the flag set.
                if (m_CurrentPage != null)
                    m_CurrentPage.IsCurrentPage = false;

                LastCurrentPage = m_CurrentPage;

                m_CurrentPage = value;

                if (m_CurrentPage != null)
                    m_CurrentPage.IsCurrentPage = true;

                RaisePropertyChanged(() => CurrentPage);
            }
        }

        /// <summary>
        /// CurrentPageIndex
        /// </summary>
        public int CurrentPageIndex
        {
            // Returns -1 and logs an error when no page is current; otherwise it returns the
            // stored index. Assigning CurrentPage directly does not update this index, and only
            // the index setter keeps the two in step.
            get
            {
                if (CurrentPage == null)
                {
                    m_Log.Error("Why is the current page null?");
                    return -1;
                }

                return m_CurrentPageIndex;
            }
            set
            {
                if (m_CurrentPageIndex == value)
                    return;

                // Records the outgoing index. For example, moving 0 to 2 stores 0, then 2 to 4
                // stores 2.
                if (LastCurrentPageIndex != m_CurrentPageIndex)
                    LastCurrentPageIndex = m_CurrentPageIndex;

                m_CurrentPageIndex = value;

                // value must lie in 0 to 5, or the ReadOnlyCollection indexer throws
                // ArgumentOutOfRangeException.
                CurrentPage = m_Pages[value];

                RaisePropertyChanged(() => CurrentPageIndex);
            }
        }

        /// <summary>
        /// Provides the Pages as list
        /// </summary>
        public ReadOnlyCollection<ControlsViewModelBase> Pages
        {
            // Creates the pages on first access if the constructor has not already done so.
            get
            {
                if (m_Pages == null)
                {
                    CreatePages();
                }
                return m_Pages;
            }
        }

        private int m_CurrentPageIndex;

        /// <summary>
        /// The add order here defines each page's index and must match the tab list built in the
        /// constructor.
        /// </summary>
        void CreatePages()
        {
            List<ControlsViewModelBase> Pages = new List<ControlsViewModelBase>();
            
            Pages.Add(new GeneralConfigViewModel());
            Pages.Add(new LyncPolicyViewModel());
            Pages.Add(new UsersConfigViewModel());
            Pages.Add(new DataSourceConfigViewModel());
            Pages.Add(new LogConfigViewModel());
            Pages.Add(new AboutViewModel());

            m_Pages = new ReadOnlyCollection<ControlsViewModelBase>(Pages);

        }

        /// <summary>
        /// Opens help at the anchor of whichever page is current. HelpCanExecute keeps help always
        /// available.
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Tools.ShowHelp(CurrentPage.sHelpAnchor);
        }

        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void UndoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Undo first resets the configuration and then calls End on the same singleton.
            ConfigManager.Instance.Reset();
            ConfigManager.Instance.End();
        }

        private void UndoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Undo depends only on the status being FREE, even when nothing has changed.
            e.CanExecute = (m_Config.eConfigStatus == E_CONFIGSTATUS.FREE);
        }

        /// <summary>
        /// The user has pressed the Save button on the toolbar.
        /// </summary>
        void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ConfigManager.Instance.SaveAsync();
        }

        /// <summary>
        /// The save command can only be executed if something has changed.
        /// </summary>
        void SaveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Save requires both a pending change and FREE status. An unchanged configuration, or
            // any status other than FREE, disables it.
            e.CanExecute = m_Config.bHasChanged && (m_Config.eConfigStatus == E_CONFIGSTATUS.FREE);
        }

        /// <summary>
        /// Investigate whether all pages have valid config values.
        /// </summary>
        public bool ArePagesValid()
        {
            // When neither search option is on, no page is checked and the result is true.
            // Otherwise the first page whose IsValid returns false stops the loop and the result
            // is false. The loop variable shadows the CurrentPage property.
            bool bPageValid = true;

            if (ConfigManager.Instance.ConfigStore.bUseSearchIntern || ConfigManager.Instance.ConfigStore.bUseSearchExtern)
                foreach (ControlsViewModelBase CurrentPage in m_Pages)
                    if (!CurrentPage.IsValid())
                    {
                        bPageValid = false;
                        break;
                    }
          
            return bPageValid;
        }
        #region close

        /// <summary>
        /// The user pressed the ApplicationCommands.Close binding or the windows X button.
        /// </summary>
        void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing goes through ConfigManager.SaveAndExit with false rather than closing the
            // window directly.
            ConfigManager.Instance.SaveAndExit(false);
        }

        /// <summary>
        /// The user pressed the ApplicationCommands.Close binding or the windows X button.
        /// The command can only be executed if no other action is in progress.
        /// </summary>
        void CloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Close is blocked while any configuration action holds the status away from FREE.
            e.CanExecute = (m_Config.eConfigStatus == E_CONFIGSTATUS.FREE);
        }
        #endregion      
        #endregion
    }
}
