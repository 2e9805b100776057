/*
 * Backs a folder-picker dialog whose tree lists fixed drives and whose result goes to Config when
 * the dialog ends. The constructor only sets the titles and the help binding, so the tree stays
 * unfilled until a caller runs LoadTree. The expand and create-folder commands are built on first
 * access and then reused. On cancel, the selected entry is removed from its parent's list before
 * Config is told the dialog closed.
 */
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Shared;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Logger = NLog.Logger;
namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class FolderBrowserViewModel : DirectoryBrowserViewModelBase
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        public string sTitle
        {
            get { return m_sTitle; }
            set
            {
                m_sTitle = value;
                RaisePropertyChanged(() => sTitle);
            }
        }
        private string m_sTitle;

        /// <summary>
        /// Starts true, and EndDialog resets it to true when the dialog is cancelled with a
        /// selection.
        /// </summary>
        public bool bIsCreateDirNotInProgress
        {
            get { return _bIsCreateDirNotInProgress; }
            set 
            {
                _bIsCreateDirNotInProgress = value;
                RaisePropertyChanged(() => bIsCreateDirNotInProgress);
            }
        }
        private bool _bIsCreateDirNotInProgress = true;


        /// <summary>
        /// Unlike the file browser, this constructor does not load the tree.
        /// </summary>
        public FolderBrowserViewModel(string sTitle)
        {
            sTitleFolderBrowser = ResourceServices.GetResourceText(Application.Current.Resources, "TitleFolderBrowser");

            sSelectedDirectoryDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SelectedDirectory");
            this.sTitle = sTitle;

            CommandBinding HelpBinding = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(HelpBinding);
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the same help anchor resource as the file browser.
            Tools.ShowHelp(ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_LogConfig"));
        }

        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public Visibility VisibilityCreateFolderButton
        {
            get
            {
                // The create-folder button shows here, while the file-name input below is
                // collapsed and takes no layout space.
                return Visibility.Visible;
            }
        }

        public Visibility VisibilityFileInput
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        public void LoadTree()
        {
            // Each call replaces Folders, so repeated calls rebuild the list rather than append to
            // it.
            Folders = new ObservableCollection<FileSystemItem>();

            // Get all disks
            System.IO.DriveInfo[] Drives = System.IO.DriveInfo.GetDrives();
            foreach (DriveInfo drive in Drives)
            {
                // Only fixed drives are listed; there is no readiness check and no catch, so an
                // exception from a drive reaches the caller.
                if (drive.DriveType == DriveType.Fixed)
                {
                    // Remove the \ from the drive name if any
                    var drive_name = drive.Name.Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);

                    // A name such as "D:\" is passed as "D:" with the drive's free space.
                    FolderModel driveFolder = new FolderModel("", drive_name, false, false, this, ref _dummy, false, drive.AvailableFreeSpace, false, false);

                    driveFolder.LoadFolders(null);
                    Folders.Add(driveFolder);
                }
            }

            RaisePropertyChanged("Folders");
        }

        public ICommand ExpandDirCommand
        {
            get
            {
                // lazy init of Command
                if (_ExpandDirCommand == null)
                    _ExpandDirCommand = new RelayCommand(DoExpandDir);
                return _ExpandDirCommand;
            }
        }

        public ICommand CreateDirCommand
        {
            get
            {
                // lazy init of Command
                if (_CreateDirCommand == null)
                    _CreateDirCommand = new RelayCommand(DoCreateDir);
                return _CreateDirCommand;
            }
        }

        private ICommand _ExpandDirCommand;
        private ICommand _CreateDirCommand;

        /// <summary>
        /// OK is enabled exactly when the base class's bCanApply is true.
        /// </summary>
        public override bool IsOKEnable()
        {
            return bCanApply;
        }

        public override void EndDialog(bool bIsCancel)
        {
            // A cancel with a selection detaches that entry from its parent's list so the tree no
            // longer shows it, clears the selection and re-enables folder creation. The cast
            // expects a FolderModel, and any other type throws.
            if (bIsCancel && SelectedFileSystemItem != null)
            {
                ((FolderModel)SelectedFileSystemItem).ParentsFolders.Remove(SelectedFileSystemItem);
                SelectedFileSystemItem = null;
                bIsCreateDirNotInProgress = true;
            }
            // Config is told in every case, with the selected path and whether the dialog was
            // cancelled.
            Config.CloseDirectoryBrowser(sSelectedFolderPath, bIsCancel);
        }
    }
}
