/*
 * Abstract view model for a folder-browsing dialog. It holds the folder tree and the selected
 * item, and copies each non-null selection into a selected-path string. It raises events that a
 * view can handle to expand a directory, create one or collapse the tree. Its OK and Cancel
 * commands both end the dialog through EndDialog, and OK is enabled only while the derived class's
 * IsOKEnable returns true.
 */
using NLog;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public abstract class DirectoryBrowserViewModelBase : ControlsViewModelBase
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        #region Fields

        protected ObservableCollection<FileSystemItem> _dummy = new ObservableCollection<FileSystemItem>();
        /// <summary>
        /// Null until a derived class or caller assigns a collection; DoCollapseAll iterates it
        /// directly.
        /// </summary>
        protected ObservableCollection<FileSystemItem> _Folders;
        private string _sSelectedFolderPath;
        private string _sTitleFolderBrowser;
        private string _sSelectedDirectoryDescription;
        private FileSystemItem _SelectedFileSystemItem;
        /// <summary>
        /// Starts as true, so Apply is allowed until something sets it to false.
        /// </summary>
        private bool _bCanApply = true;


        #endregion // Fields

        #region delegates
        /// <summary>
        /// Handlers receive the directory to expand; both DoExpandDir overloads pass the value they
        /// just stored in sSelectedFolderPath.
        /// </summary>
        public delegate void ExpandDirHandler(object sender, string sDir);
        public event ExpandDirHandler ExpandDirEvent;

        public delegate void CreateDirHandler(object sender);
        public event CreateDirHandler CreateDirEvent;

        public delegate void CollapseAllHandler(object sender);
        public event CollapseAllHandler CollapseAllEvent;

        #endregion

        #region Constructors


        protected DirectoryBrowserViewModelBase()
        {
        }

        #endregion // Constructors

        #region Presentation Properties

        /// <summary>
        /// Change notification fires only when a different collection instance is assigned; adding
        /// or removing items is reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<FileSystemItem> Folders
        {
            get
            {
                return _Folders;
            }

            set
            {
                if (_Folders != value)
                {
                    _Folders = value;
                    RaisePropertyChanged(() => Folders);
                }
            }
        }



        /// <summary>
        /// Raises PropertyChanged and writes a trace entry on every assignment, even when the value
        /// is unchanged.
        /// </summary>
        public string sSelectedFolderPath
        {
            get
            {
                return _sSelectedFolderPath;
            }
            set
            {
                _sSelectedFolderPath = value;
                RaisePropertyChanged(() => sSelectedFolderPath);
                m_Log.Trace("SelectedFolderPath has changed to " + _sSelectedFolderPath);
            }
        }

        public string sTitleFolderBrowser
        {
            get
            {
                return _sTitleFolderBrowser;
            }
            set
            {
                _sTitleFolderBrowser = value;
                RaisePropertyChanged(() => sTitleFolderBrowser);
            }
        }

        public string sSelectedDirectoryDescription
        {
            get
            {
                return _sSelectedDirectoryDescription;
            }
            set
            {
                _sSelectedDirectoryDescription = value;
                RaisePropertyChanged(() => sSelectedDirectoryDescription);
            }
        }


        /// <summary>
        /// Setting a non-null item also updates sSelectedFolderPath. The type check is exact, so
        /// only an item whose runtime type is FolderModel uses sNameAndPath; every other type,
        /// subclasses of FolderModel included, uses _sPath. A null item leaves the previous path in
        /// place. The path notification is raised before the notification for this property.
        /// </summary>
        public FileSystemItem SelectedFileSystemItem
        {
            get
            {
                return _SelectedFileSystemItem;
            }
            set
            {
                _SelectedFileSystemItem = value;
                if (value != null)
                {
                    if (SelectedFileSystemItem.GetType() == typeof(FolderModel))
                    {
                        sSelectedFolderPath = ((FolderModel)_SelectedFileSystemItem).sNameAndPath;
                    }
                    else
                    {
                        sSelectedFolderPath = _SelectedFileSystemItem._sPath;
                    }
                }
                RaisePropertyChanged(() => SelectedFileSystemItem);
            }
        }

        public bool bCanApply
        {
            get
            {
                return _bCanApply;
            }
            set
            {
                _bCanApply = value;
                RaisePropertyChanged(() => bCanApply);
            }
        }






        #endregion // Presentation Properties

        #region Methods
        /// <summary>
        /// Serves as the can-execute test of OKCommand, so the derived class decides when OK is
        /// enabled.
        /// </summary>
        public abstract bool IsOKEnable();

        internal override bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Nothing happens when no handler is attached.
        /// </summary>
        public void DoCreateDir()
        {
            if (this.CreateDirEvent != null)
            {
                    CreateDirEvent(this);
            }

        }

        /// <summary>
        /// An unchanged value returns at once. Otherwise CollapseAllEvent is raised at most once,
        /// and only if some folder's sFolderName equals the new value. The loop casts every item in
        /// Folders to FolderModel.
        /// </summary>
        private void DoCollapseAll(string sOld, string sNew)
        {
            if (sOld == sNew)
                return;

            foreach(FolderModel f in Folders)
            {
                if ( f.sFolderName  == sNew)
                {
                    if (CollapseAllEvent != null)
                    {
                        this.CollapseAllEvent(this);
                    }
                    break;
                }
            }
        }


        /// <summary>
        /// Resets the selection to the configured log directory before raising the event, so
        /// handlers expand that directory and not the previous selection.
        /// </summary>
        public void DoExpandDir()
        {
            this.sSelectedFolderPath = Config.ConfigStore.sLogDirectory;
            if (this.ExpandDirEvent != null)
            {
                this.ExpandDirEvent(this, this.sSelectedFolderPath);

            }

        }
        /// <summary>
        /// Stores the given path first so that handlers reading sSelectedFolderPath see the same
        /// value as the event argument.
        /// </summary>
        public void DoExpandDir(string sSelectedPath)
        {
            this.sSelectedFolderPath = sSelectedPath;
            if (this.ExpandDirEvent != null)
            {
                this.ExpandDirEvent(this, this.sSelectedFolderPath);

            }
            
        }

        /// <summary>
        /// Always Hidden, so the create-folder button never shows for dialogs built on this base.
        /// </summary>
        public Visibility VisibilityCreateFolderButton
        {
            get
            {
                return Visibility.Hidden;
            }
        }

        public Visibility VisibilityFileInput
        {
            get
            {
                return Visibility.Hidden;
            }
        }

        private RelayCommand _CancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    // Cancel passes true to EndDialog and OK passes false; the flag tells whether
                    // the dialog was cancelled.
                    _CancelCommand = new RelayCommand(() => this.EndDialog(true));
                }
                return _CancelCommand;
            }
        }

        private RelayCommand _OKCommand;
        public ICommand OKCommand
        {
            get
            {
                if (_OKCommand == null)
                {
                    // Created once on first access; its can-execute delegate calls IsOKEnable each
                    // time the command is queried.
                    _OKCommand = new RelayCommand(() => this.EndDialog(false), () => this.IsOKEnable());
                }
                return _OKCommand;
            }
        }

        #endregion // Methods

    }
}
