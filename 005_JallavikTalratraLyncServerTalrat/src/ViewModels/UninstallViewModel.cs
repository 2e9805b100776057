using System;
using System.Collections.Generic;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Collections.ObjectModel;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Windows.Input;
using System.Xml.Serialization;
using System.IO;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Drawing;
using System.Windows;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// View for the uninstall dialog with its pages
    /// </summary>
    public class UninstallViewModel : ModelBase
    {
        #region Member

        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        private ReadOnlyCollection<ControlsViewModelBase> m_pages;
        private ControlsViewModelBase m_currentPage;

        private RelayCommand _moveNextCommand;
        private RelayCommand _movePreviousCommand;

        private string m_sbtnNextContent;
        private string m_sbtnPrevContent;
        private string m_sHeaderDescription;
        private string m_sHeader;
        private ImageSource m_HeaderImage;

        #endregion

        #region Properties

        /// <summary>
        /// Text on the button
        /// </summary>
        public string sbtnNextContent
        {
            get { return m_sbtnNextContent; }
            set
            {
                m_sbtnNextContent = value;
                RaisePropertyChanged(() => this.sbtnNextContent);
            }
        }

        /// <summary>
        /// Text on the button
        /// </summary>
        public string sbtnPrevContent
        {
            get { return m_sbtnPrevContent; }
            set
            {
                m_sbtnPrevContent = value;
                RaisePropertyChanged(() => this.sbtnPrevContent);
            }
        }

        /// Property to change the changed text in the dialog. set and raise the corresponding event
        public string sHeaderDescription
        {
            get { return m_sHeaderDescription; }
            set
            {
                m_sHeaderDescription = value;
                RaisePropertyChanged(() => this.sHeaderDescription);
            }
        }

        /// Property to change the changed text in the dialog. set and raise the corresponding event
        public string sHeader
        {
            get { return m_sHeader; }
            set
            {
                m_sHeader = value;
                RaisePropertyChanged(() => this.sHeader);
            }
        }

        #endregion

        #region Construction

        public UninstallViewModel()
        {
            // Define Title in window
            this.sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "UninstallTitle");
            this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "UninstallDescription");
            this.sbtnNextContent = ResourceServices.GetResourceText(Application.Current.Resources, "btnNext");
            this.sbtnPrevContent = ResourceServices.GetResourceText(Application.Current.Resources, "btnPrev");

            // The page is set before the pages exist; CurrentPageIndex then finds it nowhere in
            // Pages and returns -1, so the Next and Prev texts are set to the normal button
            // captions.
            CurrentPage = new LyncPolicyViewModel(true);

            // The check is needed because the Pages getter also creates the list on first use.
            if (m_pages == null)
            {
                CreatePages();
            }

            // Start always with the welcome page
            CurrentPage = m_pages[0];

            SetHeaderImage();
        }


        #endregion
        
        #region WPF Propertys

        /// <summary>
        /// Complete status
        /// </summary>
        public bool bSaveInProgress
        {
            get {return ConfigManager.Instance.bUninstallInProgress; }
        }

        
        /// <summary>
        /// A list of all pages. All pages are defined as controls in the xaml
        /// </summary>
        public ReadOnlyCollection<ControlsViewModelBase> Pages
        {
            get
            {
                if (m_pages == null)
                {
                    CreatePages();
                }
                return m_pages;
            }
        }

        /// <summary>
        /// Creates a list of all pages
        /// </summary>
        private void CreatePages()
        {
            var pages = new List<ControlsViewModelBase>();

            // Wizard - Welcome page
            pages.Add(new UninstallWelcomeViewModel());

            // Wizard - Policy & Config
            pages.Add(new LyncPolicyViewModel(false));

            // Wizard - UsersConfig
            pages.Add(new UsersConfigViewModel());

            m_pages = new ReadOnlyCollection<ControlsViewModelBase>(pages);
        }

        /// <summary>
        /// Image on top off the configuration dialog
        /// </summary>
        public System.Windows.Media.ImageSource HeaderImage
        {
            get { return m_HeaderImage; }
            set
            {
                m_HeaderImage = value;
                RaisePropertyChanged(() => this.HeaderImage);
            }
        }

        /// <summary>
        /// Set the header image
        /// </summary>
        private void SetHeaderImage()
        {
            Bitmap img = Jallavik.Shared.Pcoem.OEMGetWizardTopBitmap();
            BitmapImage bmpi = new BitmapImage();
            bmpi.BeginInit();
            System.IO.MemoryStream m = new System.IO.MemoryStream();

            img.Save(m, System.Drawing.Imaging.ImageFormat.Bmp);
            m.Seek(0, System.IO.SeekOrigin.Begin);
            bmpi.StreamSource = m;
            bmpi.EndInit();
            HeaderImage = bmpi;
        }

        /// <summary>
        /// Get the index of the current page.
        /// </summary>
        public int CurrentPageIndex
        {
            get
            {
                if (CurrentPage == null)
                {
                    // Should not happen --> fallback --> masterpage for some dialogs
                    m_Log.Error("Why is the current page null?");
                    return -1;
                }

                // A page that is not in Pages, such as the initial policy page, gives -1.
                return Pages.IndexOf(CurrentPage);
            }
        }

        /// <summary>
        /// Get a value indicating if the current page is the last page.
        /// </summary>
        public bool IsOnLastPage
        {
            get
            {
                // With three pages, index 2 is the last one; an index of -1 never counts as last.
                return (CurrentPageIndex == Pages.Count - 1);
            }
        }

        /// <summary>
        /// NextCommand
        /// </summary>
        public ICommand MoveNextCommand
        {
            get
            {
                if (_moveNextCommand == null)
                {
                    _moveNextCommand = new RelayCommand(
                        () => this.MoveToNextPage(),
                        () => this.CanMoveToNextPage);
                }
                return _moveNextCommand;
            }
        }

        /// <summary>
        /// PrevCommand
        /// </summary>
        public ICommand MovePreviousCommand
        {
            get
            {
                if (_movePreviousCommand == null)
                {
                    _movePreviousCommand = new RelayCommand(
                        () => this.MoveToPreviousPage());
                }
                return _movePreviousCommand;
            }
        }

        /// <summary>
        /// MoveToPreviousPage
        /// </summary>
        private void MoveToPreviousPage()
        {
            // If Page Index = 0 move to next otherwise move back
            if (CurrentPageIndex == 0)
            {
                if (CurrentPageIndex < (Pages.Count - 1))
                {
                    CurrentPage = Pages[this.CurrentPageIndex + 1];
                }
            }
            else
            {
                CurrentPage = Pages[this.CurrentPageIndex - 1];
            }
        }

        /// <summary>
        /// MoveToNextPage
        /// </summary>
        private void MoveToNextPage()
        {
            if (this.CanMoveToNextPage)
            {
                // Next moves forward only between the middle pages; on the welcome page (No) and
                // on the last page it starts SaveAsync instead.
                if (CurrentPageIndex < (Pages.Count - 1) && CurrentPageIndex != 0)
                {
                    CurrentPage = Pages[this.CurrentPageIndex + 1];
                }
                else
                {
                    Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model.ConfigManager.Instance.SaveAsync();
                }
            }
        }

        /// <summary>
        /// CanMoveToNextPage
        /// </summary>
        private bool CanMoveToNextPage
        {
            get
            {
                // Next is allowed only when the current page reports itself valid.
                return (this.CurrentPage != null && this.CurrentPage.IsValid());
            }
        }

         /// <summary>
        /// Gets or sets the CurrentPage property. 
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public ControlsViewModelBase CurrentPage
        {
            get { return m_currentPage; }
            private set
            {
                // Setting the same page again returns early, so no flags or texts are reset.
                if (value == m_currentPage)
                    return;

                if (m_currentPage != null)
                {
                    m_currentPage.IsCurrentPage = false;
                }

                m_currentPage = value;
                // Set right titles for the header section depend on the current page
                this.sHeader = m_currentPage.sHeader;
                this.sHeaderDescription = m_currentPage.sHeaderDescription;

                if (m_currentPage != null)
                {
                    m_currentPage.IsCurrentPage = true;
                    // The welcome page shows No and Yes in place of Next and Prev; every other
                    // index, including -1, shows the normal captions.
                    if (CurrentPageIndex == 0)
                    {
                        this.sbtnNextContent = ResourceServices.GetResourceText(Application.Current.Resources, "No");
                        this.sbtnPrevContent = ResourceServices.GetResourceText(Application.Current.Resources, "Yes");

                    }
                    else
                    {
                        this.sbtnNextContent = ResourceServices.GetResourceText(Application.Current.Resources, "btnNext");
                        this.sbtnPrevContent = ResourceServices.GetResourceText(Application.Current.Resources, "btnPrev");
                    }

                }

                this.RaisePropertyChanged(() => this.CurrentPage);
                // IsOnLastPage depends on the current page, so it is notified together with it.
                this.RaisePropertyChanged(() => this.IsOnLastPage);
            }
        }

        #endregion
    }
}
