using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

using NLog;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// View model for the data source configuration
    /// </summary>
    public class DataSourceConfigViewModel : ControlsViewModelBase, IDataErrorInfo
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        #region DataMembers
        bool _isFocused;
        private Common.RelayCommand m_SearchCommand;
        #endregion //DataMembers
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceConfigViewModel"/> class.
        /// </summary>
        public DataSourceConfigViewModel()
        {
            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "tabDataSource");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "DataSourceDescription");
            sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_DataSource");
            // Every change on Config is forwarded to this model through config_PropertyChanged, so
            // values set elsewhere show up on this screen.
            Config.PropertyChanged += new PropertyChangedEventHandler(config_PropertyChanged);
            // Puts the focus on the host name field when the screen first shows.
            HostNameFocus = true;
            LdapNamingContexts = new ObservableCollection<string>();
        }
        #endregion //Constructors

        #region Properties
        public bool IsTextBoxFocused
        {
            get { return _isFocused; }
            set
            {
                // Check whether the focus flag was already set. 
                if (_isFocused == value)
                {
                    // Set the focus flag back to false so that the 
                    // focus can be set to true again. 
                    _isFocused = false;
                    // Notify the binding system that the flag has 
                    // been changed back to false. 
                    RaisePropertyChanged(() => this.IsTextBoxFocused);
                }
                _isFocused = value;
                // Notify the binding system that the flag has been 
                // changed, either back to false or to true. 
                RaisePropertyChanged(() => this.IsTextBoxFocused);
            }
        }
        #endregion //Properties

        #region AccessProperties
        /// <summary>
        /// The handler does not look at e.PropertyName. All four wrapped values are announced again
        /// and validity is recomputed, so any Config change refreshes the whole screen.
        /// </summary>
        void config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(() => this.sDataSourceHostName);
            RaisePropertyChanged(() => this.sDataSourcePort);
            RaisePropertyChanged(() => this.bUseDataSourceLdaps);
            RaisePropertyChanged(() => this.sDataSourcePass);

            this.bValid = this.IsValid();
            // The IsTextBoxFocused setter raises a change even when the flag is already true, so
            // the bound field gets the focus again after every Config change.
            IsTextBoxFocused = true;
        }
        
        /// <summary>
        /// The host, port, secure flag and password are kept only in Config.ConfigStore. Getters
        /// always read the store and setters write straight into it.
        /// </summary>
        public String sDataSourceHostName
        {
            get { return Config.ConfigStore.sDataSourceHostName; }
            set 
            { 
                Config.ConfigStore.sDataSourceHostName = value;
                RaisePropertyChanged(() => this.sDataSourceHostName);
            }
        }
        public String sDataSourcePort
        {
            get { return Config.ConfigStore.sDataSourcePort; }
            set
            { 
                Config.ConfigStore.sDataSourcePort = value;
                RaisePropertyChanged(() => this.sDataSourcePort);
            }
        }
        public bool bUseDataSourceLdaps
        {
            get { return Config.ConfigStore.bUseDataSourceLdaps; }
            set
            {
                bool loc_bPortChanged = false;
                // When the host is the one taken from the selected metadirectory server, the port
                // becomes that server's secure or plain port, depending on the new value. A null
                // MetaServerInfos skips this step.
                if (Config.MetaServerInfos != null && Config.ConfigStore.sDataSourceHostName == Config.MetaServerInfos.host)
                {
                    if (value)
                    {
                        Config.ConfigStore.sDataSourcePort = Config.MetaServerInfos.ldapsport.ToString();
                    }
                    else
                    {
                        Config.ConfigStore.sDataSourcePort = Config.MetaServerInfos.ldapport.ToString();
                    }
                    loc_bPortChanged = true;
                    RaisePropertyChanged(() => this.sDataSourcePort);
                }

                // Example: switching secure on with port "712" gives "714", and switching it off
                // with "714" gives "712". Any other port text, such as "1234" or " 712", is kept,
                // because the match is an exact string comparison.
                if (!loc_bPortChanged)
                {
                    // If the user has not changed the port we need to change it
                    if (value && Config.ConfigStore.sDataSourcePort == "712")
                    {
                        Config.ConfigStore.sDataSourcePort = "714";
                        RaisePropertyChanged(() => this.sDataSourcePort);
                    }
                    else if (!value && Config.ConfigStore.sDataSourcePort == "714")
                    {
                        Config.ConfigStore.sDataSourcePort = "712";
                        RaisePropertyChanged(() => this.sDataSourcePort);
                    }
                }
                // The flag is stored after the port, so the port already holds its new value when
                // this change is raised.
                Config.ConfigStore.bUseDataSourceLdaps = value;
                RaisePropertyChanged(() => this.bUseDataSourceLdaps);
           }
        }
        public String sDataSourcePass
        {
            get { return Config.ConfigStore.sDataSourcePass; }
            set
            {
                Config.ConfigStore.sDataSourcePass = value;
                RaisePropertyChanged(() => this.sDataSourcePass);
            }
        }
        /// <summary>
        /// Get/Set The collection of Naming Contexts
        /// </summary>
        public ObservableCollection<String> LdapNamingContexts { get; set;}
        /// <summary>
        /// Gets the search command.
        /// </summary>
        public System.Windows.Input.ICommand SearchCommand
        {
          get
          {
            // The command is created on first use and the same instance is returned afterwards.
            if (m_SearchCommand == null)
            {
              m_SearchCommand = new Common.RelayCommand(() => this.SearchMetadirectoryServers());
            }
            return m_SearchCommand;
          }
        }
        #region Validation
        /// <summary>
        /// Tells all sub controls to check their validation
        /// and set the sError properly if error is detected
        /// </summary>
        /// <returns>True if all sub controls are valid else False</returns>
        internal override bool IsValid()
        {
            // Both checks always run, so the message lists every failing field and not just the
            // first one.
            List<String> loc_oListError = new List<string>();
            string loc_sErrorMessage = string.Empty;
            // Check Host Name
            bool loc_bValid = IsHostValid(out loc_sErrorMessage);
            if (!loc_bValid)
            {
                loc_oListError.Add(loc_sErrorMessage);
            }
            // Check Port
            loc_sErrorMessage = string.Empty;
            bool loc_bPortValid = IsPortValid(out loc_sErrorMessage);
            if (!loc_bPortValid)
            {
                loc_oListError.Add(loc_sErrorMessage);
            }
            this.bValid = loc_bPortValid & loc_bValid;
            if (!this.bValid)
            {
                // The "ErrorInTab" text receives the tab header as its argument. The result is
                // that header line, then each message on its own line, ending with a newline.
                string loc_sHeader = string.Format(ResourceServices.GetResourceText(Application.Current.Resources, "ErrorInTab"), this.sHeader);
                // WPF uses underscores in headers to mark access keys, so they are removed from
                // the message text. For example, "_Data Source" becomes "Data Source".
                loc_sHeader = loc_sHeader.Replace("_", "");
                this.sError = loc_sHeader;
                foreach (String error in loc_oListError)
                {
                    this.sError += Environment.NewLine;
                    this.sError += error;
                }
                this.sError += Environment.NewLine;
            }
            return this.bValid;
        }
        #endregion //Validation

        #endregion //AccessProperties

		#region FocusProperties
        /// <summary>
        /// Gets or sets a value indicating whether the host name field
        /// has to get the focus
        /// </summary>
        public bool HostNameFocus
        {
            get { return _HostNameFocus; }
            set
            {
                // Check whether the focus flag was already set. 
                if (_HostNameFocus == value)
                {
                    // Set the focus flag back to false so that the 
                    // focus can be set to true again. 
                    _HostNameFocus = false;
                    // Notify the binding system that the flag has 
                    // been changed back to false. 
                    RaisePropertyChanged(() => this.HostNameFocus);
                }
                _HostNameFocus = value;
                // Notify the binding system that the flag has been 
                // changed, either back to false or to true. 
                RaisePropertyChanged(() => this.HostNameFocus);
            }
        }
		#endregion //FocusProperties
        #region Methods
        bool _HostNameFocus;
        /// <summary>
        /// Starts the dialog to search Metadirectory Servers.
        /// </summary>
        private void SearchMetadirectoryServers()
        {
            String loc_sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "titleMetaDirectorySearch");
            MetaDirectoryBrowser loc_oWindow = new MetaDirectoryBrowser();
            MetaDirectoryBrowserClientModel loc_dialog = new MetaDirectoryBrowserClientModel(loc_sTitle);
            loc_oWindow.DataContext = loc_dialog;
            // The search is started before ShowDialog, which blocks until the browser window
            // closes.
            loc_dialog.SearchServers();
            Nullable<bool> result = loc_oWindow.ShowDialog();
            // EndDialog(false) runs whatever the window returned.
            loc_dialog.EndDialog(false);
            // The selected server is applied only for a true result. False or null leaves Config
            // unchanged.
            if (result == true)
            {
                Config.SetMetaServer(loc_dialog.GridSelectedItem);
            }
        }
        /// <summary>Called when OK Button is pressed</summary>
        /// <param name="bIsCancel">True if Cancel</param>
        public override void EndDialog(bool bIsCancel)
        {
        }
        /// <summary>
        /// Get the message associated with an error condition. 
        /// </summary>
        public string Error 
        {
            // Returns whatever IsValid or the indexer wrote last.
            get { return sError; }
        }
        /// <summary>
        /// Called by ValidationRules if value of property changed
        /// also by ConsistencyCheck
        /// </summary>
        /// <param name="columnName">The property name</param>
        /// <returns>Empty string is valid else error message</returns>
        public string this[string columnName]
        {
            get
            {
                // Only the port and the host name are checked, and every other column counts as
                // valid. Each call overwrites bValid and sError with the result for that single
                // column.
                string sErrorMessage = null;
                if (columnName == "sDataSourcePort")
                {
                    if (!IsPortValid(out sErrorMessage))
                    {
                        this.bValid = false;
                        this.sError = sErrorMessage;
                        return sErrorMessage;
                    }
                    this.bValid = true;
                    this.sError = null;
                }
                if (columnName == "sDataSourceHostName")
                {
                    if (!IsHostValid(out sErrorMessage))
                    {
                        this.bValid = false;
                        this.sError = sErrorMessage;
                        return this.sError;
                    }
                    this.bValid = true;
                    this.sError = null;
                }
                return null;
            }
        }

        /// <summary>
        /// Internal function to check the host name property
        /// </summary>
        /// <returns>True if valid</returns>
        private bool IsHostValid(out string sErrorMessage)
        {
            sErrorMessage = null;
            if (!Tools.IsHostOrIPAddress(this.sDataSourceHostName))
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "HostOrIPInvalid");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Internal function to check the Port property
        /// </summary>
        /// <returns>True if valid</returns>
        private bool IsPortValid(out string sErrorMessage)
        {
            // Example: "" gives PortIsMissing, "abc" or "99999999999" gives PortIsNotNumeric, "0"
            // or "65536" gives PortIsOutOfRange, and "80" passes.
            int loc_iPort = -1;
            sErrorMessage = null;
            if (string.IsNullOrEmpty(this.sDataSourcePort))
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "PortIsMissing");
                return false;
            }
            // int.TryParse with its default style also accepts surrounding white space and a
            // leading sign, so " 80" and "+80" pass this check.
            if (!int.TryParse(this.sDataSourcePort, out loc_iPort))
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "PortIsNotNumeric");
                return false;
            }
            // Valid ports run from 1 to 65535.
            if (loc_iPort < 1 || loc_iPort > 65535)
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "PortIsOutOfRange");
                return false;
            }
            return true;
        }
        #endregion //Methods
   }
}
