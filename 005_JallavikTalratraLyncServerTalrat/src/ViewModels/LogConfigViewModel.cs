/*
 * View model for a log configuration tab that reads and writes its settings straight through to
 * Config.ConfigStore: the file and event-log level choices, the log directory, the
 * delete-old-files flag and the maximum log file size. The level lists are built once in the
 * constructor, and Config.PropertyChanged is handled by re-selecting the matching level entries,
 * re-raising the pass-through properties and recomputing bValid. Commands open a folder browser,
 * save log files into an archive through a file browser and save dialog, and delete search log
 * files from the active log directory. The size setting is checked as a whole number from 1 to
 * 1000, both through IDataErrorInfo for binding and through IsValid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Implements IDataErrorInfo so that bindings ask the indexer for per-property errors; only
    /// sMaxLogFileSize is checked there.
    /// </summary>
    public class LogConfigViewModel : ControlsViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Fixed choice lists, filled in the constructor and exposed through getter-only
        /// properties; the collection instances are not replaced anywhere in this class.
        /// </summary>
        private ObservableCollection<LogLevelConfig> _LogLevelsFile;
        private ObservableCollection<LogLevelConfig> _LogLevelsEventLog;
        public ObservableCollection<LogLevelConfig> LogLevelsFile
        {
            get
            {
                return _LogLevelsFile;
            }
        }   
        public ObservableCollection<LogLevelConfig> LogLevelsEventLog
        {
            get
            {
                return _LogLevelsEventLog;
            }
        }

        /// <summary>
        /// Fills both level lists and preselects the entry whose iLogLevel equals the stored value.
        /// If no entry matches, the selection stays null.
        /// </summary>
        public LogConfigViewModel()
        {
            this.sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "tabLogConfig");
            this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "LogConfigDescription");
            this.sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_LogConfig");
            // Any change on Config runs Config_PropertyChanged, which keeps the selections and
            // validity in step with ConfigStore.
            Config.PropertyChanged += this.Config_PropertyChanged;

            _LogLevelsFile = new ObservableCollection<LogLevelConfig>();
            _LogLevelsEventLog = new ObservableCollection<LogLevelConfig>();
            // The file list offers Error, Warn, Info and Trace, in that order; it has no Off
            // entry.
            _LogLevelsFile.Add(new LogLevelConfig(E_LogType.FILE, NLogLevel.Error));
            _LogLevelsFile.Add(new LogLevelConfig(E_LogType.FILE, NLogLevel.Warn));
            _LogLevelsFile.Add(new LogLevelConfig(E_LogType.FILE, NLogLevel.Info));
            _LogLevelsFile.Add(new LogLevelConfig(E_LogType.FILE, NLogLevel.Trace));
            for (int i = 0; i < _LogLevelsFile.Count; i++)
            {
                if (_LogLevelsFile[i].iLogLevel == Config.ConfigStore.iLogLevelFile)
                {
                    // Assigns the backing field, not LogLevelFile, so the setter neither writes
                    // the same value back to ConfigStore nor raises a change during construction.
                    this._LogLevelFile = _LogLevelsFile[i];
                }

            }
            this.RaisePropertyChanged(() => this.LogLevelsFile);
    
            // The event-log list offers Off, Error and Warn; Info and Trace are not choices here.
            _LogLevelsEventLog.Add(new LogLevelConfig(E_LogType.EVENT_LOG, NLogLevel.Off));
            _LogLevelsEventLog.Add(new LogLevelConfig(E_LogType.EVENT_LOG, NLogLevel.Error));
            _LogLevelsEventLog.Add(new LogLevelConfig(E_LogType.EVENT_LOG, NLogLevel.Warn));
            for (int i = 0; i < _LogLevelsEventLog.Count; i++)
            {
                if (_LogLevelsEventLog[i].iLogLevel == Config.ConfigStore.iLogLevelEventLog)
                {
                    this._LogLevelEventLog = _LogLevelsEventLog[i];
                }

            }
            this.RaisePropertyChanged(() => this.LogLevelsEventLog);
   
        }

        /// <summary>
        /// Ignores e.PropertyName, so every Config change resyncs everything. The public setters
        /// are used here, so each match is also written back to ConfigStore and announced to the
        /// view. If the stored level matches no entry, the current selection is left as it was
        /// rather than cleared.
        /// </summary>
        void Config_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            for (int i = 0; i < _LogLevelsFile.Count; i++)
            {
                if (_LogLevelsFile[i].iLogLevel == Config.ConfigStore.iLogLevelFile)
                {
                    this.LogLevelFile = _LogLevelsFile[i];
                }

            }
            for (int i = 0; i < _LogLevelsEventLog.Count; i++)
            {
                if (_LogLevelsEventLog[i].iLogLevel == Config.ConfigStore.iLogLevelEventLog)
                {
                    this.LogLevelEventLog = _LogLevelsEventLog[i];
                }

            }
            this.RaisePropertyChanged(() => this.sLogDirectory);
            this.RaisePropertyChanged(() => this.bDeleteOldLogFiles);
            this.RaisePropertyChanged(() => this.sMaxLogFileSize);
            // Recomputes bValid after each config change; IsValid also refreshes sError.
            this.bValid = IsValid();
        }
        #region Commands
        #region GetDirectory
        private ICommand m_GetDirectoryCommand;
        public ICommand GetDirectoryCommand
        {
            get
            {
                // The command is created lazily on first access and then reused.
                if (m_GetDirectoryCommand == null)
                    m_GetDirectoryCommand = new RelayCommand(new Action(this.GetDirectory));
                return m_GetDirectoryCommand;
            }
        }
        /// <summary>
        /// Shows a modal folder browser. Its view model loads the tree before becoming the
        /// DataContext and expands afterwards. The result goes to folderVM.EndDialog as a cancel
        /// flag: false only when ShowDialog returned true, and true for false or null.
        /// </summary>
        public void GetDirectory()
        {
            string sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "titleDirectorySelect");
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            FolderBrowserViewModel folderVM = new FolderBrowserViewModel(sTitle);
            folderVM.LoadTree();
            dialog.DataContext = folderVM;
            folderVM.DoExpandDir();
            folderVM.bIsCreateDirNotInProgress = true;
            bool? bDialog = dialog.ShowDialog();
            if (bDialog.HasValue == true && bDialog.Value == true)
            {
                folderVM.EndDialog(false);
            }
            else
            {
                folderVM.EndDialog(true);
            }
        }
        #endregion GetDirectory

        #region DeleteLogfile
        private ICommand m_DeleteLogFileCommand;
        public ICommand DeleteLogfileCommand
        {
            get
            {
                if (m_DeleteLogFileCommand == null)
                    m_DeleteLogFileCommand = new RelayCommand(new Action(this.DeleteLogfile));
                return m_DeleteLogFileCommand;
            }
        }
        #endregion DeleteLogfile
        #region ProvideLogFile
        private ICommand m_ProvideLogFileCommand;
        public ICommand ProvideLogFileCommand
        {
            get
            {
                if (m_ProvideLogFileCommand == null)
                    m_ProvideLogFileCommand = new RelayCommand(new Action(this.ProvideLogFile));
                return m_ProvideLogFileCommand;
            }
        }
        /// <summary>
        /// Lets the user pick an archive file, starting with the tree expanded at the current
        /// user's desktop. A FolderBrowserDialog window hosts the file view model. Nothing happens
        /// unless the dialog returns true.
        /// </summary>
        public void ProvideLogFile()
        {
          
            FileBrowserViewModel fileVM = new FileBrowserViewModel(ResourceServices.GetResourceText(Application.Current.Resources, "titleFileSelect"));
            fileVM.LoadTreeForFile();
            string sDesktopDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            fileVM.DoExpandDir(sDesktopDir);
            FolderBrowserDialog dialog = new FolderBrowserDialog()
            {
                DataContext = fileVM
            };
            bool? bDialog = dialog.ShowDialog();
            if (bDialog.HasValue == true && bDialog.Value == true)
            {
                string sFileNameAndPath = System.IO.Path.Combine(fileVM.ArchiveFile._sPath, fileVM.ArchiveFile.sFileName);
                // A file that is not new already exists, so the user must confirm overwriting it;
                // answering No saves nothing.
                if (!fileVM.ArchiveFile.bIsNew)
                {
                    //override?
                    string sMsg = string.Format(ResourceServices.GetResourceText(Application.Current.Resources, "msgOverrideSaveLogfile"),fileVM.ArchiveFile.sFileName, fileVM.ArchiveFile._sPath);
                    string sMsgHeader = ResourceServices.GetResourceText(Application.Current.Resources, "msgOverrideSaveLogfileHeader");
                    if (MessageBox.Show(sMsg, sMsgHeader, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // bIsNew is passed as false here and as true below, so the save view model
                        // knows whether it is replacing an existing file.
                        GenerateLogFileArchive(sFileNameAndPath, false);
                    }
                }
                else
                {
                    GenerateLogFileArchive(sFileNameAndPath, true);
                }
               
            }
        }
        /// <summary>
        /// Builds the save view model for the given path, then starts archive generation before
        /// showing the modal dialog. ShowDialog blocks until the user closes the window.
        /// </summary>
        public void GenerateLogFileArchive(string sFileNameAndPath, bool bIsNew)
        {
            string sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "TitleSaveLogfile");
            SaveLogfileViewModel fileVM = new SaveLogfileViewModel(sFileNameAndPath, bIsNew, sTitle);
            SaveLogfileDialog dialog = new SaveLogfileDialog();
            dialog.DataContext = fileVM;
            fileVM.GenerateLogFileArchive();
            dialog.ShowDialog();
          
        }


        #endregion ProvideLogFile

        #region DeleteLogfile

        /// <summary>
        /// Deletes only files that match the two search-log patterns in the directory returned by
        /// Config.GetActualLogfileDir; other files there are untouched. A missing directory is
        /// logged, and the user then sees the no-files message, because both flags are still false.
        /// </summary>
        public void DeleteLogfile()
        {
            m_Log.Trace("Enter DeleteLogfile");
            string sLogDir = Config.GetActualLogfileDir();
            string sFileName = string.Empty;
            bool bInvalidFileOperation = false;
            bool bFoundLogfiles = false;
            m_Log.Trace("DeleteLogfile in Dir: " + sLogDir);
            if (System.IO.Directory.Exists(sLogDir))
            {
                List<string> lSearchPatterns = new List<string>()
                {
                    "SearchLogIntern*.log",
                    "SearchLogExtern*.log"
                };
                List<string> lFiles = new List<string>();
                foreach (string sPattern in lSearchPatterns)
                {
                    m_Log.Trace("GetFiles:" + sPattern);
                    // GetFiles is called outside the try block, so only the deletes below are
                    // covered by the catch.
                    string[] sfilePaths = System.IO.Directory.GetFiles(sLogDir, sPattern);
                    m_Log.Trace(sPattern + " Count:" + sfilePaths.Length);
                    foreach (var sFile in sfilePaths)
                    {
                        sFileName = sFile;
                        lFiles.Add(sFile);
                        m_Log.Trace("Going to Delete:" + sFile);
                    }
                }
                // The first failed delete ends the loop. Files already removed stay removed, and
                // the rest are kept.
                try
                {
                    if (lFiles.Count > 0)
                    {
                        bFoundLogfiles = true;
                    }
                    foreach (var fileToDelete in lFiles)
                    {
                        string sFilePath = System.IO.Path.Combine(sLogDir, fileToDelete);
                        System.IO.File.Delete(sFilePath);
                        m_Log.Trace("Delete:" + sFilePath);
                    }



                }
                catch (Exception e)
                {
                    // Logs sFileName, which holds the last path gathered in the search loop.
                    m_Log.Warn("File to delete:" + sFileName, e);
                    bInvalidFileOperation = true;
                }
            }
            else
            {
                m_Log.Warn("Can't find LogDir:" + sLogDir);
            }
            // Three outcomes: a warning if a delete threw, otherwise an information message that
            // reports either deleted files or that none were found.
            string sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "msgHeaderLogsDeleted");
            if (bInvalidFileOperation)
            {
                System.Windows.MessageBox.Show(
                    ResourceServices.GetResourceText(Application.Current.Resources, "msgLogsDeletedError"),
                    sHeader, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                string sMsg = string.Empty;
                if (bFoundLogfiles)
                {
                    sMsg = ResourceServices.GetResourceText(Application.Current.Resources, "msgLogsDeleted");
                }
                else
                {
                    sMsg = ResourceServices.GetResourceText(Application.Current.Resources, "msgLogsDeletedNoFiles");
                }

                System.Windows.MessageBox.Show(
                sMsg,
                sHeader, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);                
            }
        }
        #endregion DeleteLogfile
        #endregion Commands

        /// <summary>
        /// Selected file log level. The setter stores even null, but only a non-null value is
        /// written to ConfigStore.iLogLevelFile; the change is raised either way.
        /// </summary>
        private LogLevelConfig _LogLevelFile;
        public LogLevelConfig LogLevelFile
        {
            get { return _LogLevelFile; }
            set
            {
                _LogLevelFile = value;
                if (value != null)
                {
                    
                    Config.ConfigStore.iLogLevelFile = value.iLogLevel;
                }
                this.RaisePropertyChanged(() => this.LogLevelFile);

            }
        }
        public LogLevelConfig _LogLevelEventLog;
        /// <summary>
        /// Same rules as LogLevelFile, applied to ConfigStore.iLogLevelEventLog.
        /// </summary>
        public LogLevelConfig LogLevelEventLog
        {
            get { return _LogLevelEventLog; }
            set
            {
                _LogLevelEventLog = value;
                if (value != null)
                {
                    Config.ConfigStore.iLogLevelEventLog = value.iLogLevel;
                }
                this.RaisePropertyChanged(() => LogLevelEventLog);

            }
        }

        /// <summary>
        /// Has no local storage; it reads and writes ConfigStore directly, so Config changes are
        /// shown once the handler re-raises it.
        /// </summary>
        public string sLogDirectory
        {
            get { return Config.ConfigStore.sLogDirectory; }
            set {
                Config.ConfigStore.sLogDirectory = value;
                this.RaisePropertyChanged(() => this.sLogDirectory);
            }
        }
        /// <summary>
        /// Reads and writes the opposite of ConfigStore.bDontDeleteOldLogFiles.
        /// </summary>
        public bool bDeleteOldLogFiles
        {
            get { return !Config.ConfigStore.bDontDeleteOldLogFiles; }
            set {
                Config.ConfigStore.bDontDeleteOldLogFiles = !value;
                this.RaisePropertyChanged(() => this.bDeleteOldLogFiles);
            }
        }
        /// <summary>
        /// Kept as a string so that non-numeric input reaches ConfigStore and the validation below,
        /// instead of failing in the binding conversion.
        /// </summary>
        public string sMaxLogFileSize
        {
            get { return Config.ConfigStore.sMaxLogFileSizeMB; }
            set {
                Config.ConfigStore.sMaxLogFileSizeMB = value;
                this.RaisePropertyChanged(() => this.sMaxLogFileSize);
            }
        }

        #region IDataErrorInfo Members
        

        /// <summary>
        /// There is no object-level error; errors are reported only per property through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        //overwrite indexer; we could use propertyname, but it is hardcoded here
        public string this[string columnName]
        {
            // Only "sMaxLogFileSize" is checked, and as a side effect bValid is set to the result.
            // Any other name returns null and leaves bValid untouched. For example, "0" returns
            // the out-of-range text and sets bValid to false.
            get
            {
                string sErrorMessage = null;
                if (columnName == "sMaxLogFileSize")
                {
                    if (!IsLogSizeValid(out sErrorMessage))
                    {
                        this.bValid = false;
                        return sErrorMessage;
                    }
                    this.bValid = true;
                }
                return sErrorMessage;
            }
        }
        #endregion
        /// <summary>
        /// Empty or null and non-integer input share the not-numeric message; the accepted range is
        /// 1 to 1000 inclusive. For example, "1000" passes, "1001" is out of range, and "12.5" is
        /// not numeric. " 5" passes, because Int32.TryParse accepts surrounding white space.
        /// </summary>
        private bool IsLogSizeValid(out string sErrorMessage)
        {
            int iLogFileSize = -1;
            sErrorMessage = null;
            if (string.IsNullOrEmpty(Config.ConfigStore.sMaxLogFileSizeMB))
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "LogFileSizeIsNotNumeric");
                return false;
            }
            if (!Int32.TryParse(Config.ConfigStore.sMaxLogFileSizeMB, out iLogFileSize))
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "LogFileSizeIsNotNumeric");
                return false;
            }
            if (iLogFileSize < 1 || iLogFileSize > 1000)
            {
                sErrorMessage = ResourceServices.GetResourceText(Application.Current.Resources, "LogFileSizeIsOutOfRange");
                return false;                
            }
            return true;
            
        }
        /// <summary>
        /// Writes the size error into sError. On failure it prefixes that error with the ErrorInTab
        /// text formatted with this tab's header, removes every underscore from that prefix, and
        /// adds a line break before the detail. On success sError is left null.
        /// </summary>
        internal override bool IsValid()
        {
            this.bValid = IsLogSizeValid(out sError);
            if (!this.bValid)
            {
                string sMsgFull = string.Format(ResourceServices.GetResourceText(Application.Current.Resources, "ErrorInTab"), this.sHeader);
                sMsgFull = sMsgFull.Replace("_", "");
                sMsgFull = sMsgFull + System.Environment.NewLine;
                 this.sError = sMsgFull + sError;

            }
            return this.bValid;
        }
        /// <summary>
        /// Has no work to do when the dialog ends; the settings were already written through to
        /// ConfigStore as they changed.
        /// </summary>
        public override void EndDialog(bool bIsCancel)
        {
        }
        /// <summary>
        /// Shared NLog logger used by DeleteLogfile for trace and warning output.
        /// </summary>
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
    }
}
