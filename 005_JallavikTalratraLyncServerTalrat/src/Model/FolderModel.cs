using System;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Media;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    /// <summary>
    /// Represents a Folder
    /// </summary>
    public class FolderModel : FileSystemItem
    {
        /// <summary>
        /// The Folder Name
        /// </summary>
        private string _sFolderName;
        /// <summary>
        /// Is the Folder expanded in the Browser
        /// </summary>
        private bool _bIsExpanded;
        /// <summary>
        /// Is the Folder a Drive
        /// </summary>
        private bool _bIsDrive;
        /// <summary>
        /// The free space in the Drive
        /// </summary>
        private long _lFreeSpace;
        /// <summary>
        /// Is the Folder empty
        /// </summary>
        private bool _bIsEmpty;
        /// <summary>
        /// Is the Folder new
        /// </summary>
        private bool _bIsNewDir;
        /// <summary>
        /// Load Files of the folder
        /// </summary>
        private bool _bLoadFiles;

        /// <summary>
        /// Windows Icon from the corresponding folder
        /// </summary>
        private ImageSource _FolderIcon;
        /// <summary>
        /// Icon for opened Folder (Windows Icon)
        /// </summary>
        private ImageSource _IconOpen;
        /// <summary>
        /// Icon for closed Folder (Windows Icon)
        /// </summary>
        private ImageSource _IconClosed;
        /// <summary>
        /// Contains the sub folders
        /// </summary>
        private ObservableCollection<FileSystemItem> _Folders = new ObservableCollection<FileSystemItem>();
        /// <summary>
        /// Contains the folders non editable folders
        /// </summary>
        private ObservableCollection<FileSystemItem> _ParentsFolders = new ObservableCollection<FileSystemItem>(); 

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderModel"/> class.
        /// </summary>
        /// <param name="sName">Name of the folder.</param>
        /// <param name="sPath">The path of the holder parent.</param>
        /// <param name="bSelected">if set to <c>true</c> Folder is selected.</param>
        /// <param name="bExpanded">if set to <c>true</c> Folder is expanded.</param>
        /// <param name="folderBrowserVM">The folder browser VM.</param>
        /// <param name="parentFolders">The parent folders.</param>
        /// <param name="bNewDir">if set to <c>true</c> to create new directory.</param>
        /// <param name="lFreeSpace">The free space (only use for drives).</param>
        /// <param name="bIsFile">if set to <c>true</c> Item is a File.</param>
        /// <param name="bLoadFile">if set to <c>true</c> [b load file].</param>
        public FolderModel(string sName, string sPath, bool bSelectedIN, bool bExpanded, DirectoryBrowserViewModelBase folderBrowserVM, ref ObservableCollection<FileSystemItem> parentFolders, bool bNewDir = false, long lFreeSpace = -1, bool bIsFile = false, bool bLoadFile = false)
        {
            // Params
            _bIsExpanded = bExpanded;
            // Fields are set before any property is read, because sNameAndPath below depends on
            // _sPath, _sFolderName and _bIsDrive.
            _bIsNewDir = bNewDir;
            _ParentsFolders = parentFolders;
            _FolderBrowserVM = folderBrowserVM;
            _sPath = sPath;
            _bLoadFiles = bLoadFile;
            _sFolderName = sName;
            _bIsSelected = bSelectedIN;
            // -1 is the marker for "not a drive"; any other value, including 0, makes this a drive
            // whose name and path come from sPath.
            if (lFreeSpace != -1)
            {
                _bIsDrive = true;
                _lFreeSpace = lFreeSpace;
            }
            if (bNewDir)
            {
                bIsEmpty = true;
                this.bIsFresh = true;

                // A new folder does not exist on disk yet, so its icons are taken from the user's
                // documents folder instead of its own path.
                string sDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                _IconOpen = IconHelper.GetFolderIconSource(sDir, IconHelper.IconSize.Large, IconHelper.FolderType.Open);
                _IconClosed = IconHelper.GetFolderIconSource(sDir, IconHelper.IconSize.Large, IconHelper.FolderType.Closed);
            }
            else
            {
                _IconOpen = IconHelper.GetFolderIconSource(sNameAndPath, IconHelper.IconSize.Large, IconHelper.FolderType.Open);
                _IconClosed = IconHelper.GetFolderIconSource(sNameAndPath, IconHelper.IconSize.Large, IconHelper.FolderType.Closed);
                    // A null entry is a placeholder that lets the tree show an expander before the
                    // children are loaded; LoadFolders removes it. Throws if the directory cannot
                    // be read.
                    if (Directory.GetDirectories(sNameAndPath).Length > 0)
                    {
                        _Folders.Add(null);
                    }
                    else
                    {
                        bIsEmpty = true;
                    }
                    // With file loading on, a folder with no subfolders still counts as expandable
                    // if it holds zip files.
                    if(_bLoadFiles && bIsEmpty)
                    {
                        // Even when a zip is found, bIsEmpty stays true here, so a folder that
                        // holds only zips keeps both the placeholder and the empty flag.
                        if (Directory.GetFiles(sNameAndPath, "*.zip").Length > 0)
                        {
                            _Folders.Add(null);
                        }
                        else
                        {
                            bIsEmpty = true;
                        }
                    }
            }

            // A folder created already selected registers itself as the browser's selection and
            // current path.
            if (this.bIsSelected)
            {
                FolderBrowserVM.sSelectedFolderPath = sNameAndPath;
                FolderBrowserVM.SelectedFileSystemItem = this;
            }
            m_Log.Trace("Add Dir: " + sNameAndPath + " is New:" + bNewDir.ToString() + " is Drive:" + _bIsDrive.ToString() + " is Empty:" + bIsEmpty.ToString());


            // Each folder subscribes to the browser's broadcast events, so every loaded folder
            // decides for itself whether a request is meant for it.
            FolderBrowserVM.CollapseAllEvent += new DirectoryBrowserViewModelBase.CollapseAllHandler(FolderBrowserVM_CollapseAllEvent);
            FolderBrowserVM.ExpandDirEvent += new DirectoryBrowserViewModelBase.ExpandDirHandler(FolderBrowserVM_ExpandDirEvent);
            FolderBrowserVM.CreateDirEvent += new DirectoryBrowserViewModelBase.CreateDirHandler(FolderBrowserVM_CreateDirEvent);
            
            // Has no effect, since the handler body is empty.
            PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(FolderModel_PropertyChanged);
        }

        /// <summary>
        /// Folders the model_ property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        void FolderModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Gets the new folder index.
        /// This is for create new unique folder in the browser.
        /// </summary>
        /// <param name="iIndex">Index of the new folder.</param>
        /// <param name="sNewFolder">Name of the new folder.</param>
        /// <returns></returns>
        private int GetNewFolderIndex(int iIndex, string sNewFolder)
        {
            string sNewFolderTemp = sNewFolder;
            // Index 0 means the plain name; from 1 on, " (n)" is appended, e.g. "New Folder (2)".
            if (iIndex > 0)
            {
                sNewFolderTemp = sNewFolderTemp + " (" + iIndex.ToString() + ")";
            }

            // Only FolderModel entries with an exact name match count; null placeholders and files
            // are skipped.
            foreach (FileSystemItem fsItem in Folders)
            {
                FolderModel fItem = fsItem as FolderModel;
                if (fItem != null && fItem.sFolderName == sNewFolderTemp)
                {
                    // Tries the next index until a free name is found, so with "New Folder" and
                    // "New Folder (1)" present the result is 2.
                    return GetNewFolderIndex(iIndex + 1, sNewFolder);
                }
            }
            return iIndex;
        }

        /// <summary>
        /// Folders the browser_ create dir event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        private void FolderBrowserVM_CreateDirEvent(object sender)
        {
            // Every folder receives the event; only the selected one creates the child.
            if(bIsSelected)
            {
                // set the new folder name
                string sNewDir = ResourceServices.GetResourceText(Application.Current.Resources, "NewFolder");
                // An empty folder has no siblings to clash with, so the numbering step is skipped.
                if(!this.bIsEmpty)
                {
                    int iNewIndex = GetNewFolderIndex(0, sNewDir);
                    if(iNewIndex > 0)
                    {
                        sNewDir = sNewDir + " (" + iNewIndex.ToString() + ")";
                    }
                }

                // The child takes this folder's path as its parent path and is built selected, so
                // it becomes the browser's selection in its constructor.
                FolderModel fNew = new FolderModel(sNewDir, sNameAndPath, true, false, this.FolderBrowserVM, ref _Folders, true);
                fNew.bIsNewDir = true;
                // Deselected after the child so the child, not this folder, stays selected.
                bIsSelected = false;
                FolderBrowserVM.sSelectedFolderPath = fNew.sNameAndPath;
                // Inserted at index 0 so the new folder shows at the top of the list.
                Folders.Insert(0, fNew);
                bIsEmpty = false;
                bIsExpanded = true;
                if(_bIsDrive)
                {
                    bIsExpanded = true;
                }
                RaisePropertyChanged(() => this.Folders);
            }
        }

        /// <summary>
        /// Folders the browser_ expand dir event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="sDir">The s dir.</param>
        private void FolderBrowserVM_ExpandDirEvent(object sender, string sDir)
        {
            bool bLoaded = false;
            string sNPath = sNameAndPath;
            // A trailing separator stops "C:\ab" from matching a request for "C:\abc\..."; drive
            // paths already end with one.
            if(!_bIsDrive)
            {
                sNPath = sNPath + Path.DirectorySeparatorChar;
            }
            // The path lies below this folder: expand and load along the way down to it.
            if(sDir.Contains(sNPath))
            {
                // A folder marked empty is not expanded here, so a request below it leaves bLoaded
                // false and collapses it.
                if(!this.bIsEmpty)
                {
                    bIsExpanded = true;
                    bLoaded = true;
                    LoadFolders(sDir);
                }
            }
            else if(sDir == sNameAndPath)
            {
                LoadFolders();
                bLoaded = true;
                bIsSelected = true;
                FolderBrowserVM.SelectedFileSystemItem = this;
            }

            // Any folder not on the requested path is collapsed and deselected, so one expand
            // request resets the whole tree.
            if(!bLoaded)
            {
                bIsExpanded = false;
                bIsSelected = false;
            }
        }

        /// <summary>
        /// Folders the browser_ collapse all event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        private void FolderBrowserVM_CollapseAllEvent(object sender)
        {
            if(_bIsExpanded)
            {
                bIsExpanded = false;
            }
        }

        /// <summary>
        /// Determines whether [this user] [the specified dir] has rights for reading this directory.
        /// </summary>
        /// <param name="dir">The dir.</param>
        /// <returns>
        ///   <c>true</c> if [has rights for directory] [the specified dir]; otherwise, <c>false</c>.
        /// </returns>
        private bool HasRightsForDirectory(DirectoryInfo dir)
        {
            // System and hidden folders are left out of the tree.
            bool system = (FileAttributes.System & dir.Attributes) == FileAttributes.System;
            bool hidden = (FileAttributes.Hidden & dir.Attributes) == FileAttributes.Hidden;

            if (system || hidden)
            {
                // no need to waste time on these
                return false;
            }
            // The recycle bin is matched by name only, without regard to case.
            if (dir.Name.ToUpper() == "$RECYCLE.BIN")
            {
                // dir is recycle bin
                return false;
            }
            // Folders the current user cannot read are left out, so loading does not fail later on
            // access errors.
            if (!FileSystemEffectiveRights.HasRights(dir.FullName, FileSystemRights.ReadData))
            {
                // dir is not readable
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the sub folder.
        /// </summary>
        /// <param name="sName">Name of the folder.</param>
        /// <returns></returns>
        private FolderModel GetSubFolder(string sName)
        {
            // Searches only the children already loaded; it never reads the disk.
            if (bIsEmpty)
            {
                return null;
            }
            // first search in loaded
            foreach (var folder in Folders)
            {
                // Exact type check: null placeholders and FileModel entries are skipped.
                if (folder.GetType() == typeof(FolderModel))
                {
                    FolderModel fCur = folder as FolderModel;
                    if (fCur.sFolderName == sName)
                    {
                        return fCur;
                    }
                }
            }

            return null;
        }

        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Loads the sub folders of the folder.
        /// </summary>
        /// <param name="sFolderPathToLoad">The folder path to load.</param>
        public void LoadFolders(string sFolderPathToLoad = null)
        {
            try
            {
                // Children already loaded and no target path given: nothing to reload.
                if (Folders.Count > 0 && Folders[0] != null && sFolderPathToLoad == null)
                {
                    return;
                }
                else if (Folders.Count > 0 && Folders[0] == null)
                {
                    Folders.Clear();
                }
                DirectoryInfo[] subDirs;
                if(_bLoadFiles)
                {
                    // Zip files are added before subfolders, so they appear first under this
                    // folder.
                    string[] zipFiles = Directory.GetFiles(sNameAndPath, "*.zip", SearchOption.TopDirectoryOnly);
                    foreach(string zFile in zipFiles)
                    {
                        FileModel fModel = new FileModel(zFile, sNameAndPath, false, FolderBrowserVM);
                        Folders.Add(fModel);
                    }
                }
                DirectoryInfo dirInfo = new DirectoryInfo(sNameAndPath);
                subDirs = dirInfo.GetDirectories();

                // Set empty and return; zip files already added stay in the list.
                if(subDirs.Length == 0)
                {
                    bIsEmpty = true;
                    return;
                }
                foreach (DirectoryInfo dir in subDirs)
                {
                    if (HasRightsForDirectory(dir))
                    {
                        string sDirName = dir.Name;
                        // Plain load: every readable subfolder is added, collapsed and unselected.
                        if (sFolderPathToLoad == null)
                        {
                            FolderModel fModel = new FolderModel(sDirName, sNameAndPath, false, false, FolderBrowserVM, ref _Folders, false, -1, false, _bLoadFiles);
                            Folders.Add(fModel);
                        }
                        else
                        {
                            // With a target path, only subfolders on that path or equal to it are
                            // loaded; the others are skipped.
                            string sNewSubPath = Path.Combine(sNameAndPath, sDirName);
                            string sNewSubPath2Sep = sNewSubPath + Path.DirectorySeparatorChar;
                            // Contains is a plain substring test, so the trailing separator is
                            // what keeps sibling names that share a prefix from matching.
                            bool bIsInSearch = sFolderPathToLoad.Contains(sNewSubPath2Sep);
                            bool bIsSelected = sFolderPathToLoad == sNewSubPath;
                            if (bIsInSearch || bIsSelected)
                            {
                                // Reuses a child already loaded so a repeated expand does not add
                                // duplicates.
                                FolderModel fModel = GetSubFolder(sDirName);
                                if (fModel == null)
                                {
                                    fModel = new FolderModel(sDirName, sNameAndPath, bIsSelected, bIsInSearch, FolderBrowserVM, ref _Folders, false, -1, false, _bLoadFiles);
                                    Folders.Add(fModel);
                                }
                                if (sFolderPathToLoad.Contains(sNewSubPath2Sep))
                                {
                                    m_Log.Trace("SubLoad for " + sNewSubPath);
                                    fModel.LoadFolders(sFolderPathToLoad);
                                }
                                // The target folder also loads its own children; it stays expanded
                                // only when files are shown.
                                if (bIsSelected)
                                {
                                    m_Log.Trace("SubLoad for Selected " + sNewSubPath);
                                    fModel.LoadFolders();
                                    if (_bLoadFiles)
                                    {
                                        fModel.bIsExpanded = true;
                                    }
                                    else
                                    {
                                        fModel.bIsExpanded = false;
                                    }
                                }
                            }
                        }


                    }

                }
            }
            catch(UnauthorizedAccessException uaEx)
            {
                m_Log.Warn("UnauthorizedAccessException:" + uaEx.Message);
            }
            catch (IOException ioEx)
            {
                m_Log.Warn("UnauthorizedAccessException:" + ioEx.Message);
            }
        }

        /// <summary>
        /// Gets or sets the name of the folder.
        /// </summary>
        /// <value>
        /// The name of the folder.
        /// </value>
        public string sName
        {
            get { return sFolderName; }
            set { sFolderName = value; RaisePropertyChanged(() => sName); }
        }

        /// <summary>
        /// Gets or sets the name of the folder.
        /// </summary>
        /// <value>
        /// The name of the folder.
        /// </value>
        public string sFolderName
        {
            get 
            { 
                    if (_bIsDrive)
                    {
                        return _sPath;
                    }
                    return _sFolderName;
            }
            set 
            {
                // A drive's name is its path and cannot be renamed, but the selection is still
                // refreshed.
                if(!_bIsDrive)
                {
                    _sFolderName = value; RaisePropertyChanged(()=>sFolderName); 
                }
                if (bIsSelected)
                {
                    // After a rename, the selected path in the browser follows the new name.
                    FolderBrowserVM.sSelectedFolderPath = sNameAndPath;
                    FolderBrowserVM.SelectedFileSystemItem = this;
                }
            }
        }

        /// <summary>
        /// Gets the name and path.
        /// </summary>
        /// <value>
        /// The name and path.
        /// </value>
        public string sNameAndPath
        {
            get 
            { 
                if(_bIsDrive)
                {
                    // A drive path gets a trailing separator, e.g. "C:" becomes "C:\", the root
                    // rather than the current folder on that drive.
                    return _sPath + Path.DirectorySeparatorChar;
                }
                return Path.Combine(_sPath, _sFolderName); 
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is empty].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is empty]; otherwise, <c>false</c>.
        /// </value>
        public bool bIsEmpty
        {
            get { return _bIsEmpty; }
            set { _bIsEmpty = value; RaisePropertyChanged("bIsEmpty"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is new directory].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is new directory]; otherwise, <c>false</c>.
        /// </value>
        public bool bIsNewDir
        {
            get { return _bIsNewDir; }
            set { _bIsNewDir = value; RaisePropertyChanged(()=> bIsNewDir); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is expanded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool bIsExpanded
        {
            get { return _bIsExpanded; }
            set 
            {
                // In a FolderBrowserViewModel, changes are ignored while it cannot apply or while
                // a folder is being created; other browser types have no such check.
                if (_FolderBrowserVM.GetType() == typeof(FolderBrowserViewModel))
                {
                    if(!((FolderBrowserViewModel)_FolderBrowserVM).bCanApply)
                    {
                        return;
                    }
                    if (!((FolderBrowserViewModel)_FolderBrowserVM).bIsCreateDirNotInProgress)
                    {
                        return;
                    }
                }
                if (_bIsExpanded != value)
                {
                    _bIsExpanded = value; 
                    // Drives keep their own icon and are not switched between open and closed.
                    if(!_bIsDrive)
                    {
                        if (_bIsExpanded)
                        {
                            FolderIcon = _IconOpen;
                        }
                        else
                        {
                            FolderIcon = _IconClosed;
                        }
                    }
                    if(_bIsExpanded)
                    {
                        // Expanding loads the children on demand; collapsing keeps what was
                        // loaded.
                        LoadFolders();
                    }
                    RaisePropertyChanged(() => bIsExpanded); 
                }
            }
        }

        /// <summary>
        /// Gets or sets the folders.
        /// </summary>
        /// <value>
        /// The folders.
        /// </value>
        public ObservableCollection<FileSystemItem> Folders
        {
            get { return _Folders; }
            set
            {
                _Folders = value;
                RaisePropertyChanged(() => Folders);
            }
        }

        /// <summary>
        /// Gets the parents folders.
        /// </summary>
        /// <value>
        /// The parents folders.
        /// </value>
        public ObservableCollection<FileSystemItem> ParentsFolders
        {
            get { return _ParentsFolders; }
        }

        /// <summary>
        /// Gets or sets the folder icon.
        /// </summary>
        /// <value>
        /// The folder icon.
        /// </value>
        public ImageSource FolderIcon
        {
            get 
            { 
                // The icon always follows the expanded state; the value set in the setter is
                // stored but never returned.
                if(_bIsExpanded)
                {
                    return _IconOpen;
                }
                return _IconClosed;
            }
            set 
            { 
                _FolderIcon = value;
                RaisePropertyChanged(() => FolderIcon); 
            }
        }


        /// <summary>
        /// Gets the free space.
        /// </summary>
        /// <value>
        /// The free space.
        /// </value>
        public string sFreeSpace
        {
            get 
            { 
                if(!_bIsDrive)
                {
                    return string.Empty;
                }
                string str = string.Empty;
                str = ResourceServices.GetResourceText(Application.Current.Resources, "Free") + ": ";
                // Whole units rounded down: 1,610,612,736 bytes shows "1 GB", 524,288,000 shows
                // "500 MB".
                long lSizeGB = (_lFreeSpace / 1024) / 1024 / 1024;
                if(lSizeGB > 0)
                {
                    return str + lSizeGB.ToString() + " GB";
                }
                else
                {
                    long lSizeMB = (_lFreeSpace / 1024) / 1024;
                    return str + lSizeMB.ToString() + " MB";
                }
            }
        }
    }
}
