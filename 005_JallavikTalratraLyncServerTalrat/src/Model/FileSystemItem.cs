using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    /// <summary>
    /// Represents a file or folder
    /// </summary>
    public class FileSystemItem : ModelBase
    {
        /// <summary>
        /// Path of the file or folder
        /// </summary>
        internal string _sPath;
        /// <summary>
        /// Is the Item selected
        /// </summary>
        internal bool _bIsSelected;
        /// <summary>
        /// The Browser ViewModel which loads the Item
        /// </summary>
        internal DirectoryBrowserViewModelBase _FolderBrowserVM;
        /// <summary>
        /// Is the Item new
        /// </summary>
        private bool _bIsFresh;

        /// <summary>
        /// Gets the folder browser VM.
        /// </summary>
        /// <value>
        /// The folder browser VM.
        /// </value>
        public DirectoryBrowserViewModelBase FolderBrowserVM
        {
            get { return _FolderBrowserVM; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is selected].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is selected]; otherwise, <c>false</c>.
        /// </value>
        public bool bIsSelected
        {
            get { return _bIsSelected; }
            set 
            {
                // Only a real change touches the browser selection, but the notification is raised
                // either way so the view always re-reads the value.
                if (_bIsSelected != value)
                {
                    _bIsSelected = value;
                    if (_bIsSelected)
                    {
                        // FolderBrowserVM must be set before selecting or deselecting, or this
                        // throws a NullReferenceException.
                        FolderBrowserVM.SelectedFileSystemItem = this;
                        // Selecting an item ends its fresh state for good; deselecting never sets
                        // it back.
                        bIsFresh = false;
                    }
                    else
                    {
                        // Clears the shared selection only if it still points here, so deselecting
                        // an old item cannot wipe a newer selection.
                        if (FolderBrowserVM.SelectedFileSystemItem == this)
                        {
                            FolderBrowserVM.SelectedFileSystemItem = null;
                        }
                    }
                }
                RaisePropertyChanged(() => bIsSelected);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is fresh (new)].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is fresh]; otherwise, <c>false</c>.
        /// </value>
        
        public bool bIsFresh
        {
            get { return _bIsFresh; }
            set { _bIsFresh = value; RaisePropertyChanged(() => bIsFresh); }
        }
    }
}
