using System;
using System.Windows.Media;
using System.IO;
using System.Windows;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    /// <summary>
    /// Represents an existing File
    /// </summary>
    public class FileModel : FileSystemItem
    {
        /// <summary>
        /// Appended to sFileNameCore to build sFileName, so every name this model reports ends in
        /// ".zip" unless this field is changed.
        /// </summary>
        public string sExtension = ".zip";
        private string _sFileNameCore = null;
        private string _sFolderName;
        private bool _bIsNew;
        private ImageSource _ProgramIcon;

        /// <summary>
        /// Delegate for notification NameChange Event
        /// </summary>
        /// <param name="sender">The Caller.</param>
        /// <param name="sNewName">The new name.</param>
        public delegate void NameChangedHandler(object sender, string sNewName);

        /// <summary>
        /// Occurs when name changed.
        /// </summary>
        public event NameChangedHandler NameChangeEvent;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileModel"/> class.
        /// </summary>
        /// <param name="sName">Name of the file.</param>
        /// <param name="sPath">The directory of the file.</param>
        /// <param name="bSelected">if set to <c>true</c> the file is selected.</param>
        /// <param name="folderBrowserVM">The folder browser VM.</param>
        /// <param name="bIsNew">if set to <c>true</c> to create new.</param>
        public FileModel(string sName, string sPath, bool bSelected, DirectoryBrowserViewModelBase folderBrowserVM, bool bIsNew = false)
        {
            _sPath = sPath;
            _bIsSelected = bSelected;
            _FolderBrowserVM = folderBrowserVM;
            _bIsNew = bIsNew;
            _sFolderName = string.Empty;
            // GetFileName strips the directory first, so a full path such as "C:\a\b.zip" yields
            // the core "b".
            _sFileNameCore = Path.GetFileNameWithoutExtension(Path.GetFileName(sName));
            _ProgramIcon = IconHelper.GetFileIconSource(sName, IconHelper.IconSize.Large);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file is new.
        /// </summary>
        public bool bIsNew
        {
            get { return _bIsNew; }
            set { _bIsNew = value; RaisePropertyChanged(() => bIsNew); }
        }

        /// <summary>
        /// Raises the <see cref="E:NameChanged" /> event.
        /// </summary>
        /// <param name="sNewName">New name of the file.</param>
        public void OnNameChanged(string sNewName)
        {
            if(NameChangeEvent != null)
            {
                NameChangeEvent(this, sNewName);
            }
        }
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        public string sFileName
        {
            get 
            {
                // A null core yields a null name rather than just the extension.
                if(sFileNameCore == null)
                {
                    return null;
                }

                return sFileNameCore + sExtension; 
            }
            set 
            {
                // Any extension in the assigned value is dropped and replaced by sExtension, so
                // "x.txt" becomes "x.zip".
                sFileNameCore = Path.GetFileNameWithoutExtension(value);
                RaisePropertyChanged(() => sFileName);
            }
        }

        /// <summary>
        /// Name of the file without extension.
        /// </summary>
        public string sFileNameCore
        {
            get
            {
                return _sFileNameCore;
            }
            set
            {
                // Only a new file stores the edited name; for an existing file the edit is passed
                // to NameChangeEvent listeners and the stored name stays unchanged.
                if(bIsNew)
                {
                    _sFileNameCore = value;
                    RaisePropertyChanged(() => sFileNameCore);
                }
                else
                {
                    OnNameChanged(value);
                    // Deselecting clears the browser's selection if this file was the selected
                    // item.
                    this.bIsSelected = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the icon source.
        /// </summary>
        /// <value>
        /// The icon source.
        /// </value>
        public ImageSource IconSource
        {
            get 
            {  
                    return _ProgramIcon;
            }
            set 
            { 
                _ProgramIcon = value;
                RaisePropertyChanged(() => IconSource);
            }
        }
    }
}
