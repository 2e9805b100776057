/*
 * Backs a save-file dialog that picks a folder and a zip archive name. The constructor builds a
 * default archive named from a product string and the current time. It then fills the tree with
 * the ready fixed and removable drives. Selection changes arrive through the view model's own
 * PropertyChanged event. Picking a file makes that file the target and watches it for renames,
 * while picking anything else points the default archive at the selected folder. A rename typed
 * over an existing file moves the new name onto the default archive, so after any selection
 * ArchiveFile is either a picked file or that default.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Input;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Jallavik.Shared;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class FileBrowserViewModel : DirectoryBrowserViewModelBase
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Notifies on every set, whether or not the value changed.
        /// </summary>
        public string sNewFileName
        {
            get { return _sNewFileName; }
            set
            {
                _sNewFileName = value;
                RaisePropertyChanged(() => sNewFileName);
            }
        }

        private string _sNewFileName;


        /// <summary>
        /// The default archive, created once per dialog. Its name and folder are changed in place
        /// as the selection changes and renames arrive, rather than a new model being made.
        /// </summary>
        private FileModel _NewArchiveFile;
        public FileBrowserViewModel(string sTitle)
        {
            sTitleFolderBrowser = ResourceServices.GetResourceText(Application.Current.Resources, "TitleLogExportFileBrowser");

            sSelectedDirectoryDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SelectedDirectory");

            PropertyChanged += new PropertyChangedEventHandler(FileBrowserViewModel_PropertyChanged);

            CommandBinding HelpBinding = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(HelpBinding);

            // Spaces become underscores, so "A B" gives "A_B" and the file name looks like
            // A_B_yyyyMMdd_HHmm.zip in current local time.
            string sProductName = Pcoem.OEMGetString("PN_SEARCHINTERCEPTOR_LONG");
            sProductName = sProductName.Replace(' ', '_');
            string sDate = DateTime.Now.ToString("yyyyMMdd_HHmm");
            string sFileName = string.Format("{0}_{1}.zip", sProductName, sDate);
            // Takes whatever folder path is selected at construction; the selection and rename
            // handlers overwrite _sPath later.
            _NewArchiveFile = new FileModel(sFileName, sSelectedFolderPath, false, this, true);

            // The caller's title is kept apart from sTitleFolderBrowser, which comes from
            // resources.
            this.sTitle = sTitle;

            LoadTreeForFile();
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens help at the anchor named by the hlp_anchor_LogConfig resource; HelpCanExecute
            // keeps the command enabled at all times.
            Tools.ShowHelp(ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_LogConfig"));
        }

        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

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

        
        void FileBrowserViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes matter here; a null selection leaves ArchiveFile as it was.
            if (e.PropertyName == "SelectedFileSystemItem")
            {
                if (SelectedFileSystemItem != null)
                {
                    // The previous target stops reporting renames before the new one is taken.
                    // Detaching with a new delegate instance still works, because delegate
                    // removal matches on target and method.
                    if (ArchiveFile != null)
                    {
                        ArchiveFile.NameChangeEvent -= new FileModel.NameChangedHandler(ArchiveFile_NameChangeEvent);
                    }
                    // Exact type test: a subclass of FileModel takes the else branch, just as a
                    // folder does.
                    if (SelectedFileSystemItem.GetType() == typeof(FileModel))
                    {
                        ArchiveFile = (FileModel)SelectedFileSystemItem;
                        ArchiveFile.NameChangeEvent += new FileModel.NameChangedHandler(ArchiveFile_NameChangeEvent);
                    }
                    else
                    {
                        // Any non-file selection moves the default archive into the current folder
                        // and makes it the target, without subscribing to its renames.
                        _NewArchiveFile._sPath = sSelectedFolderPath;
                        ArchiveFile = _NewArchiveFile;
                    }
                }

            }
        }

        /// <summary>
        /// The name typed over an existing archive goes to the default (new) archive, which is
        /// moved to the current folder.
        /// </summary>
        void ArchiveFile_NameChangeEvent(object sender, string sNewName)
        {
            _NewArchiveFile.sFileName = sNewName;
            _NewArchiveFile._sPath = sSelectedFolderPath;
            // The renamed file's subscription stays attached until the next selection change
            // detaches it.
            ArchiveFile = _NewArchiveFile;
        }

        public FileModel ArchiveFile
        {
            get { return _ArchiveFile; }
            set 
            { 
                _ArchiveFile = value;
                // Notifies on every assignment, so assigning the same file again still refreshes
                // bindings.
                RaisePropertyChanged(() => ArchiveFile);
            }
        }
        private FileModel _ArchiveFile;


        public void LoadTreeForFile()
        {
            try
            {
                // A fresh collection replaces the old one, so a reload drops every drive listed
                // before.
                Folders = new ObservableCollection<FileSystemItem>();
                List<DriveInfo> Drives = System.IO.DriveInfo.GetDrives().ToList<DriveInfo>();
                foreach (DriveInfo drive in Drives)
                {
                    // Only fixed and removable drives pass; a CD-ROM drive has its own DriveType
                    // and fails both tests.
                    if (drive.DriveType == DriveType.Fixed || (drive.DriveType == DriveType.Removable && drive.DriveType != DriveType.CDRom))
                    {
                        // Drives that are not ready, such as a card reader with no media, are
                        // skipped; reading AvailableFreeSpace on them would throw.
                        if (drive.IsReady)
                        {
                            // Remove the \ from the drive name if any
                            var drive_name = drive.Name.Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);

                            // "C:\" is passed as "C:" with its free space; the last argument is
                            // true here but false in the folder browser's call.
                            FolderModel driveFolder = new FolderModel("", drive_name, false, false, this, ref _dummy, false, drive.AvailableFreeSpace, false, true);

                            driveFolder.LoadFolders(null);
                            Folders.Add(driveFolder);
                        }
                    }
                }
                RaisePropertyChanged("Folders");
            }


            catch (Exception e)
            {
                // The failure is logged and swallowed; Folders keeps the drives added before the
                // error, and the explicit Folders notification is skipped.
                m_Log.Error("LoadTreeForFile Error", e);
            }
        }

        public Visibility VisibilityCreateFolderButton
        {
            get
            {
                // Hidden, not Collapsed: the create-folder button is invisible but still takes
                // layout space.
                return Visibility.Hidden;
            }
        }

        public Visibility VisibilityFileInput
        {
            get
            {
                // The file-name input is shown here, the opposite of the folder browser.
                return Visibility.Visible;
            }
        }

      /// <summary>
      /// Closing does nothing, whether confirmed or cancelled, and IsOKEnable keeps OK enabled at
      /// all times.
      /// </summary>
      public override void EndDialog(bool bIsCancel)
        {
        }

      public override bool IsOKEnable()
      {
          return true;
      }

    }
}
