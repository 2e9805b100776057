/*
 * Shows the progress and outcome of a configuration save or uninstall, all held in the
 * ConfigManager singleton. Any change on the singleton makes this view model re-raise
 * notifications for its computed properties, none of which has a backing field. bSaveComplete
 * drives the progress bar, the progress row and whether OK is available. eConfigStatus, eStartType
 * and bApplyConfigSuccessfully choose the status text. The save-state entries are shown through
 * the collection's default view, sorted newest first, and OK calls CloseSaveDialog once saving is
 * complete.
 */
using System.ComponentModel;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Linq.Expressions;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Final View. Show the saving status to the use 
    /// </summary>
    public class StatusViewModel : SinglePageViewModelBase
    {
        #region Members
            
        /// <summary>
        /// The same singleton as the inherited Config field, held separately for this class's own
        /// properties.
        /// </summary>
        private ConfigManager m_Config;
        private RelayCommand m_OKCommand;
        private CollectionView m_SortedSaveStateInfo;
        private bool _isFocused = false;
  
        #endregion

        #region Construction
        
        public StatusViewModel()
        {
            m_Config = ConfigManager.Instance;
            // Every ConfigManager property change, of any name, fans out to the notifications in
            // Config_PropertyChanged.
            m_Config.PropertyChanged += Config_PropertyChanged;

            // GetDefaultView returns the collection's shared default view, so the sort added next
            // also applies to other controls bound directly to SaveStateInfo.
            m_SortedSaveStateInfo = (CollectionView)CollectionViewSource.GetDefaultView(m_Config.SaveStateInfo);
            // Sorts by the items' lAddTime property, largest first; entries with times 100, 300
            // and 200 are listed as 300, 200, 100.
            m_SortedSaveStateInfo.SortDescriptions.Add(new SortDescription("lAddTime", ListSortDirection.Descending));

            // The base constructor has already run; these texts replace its values, and derived
            // pages such as repair or update replace them again.
            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "TitleSave");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "SaveDescription");

            sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_Trouble");
            // Calls this class's own SetHeaderImage, which runs directly on the calling thread
            // without going through the dispatcher.
            SetHeaderImage();
            CommandBinding b = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(b);
        }

        /// <summary>
        /// This overload sets the error title and an empty description; everything else matches the
        /// default constructor.
        /// </summary>
        public StatusViewModel(bool bError)
        {
            m_Config = ConfigManager.Instance;
            m_Config.PropertyChanged += Config_PropertyChanged;

            m_SortedSaveStateInfo = (CollectionView)CollectionViewSource.GetDefaultView(m_Config.SaveStateInfo);
            m_SortedSaveStateInfo.SortDescriptions.Add(new SortDescription("lAddTime", ListSortDirection.Descending));

            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "TitleError");
            sHeaderDescription = "";
            sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_Trouble");
            SetHeaderImage();
            CommandBinding b = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(b);
        }
        

        #endregion

         #region Private Functions
        /// <summary>
        /// Helper Function if a property has changed in the config class
        /// </summary>
        void Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The computed properties are recalculated only when bindings read them again, so each
            // one is announced here.
            RaisePropertyChanged(() => SaveStateInfo);
            RaisePropertyChanged(() => ProgressBarVisibility);
            RaisePropertyChanged(() => this.sSaveInfoText);
            RaisePropertyChanged(() => this.ProgressBarVisibility);

            RaisePropertyChanged(() => this.bShowProgressBarRow);
        }

        /// <summary>
        /// Set the header image
        /// </summary>
        private void SetHeaderImage()
        {
            // The OEM bitmap is encoded as BMP into memory because WPF's BitmapImage cannot take a
            // System.Drawing bitmap directly.
            System.Drawing.Bitmap img = Jallavik.Shared.Pcoem.OEMGetWizardTopBitmap();
            BitmapImage bmpi = new BitmapImage();
            bmpi.BeginInit();
            System.IO.MemoryStream m = new System.IO.MemoryStream();

            img.Save(m, System.Drawing.Imaging.ImageFormat.Bmp);
            // Save leaves the stream positioned at its end; without rewinding, BitmapImage would
            // start reading with nothing left.
            m.Seek(0, System.IO.SeekOrigin.Begin);
            bmpi.StreamSource = m;
            bmpi.EndInit();

            HeaderImage = bmpi;
        }

        #endregion

        #region WPF Propertys

        /// <summary>
        /// Get and set if the OK button has the focus
        /// </summary>
        public bool IsOKFocused
        {
            get{return _isFocused;}
            set
            {
                // When the new value equals the current one, false is raised first, so a binding
                // sees a real change. For example, with the field already true, setting true
                // notifies false and then true, which lets focus be applied again.
                if (_isFocused == value)
                {
                    _isFocused = false;
                    RaisePropertyChanged(() => this.IsOKFocused);
                }
                _isFocused = value;
                RaisePropertyChanged(() => this.IsOKFocused);
            }
        }

        /// <summary>
        /// Help button visibility only shown in normal mode and in wizard mode
        /// </summary>
        public Visibility HelpBtnVisibility
        {
            get 
            {
                // Only Normal and Wizard start types show the button; UnInstall and any other
                // start type collapse it.
                if (m_Config.eStartType == E_STARTTYPE.Normal || m_Config.eStartType == E_STARTTYPE.Wizard)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Status text for the save info page
        /// </summary>
        public string sSaveInfoText
        {
            get
            {
                // A failed configuration read takes priority over every save or uninstall state.
                if (m_Config.eConfigStatus == E_CONFIGSTATUS.ERROR)
                    return ResourceServices.GetResourceText(Application.Current.Resources, "GetConfigError");


                // Uninstall runs get their own in-progress, success and error texts and never
                // reach the apply-settings texts below.
                if (m_Config.eStartType == E_STARTTYPE.UnInstall)
                {
                    if (m_Config.bSaveComplete)
                    {
                        if (m_Config.bApplyConfigSuccessfully)
                            return ResourceServices.GetResourceText(Application.Current.Resources, "UninstallSuccessfull");
                        else
                            return ResourceServices.GetResourceText(Application.Current.Resources, "UninstallError");

                    }
                    else
                        return ResourceServices.GetResourceText(Application.Current.Resources, "UninstallInProgress");
                }
                

                // For example, with bSaveComplete true and bApplyConfigSuccessfully false, the
                // text is ApplySettingsError; while bSaveComplete is false it stays
                // ApplySettingsInProgress.
                if (m_Config.bSaveComplete)
                {
                    if (m_Config.bApplyConfigSuccessfully)
                        return ResourceServices.GetResourceText(Application.Current.Resources, "ApplySettingsSuccessfull");
                    else
                        return ResourceServices.GetResourceText(Application.Current.Resources, "ApplySettingsError");

                }
                else
                    return ResourceServices.GetResourceText(Application.Current.Resources, "ApplySettingsInProgress");
            }
        }

        /// <summary>
        /// Provides a sorted order to the list view control
        /// </summary>
        public CollectionView SaveStateInfo
        {
            // Exposes the sorted view, not the raw collection, so the list order follows the
            // descending lAddTime sort.
            get { return m_SortedSaveStateInfo; }
        }

        /// Visibility of the progress bar
        public Visibility ProgressBarVisibility
        {
            get
            {
                // Collapsed once saving completes, so the bar frees its space instead of sitting
                // there empty.
                if (m_Config.bSaveComplete)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        
        /// Trigger to react on the collection change event
        public bool bShowProgressBarRow
        {
            get
            {
                // Mirrors ProgressBarVisibility as a bool for bindings that need a true/false
                // trigger.
                if (m_Config.bSaveComplete)
                    return false;
                else
                    return true;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                // Created lazily on first read and then reused; its can-execute check reads
                // bOKEnable each time it is queried.
                if (m_OKCommand == null)
                {
                    m_OKCommand = new RelayCommand(
                          () => m_Config.CloseSaveDialog(), // Apply config
                          () => this.bOKEnable  // Is possible
                      );
                }
                return m_OKCommand;
            }
        }

        /// <summary>
        /// Ok button should be enable when the saving is complete
        /// </summary>
        public bool bOKEnable
        {
            get
            {
                // OK stays disabled while saving is in progress, so CloseSaveDialog cannot run
                // before the save finishes.
                if (m_Config.bSaveComplete)
                    return true;
                else
                    return false;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Open help window
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the troubleshooting anchor set by both constructors.
            Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Tools.ShowHelp(this.sHelpAnchor);
        }

        /// <summary>
        /// Provides help for CommandManager
        /// </summary>
        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #endregion
    }
}
