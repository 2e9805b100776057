/*
 * View model for a progress dialog that packs log files into a zip archive at a given path on a
 * BackgroundWorker. GenerateLogFileArchive shows the progress controls and starts the worker. The
 * worker deletes any existing target, gathers the service logs from the configured log directory
 * and the admin logs from a folder under local application data, writes diagnostic information to
 * the log and saves the archive with best compression. Zip save events update file and byte
 * counters, the status texts and CurrentProgress. Cancelling sets a shared flag that the worker
 * and the save events check, and raises RequestCloseDialog at once; the completion handler then
 * reports either cancellation or the archive's name, folder and size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.IO;
using NLog;
using Ionic.Zip;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class SaveLogfileViewModel : ControlsViewModelBase
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Number of entries already written, raised on each Saving_AfterWriteEntry; the status
        /// text shows it plus one as the index of the entry being written.
        /// </summary>
        private int _iFilesCompleted;
        /// <summary>
        /// Total number of collected files, set just before the archive is built.
        /// </summary>
        private int _iEntriesToZip;
        private ZipFile _ArchiveZip;
        private string _sFileNameAndPath;
        private bool _bIsNew ;
        /// <summary>
        /// Starts as true so the progress bar animates while files are collected, before the total
        /// size is known.
        /// </summary>
        private bool _bIsProgressIndeterminate = true;
        private BackgroundWorker _Worker;
        private string _sArchivFileStatusInfoText;
        private string _sArchivFileStatusInfoSizeText;  
        private string _sArchivFileStatusInfoNameText;
        private string _sSaveLogfileOverride;
        private Visibility _ControlGridVisibility    = Visibility.Collapsed;
        private Visibility _CancelButtonVisibility   = Visibility.Collapsed;
        private Visibility _FinishVisibility         = Visibility.Collapsed;
        private Visibility _OKButtonVisibility        = Visibility.Collapsed;
        private string _sArchivFileStatusInfoName;
        private string _sArchivFileInfo;


        public delegate void RequestCloseDialogHandler(object sender, RequestCloseEventArgs e);
        public event RequestCloseDialogHandler RequestCloseDialog;
        /// <summary>
        /// Loads the header texts and the three status format strings once; StepEntryProgress
        /// reuses the format strings for every byte-read event. It also binds
        /// ApplicationCommands.Help to a help page.
        /// </summary>
        public SaveLogfileViewModel(string       sFileNameAndPath, 
                                    bool       bIsNew, 
                                    string       sTitle)
        {
            _sFileNameAndPath                   = sFileNameAndPath;
            _bIsNew                             = bIsNew;
            this.sHeader                        = ResourceServices.GetResourceText(Application.Current.Resources, "TitleSaveLogfile");
            this.sHeaderDescription             = ResourceServices.GetResourceText(Application.Current.Resources, "DescriptionSaveLogfile");
            this._sArchivFileStatusInfoText     = ResourceServices.GetResourceText(Application.Current.Resources, "ArchivFileStatusInfo");
            this._sArchivFileStatusInfoSizeText = ResourceServices.GetResourceText(Application.Current.Resources, "ArchivFileStatusInfoSize");
            this._sArchivFileStatusInfoNameText = ResourceServices.GetResourceText(Application.Current.Resources, "ArchivFileStatusInfoName");


            this.sTitle = sTitle;

#region Commands


            CommandBinding b = new CommandBinding(
                ApplicationCommands.Help,
                HelpExecuted, HelpCanExecute);

            this.CommandBindings.Add(b);
#endregion

        }

#region Commands
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Tools.ShowHelp(ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_LogConfig"));
        }
        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
#endregion


        public string sSaveLogfileOverride
        {
            get
            {
                return _sSaveLogfileOverride;
            }
            set
            {
                _sSaveLogfileOverride = value;
                RaisePropertyChanged(() => sSaveLogfileOverride);
            }
        }

        public bool bIsProgressIndeterminate
        {
            get
            {
                return _bIsProgressIndeterminate;
            }
            set
            {
                _bIsProgressIndeterminate = value;
                RaisePropertyChanged(() => bIsProgressIndeterminate);
            }
        }


        public string sArchivFileStatusInfoName
        {
            get
            {
                return _sArchivFileStatusInfoName;
            }
            set
            {
                _sArchivFileStatusInfoName = value;
                RaisePropertyChanged(() => sArchivFileStatusInfoName);
            }
        }
        
        
        public Visibility ControlGridVisibility
        {
         get
            {
             return _ControlGridVisibility;
            }
            set
            {
                _ControlGridVisibility = value;
                RaisePropertyChanged(() => ControlGridVisibility);
            }
        }


        public Visibility CancelButtonVisibility
        {
            get
            {
                return _CancelButtonVisibility;
            }
            set
            {
                _CancelButtonVisibility = value;
                RaisePropertyChanged(() => CancelButtonVisibility);
            }
        }

        public Visibility FinishVisibility
        {
            get
            {
                return _FinishVisibility;
            }
            set
            {
                _FinishVisibility = value;
                RaisePropertyChanged(() => FinishVisibility);
            }
        }

        public Visibility OKButtonVisibility
        {
            get
            {
                return _OKButtonVisibility;
            }
            set
            {
                _OKButtonVisibility = value;
                RaisePropertyChanged(() => OKButtonVisibility);
            }
        }

        public string sArchivFileInfo
        {
            get
            {
                return _sArchivFileInfo;
            }
            set
            {
                _sArchivFileInfo = value;
                RaisePropertyChanged(() => sArchivFileInfo);
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged only when the value differs, which keeps the frequent
        /// byte-read events from sending notifications when the rounded progress has not moved.
        /// </summary>
        private int _currentProgress;
        public int CurrentProgress
        {
            get { return _currentProgress; }
            private set
            {
                if (_currentProgress != value)
                {
                    _currentProgress = value;
                    RaisePropertyChanged(() => CurrentProgress);
                }
            }
        }


        #region Properties

        private string  m_sTitle;
        public string sTitle
        {
            get
            {
                return this.m_sTitle;
            }
            set
            {
                this.m_sTitle = value;
                RaisePropertyChanged(() => sTitle);
            }
        }

        public string _sActualArchivFileInfo;
        public string sActualArchivFileInfo
        {
            get
            {
                return _sActualArchivFileInfo;
            }
            set
            {
                _sActualArchivFileInfo = value;
                RaisePropertyChanged(() => sActualArchivFileInfo);
            }
        }

        public string _sActualArchivFileInfoSize;
        public string sActualArchivFileInfoSize
        {
            get
            {
                return _sActualArchivFileInfoSize;
            }
            set
            {
                _sActualArchivFileInfoSize = value;
                RaisePropertyChanged(() => sActualArchivFileInfoSize);
            }
        }

        /// <summary>
        /// Shared by the UI thread and the worker. CancelWorker sets it, the zip save handlers read
        /// it to stop, and the completion handler reads it to choose its message. CanCancel returns
        /// its negation, so the cancel command turns off after the first use.
        /// </summary>
        public bool _WorkerHasCanceled;
        public bool WorkerHasCanceled
        {
            get { return _WorkerHasCanceled; }
            set
            {
                _WorkerHasCanceled = value;
                RaisePropertyChanged(() => WorkerHasCanceled);
            }
        }

        #endregion // Properties

        private RelayCommand _CancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    _CancelCommand = new RelayCommand(() => this.CancelWorker(), () => this.CanCancel());
                }
                return _CancelCommand;
            }
        }

        /// <summary>
        /// The argument tells listeners whether the close was caused by a cancellation.
        /// </summary>
        private void OnRequestCloseDialog(bool bCancel)
        {
            if (RequestCloseDialog != null)
            {
                RequestCloseDialog(this, new RequestCloseEventArgs(bCancel));
            }
        }

        private RelayCommand _ShowCommand;
        public ICommand ShowCommand
        {
            get
            {
                if (_ShowCommand == null)
                {
                    _ShowCommand = new RelayCommand(() => this.ShowArchiveFileFolder());
                }
                return _ShowCommand;
            }
        }


        /// <summary>
        /// Attaches the handlers before RunWorkerAsync so that no event is missed.
        /// WorkerHasCanceled is reset to false so that a new run is not treated as cancelled.
        /// </summary>
        public void GenerateLogFileArchive()
        {
            this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileInProgress");
            string sArchivFileInfo   = ResourceServices.GetResourceText(Application.Current.Resources, "ArchivFileInfo");
            this.sArchivFileInfo = string.Format(sArchivFileInfo, System.IO.Path.GetFileName(_sFileNameAndPath));
            this.LoadVisibility  = Visibility.Visible;
            this.ControlGridVisibility = Visibility.Visible;
            this.CancelButtonVisibility = Visibility.Visible;

            // A new worker is created on each call, with progress reporting and cancellation
            // enabled.
            _Worker = new BackgroundWorker();
            _Worker.WorkerReportsProgress = true;
            _Worker.DoWork                += new DoWorkEventHandler(worker_DoWork);
            _Worker.ProgressChanged       += new ProgressChangedEventHandler(worker_ProgressChanged);
            _Worker.RunWorkerCompleted    += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            _Worker.WorkerSupportsCancellation = true;

            WorkerHasCanceled = false;
            _Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Process.Start on a directory path asks the shell to open that folder.
        /// </summary>
        public void ShowArchiveFileFolder()
        {
            string sFolder = System.IO.Path.GetDirectoryName(_sFileNameAndPath);
            System.Diagnostics.Process.Start(sFolder);
        }

        private bool CanCancel()
        {
            return !WorkerHasCanceled ;
        }

        /// <summary>
        /// CancelAsync only requests a stop. DoWork checks CancellationPending before the archive
        /// is built and after each added file, and the save handler checks WorkerHasCanceled on
        /// every event. The close request is raised right away, without waiting for the worker to
        /// finish.
        /// </summary>
        private void CancelWorker()
        {
            this.sArchivFileInfo = ResourceServices.GetResourceText(Application.Current.Resources, "ArchivFileInfoCancel");
            this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileCancel");
            WorkerHasCanceled = true;
            bIsProgressIndeterminate = true;
            _Worker.CancelAsync();
            OnRequestCloseDialog(true);
        }
                                          
                                          
        /// <summary>
        /// Runs when DoWork returns, whether it was cancelled or not. Because DoWork catches its
        /// own exceptions, a failed run also takes the non-cancelled branch, and the File.Exists
        /// check decides what is reported.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.LoadVisibility          = Visibility.Collapsed;
            this.CancelButtonVisibility  = Visibility.Collapsed;
            this.OKButtonVisibility      = Visibility.Visible;

            if (WorkerHasCanceled)
            {
                this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileCanceled");
                
            }
            else
            {
                this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileFinish");
                string sArchivFileStatusInfoName = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileNameFinish");
                string sLogfileName              = System.IO.Path.GetFileName(_sFileNameAndPath);
                string sLogfileFolder            = System.IO.Path.GetDirectoryName(_sFileNameAndPath);
                this.sArchivFileStatusInfoName   = string.Format(sArchivFileStatusInfoName, sLogfileName,sLogfileFolder);
                string sArchivFileSizeinfo       = ResourceServices.GetResourceText(Application.Current.Resources, "SaveLogfileSizeFinish");

                // Size uses integer division by 1024 twice for MB and falls back to kB when that
                // gives 0. For example, 3,500,000 bytes gives 3 MB, and 500,000 bytes gives 0 MB,
                // so it shows 488 kB.
                if (System.IO.File.Exists(_sFileNameAndPath))
                {

                    System.IO.FileInfo fLogfileinfo        = new System.IO.FileInfo(_sFileNameAndPath);
                    long lSizeOfLogArchive            = fLogfileinfo.Length / 1024 / 1024;
                    string sSizeUnit                             = "MB";
                    if (lSizeOfLogArchive <= 0)
                    {
                        lSizeOfLogArchive = fLogfileinfo.Length / 1024;
                        sSizeUnit = "kB";
                    }
                    this.sActualArchivFileInfoSize         = string.Format(sArchivFileSizeinfo, lSizeOfLogArchive, sSizeUnit);
                }
                else
                {
                    // A missing archive replaces the name and folder text with an error message,
                    // and the size text is left unset.
                    this.sArchivFileStatusInfoName = "ERROR Log file Not found!";
                }
                this.FinishVisibility   = Visibility.Visible;
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.CurrentProgress = e.ProgressPercentage;
        }

        /// <summary>
        /// Total bytes of all collected files, cumulative bytes read across all entries, and bytes
        /// of the current entry already added to that sum.
        /// </summary>
        private double lFileSizeSum ;
        private double lCurrentBytes ;
        private long   lBytesTransf;
        
        /// <summary>
        /// Runs on the worker thread. Everything is inside one try block; on any exception the
        /// error is logged, the archive object is disposed if it exists, and the method returns
        /// normally.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                bIsProgressIndeterminate = true;

                // Removes the old archive first so that Save writes a fresh file and the later
                // File.Exists check reflects this run.
                if (System.IO.File.Exists(_sFileNameAndPath))
                {
                    System.IO.File.Delete(_sFileNameAndPath);
                }

                // Resets the size sums at the start of every run.
                lFileSizeSum     = 0.0;
                lCurrentBytes   = 0.0;

                #region Files
                
                List<FileInfo> lLogFiles = new List<FileInfo>();
                bool bServiceLogfileFound = false;

                // Only the top level of the directory is searched, with two name patterns.
                // bServiceLogfileFound only decides whether a warning is logged.
                string sActualDir = Config.GetActualLogfileDir();
                if (Directory.Exists(sActualDir))
                {
                    List<string> sFileSearches = new List<string>();
                    sFileSearches.Add("SearchLogIntern*.log");
                    sFileSearches.Add("SearchLogExtern*.log");
                    foreach (string sSearch in sFileSearches)
                    {
                        string[] filesInDir = Directory.GetFiles(sActualDir, sSearch, System.IO.SearchOption.TopDirectoryOnly);
                        if (filesInDir.Length > 0)
                        {
                            bServiceLogfileFound = true;
                            foreach (string s1 in filesInDir)
                            {
                                // GetFiles already returns paths that include the directory, and
                                // when that path is rooted Path.Combine returns it unchanged.
                                FileInfo fi = new FileInfo(Path.Combine(sActualDir ,s1));
                                lLogFiles.Add(fi);
                                m_Log.Debug("Add Logfile: " + s1);
                            }
                        }
                    }
                }
                else
                {
                    m_Log.Warn("Can' found Logdirectory: " + sActualDir);
                }

                if (!bServiceLogfileFound)
                {
                    m_Log.Warn("No Service logfile found!");
                }
                
                #endregion;


                // The admin log folder is a fixed subfolder of the local application data folder.
                // It is not checked for existence first, so if it is missing GetFiles throws and
                // the catch block ends the run without an archive.
                string sActual = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                m_Log.Debug("LogfileDir Admin: " + sActual);
                sActual = Path.Combine(sActual, @"JALLAVIK\SearchInterceptorForLync");
                string[] filesInDirAdmin = Directory.GetFiles(sActual, "log*.log", System.IO.SearchOption.TopDirectoryOnly);
                
                if (filesInDirAdmin.Length > 0)
                {
                    bServiceLogfileFound = true;
                    foreach (string s1 in filesInDirAdmin)
                    {
                        FileInfo fi = new FileInfo(Path.Combine(sActual, s1));
                        lLogFiles.Add(fi);
                        m_Log.Debug("Add Logfile: " + s1);
                    }
                }
                else
                {
                    m_Log.Warn("no Admin Logfiles found!!!");
                }

                // These diagnostic entries are written, and the log manager is flushed, before the
                // log files are read into the archive.
                m_Log.Info(Config.ConfigStore.ToString(false));

                m_Log.Info(Config.GetSaveConfigStoreToString());

                m_Log.Info(ServiceInfo.Get());

                m_Log.Info(Config.GetInfosForLog());

                // First cancellation point, before any size totals or archive work.
                if (_Worker.CancellationPending)
                {
                    m_Log.Debug("Worker is Canceled!");
                    e.Cancel = true;
                    return;
                }

                Tools.FlushLogManager();

                // From here the total is known, so the bar switches to determinate progress.
                bIsProgressIndeterminate = false;

                // File lengths are read at this point and form the denominator for the byte
                // progress.
                foreach (FileInfo f1 in lLogFiles)
                {
                    lFileSizeSum += f1.Length;
                }
                m_Log.Debug("lFileSizeSum:" + lFileSizeSum.ToString());
                _iEntriesToZip = lLogFiles.Count;

                // The zip library uses the system temp folder for its intermediate files.
                _ArchiveZip = new ZipFile();
                _ArchiveZip.TempFileFolder = System.IO.Path.GetTempPath(); 
                foreach (FileInfo f1 in lLogFiles)
                {
                    string sFile = System.IO.Path.Combine(f1.DirectoryName,f1.Name);
                    m_Log.Debug("add File to archive:" + sFile);
                    // An empty directory name places every entry at the root of the archive.
                    _ArchiveZip.AddFile(sFile, "");
                    // Checked after each added file; on cancel the loop stops adding files.
                    if (_Worker.CancellationPending)
                    {
                        m_Log.Debug("Worker is Canceled!!");
                        e.Cancel = true;
                        break;
                    }
                }
                
                // Attached before Save so that the byte and entry events reach the progress
                // methods while Save runs on this thread.
                _ArchiveZip.SaveProgress += new EventHandler<SaveProgressEventArgs>(ArchiveZip_SaveProgress);
                _ArchiveZip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                _ArchiveZip.Save(_sFileNameAndPath);
                _ArchiveZip.ZipError += new EventHandler<ZipErrorEventArgs>(ArchiveZip_ZipError);

                _ArchiveZip.Dispose();
            }
            catch (Exception DEx)
            {
                m_Log.Error("Error created Archive", DEx);
                if (_ArchiveZip != null)
                {
                    _ArchiveZip.Dispose();
                }
            }
        }

        void ArchiveZip_ZipError(object sender, ZipErrorEventArgs e)
        {
            m_Log.Warn("ZipError:" , e.Exception);
        }

        /// <summary>
        /// Routes the two event types that carry progress. Setting e.Cancel tells the zip library
        /// to stop saving once the user has cancelled.
        /// </summary>
        void ArchiveZip_SaveProgress(object sender, SaveProgressEventArgs e)
        {
            switch (e.EventType)
            {
                case ZipProgressEventType.Saving_AfterWriteEntry:
                    StepArchiveProgress(e);
                    break;
                case ZipProgressEventType.Saving_EntryBytesRead:
                    StepEntryProgress(e);
                    break;
            }
            if (WorkerHasCanceled)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// After each entry is written, it counts the entry and resets the per-entry baseline,
        /// because BytesTransferred starts again from zero for the next entry.
        /// </summary>
        private void StepArchiveProgress(SaveProgressEventArgs e)
        {
            if (!WorkerHasCanceled)
            {
                _iFilesCompleted++;
                lBytesTransf = 0;
            }
        }

        /// <summary>
        /// BytesTransferred is cumulative within one entry, so only the increase is added. For
        /// example, reports of 4096 and then 8192 add 4096 each time. The unit is chosen from the
        /// total: 5,242,880 total bytes gives 5 MB, and with 2,621,440 read it shows 2 of 5 MB. A
        /// total under 1 MB switches both numbers to kB.
        /// </summary>
        private void StepEntryProgress(SaveProgressEventArgs e)
        {
            if (!WorkerHasCanceled)
            {
                lCurrentBytes += e.BytesTransferred - lBytesTransf;
                lBytesTransf = e.BytesTransferred;
                long lFileSizeSumInUnit   = (long)lFileSizeSum / 1024 / 1024;
                long lCurrentBytesInUnit = 0;
                string sSizeUnit = "MB";
                if (lFileSizeSumInUnit <= 0)
                {
                    lFileSizeSumInUnit    = (long)lFileSizeSum / 1024;
                    lCurrentBytesInUnit = (long)lCurrentBytes/ 1024;
                    sSizeUnit         = "kB";
                }
                else
                {
                    lCurrentBytesInUnit = (long)lCurrentBytes / 1024/ 1024;
                }
                sArchivFileStatusInfoName  = String.Format(_sArchivFileStatusInfoNameText, e.CurrentEntry.FileName);
                // Displays the 1-based index of the entry in progress against the number of files
                // collected.
                sActualArchivFileInfo      = String.Format(_sArchivFileStatusInfoText, _iFilesCompleted + 1, _iEntriesToZip);
                sActualArchivFileInfoSize  = String.Format(_sArchivFileStatusInfoSizeText, lCurrentBytesInUnit, lFileSizeSumInUnit, sSizeUnit);
                // Progress is on a 0 to 1000 scale; in the example above, 2,621,440 / 5,242,880 *
                // 1000 gives 500.
                double dCurrent            = (lCurrentBytes / lFileSizeSum) * 1000.0;
                this.CurrentProgress       = (int) dCurrent;
            }
        }

        internal override bool IsValid()
        {
            return true;

        }

        /// <summary>
        /// Does nothing here; this class asks for its dialog to close only through
        /// RequestCloseDialog, from CancelWorker.
        /// </summary>
        public override void EndDialog(bool bIsCancel)
        {
           
        }

    }
}
