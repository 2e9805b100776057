/*
 * Holds the admin tool's one configuration state and drives its work. Load reads the settings from
 * the registry into ConfigStore and keeps a cloned snapshot, m_ToolConfigOriginal; bHasChanged
 * compares the edited store and the user and policy collections against what was last saved.
 * Setting the start type picks a main page and starts one of two runs: a background load of client
 * policies and then users, or an update run. Saving runs Save on a worker thread as a fixed
 * sequence of named steps from ConfigFunctionList, and each step reports into SaveStateInfo
 * through AddOrChangeSaveState. Callbacks then marshal the results to the UI dispatcher and raise
 * ConfigBusyChange; dialogs, page switching and program exit also go through this object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
using System.Security.Permissions;
using NLog;
using System.ServiceProcess;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
  /// <summary>
  /// Single instance reached through Instance; the constructor is private and reads the registry,
  /// so the first access to Instance does that work on the calling thread.
  /// </summary>
  public sealed class ConfigManager : ModelBase
  {
    private static NLog.Logger m_Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Raised with the busy state, the view type it concerns and a text; loads pass a view type,
    /// while saves, updates and read errors pass null for the whole window.
    /// </summary>
    public delegate void ConfigBusyHandler(object sender, E_CONFIGSTATUS eStatus, Type TargetView, string sReason);
    /// <summary>
    /// Set through eStartType, whose setter also selects the main page and starts either the data
    /// load or the update run.
    /// </summary>
    private E_STARTTYPE m_eStartType = E_STARTTYPE.Normal;
    public delegate void GetDataMethod();
    public delegate void GetUsersMethod(bool bRaiseBusy);
    public delegate void AsyncMethod();
    /// <summary>
    /// _Instance is volatile for the double-checked creation in Instance; m_SyncRoot guards that
    /// creation and also the Users and Policies accessors.
    /// </summary>
    private static volatile ConfigManager _Instance;
    private static object m_SyncRoot = new object();
    
    private List<ModelBase> m_ChildPages = new List<ModelBase>();
    /// <summary>
    /// Clone of ConfigStore as last loaded or saved; bHasChanged, Reset, CF_ChangeLogConfig and
    /// GetInfosForLog read this snapshot rather than the edited store.
    /// </summary>
    private ConfigurationStore m_ToolConfigOriginal = new ConfigurationStore();
    /// <summary>
    /// Edited settings bound by the pages; Save applies these, and Reset copies the snapshot back
    /// into them.
    /// </summary>
    public ConfigurationStore ConfigStore = new ConfigurationStore();
    private LyncUsersCollection m_Users=null;
    private LyncServer m_LyncServer = null;
    private LyncPolicyCollection m_Policies = null;
    private RegistryHelper m_RegistryHelper = new RegistryHelper();
    /// <summary>
    /// Main pages in the order built by CreatePages; the numeric value of the start type is used as
    /// the index into this list.
    /// </summary>
    private ReadOnlyCollection<ModelBase> m_MainPages;
    private ModelBase m_CurrentMainPage = null;
    /// <summary>
    /// Result of Load; Update refuses to run Save when a required registry value could not be read.
    /// </summary>
    private bool m_bLoadConfigSuccessfully = true;
    private bool m_bSaveComplete = true;
    private bool m_bApplyConfigSuccessfully = true;
    private string m_sPageTitle = null;
    private string m_sChildPageTitle = null;
    private bool m_bUninstallInProgress = false;
    /// <summary>
    /// Set when SaveAndExit(false) starts a save before ending; CloseSaveDialog then shuts the
    /// program down instead of returning to the main page.
    /// </summary>
    private bool m_EndAfterSave = false;
    public bool bStartAdminAfterWizard = false;
    /// <summary>
    /// Read by Tools.GetPublicKeyToken in Load and passed to the web service status check and to
    /// the web config writer.
    /// </summary>
    private string m_sSearchConnectorPublicKeyToken = String.Empty;
    private E_CONFIGSTATUS m_eConfigStatus = E_CONFIGSTATUS.FREE;
    public bool bExitInProgress = false;
    /// <summary>
    /// Open message dialogs, newest on top; CurrentDialog shows the top one and CloseDialog pops
    /// it.
    /// </summary>
    private Stack<MessageDialog> _Dialogs = new Stack<MessageDialog>();
    private bool m_IsMainEnabled = true;
    public event ConfigBusyHandler ConfigBusyChange;
    /// <summary>
    /// Rows of the status page; AddOrChangeSaveState updates a row with the same action name
    /// instead of adding a second one.
    /// </summary>
    private ObservableCollection<SaveState> m_SaveStateInfo = new ObservableCollection<SaveState>();
    public MainWindow _MainWindow;
    public metasrv MetaServerInfos;

    public int iLanguage
    {
      get
      {
        return ConfigStore.iLanguage;
      }
    }
    /// <summary>
    /// Default code kept until Load replaces it with the code returned by
    /// ResourceServices.SetLanguage; it stays if Load throws before that point.
    /// </summary>
    private string m_sLangCode = "de-DE";
    public string sLangCode
    {
      get
      {
        return m_sLangCode;
      }
      set
      {
        m_sLangCode = value;
      }
    }

    /// <summary>
    /// Load errors are logged, not thrown, so the instance is always created; the collections and
    /// the server object are taken from their own singletons and hooked up afterwards, whatever
    /// Load returned.
    /// </summary>
    private ConfigManager()
    {
      try
      {
        m_bLoadConfigSuccessfully = Load();
        if (!m_bLoadConfigSuccessfully)
        {
          m_Log.Warn("Can't read Registry Values");
        }
      }
      catch (Exception ex)
      {
        m_Log.Error("Error", ex);
      }
      m_Log.Trace("UsersCollection");
      m_Users = LyncUsersCollection.Instance;
      // Both change events only re-raise bHasChanged, so bound views re-read the unsaved state
      // whenever a user or policy is edited.
      m_Users.UserChange += new LyncUsersCollection.UserChangeHandler(UsersCollection_UserChange);
      m_Policies = LyncPolicyCollection.Instance;
      m_Policies.PoliciesChange += new LyncPolicyCollection.PoliciesChangeHandler(PolicyCollection_PolicyChange);

      m_LyncServer = LyncServer.Instance;
      // Builds the step table that Save runs through DoConfigFunction; it exists before any save
      // can start.
      InitConfigFunctionList();
    }

    private void PolicyCollection_PolicyChange(object sender)
    {
      m_Log.Trace("PolicyCollection_PolicyChange");
      RaisePropertyChanged(() => this.bHasChanged);
    }


    /// <summary>
    /// CloseDialog sets this back to true once the last open dialog is closed.
    /// </summary>
    public bool IsMainEnabled
    {
      get
      {
        return m_IsMainEnabled;

      }
      set
      {
        m_IsMainEnabled = value;
        RaisePropertyChanged(() => this.IsMainEnabled);
      }
    }

    /// <summary>
    /// Double-checked locking: the outer null test skips the lock once the instance exists, and the
    /// inner test stops two threads from both constructing it. CreatePages runs after _Instance is
    /// assigned, so a read of Instance during page creation returns the existing object, with
    /// m_MainPages still null, instead of constructing a second one.
    /// </summary>
    public static ConfigManager Instance
    {
      get
      {
        if (_Instance == null)
        {
          lock (m_SyncRoot)
          {
            if (_Instance == null)
            {
              _Instance = new ConfigManager();
            }
            //the pages are created whenever they don't exist yet, also if the instance already exists
            if (_Instance.m_MainPages == null)
            {
              _Instance.CreatePages();
            }
          }
        }
        return _Instance;
      }
    }

    /// <summary>
    /// Reads only the Language value with a fresh RegistryHelper and leaves ConfigStore untouched;
    /// a missing or non-numeric value gives 0, because lang stays empty and TryParse yields 0 on
    /// failure.
    /// </summary>
    public int GetLangOnly()
    {
      RegistryHelper registryHelper = new RegistryHelper();
      string lang = String.Empty;
      registryHelper.TryGetRegistryValue("Language", ref lang, typeof(string));
      int iLang = 0;
      int.TryParse(lang, out iLang);
      return iLang;
    }

    /// <summary>
    /// False while a save or update runs; set true again by their callbacks and by ShowErrorDialog.
    /// </summary>
    public bool bSaveComplete
    {
      get
      {
        return m_bSaveComplete;
      }
      set
      {
        m_bSaveComplete = value;
        RaisePropertyChanged(() => this.bSaveComplete);
      }

    }

    public bool bUninstallInProgress
    {
      get
      {
        return m_bUninstallInProgress;
      }
      set
      {
        m_bUninstallInProgress = value;
        RaisePropertyChanged(() => this.bUninstallInProgress);
      }
    }

    /// <summary>
    /// Result of the last step run by DoConfigFunction, or false after a failed registry
    /// verification, a failed uninstall cleanup or an exception caught by EndSave.
    /// </summary>
    public bool bApplyConfigSuccessfully
    {
      get
      {
        return m_bApplyConfigSuccessfully;
      }
      set
      {
        m_bApplyConfigSuccessfully = value;
        RaisePropertyChanged(() => this.bApplyConfigSuccessfully);
      }
    }


    /// <summary>
    /// BUSY during a save or update, ERROR after a failed server read, FREE otherwise; SaveAndExit
    /// and CloseSaveDialog branch on it.
    /// </summary>
    public E_CONFIGSTATUS eConfigStatus
    {
      get
      {
        return m_eConfigStatus;
      }
      set
      {
        m_eConfigStatus = value;
        RaisePropertyChanged(() => this.eConfigStatus);
      }
    }

    public ObservableCollection<SaveState> SaveStateInfo
    {
      get
      {
        return m_SaveStateInfo;
      }
      set
      {
        m_SaveStateInfo = value;
        RaisePropertyChanged(() => this.SaveStateInfo);
      }
    }

    /// <summary>
    /// Computed on each read, not stored: true when the edited store differs from the snapshot or
    /// either collection reports changes, and a null collection counts as unchanged. Code that
    /// changes any of the three raises PropertyChanged for this name so bindings read it again.
    /// </summary>
    public bool bHasChanged
    {
      get
      {
        var bConfigChanged = (!ConfigStore.IsEqual(m_ToolConfigOriginal));
        bool bUsersChanged = false;
        if (m_Users != null)
        {
          bUsersChanged = m_Users.HasChanged();
        }
        bool bPoliciesChanged = false;
        if (m_Policies != null)
        {
          bPoliciesChanged = m_Policies.HasChanged();
        }
        return (bConfigChanged || bUsersChanged || bPoliciesChanged);
      }
    }

    public string sPageTitle
    {
      get
      {
        return m_sPageTitle;
      }

      set
      {
        m_sPageTitle = value;
        RaisePropertyChanged(() => this.sPageTitle);

      }
    }

    public string sChildPageTitle
    {
      get
      {
        return m_sChildPageTitle;
      }

      set
      {
        m_sChildPageTitle = value;
        RaisePropertyChanged(() => this.sChildPageTitle);

      }
    }

    /// <summary>
    /// The page lookup comes before the switch, so m_MainPages must already exist, which Instance
    /// ensures. Normal, Wizard and UnInstall start the background policy and user load; Update and
    /// Repair skip it and go straight to UpdateAsync, which checks the registry data and then runs
    /// Save.
    /// </summary>
    public E_STARTTYPE eStartType
    {
      get { return m_eStartType; }
      set
      {
        var sProductName = Common.ResourceServices.GetProductName();
        m_eStartType = value;
        // The enum's numeric value indexes the list from CreatePages, so both orders must match;
        // for example, a value of 2 selects the third page added, UninstallViewModel.
        m_CurrentMainPage = m_MainPages[(int)eStartType];
        switch (m_eStartType)
        {
          case E_STARTTYPE.Normal:
            this.sPageTitle = sProductName;
            _Instance.GetDataAsync();
            break;
          case E_STARTTYPE.Wizard:
            this.sPageTitle = sProductName + " " + Common.ResourceServices.GetResourceText(Application.Current.Resources, "TitleWizard");
            _Instance.GetDataAsync();
            break;
          case E_STARTTYPE.UnInstall:
            this.sPageTitle = sProductName + " " + Common.ResourceServices.GetResourceText(Application.Current.Resources, "TitleUninstall");
            _Instance.GetDataAsync();
            break;
          case E_STARTTYPE.Update:
            this.sPageTitle = sProductName + " " + Common.ResourceServices.GetResourceText(Application.Current.Resources, "TitleUpdate");
            _Instance.UpdateAsync();
            break;
          case E_STARTTYPE.Repair:
            this.sPageTitle = sProductName + " " + Common.ResourceServices.GetResourceText(Application.Current.Resources, "TitleRepair");
            _Instance.UpdateAsync();
            break;
        }
        // Raised after the switch, so the view shows the chosen page while the load or update
        // started above is still running on another thread.
        RaisePropertyChanged(() => this.CurrentMainPage);
      }

    }

    public ModelBase CurrentMainPage
    {
      get
      {
        return m_CurrentMainPage;
      }
    }

    /// <summary>
    /// Uses the same lock as singleton creation; the lock covers only reading or replacing the
    /// reference, not access to the collection's contents.
    /// </summary>
    public LyncUsersCollection Users
    {
      get
      {
        lock (m_SyncRoot)
        {
          return m_Users;
        }
      }
      set
      {
        lock (m_SyncRoot)
        {
          m_Users = value;
          RaisePropertyChanged(() => this.Users);
        }
      }
    }

    public LyncPolicyCollection Policies
    {
      get
      {
        lock (m_SyncRoot)
        {
          return m_Policies;
        }
      }
      set
      {
        lock (m_SyncRoot)
        {
          m_Policies = value;
          RaisePropertyChanged(() => this.Policies);
        }
      }
    }

    /// <summary>
    /// Null when no dialog is open; CloseDialog reads it without a check, so it expects at least
    /// one dialog on the stack.
    /// </summary>
    public MessageDialog CurrentDialog
    {
      get
      {
        if (_Dialogs.Count == 0)
        {
          return null;
        }
        return _Dialogs.Peek();
      }
    }

    /// <summary>
    /// Raises the event on whatever thread calls it: GetData and GetUsers call it from a worker
    /// thread, the callbacks and CF_LyncServerGetClientPolicy from the UI dispatcher.
    /// </summary>
    private void OnConfigBusyChange(E_CONFIGSTATUS eStatus, Type TargetView, string sReason)
    {
      if (ConfigBusyChange != null)
      {
        ConfigBusyChange(this, eStatus, TargetView, sReason);
      }
    }
    private void UsersCollection_UserChange(object sender)
    {
      m_Log.Trace("UsersCollection_UserChange");
      RaisePropertyChanged(() => this.bHasChanged);
    }

    public void SaveAsync()
    {

      // Only Normal mode validates pages, and only when a search service is enabled. Pages from
      // index 1 on are checked, and page 0 is skipped. The first invalid index becomes the current
      // page and all error texts are joined by line breaks: if pages 2 and 4 fail, page 2 is shown
      // and the box lists both messages on two lines. Any invalid page stops the save before
      // anything is changed.
      if (this.eStartType == E_STARTTYPE.Normal)
      {
        var currentLSAMainModel = (MainViewModel)this.CurrentMainPage;
        int iPageIndex = 0;
        string sError = "";
        if (ConfigStore.bUseSearchIntern || ConfigStore.bUseSearchExtern)
        {
          for (int i = 1; i < currentLSAMainModel.Pages.Count; i++)
          {
            if (!currentLSAMainModel.Pages[i].IsValid())
            {
              if (iPageIndex == 0)
              {
                iPageIndex = i;
              }
              else
              {
                sError += Environment.NewLine;
              }
              sError += currentLSAMainModel.Pages[i].sError;
            }
          }
          if (iPageIndex > 0)
          {
            currentLSAMainModel.CurrentPageIndex = iPageIndex;
            MessageBox.Show(sError, "Fehler", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
          }
        }
      }

      // From here the save is committed: the status page replaces the main page and the window
      // stays busy until SaveCallback frees it.
      bSaveComplete = false;
      m_CurrentMainPage = new StatusViewModel();
      RaisePropertyChanged(() => this.CurrentMainPage);

      eConfigStatus = E_CONFIGSTATUS.BUSY;
      m_Log.Trace("SaveAsync " + eConfigStatus.ToString());
      string sReason = Common.ResourceServices.GetResourceText(Application.Current.Resources, "SaveInfo");
      OnConfigBusyChange(E_CONFIGSTATUS.BUSY, null, sReason);
      m_Log.Trace("SaveAsync after BusyChange: " + eConfigStatus.ToString());
      // Cleared so that rows from an earlier save or update do not mix with this run's steps.
      SaveStateInfo.Clear();
      // Delegate BeginInvoke runs Save on a thread-pool thread (a .NET Framework feature);
      // SaveCallback runs on a pool thread as well when Save returns or throws.
      this.m_AsyncInvoker = new AsyncMethod(this.Save);
      IAsyncResult result = m_AsyncInvoker.BeginInvoke(new AsyncCallback(SaveCallback), null);
    }


    /// <summary>
    /// Shared by SaveAsync and UpdateAsync; EndSave ends whichever of Save or Update it was last
    /// set to, so only one of them may run at a time.
    /// </summary>
    AsyncMethod m_AsyncInvoker = null;
    /// <summary>
    /// Shape of a save step: one argument whose type depends on the step, a success flag as the
    /// result, and an error text through sError.
    /// </summary>
    private delegate bool ConfigFunction(object obj, out string sError);
    Dictionary<string, ConfigFunction> ConfigFunctionList = null;
    /// <summary>
    /// Connection opened by the MetaConnect step and used by CheckMetaVersion; each new MetaConnect
    /// disposes the previous one before replacing it.
    /// </summary>
    private Common.MetaDirectory _metaDirectory;

    /// <summary>
    /// Maps the step names used by Save to their functions. The same name builds the resource keys
    /// "status_" plus the name for the status row and "error_" plus the name for the fallback
    /// error, so a name here needs matching resources. Add throws on a duplicate name, and
    /// DoConfigFunction throws KeyNotFoundException for a name that is not listed.
    /// </summary>
    public void InitConfigFunctionList()
    {
      ConfigFunctionList = new Dictionary<string, ConfigFunction>();
      ConfigFunctionList.Add("MetaConnect", CF_CanConnectMetaDirectory);
      ConfigFunctionList.Add("CheckMetaVersion", CF_IsCorrectMetaVersion);
      ConfigFunctionList.Add("GetLyncServiceInfo", CF_LyncServerGetLyncWebServiceInfos);
      ConfigFunctionList.Add("AddClientPolicy", CF_AddClientPolicy);
      ConfigFunctionList.Add("ModifyClientPolicy", CF_ModifyClientPolicy);
      ConfigFunctionList.Add("ChangeUserPolicy", CF_LyncServerChangeUsersPolicy);
      ConfigFunctionList.Add("GetLyncUser", CF_LyncServerGetUsers);
      ConfigFunctionList.Add("GetClientPolicy", CF_LyncServerGetClientPolicy);
      ConfigFunctionList.Add("StopService", CF_WebServerToolsStopWebservice);
      ConfigFunctionList.Add("GetWebServiceStatus", CF_GetWebServiceStatus);
      ConfigFunctionList.Add("CopyWebServiceFiles", CF_CopyWebServiceFiles);
      ConfigFunctionList.Add("AddWebService", CF_AddWebService);
      ConfigFunctionList.Add("RemoveWebService", CF_RemoveConfig);
      ConfigFunctionList.Add("DeleteWebServiceFiles", CF_DeleteWebServiceFiles);
      ConfigFunctionList.Add("StartService", CF_WebServerToolsStartWebservice);
      ConfigFunctionList.Add("SaveToRegistry", CF_SaveToRegistry);
      ConfigFunctionList.Add("ChangeLogConfig", CF_ChangeLogConfig);
      ConfigFunctionList.Add("CheckLogConfig", CF_CheckLogConfig);
    }

    /// <summary>
    /// Port text that is not a number becomes 0 through TryParse, and the connection is still
    /// attempted with that port.
    /// </summary>
    private bool CF_CanConnectMetaDirectory(object obj, out string sError)
    {
      sError = string.Empty;
      int iPort = 0;
      int.TryParse(ConfigStore.sDataSourcePort, out iPort);
      if (_metaDirectory != null)
      {
        _metaDirectory.Dispose();
      }
      _metaDirectory = new Common.MetaDirectory(ConfigStore.sDataSourceHostName, iPort, ConfigStore.bUseDataSourceLdaps, ConfigStore.sDataSourcePass);
      return _metaDirectory.Connect(out sError);

    }

    /// <summary>
    /// Uses the connection from MetaConnect; Save always runs that step directly before this one.
    /// </summary>
    private bool CF_IsCorrectMetaVersion(object obj, out string sError)
    {
      return _metaDirectory.IsCorrectMetaVersion(out sError);
    }

    /// <summary>
    /// obj must be a LyncPolicy here and in ModifyClientPolicy; the cast throws for any other
    /// argument.
    /// </summary>
    private bool CF_AddClientPolicy(object obj, out string sError)
    {
      LyncPolicy Policy = (LyncPolicy)obj;
      return m_LyncServer.AddClientPolicy(Policy, out sError);
    }
    private bool CF_ModifyClientPolicy(object obj, out string sError)
    {
      LyncPolicy Policy = (LyncPolicy)obj;
      return m_LyncServer.ModifyClientPolicy(Policy, out sError);
    }
    /// <summary>
    /// obj is the intern (true) or extern (false) flag; after this step Save reads
    /// WebConfigStatusIntern or WebConfigStatusExtern from m_LyncServer.
    /// </summary>
    private bool CF_GetWebServiceStatus(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      return m_LyncServer.GetWebServiceStatus(ConfigStore, m_sSearchConnectorPublicKeyToken, bInternWebService, out sError);
    }
    /// <summary>
    /// Save runs this step first, and the later steps use the ports and group expansion directories
    /// of m_LyncServer after it.
    /// </summary>
    private bool CF_LyncServerGetLyncWebServiceInfos(object obj, out string sError)
    {
      return m_LyncServer.GetLyncWebServiceInfos(out sError);
    }
    private bool CF_LyncServerChangeUsersPolicy(object obj, out string sError)
    {
      return m_LyncServer.ChangeUsersPolicy(m_Policies, m_Users, out sError);
    }
    /// <summary>
    /// The server fills LyncUserOriginal on the worker thread, and the working copy is rebuilt on
    /// the UI thread. bIsFilled is set whatever the read returned.
    /// </summary>
    private bool CF_LyncServerGetUsers(object obj, out string sError)
    {
      bool bGetUsersSuccessfully = m_LyncServer.GetUsers(Policies, Users.LyncUserOriginal, out sError);
      Application.Current.Dispatcher.Invoke(new Action(() =>
      {
        this.Users.CloneFromOriginal();
      }));
      m_Users.bIsFilled = true;
      return bGetUsersSuccessfully;
    }
    /// <summary>
    /// The whole policy read runs inside Dispatcher.Invoke on the UI thread, so the save thread
    /// waits for it. The locals carry the result and error text out, because C# does not allow out
    /// parameters to be used inside a lambda.
    /// </summary>
    private bool CF_LyncServerGetClientPolicy(object obj, out string sError)
    {
      bool bSuccess = false;
      string sErrorIntern = string.Empty;
      sError = string.Empty;
      Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
      {
        m_Policies.bLoadInProgress = true;
        OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(LyncPolicyViewModel), "");
        bSuccess = m_LyncServer.GetClientPolicy(m_Policies, out sErrorIntern);
        m_Policies.bLoadInProgress = false;
        m_Policies.CloneFromOriginal();
        OnConfigBusyChange(E_CONFIGSTATUS.FREE, typeof(LyncPolicyViewModel), "");
      }));
      sError = sErrorIntern;
      return bSuccess;
    }

    /// <summary>
    /// Stop and start report success whatever WebServerTools does, so their rows show success
    /// unless the call throws; obj is the HTTP port as an int.
    /// </summary>
    private bool CF_WebServerToolsStopWebservice(object obj, out string sError)
    {
      int iPort = (int)obj;
      sError = "";
      Common.WebServerTools.StopService(iPort);
      return true;
    }

    private bool CF_WebServerToolsStartWebservice(object obj, out string sError)
    {
      int iPort = (int)obj;
      sError = "";
      Common.WebServerTools.StartService(iPort);
      return true;
    }

    /// <summary>
    /// On success the store becomes the new snapshot, so bHasChanged turns false and Reset
    /// afterwards returns to these saved values.
    /// </summary>
    private bool CF_SaveToRegistry(object obj, out string sError)
    {
      sError = string.Empty;
      bool bSuccess = m_RegistryHelper.SaveToRegistry(ConfigStore);
      if (bSuccess)
      {
        SyncToOriginal();
        RaisePropertyChanged(() => this.bHasChanged);
      }
      return bSuccess;
    }
    /// <summary>
    /// obj chooses the intern or extern group expansion directory; the config written there also
    /// gets the public key token and the share name and service ID read from the server.
    /// </summary>
    private bool CF_AddWebService(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      sError = string.Empty;
      if (bInternWebService)
      {
        return Common.WebServerTools.ChangeOrAddConfig(m_LyncServer.sGroupExpansionDirIntern, ConfigStore, m_sSearchConnectorPublicKeyToken, m_LyncServer.sShareName, m_LyncServer.sServiceID, out sError);
      }
      else
      {
        return Common.WebServerTools.ChangeOrAddConfig(m_LyncServer.sGroupExpansionDirExtern, ConfigStore, m_sSearchConnectorPublicKeyToken, m_LyncServer.sShareName, m_LyncServer.sServiceID, out sError);
      }
    }
    private bool CF_RemoveConfig(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      sError = string.Empty;
      if (bInternWebService)
      {

        return Common.WebServerTools.RemoveConfig(m_LyncServer.sGroupExpansionDirIntern, out sError);
      }
      else
      {
        return Common.WebServerTools.RemoveConfig(m_LyncServer.sGroupExpansionDirExtern, out sError);
      }
    }

    private bool CF_CopyWebServiceFiles(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      sError = string.Empty;
      if (bInternWebService)
      {
        return Common.WebServerTools.CopyFiles(m_LyncServer.sGroupExpansionDirIntern, out sError, bInternWebService);
      }
      else
      {
        return Common.WebServerTools.CopyFiles(m_LyncServer.sGroupExpansionDirExtern, out sError, bInternWebService);
      }
    }


        /// <summary>
        /// Check the LogNConfig File for changes or miss values
        /// </summary>
        /// <param name="obj">SearchService intern or extern</param>
        /// <param name="sError">GetErrorString</param>
    private bool CF_CheckLogConfig(object obj, out string sError)
    {
      // ReadConfigFile has three results, and anything but true counts as failure; only null leads
      // to copying the file and reading it again. The change flag for this side is updated only
      // after a successful read, so it keeps its old value otherwise. bLogDirMissing is set on
      // every call, and Save reads both right after this step to decide on ChangeLogConfig.
      bool bInternWebService = (bool)obj;
      sError = string.Empty;
      sError = string.Empty;
      NLogConfigurator nLogConfigurator = new NLogConfigurator();
      bool? bSuccess = true;
      string sFilePfad = m_LyncServer.sGroupExpansionDirIntern;
      if (!bInternWebService)
      {
        sFilePfad = m_LyncServer.sGroupExpansionDirExtern;
      }
      bSuccess = nLogConfigurator.ReadConfigFile(sFilePfad);
      if (bSuccess == null)   //if there is no NLog config, try to copy the missing file
      {
        bSuccess = Common.WebServerTools.CopyLogConfigFile(sFilePfad, out sError, bInternWebService);
        if (bSuccess == true)
        {
          bSuccess = nLogConfigurator.ReadConfigFile(sFilePfad);
        }
      }
      if (bSuccess == true)
      {
        if (nLogConfigurator.HasChanges(ConfigStore, bInternWebService))
        {
          if (bInternWebService)
          {
            m_bInternalLogConfigHasChanges = true;

          }
          else
          {
            m_bExternalLogConfigHasChanges = true;

          }
        }
        else
        {
          if (bInternWebService)
          {
            m_bInternalLogConfigHasChanges = false;
          }
          else
          {
            m_bExternalLogConfigHasChanges = false;
          }
        }
      }

      if (!Directory.Exists(ConfigStore.sLogDirectory))
      {
        bLogDirMissing = true;
      }
      else
      {
        bLogDirMissing = false;
      }

      if (bSuccess != true)
      {
        return false;
      }
      else
      {
        return true;
      }
    }
    /// <summary>
    /// Results of CheckLogConfig for each side, kept in fields because the step signature returns
    /// only a flag and an error text.
    /// </summary>
    private bool m_bInternalLogConfigHasChanges = false;
    private bool m_bExternalLogConfigHasChanges = false;
    private bool bLogDirMissing = false;

    /// <summary>
    /// Creates the configured log directory if it is absent. When that directory differs from the
    /// saved one, the existing log files are copied from the old directory to the new one,
    /// overwriting files of the same name. The NLog file is then read, restored if missing, and
    /// rewritten only when it differs from the store.
    /// </summary>
    private bool CF_ChangeLogConfig(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      sError = string.Empty;
      NLogConfigurator nLogConfigurator = new NLogConfigurator();
      bool? bSuccess = true;
      bool bLogDirMoved = false;

      if (!Directory.Exists(ConfigStore.sLogDirectory))
      {
        Tools.CreateLogFileDir(ConfigStore.sLogDirectory);
      }

      try
      {
        if (ConfigStore.sLogDirectory != m_ToolConfigOriginal.sLogDirectory)
        {
          bLogDirMoved = true;
          if (Directory.Exists(m_ToolConfigOriginal.sLogDirectory))
          {
            List<string> listFileMask = new List<string>();
            // Directory.GetFiles wildcards: "SearchLogIntern.*log" matches both
            // SearchLogIntern.log and SearchLogIntern.1.log.
            listFileMask.Add("SearchLogIntern.*log");
            listFileMask.Add("SearchLogExtern.*log");
            foreach (var FileMask in listFileMask)
            {
              m_Log.Trace("Search " + FileMask);
              String[] LogFileNames = Directory.GetFiles(m_ToolConfigOriginal.sLogDirectory, FileMask, SearchOption.TopDirectoryOnly);
              m_Log.Trace("LogFileNames.Length " + LogFileNames.Length);
              if (LogFileNames.Length > 0)
              {
                foreach (var sSourceFileMask in LogFileNames)
                {
                  string sFileName = Path.GetFileName(sSourceFileMask);
                  string sOriginalLogFileName = Path.Combine(m_ToolConfigOriginal.sLogDirectory, sFileName);
                  string sLogFileName = Path.Combine(ConfigStore.sLogDirectory, sFileName);
                  File.Copy(sOriginalLogFileName, sLogFileName, true);
                  m_Log.Debug("copy Logfile from  " + sOriginalLogFileName + " to " + sLogFileName);
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        m_Log.Warn("Error Copy Logfile", ex);
        // The old directory keeps the log files that could not be copied.
        bLogDirMoved = false;
      }




      string sFilePfad = m_LyncServer.sGroupExpansionDirIntern;
      if (!bInternWebService)
      {
        sFilePfad = m_LyncServer.sGroupExpansionDirExtern;
      }
      bSuccess = nLogConfigurator.ReadConfigFile(sFilePfad);
      if (bSuccess == null)
      {
        bSuccess = Common.WebServerTools.CopyLogConfigFile(sFilePfad, out sError, bInternWebService);
        if (bSuccess == true)
        {
          bSuccess = nLogConfigurator.ReadConfigFile(sFilePfad);
        }
      }
      if (bSuccess == true)
      {
        if (nLogConfigurator.HasChanges(ConfigStore, bInternWebService))
        {
          bSuccess = nLogConfigurator.ModifyAndWrite(sFilePfad, ConfigStore, bInternWebService);
        }
      }
      else
      {
        // A fixed resource text replaces any error text from the copy attempt whenever the file
        // could not be read.
        sError = Common.ResourceServices.GetResourceText(Application.Current.Resources, "error_ChangeLogConfigFileRead");
      }

      // The old directory is removed after the NLog file points to the new one, and only when its
      // log files were copied. The stored count limits removal to the subdirectories this tool
      // created.
      if (bLogDirMoved)
      {
        Common.Tools.RemoveLogDir(m_ToolConfigOriginal.sLogDirectory, m_ToolConfigOriginal.iCountLogSubDirectorysCreated);
      }

      if (bSuccess != true)
      {
        return false;
      }
      else
      {
        return true;
      }


    }

    /// <summary>
    /// obj selects the intern or extern directory to empty, as in the other file steps.
    /// </summary>
    private bool CF_DeleteWebServiceFiles(object obj, out string sError)
    {
      bool bInternWebService = (bool)obj;
      string sServiceDir = string.Empty;
      if (bInternWebService)
      {
        sServiceDir = m_LyncServer.sGroupExpansionDirIntern;
      }
      else
      {
        sServiceDir = m_LyncServer.sGroupExpansionDirExtern;
      }
      return Common.WebServerTools.RemoveFiles(sServiceDir, out sError, false);
    }
    /// <summary>
    /// Wraps one step in its status row: it marks the row in progress, runs the step, then marks
    /// success or error. Without sMsgParameter the row key is "status_" plus the name; with it,
    /// that resource text is used as a format string, so "AddClientPolicy" with a policy name gives
    /// one row per policy. bIntern adds the Intern or Extern suffix in AddOrChangeSaveState, and
    /// the result is also kept in bApplyConfigSuccessfully.
    /// </summary>
    private bool DoConfigFunction(string sFunctionName, object obj = null, string sMsgParameter = null, bool? bIntern = null)
    {
      var del = ConfigFunctionList[sFunctionName];
      string sError = string.Empty;
      string sActionName = "status_" + sFunctionName;
      if (sMsgParameter == null)
      {
        if (bIntern.HasValue)
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.InProgress, bIntern.Value);
        }
        else
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.InProgress);
        }
      }
      else
      {
        sActionName = string.Format(Common.ResourceServices.GetResourceText(Application.Current.Resources, sActionName), sMsgParameter);
        if (bIntern.HasValue)
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.InProgress, bIntern.Value);
        }
        else
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.InProgress);
        }
      }
      bApplyConfigSuccessfully = del(obj, out sError);
      if (bApplyConfigSuccessfully)
      {
        if (bIntern.HasValue)
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.Success, bIntern.Value);
        }
        else
        {
          AddOrChangeSaveState(sActionName, string.Empty, E_SAVESTATEMSGTYP.Success);
        }
      }
      else
      {
        if (sError == string.Empty)
        {
          // When a step gives no message, its text is read under a key built from the step name.
          // For example, "StopService" reads "error_StopService".
          sError = Common.ResourceServices.GetResourceText(Application.Current.Resources, "error_" + sFunctionName);
        }
        if (bIntern.HasValue)
        {
          AddOrChangeSaveState(sActionName, sError, E_SAVESTATEMSGTYP.Error, bIntern.Value);
        }
        else
        {
          AddOrChangeSaveState(sActionName, sError, E_SAVESTATEMSGTYP.Error);
        }
      }

      return bApplyConfigSuccessfully;
    }

    /// <summary>
    /// Each step returns at its first failure, leaving that row marked as an error and skipping all
    /// later steps, including the final registry write. A service stopped earlier in the same pass
    /// is not started again by this method in that case. The Lync steps run only when something
    /// changed or in Uninstall or Wizard mode; the web service loop and the final step run in every
    /// mode.
    /// </summary>
    private void Save()
    {

      if (!DoConfigFunction("GetLyncServiceInfo"))
      {
        return;
      }
      // Policies are applied first (new ones, then the default, then changed ones), then the user
      // assignments; after any policy or user change the policies and users are read again so the
      // working copies match the server.
      if (this.bHasChanged || m_eStartType == E_STARTTYPE.UnInstall || m_eStartType == E_STARTTYPE.Wizard)
      {
        bool bPolicyChanged = false;

        // Uninstall skips the meta directory checks; the other modes run them only when a search
        // service is enabled.
        if (m_eStartType != E_STARTTYPE.UnInstall)
        {
          if (ConfigStore.bUseSearchExtern || ConfigStore.bUseSearchIntern)
          {
            if (!DoConfigFunction("MetaConnect"))
            {
              return;
            }
            if (!DoConfigFunction("CheckMetaVersion"))
            {
              return;
            }
          }
        }
        foreach (var Policy in this.Policies.GetNewPolicies())
        {
          if (!DoConfigFunction("AddClientPolicy", Policy, Policy.sName))
          {
            return;
          }
          bPolicyChanged = true;
        }

        if (this.Policies.HasDefaultPolicyChanged())
        {
          if (!DoConfigFunction("ModifyClientPolicy", this.Policies.DefaultLyncPolicy, this.Policies.DefaultLyncPolicy.sName))
          {
            return;
          }
          bPolicyChanged = true;
        }
        foreach (var Policy in this.Policies.GetChangedPolicies())
        {
          if (!DoConfigFunction("ModifyClientPolicy", Policy, Policy.sName))
          {
            return;
          }
          bPolicyChanged = true;
        }


        if (m_Users.HasChanged())
        {
          if (!DoConfigFunction("ChangeUserPolicy"))
          {
            return;
          }
          // Clearing bIsFilled makes the GetLyncUser step below reload the users from the server.
          m_Users.bIsFilled = false;
        }

        if (bPolicyChanged)
        {
          if (!DoConfigFunction("GetClientPolicy"))
          {
            return;
          }
          m_Users.bIsFilled = false;
        }
        if (!m_Users.bIsFilled)
        {
          if (!DoConfigFunction("GetLyncUser"))
          {
            return;
          }
        }
      }
      // Update mode runs the meta checks here whether or not the block above ran.
      if (m_eStartType == E_STARTTYPE.Update)
      {
        if (m_eStartType != E_STARTTYPE.UnInstall)
        {
          if (ConfigStore.bUseSearchExtern || ConfigStore.bUseSearchIntern)
          {
            if (!DoConfigFunction("MetaConnect"))
            {
              return;
            }
            if (!DoConfigFunction("CheckMetaVersion"))
            {
              return;
            }
          }
        }
      }


      // The flag of each pass picks that side's setting, its port (primary or external HTTP) and
      // the status to read.
      List<bool> lServiceLoop = new List<bool>();
      lServiceLoop.Add(true);
      lServiceLoop.Add(false);

      //Loop one time for intern and one time for extern Profile
      foreach (var bIsIntern in lServiceLoop)
      {
        bool bSearchService = ConfigStore.bUseSearchIntern;
        int iPortForStopService = m_LyncServer.iPrimaryHttpPort;
        if (!bIsIntern)
        {
          bSearchService = ConfigStore.bUseSearchExtern;
          iPortForStopService = m_LyncServer.iExternalHttpPort;
        }

        bool bNeedForStopStart = false; //Only needed when there is a change Action to do.
        //First, CheckService if new or has changed
        if (bSearchService)
        {
          if (!DoConfigFunction("GetWebServiceStatus", bIsIntern, null, bIsIntern))
          {
            return;
          }

          E_WEBCONFIGSTATUS WebConfigStatus = m_LyncServer.WebConfigStatusIntern;
          string sOldVersion = m_LyncServer.sOldVersionIntern;
          if (!bIsIntern)
          {
            WebConfigStatus = m_LyncServer.WebConfigStatusExtern;
            sOldVersion = m_LyncServer.sOldVersionExtern;
          }


          // Only NotInstalled and Changed lead to install steps; any other status leaves files and
          // config alone and goes on to the log checks. NotInstalled always copies the files,
          // while Changed copies them only when the stored product version differs from the one
          // found on the service.
          switch (WebConfigStatus)
          {
            case E_WEBCONFIGSTATUS.NotInstalled:

              if (!DoConfigFunction("StopService", iPortForStopService, null, bIsIntern))
              {
                return;
              }
              bNeedForStopStart = true;
              if (!DoConfigFunction("CopyWebServiceFiles", bIsIntern, null, bIsIntern))
              {
                return;
              }
              if (!DoConfigFunction("AddWebService", bIsIntern, null, bIsIntern))
              {
                return;
              }
              break;
            case E_WEBCONFIGSTATUS.Changed:
              if (!DoConfigFunction("StopService", iPortForStopService, null, bIsIntern))
              {
                return;
              }
              bNeedForStopStart = true;
              if (ConfigStore.sProductVersion != sOldVersion)
              {
                if (!DoConfigFunction("CopyWebServiceFiles", bIsIntern, null, bIsIntern))
                {
                  return;
                }
              }



              if (!DoConfigFunction("AddWebService", bIsIntern, null, bIsIntern))
              {
                return;
              }

              break;
          }

          if (!DoConfigFunction("CheckLogConfig", bIsIntern, null, bIsIntern))
          {
            return;
          }
          // Pending NLog changes for this side or a missing log directory trigger ChangeLogConfig,
          // which also creates the directory.
          bool bLogConfigNeedsChanges = bIsIntern ? m_bInternalLogConfigHasChanges : m_bExternalLogConfigHasChanges;
          if (bLogConfigNeedsChanges || bLogDirMissing)
          {
            if (!DoConfigFunction("ChangeLogConfig", bIsIntern, null, bIsIntern))
            {
              return;
            }
          }
          // The service is started again only if this pass stopped it.
          if (bNeedForStopStart)
          {
            if (!DoConfigFunction("StartService", iPortForStopService, null, bIsIntern))
            {
              return;
            }
          }
        }
        else
        {
          // Disabled side: if the service is found in any state other than NotInstalled, it is
          // stopped, its config and files are removed, and the service is started again.
          if (!DoConfigFunction("GetWebServiceStatus", bIsIntern, null, bIsIntern))
          {
            return;
          }
          E_WEBCONFIGSTATUS WebConfigStatus = m_LyncServer.WebConfigStatusIntern;

          if (!bIsIntern)
          {
            WebConfigStatus = m_LyncServer.WebConfigStatusExtern;
          }

          if (WebConfigStatus != E_WEBCONFIGSTATUS.NotInstalled)
          {
            if (!DoConfigFunction("StopService", iPortForStopService, null, bIsIntern))
            {
              return;
            }
            if (!DoConfigFunction("RemoveWebService", bIsIntern, null, bIsIntern))
            {
              return;
            }
            if (!DoConfigFunction("DeleteWebServiceFiles", bIsIntern, null, bIsIntern))
            {
              return;
            }
            if (!DoConfigFunction("StartService", iPortForStopService, null, bIsIntern))
            {
              return;
            }
          }
        }
      }
      // Other modes end by writing the store to the registry; a failure there only marks that row,
      // since nothing follows it.
      if (m_eStartType != E_STARTTYPE.UnInstall)
      {
        DoConfigFunction("SaveToRegistry");
      }
      else
      {
        m_Log.Trace("Save: bApplyConfigSuccessfully:" + bApplyConfigSuccessfully.ToString());
        // Log files are removed first, then the registry entries; a failure in either sets
        // bApplyConfigSuccessfully to false and stops, and the status page shows which one failed.
        if (bApplyConfigSuccessfully)
        {
          string sError = string.Empty;
          AddOrChangeSaveState("status_RemoveFromLogFiles", string.Empty, E_SAVESTATEMSGTYP.InProgress);
          if (!Common.Tools.RemoveLogDir(ConfigStore.sLogDirectory, ConfigStore.iCountLogSubDirectorysCreated))
          {
            AddOrChangeSaveState("status_RemoveFromLogFiles", string.Empty, E_SAVESTATEMSGTYP.Error);
            bApplyConfigSuccessfully = false;
            return;
          }
          AddOrChangeSaveState("status_RemoveFromLogFiles", string.Empty, E_SAVESTATEMSGTYP.Success);

          AddOrChangeSaveState("status_RemoveFromRegistry", string.Empty, E_SAVESTATEMSGTYP.InProgress);
          if (!m_RegistryHelper.RemoveFromRegistry(out sError))
          {
            AddOrChangeSaveState("status_RemoveFromRegistry", sError, E_SAVESTATEMSGTYP.Error);
            bApplyConfigSuccessfully = false;
            return;
          }
          AddOrChangeSaveState("status_RemoveFromRegistry", string.Empty, E_SAVESTATEMSGTYP.Success);
        }
      }
    }





    /// <summary>
    /// bFromX true is the window-close path. The result is true on the paths that keep the program
    /// open here (busy, uninstall running, wizard left with No, or the unsaved-changes prompt) and
    /// false otherwise. With bFromX false, pending changes are saved first and m_EndAfterSave makes
    /// CloseSaveDialog shut down afterwards; without changes the program shuts down at once.
    /// </summary>
    public bool SaveAndExit(bool bFromX)
    {
      m_Log.Trace("bFromX:" + bFromX + "  " + this.eStartType.ToString() + "  bApplyConfigSuccessfully:" + bApplyConfigSuccessfully + " eConfigStatus:" + eConfigStatus);

      if (bFromX)
      {
        // In the error state the close is not blocked and no prompt is shown.
        if (this.eConfigStatus == E_CONFIGSTATUS.ERROR)
        {
          return false;
        }
        string sDialogTitle = Common.ResourceServices.GetResourceText(Application.Current.Resources, "msgHeaderLeaveProgram");
        if (this.eConfigStatus == E_CONFIGSTATUS.BUSY)
        {
          MessageBox.Show(Common.ResourceServices.GetResourceText(Application.Current.Resources, "msgSaveInProgress"),
                                            sDialogTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
          return true;
        }
        if (eStartType == E_STARTTYPE.UnInstall && bUninstallInProgress)
        {
          MessageBox.Show(Common.ResourceServices.GetResourceText(Application.Current.Resources, "msgUninstallInProgress"),
                                            sDialogTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
          return true;
        }

        if (eStartType == E_STARTTYPE.Wizard || eStartType == E_STARTTYPE.Normal)
        {
          if (eStartType == E_STARTTYPE.Wizard)
          {
            // On the status page the close is allowed only after a successful, finished save;
            // during a save or after a failed one it is held.
            if (this.m_CurrentMainPage.GetType() == typeof(StatusViewModel))
            {
              if (bApplyConfigSuccessfully && eConfigStatus == E_CONFIGSTATUS.FREE)
              {
                return false;
              }
              return true;
            }
          }
          else
          {
            if (this.m_CurrentMainPage.GetType() == typeof(StatusViewModel))
            {
              if (bApplyConfigSuccessfully && eConfigStatus == E_CONFIGSTATUS.FREE)
              {
                return false;
              }
              return true;
            }
          }
          // A wizard with unsaved settings asks whether to leave; Yes allows the close without
          // saving.
          if (this.bHasChanged && eStartType == E_STARTTYPE.Wizard)
          {
            if (MessageBox.Show(Common.ResourceServices.GetResourceText(Application.Current.Resources, "msgConfigNotCompleted"),
                                                  sDialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
              return false;
            }
            return true;
          }
        }

        // Yes starts a save, No ends the program through End, and Cancel does nothing; all three
        // answers return true.
        if (this.bHasChanged && eStartType != E_STARTTYPE.UnInstall)
        {
          var yesNoCancelResult = MessageBox.Show(Common.ResourceServices.GetResourceText(Application.Current.Resources, "msgSaveChanges"), sDialogTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
          switch (yesNoCancelResult)
          {
            case MessageBoxResult.Yes:
              SaveAsync();
              break;
            case MessageBoxResult.No:
              bExitInProgress = true;
              this.End();
              break;
            case MessageBoxResult.Cancel:
              break;
          }
          return true;
        }

        // Nothing unsaved and nothing running: the program shuts down here.
        System.Windows.Application.Current.Shutdown();
      }
      else
      {
        m_Log.Trace("SaveAndExit " + bHasChanged);
        if (this.bHasChanged)
        {
          SaveAsync();
          m_EndAfterSave = true;
        }
        else
        {
          System.Windows.Application.Current.Shutdown();
        }
      }
      return false;
    }


    /// <summary>
    /// Runs on a pool thread when Save returns or throws. EndSave collects the outcome there, then
    /// the UI thread rebuilds the user working copy, refreshes bHasChanged and frees the window;
    /// errors while marshalling are only logged.
    /// </summary>
    public void SaveCallback(IAsyncResult Result)
    {

      m_Log.Trace("SaveCallback ENTER");
      EndSave(Result);
      try
      {
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
          m_Users.CloneFromOriginal();
          m_Log.Trace("Raise PorpertyChange");
          RaisePropertyChanged(() => this.bHasChanged);
          this.eConfigStatus = E_CONFIGSTATUS.FREE;
          OnConfigBusyChange(E_CONFIGSTATUS.FREE, null, "");

          bSaveComplete = true;
        }));
      }
      catch (Exception ex)
      {
        m_Log.Error("Error", ex);
      }
    }
    /// <summary>
    /// Ends the background save or update; an exception thrown by one of its steps marks the
    /// save as failed.
    /// </summary>
    private void EndSave(IAsyncResult Result)
    {
      // EndInvoke is called once for the BeginInvoke in SaveAsync or UpdateAsync, and it rethrows
      // here any exception thrown inside the worker.
      try
      {
        m_AsyncInvoker.EndInvoke(Result);
      }
      catch (Exception ex)
      {
        m_Log.Error("Error in Save", ex);
        bApplyConfigSuccessfully = false;
      }
    }
    /// <summary>
    /// Same busy and status setup as SaveAsync, but without page validation or a switch to the
    /// status page; it runs Update, which checks the registry load before Save.
    /// </summary>
    private void UpdateAsync()
    {
      bSaveComplete = false;
      eConfigStatus = E_CONFIGSTATUS.BUSY;
      string sReason = Common.ResourceServices.GetResourceText(Application.Current.Resources, "SaveInfo");
      OnConfigBusyChange(E_CONFIGSTATUS.BUSY, null, sReason);
      SaveStateInfo.Clear();
      this.m_AsyncInvoker = new AsyncMethod(this.Update);
      IAsyncResult result = m_AsyncInvoker.BeginInvoke(new AsyncCallback(UpdateCallback), null);
    }

    /// <summary>
    /// Stops before Save when Load reported a missing required value, and marks the verification
    /// row as failed.
    /// </summary>
    private void Update()
    {
      string sMessage = string.Empty;
      AddOrChangeSaveState("status_VerifyConfiguration", string.Empty, E_SAVESTATEMSGTYP.InProgress);
      if (!m_bLoadConfigSuccessfully)
      {
        bApplyConfigSuccessfully = false;
        sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "error_ConfigurationMissing");
        AddOrChangeSaveState("status_VerifyConfiguration", sMessage, E_SAVESTATEMSGTYP.Error);
        return;
      }
      AddOrChangeSaveState("status_VerifyConfiguration", string.Empty, E_SAVESTATEMSGTYP.Success);
      Save();

    }
    /// <summary>
    /// Unlike SaveCallback, this does not rebuild the user working copy; it only frees the window
    /// and refreshes bHasChanged.
    /// </summary>
    private void UpdateCallback(IAsyncResult Result)
    {
      m_Log.Trace("UpdateCallback ENTER");
      EndSave(Result);
      Application.Current.Dispatcher.Invoke(new Action(() =>
      {
        m_Log.Trace("Raise PorpertyChange");
        this.eConfigStatus = E_CONFIGSTATUS.FREE;
        OnConfigBusyChange(E_CONFIGSTATUS.FREE, null, "");
        bSaveComplete = true;
        RaisePropertyChanged(() => this.bHasChanged);

      }));

    }

    /// <summary>
    /// Walks every property of ConfigStore and reads the registry value of the same name.
    /// List&lt;int&gt; properties are stored as comma-separated text and refilled in place, so
    /// "3,x,7" yields [3, 7] because entries that do not parse are skipped. Other types are read
    /// into the current value and written back only on success, so a missing value keeps the
    /// store's default. A missing value fails the load only for properties without the CanBeNull
    /// attribute.
    /// </summary>
    private bool Load()
    {
      m_Log.Trace("Enter Load");
      m_sSearchConnectorPublicKeyToken = Tools.GetPublicKeyToken();
      bool bSuccess = true;
      try
      {
        bool bFunctionSuccess = false;
        foreach (var Property in ConfigStore.GetPropertyDictionary())
        {
          if (Property.Value.PropertyType == typeof(List<int>))
          {
            string s = "";
            bFunctionSuccess = m_RegistryHelper.TryGetRegistryValue(Property.Key, ref s, typeof(string));
            if (bFunctionSuccess)
            {
              string[] aEntries = s.Split(new char[] { ',' });
              List<int> l = (List<int>)(Property.Value.GetValue(ConfigStore, null));
              l.Clear();
              foreach (var sEntry in aEntries)
              {
                int i = -10;
                if (int.TryParse(sEntry, out i))
                {
                  l.Add(i);
                }
              }
            }
          }
          else
          {
            Object o = Property.Value.GetValue(ConfigStore, null);
            bFunctionSuccess = m_RegistryHelper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType);
            if (bFunctionSuccess)
            {
              Property.Value.SetValue(ConfigStore, o, null);
            }
          }
          if (Property.Value.GetCustomAttributes(typeof(CanBeNull), false).Length == 0)
          {
            bSuccess &= bFunctionSuccess;
          }
        }
        SyncToOriginal();
        m_sLangCode = Common.ResourceServices.SetLanguage(iLanguage);
      }
      catch (Exception ex)
      {
        bSuccess = false;
        m_Log.Error("Error in Load Config", ex);
      }
      // Without a stored version, the file version of the running assembly is used for both the
      // store and the snapshot, so the two stay equal and bHasChanged reports no difference.
      if (ConfigStore.sProductVersion == null)
      {
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        ConfigStore.sProductVersion = fileVersionInfo.FileVersion;
      }
      if (m_ToolConfigOriginal.sProductVersion == null)
      {
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        m_ToolConfigOriginal.sProductVersion = fileVersionInfo.FileVersion;
      }
      m_Log.Trace("Exit Load");
      return bSuccess;
    }
    /// <summary>
    /// Copies each snapshot property into the store by name through reflection, then lets both
    /// collections reset themselves. Both objects are ConfigurationStore, so every name is found on
    /// the store.
    /// </summary>
    public void Reset()
    {
      //Reset to last save state
      foreach (var Property in m_ToolConfigOriginal.GetPropertyDictionary())
      {
        var value = Property.Value.GetValue(m_ToolConfigOriginal, null);
        string sName = Property.Value.Name;
        ConfigStore.GetType().GetProperty(sName).SetValue(ConfigStore, value, null);
      }
      m_Users.Reset();
      m_Policies.Reset();
      RaisePropertyChanged(() => this.bHasChanged);
    }

    private GetDataMethod GetDataMethodInvoke = null;

    /// <summary>
    /// Runs on a worker thread. Busy is raised for the policy and user views at once, because
    /// GetUsersAsync later loads users without raising busy again. A failed policy read switches to
    /// the error status page and sets ERROR on the UI thread, and GetDataCallback still runs
    /// afterwards.
    /// </summary>
    private void GetData()
    {
      string sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "LoadInfo");
      OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(LyncPolicyViewModel), sMessage);
      //GetClientPolicy
      m_Policies.bLoadInProgress = true;
      sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "LoadInfoUsers");
      OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(UsersConfigViewModel), sMessage);
      string sError = string.Empty;
      if (!m_LyncServer.GetClientPolicy(m_Policies, out sError))
      {
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          this.ShowErrorDialog();
          AddOrChangeSaveState("error_ReadLyncConfig", sError, E_SAVESTATEMSGTYP.Error);
          this.eConfigStatus = E_CONFIGSTATUS.ERROR;
          OnConfigBusyChange(E_CONFIGSTATUS.ERROR, null, "");

        }));
      }
    }
    private void GetDataAsync()
    {
      this.GetDataMethodInvoke = new GetDataMethod(this.GetData);
      IAsyncResult result = this.GetDataMethodInvoke.BeginInvoke(new AsyncCallback(GetDataCallback), null);
    }

    /// <summary>
    /// Is executed, when the results of Policies are loaded.
    /// </summary>
    public void GetDataCallback(IAsyncResult Result)
    {
      // Runs on a pool thread after GetData, whether its read succeeded or not. The policy flag
      // and working copy are finished on the UI thread, and then the user load starts from here,
      // so users are always read after the policies.
      try
      {


        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          m_Policies.bLoadInProgress = false;
          m_Policies.CloneFromOriginal();
          OnConfigBusyChange(E_CONFIGSTATUS.FREE, typeof(LyncPolicyViewModel), "");
        }));

        GetUsersAsync();
      }
      catch (Exception ex)
      {
        m_Log.Error("GetDataCallback Error", ex);
      }
    }




    /// <summary>
    /// Three cases: a load already running returns at once. Filled users are only matched again to
    /// the policies when those changed, without reading the server. Otherwise the users are read
    /// from the server into LyncUserOriginal, and GetUsersCallback then finishes the flags and the
    /// working copy.
    /// </summary>
    private void GetUsers(bool bRaiseBusy = true)
    {
      if (m_Users.bLoadInProgress)
      {
        return;
      }
      if (m_Users.bIsFilled)
      {
        if (Policies.HasChanged())
        {
          m_Users.bLoadInProgress = true;
          string sMsg = Common.ResourceServices.GetResourceText(Application.Current.Resources, "LoadInfoUsers");
          OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(UsersConfigViewModel), sMsg);
          m_Users.RefreshClientPolicies(Policies);
          m_Users.bLoadInProgress = false;
          m_Users.bIsFilled = true;
          OnConfigBusyChange(E_CONFIGSTATUS.FREE, typeof(UsersConfigViewModel), "");

        }
      }
      else
      {
        m_Users.bLoadInProgress = true;
        string sError = string.Empty;
        if (bRaiseBusy)
        {
          string sMsg = Common.ResourceServices.GetResourceText(Application.Current.Resources, "LoadInfoUsers");
          OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(UsersConfigViewModel), sMsg);
        }
        if (!m_LyncServer.GetUsers(m_Policies, m_Users.LyncUserOriginal, out sError))
        {
          Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            this.ShowErrorDialog();
            AddOrChangeSaveState("error_ReadLyncConfig", sError, E_SAVESTATEMSGTYP.Error);
            this.eConfigStatus = E_CONFIGSTATUS.ERROR;
            OnConfigBusyChange(E_CONFIGSTATUS.ERROR, null, "");
          }));
        }
      }
    }
    private GetUsersMethod GetUsersMethodInvoke = null;
    /// <summary>
    /// If a load is running, busy is raised again and no second load starts; otherwise GetUsers
    /// runs on a worker thread with bRaiseBusy false, since GetData has already raised busy for the
    /// user view.
    /// </summary>
    private void GetUsersAsync()
    {
      if (m_Users.bLoadInProgress)
      {
        string sMsg = Common.ResourceServices.GetResourceText(Application.Current.Resources, "LoadInfoUsers");
        OnConfigBusyChange(E_CONFIGSTATUS.BUSY, typeof(UsersConfigViewModel), sMsg);
        return;
      }
      this.GetUsersMethodInvoke = new GetUsersMethod(GetUsers);
      IAsyncResult result = GetUsersMethodInvoke.BeginInvoke(false, new AsyncCallback(GetUsersCallback), null);
    }
    /// <summary>
    /// Sets bIsFilled even after a failed read, so a later GetUsers reads the server again only
    /// through the policy-change path.
    /// </summary>
    public void GetUsersCallback(IAsyncResult Result)
    {

      try
      {
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          m_Users.bLoadInProgress = false;
          m_Users.CloneFromOriginal();
          Users.bIsFilled = true;
          OnConfigBusyChange(E_CONFIGSTATUS.FREE, typeof(UsersConfigViewModel), "");
        }));
      }
      catch (Exception ex)
      {
        m_Log.Error("GetUsersCallback Error", ex);
      }
    }
    /// <summary>
    /// The order must match the numeric values of E_STARTTYPE, because pages are picked by casting
    /// the start type to int.
    /// </summary>
    private void CreatePages()
    {
      List<ModelBase> pages = new List<ModelBase>();
      pages.Add(new MainViewModel());
      pages.Add(new WizardViewModel());
      pages.Add(new UninstallViewModel());
      pages.Add(new UpdateViewModel());
      pages.Add(new RepairViewModel());
      m_MainPages = new ReadOnlyCollection<ModelBase>(pages);
    }

    private void SelectAllUsersMethod()
    {
      m_Users.SelectAll();
    }



    private void DeselectAllUsersMethod()
    {
      m_Users.DeselectAll();
    }



    /// <summary>
    /// Uninstall, Update and Repair runs, the error state and a save started for exit all end the
    /// program here. A successful wizard ends unless bStartAdminAfterWizard is set, in which case
    /// the page is left as it is. Any other case returns to the main page of the start type.
    /// </summary>
    public void CloseSaveDialog()
    {

      if (this.eStartType == E_STARTTYPE.UnInstall || this.eStartType == E_STARTTYPE.Update ||
        this.eStartType == E_STARTTYPE.Repair || this.eConfigStatus == E_CONFIGSTATUS.ERROR || m_EndAfterSave)
      {
        System.Windows.Application.Current.Shutdown();
        return;
      }
      if (this.eStartType == E_STARTTYPE.Wizard && bApplyConfigSuccessfully)
      {
        if (!bStartAdminAfterWizard)
        {
          System.Windows.Application.Current.Shutdown();
        }
        return;
      }
      m_CurrentMainPage = m_MainPages[(int)eStartType];
      RaisePropertyChanged(() => this.CurrentMainPage);

    }
    /// <summary>
    /// Called on the UI thread after a failed read in GetData or GetUsers; bSaveComplete is set to
    /// true because no save is running at that point.
    /// </summary>
    private void ShowErrorDialog()
    {
      m_CurrentMainPage = new StatusViewModel(true);
      bSaveComplete = true;
      RaisePropertyChanged(() => this.CurrentMainPage);
    }

    public void ShowUserConfig()
    {
      m_CurrentMainPage = new UsersConfigViewModel();
      RaisePropertyChanged(() => this.CurrentMainPage);
    }
    /// <summary>
    /// Returns to the main page first; cancel clears the user selection, otherwise a policy with
    /// the given name is added and set on the selected users.
    /// </summary>
    public void CloseUsersConfigView(string sNewPolicyName, bool bIsCancel)
    {
      m_CurrentMainPage = m_MainPages[(int)eStartType];
      RaisePropertyChanged(() => this.CurrentMainPage);
      if (bIsCancel)
      {
        m_Users.DeselectAll();
      }
      else
      {
        var NewLsPolicy = Policies.AddPolicy(sNewPolicyName, true);
        m_Users.SetLyncPolicyIfSelected(NewLsPolicy);
      }
    }
    /// <summary>
    /// A new path stores the count that Tools.CountMissingSubDirs gives for it, and RemoveLogDir
    /// later receives that count when the directory is moved or removed. Choosing the saved
    /// directory again leaves the count unchanged.
    /// </summary>
    public void CloseDirectoryBrowser(string sLogFilePath, bool bIsCancel)
    {
      if (!bIsCancel)
      {
        ConfigStore.sLogDirectory = sLogFilePath;
        if (ConfigStore.sLogDirectory != m_ToolConfigOriginal.sLogDirectory)
        {
          int iCount = Tools.CountMissingSubDirs(ConfigStore.sLogDirectory);
          ConfigStore.iCountLogSubDirectorysCreated = iCount;
          RaisePropertyChanged(() => this.bHasChanged);
        }
      }
    }
    /// <summary>
    /// Expects an open dialog. bOK true runs OKFunction; false runs NOFunction only for Question
    /// and YesNoCancel dialogs; null runs neither. The dialog is popped afterwards, and the main
    /// window is enabled again once none remain.
    /// </summary>
    public void CloseDialog(bool? bOK)
    {
      if (this.CurrentDialog.OKFunction != null && bOK == true)
      {
        CurrentDialog.OKFunction.Invoke();
      }
      if (CurrentDialog.eDialogType == E_DIALOG_TYPE.Question || CurrentDialog.eDialogType == E_DIALOG_TYPE.YesNoCancel)
      {
        if (this.CurrentDialog.NOFunction != null && bOK == false)
        {
          CurrentDialog.NOFunction.Invoke();
        }
      }
      _Dialogs.Pop();
      RaisePropertyChanged(() => this.CurrentDialog);
      if (_Dialogs.Count == 0)
      {
        IsMainEnabled = true;

      }
    }

    private RelayCommand<bool?> m_CloseDialogCommand;
    /// <summary>
    /// Created on first read; the command parameter is the dialog result handed to CloseDialog.
    /// </summary>
    public ICommand CloseDialogCommand
    {
      get
      {
        if (m_CloseDialogCommand == null)
        {
          m_CloseDialogCommand = new RelayCommand<bool?>(param => this.CloseDialog(param));
        }
        return m_CloseDialogCommand;
      }

    }

    /// <summary>
    /// Replaces the snapshot with ConfigStore.Clone(); it is called after Load and after a
    /// successful registry write, the two points where the store matches the registry.
    /// </summary>
    private void SyncToOriginal()
    {
      m_Log.Trace("SyncToOriginal ENTER");
      m_ToolConfigOriginal = (ConfigurationStore)ConfigStore.Clone();
      RaisePropertyChanged(() => this.bHasChanged);
      m_Log.Trace("SyncToOriginal EXIT");
    }

    /// <summary>
    /// Builds a diagnostic text: server ports, URIs and file infos, then a test of the meta
    /// directory using the saved settings rather than unsaved edits. A server read error replaces
    /// the server section with its message, and any exception appends its message and ends the text
    /// early. The test uses its own MetaDirectory and leaves _metaDirectory untouched.
    /// </summary>
    public string GetInfosForLog()
    {
      string sMsg = Environment.NewLine + "----------------------------- LyncServerInfos -----------------------------" + Environment.NewLine;


      try
      {

        string sError = "";
        m_LyncServer.GetLyncWebServiceInfos(out sError);
        if (sError != string.Empty)
        {
          sMsg += sError;
        }
        else
        {
          sMsg += string.Format("iExternalHttpPort: {0} {1}", m_LyncServer.iExternalHttpPort, Environment.NewLine);
          sMsg += string.Format("iExternalHttpsPort: {0} {1}", m_LyncServer.iExternalHttpsPort, Environment.NewLine);
          sMsg += string.Format("iPrimaryHttpPort: {0} {1}", m_LyncServer.iPrimaryHttpPort, Environment.NewLine);
          sMsg += string.Format("iPrimaryHttpsPort: {0} {1}", m_LyncServer.iPrimaryHttpsPort, Environment.NewLine);
          sMsg += string.Format("sDLExpansionExternalUri: {0} {1}", m_LyncServer.sDLExpansionExternalUri, Environment.NewLine);
          sMsg += string.Format("sDLExpansionInternalUri: {0} {1}", m_LyncServer.sDLExpansionInternalUri, Environment.NewLine);
          sMsg += string.Format("sServiceID: {0} {1}", m_LyncServer.sServiceID, Environment.NewLine);
          sMsg += string.Format("sShareName: {0} {1}", m_LyncServer.sShareName, Environment.NewLine);
          sMsg += ServiceInfo.GetFileInfos(m_LyncServer.sInternBinPath);
          sMsg += ServiceInfo.GetFileInfos(m_LyncServer.sExternBinPath);
        }

        if (m_ToolConfigOriginal.sDataSourceHostName != string.Empty && m_ToolConfigOriginal.sDataSourceHostName != null)
        {
          int iPort = 0;
          int.TryParse(m_ToolConfigOriginal.sDataSourcePort, out iPort);
          var MetaDirectory = new Common.MetaDirectory(m_ToolConfigOriginal.sDataSourceHostName, iPort, m_ToolConfigOriginal.bUseDataSourceLdaps, m_ToolConfigOriginal.sDataSourcePass);

          if (!MetaDirectory.Connect(out sError))
          {
            sMsg += "Can't connect to Meta" + sError + Environment.NewLine;
          }
          else
          {
            sMsg += "Connect to Meta " + m_ToolConfigOriginal.sDataSourceHostName + " OK" + Environment.NewLine;
          }
          if (!MetaDirectory.IsCorrectMetaVersion(out sError))
          {
            sMsg += "No MetaEnterprise" + sError;
          }
          else
          {
            sMsg += "MetaDirectory" + m_ToolConfigOriginal.sDataSourceHostName + " is Enterprise Version" + Environment.NewLine;
          }
          MetaDirectory.Dispose();
        }
        else
        {
          sMsg += "Not Hostname for MetaDirectory set" + Environment.NewLine;
        }
      }
      catch (Exception ex)
      {
        m_Log.Warn("GetInfosForLog:",ex);
        sMsg += ex.Message;
      }
      return sMsg;
    }

    /// <summary>
    /// The suffix is added before the lookup, so "status_StopService" with bIntern true looks up
    /// "status_StopServiceIntern". The translated text is the row's identity, so a step's
    /// InProgress row is later updated to Success or Error instead of being duplicated. An empty
    /// message is replaced by the resource text for its type. The list changes on the UI thread
    /// through Dispatcher.Invoke, which blocks a calling worker thread until done.
    /// </summary>
    public void AddOrChangeSaveState(String sActionName, string sMessage, E_SAVESTATEMSGTYP eMessageType, bool? bIntern = null)
    {
      m_Log.Trace("ActionName=" + sActionName + " Message=" + sMessage + " MessageType=" + eMessageType.ToString() + " Intern=" + bIntern);
      if (bIntern == true)
      {
        sActionName += "Intern";
      }
      else
        if (bIntern == false)
        {
          sActionName += "Extern";
        }

      string sTransActionName = Common.ResourceServices.GetResourceText(Application.Current.Resources, sActionName);

      Application.Current.Dispatcher.Invoke(new Action(() =>
      {

        // When the key has no translation, the name itself is shown, as happens for the formatted
        // names that DoConfigFunction passes in.
        if (sTransActionName != null)
        {
          sActionName = sTransActionName;
        }
        if (eMessageType == E_SAVESTATEMSGTYP.Success && sMessage == string.Empty)
        {
          sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "Succesfully");
        }
        if (eMessageType == E_SAVESTATEMSGTYP.Error && sMessage == string.Empty)
        {
          sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "Failed");
        }
        if (eMessageType == E_SAVESTATEMSGTYP.InProgress && sMessage == string.Empty)
        {
          sMessage = Common.ResourceServices.GetResourceText(Application.Current.Resources, "InProgress");
        }

        bool bFound = false;
        for (int i = 0; i < this.SaveStateInfo.Count; i++)
        {
          if (this.SaveStateInfo[i].sActionName == sActionName)
          {
            bFound = true;
            SaveStateInfo[i].sMessage = sMessage;
            SaveStateInfo[i].eMessageType = eMessageType;
            break;
          }
        }
        if (!bFound)
        {
          this.SaveStateInfo.Add(new SaveState(sActionName, sMessage, eMessageType));
        }

      }));

      RaisePropertyChanged(() => this.SaveStateInfo);
    }

    /// <summary>
    /// The port follows the current LDAPS setting: with LDAPS the selection's ldapsport is stored,
    /// otherwise its ldapport. A null selection keeps the current settings, and either way the view
    /// returns to the main page of the start type.
    /// </summary>
    public void SetMetaServer(metasrv MetaServerInfosFromSelection)
    {
      if (MetaServerInfosFromSelection != null)
      {
        this.ConfigStore.sDataSourceHostName = MetaServerInfosFromSelection.host;
        if (this.ConfigStore.bUseDataSourceLdaps)
        {
          this.ConfigStore.sDataSourcePort = MetaServerInfosFromSelection.ldapsport.ToString();
        }
        else
        {
          this.ConfigStore.sDataSourcePort = MetaServerInfosFromSelection.ldapport.ToString();
        }
        this.MetaServerInfos = MetaServerInfosFromSelection;
      }
      m_CurrentMainPage = m_MainPages[(int)eStartType];
      RaisePropertyChanged(() => this.CurrentMainPage);
    }

    /// <summary>
    /// This and GetSaveConfigStoreToString both read the saved snapshot, not unsaved edits.
    /// </summary>
    public string GetActualLogfileDir()
    {
      return this.m_ToolConfigOriginal.sLogDirectory;
    }

    public string GetSaveConfigStoreToString()
    {
      return this.m_ToolConfigOriginal.ToString(true);
    }

    public void End()
    {
      System.Windows.Application.Current.Shutdown();
    }
  }
}
