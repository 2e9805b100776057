/*
 * Runs a four-page wizard: pages are built once, the current page is tracked, and Next, Previous
 * and Cancel commands move between pages. Next is enabled only while the current page is not null
 * and its IsValid passes; on the last page it calls ConfigManager.SaveAsync instead of moving on.
 * Switching pages copies the page's header texts into the wizard's own header properties. Cancel
 * raises RequestClose for the hosting view, and Help opens the current page's help anchor. The
 * header image comes from an OEM bitmap converted to a WPF image.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Windows.Input;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.IO;
using System.Windows.Controls;
using System.Windows;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class WizardViewModel : ModelBase
    {
        private RelayCommand _moveNextCommand;
        private RelayCommand _movePreviousCommand;
        private RelayCommand _cancelCommand;
        private ReadOnlyCollection<ControlsViewModelBase> m_pages;
        private ControlsViewModelBase m_currentPage;

        private string m_sHeaderDescription;
        private string m_sHeader;

        private System.Windows.Media.ImageSource m_HeaderImage;

        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raised only by Cancel, through OnRequestClose.
        /// </summary>
        public event EventHandler RequestClose;

        public string sHeaderDescription
        {
            get
            {
                return m_sHeaderDescription;
            }
            set
            {
                m_sHeaderDescription = value;
                RaisePropertyChanged(() => sHeaderDescription);
            }
        }

        public string sHeader
        {
            get
            {
                return m_sHeader;
            }
            set
            {
                m_sHeader = value;
                RaisePropertyChanged(() => sHeader);
            }
        }


        public WizardViewModel()
        {
            // Pages must exist before CurrentPage is set, because setting it reads Pages[0] and
            // copies that page's header texts.
            this.SetHeaderImage();

            if (m_pages == null)
                CreatePages();

            // Setting through the property marks the first page as current and fills the wizard
            // headers.
            CurrentPage = Pages[0];

            CommandBinding oHelpCommand = new CommandBinding(
                 ApplicationCommands.Help,
                 HelpExecuted,
                 HelpCanExecute);
            
            CommandManager.RegisterClassCommandBinding(
                     typeof(ConfigManager), oHelpCommand);
            CommandBindings.Add(oHelpCommand);

        }

        /// <summary>
        /// Gets the index of the current page.
        /// </summary>
        public int CurrentPageIndex
        {
            get
            {
                // Returns -1 with no current page, which makes both IsOnLastPage and
                // CanMoveToPreviousPage false.
                if (this.CurrentPage == null)
                {
                    m_Log.Error("Why is the current page null?");
                    return -1;
                }

                return this.Pages.IndexOf(this.CurrentPage);
            }
        }

        public System.Windows.Media.ImageSource HeaderImage
        {
            get
            {
                return m_HeaderImage;

            }
            set
            {
                m_HeaderImage = value;
                RaisePropertyChanged(() => HeaderImage);
            }
        }
        /// <summary>
        /// Saves the System.Drawing bitmap as BMP into a memory stream, rewinds it so decoding
        /// starts at byte zero, and sets it as the stream source between BeginInit and EndInit.
        /// </summary>
        private void SetHeaderImage()
        {
            System.Drawing.Bitmap HeaderBitmap = Jallavik.Shared.Pcoem.OEMGetWizardTopBitmap();
            System.Windows.Media.Imaging.BitmapImage bmpi = new System.Windows.Media.Imaging.BitmapImage();
            bmpi.BeginInit();

            MemoryStream ImageStream = new MemoryStream();
            HeaderBitmap.Save(ImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
            ImageStream.Seek(0, SeekOrigin.Begin);
            bmpi.StreamSource = ImageStream;
            bmpi.EndInit(); 
            this.HeaderImage = bmpi;
        }

        #region Pages
        /// <summary>
        /// Gets a read-only list of all page data objects in this dialog.
        /// </summary>
        public ReadOnlyCollection<ControlsViewModelBase> Pages
        {
            get
            {
                if (m_pages == null)
                    CreatePages();
                return m_pages;
            }
        }

        /// <summary>
        /// Next depends on the current page's own validation and on a page being selected.
        /// </summary>
        private bool CanMoveToNextPage { get { return CurrentPage != null && CurrentPage.IsValid(); } }


        void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the anchor of whichever page is current; a page that never set sHelpAnchor
            // passes null.
            Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Tools.ShowHelp(m_currentPage.sHelpAnchor);

        }

        void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// With four pages, Next at index 1 moves to index 2 (the users page); at index 3 it starts
        /// the save and the page stays.
        /// </summary>
        private void MoveToNextPage()
        {
            if (!CanMoveToNextPage)
                return;

            if (this.CurrentPageIndex < this.Pages.Count - 1)
                this.CurrentPage = this.Pages[this.CurrentPageIndex + 1];
            else
                Model.ConfigManager.Instance.SaveAsync();

        }



        private void OnRequestClose()
        {
             // Copies the delegate to a local so an unsubscribe between the null check and the
             // call cannot leave a null delegate to invoke.
             EventHandler handler = this.RequestClose;

             if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Populates the <see cref="Pages"/> collection.
        /// </summary>
        private void CreatePages()
        {

            // The order here is the wizard order: general, Lync policy, users, data source.
            List<ControlsViewModelBase> pages = new List<ControlsViewModelBase>();
            pages.Add(new GeneralConfigViewModel());
            pages.Add(new LyncPolicyViewModel(false));
            pages.Add(new UsersConfigViewModel());
            pages.Add(new DataSourceConfigViewModel());            
            
            m_pages = new ReadOnlyCollection<ControlsViewModelBase>(pages);
        }

        /// <summary>
        /// Returns true if the UI is currently showing the last page.
        /// </summary>
        public bool IsOnLastPage
        {
            get { return this.CurrentPageIndex == this.Pages.Count - 1; }
        }

        /// <summary>
        /// Gets/sets the page currently being displayed.
        /// </summary>
        public ControlsViewModelBase CurrentPage
        {
            get { return m_currentPage; }
            private set
            {
                // Re-setting the same page does nothing, so IsCurrentPage and the headers are not
                // touched.
                if (value == m_currentPage)
                    return;

                if (m_currentPage != null)
                    m_currentPage.IsCurrentPage = false;

                m_currentPage = value;
                // Headers are copied once per switch; later changes to a page's header do not
                // reach the wizard until the page is shown again.
                sHeader = m_currentPage.sHeader;
                sHeaderDescription = m_currentPage.sHeaderDescription;
                if (m_currentPage != null)
                    m_currentPage.IsCurrentPage = true;

                RaisePropertyChanged(() => CurrentPage);
                // IsOnLastPage depends on CurrentPage, so it is announced on every switch.
                RaisePropertyChanged(() => IsOnLastPage);
            }
        }
        #endregion // Pages

        #region MoveNextCommand
        /// <summary>
        /// Returns the command used to advance to the next page.
        /// </summary>
        public ICommand MoveNextCommand
        {
            get
            {
                if (_moveNextCommand == null)
                {
                    // The command's enabled state follows CanMoveToNextPage, so it tracks the
                    // current page's validation.
                    _moveNextCommand = new RelayCommand(() => MoveToNextPage(), () => CanMoveToNextPage);
                }

                return _moveNextCommand;
                
            }
        }
        #endregion // MoveNextCommand

        #region MovePreviousCommand
        /// <summary>
        /// Returns the command used to move to the previous page.
        /// </summary>
        public ICommand MovePreviousCommand
        {
            get
            {
                if (_movePreviousCommand == null)
                {
                    _movePreviousCommand = new RelayCommand(
                        () => this.MoveToPreviousPage(),
                        () => this.CanMoveToPreviousPage);
                }

                return _movePreviousCommand;
            }
        }

        /// <summary>
        /// Previous is enabled only after the first page, and also false when the index is -1.
        /// </summary>
        bool CanMoveToPreviousPage { get { return 0 < this.CurrentPageIndex; } }

        void MoveToPreviousPage()
        {
            if (this.CanMoveToPreviousPage)
                this.CurrentPage = this.Pages[this.CurrentPageIndex - 1];
        }
        #endregion // MovePreviousCommand

        #region CancelCommand
        /// <summary>
        /// Returns the command used to cancel the wizard.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new RelayCommand(() => this.Cancel());

                return _cancelCommand;
            }
        }

        void Cancel()
        {
            this.OnRequestClose();
        }


        /// <summary>
        /// Checks pages in order and stops at the first invalid one; it reads m_pages directly,
        /// which the constructor has already filled.
        /// </summary>
        public bool ArePagesValid()
        {
            bool bValid = true;

            foreach (var page in m_pages)
            {
                if (!page.IsValid())
                {
                    bValid = false;
                    break;
                }
            }
            return bValid;
        }

        #endregion // CancelCommand
    }
}
