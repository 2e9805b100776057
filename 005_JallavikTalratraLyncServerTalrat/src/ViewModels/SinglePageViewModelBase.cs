using System;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Linq.Expressions;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Base for a single dialog
    ///  - Data will be hold in the config class
    ///  
    /// </summary>
    public class SinglePageViewModelBase : ModelBase
    {
        #region Member 

        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Subclasses set this anchor, and Help opens it; while it is unset, help opens without an
        /// anchor.
        /// </summary>
        public string sHelpAnchor;
        private ModelBase m_CurrentPage; 
        private string m_sHeaderDescription;
        private string m_sHeader;
        private ImageSource m_HeaderImage;
        /// <summary>
        /// The field initializer runs before the constructor body, so Config is already set when
        /// SetHeaderImage and the derived constructors run.
        /// </summary>
        public ConfigManager Config = ConfigManager.Instance;
        
        #endregion
        
        #region Construction

        public SinglePageViewModelBase()
        {
            SetHeaderImage();

            CommandBinding b = new CommandBinding(ApplicationCommands.Help, HelpExecuted, HelpCanExecute);
            CommandBindings.Add(b);
        }

        #endregion
        
        #region WPF Propertys

       
        /// <summary>
        /// Header is only shown in wizard mode
        /// </summary>
        public bool HeaderVisibility
        {
            get
            {
                // Only the wizard start type shows the header; subclasses that must always show it
                // hide this property.
                if (Config.eStartType == E_STARTTYPE.Wizard )
                    return true;
                else
                    return false;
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

        /// Property to change the changed image in the dialog. set and raise the corresponding event
        public ImageSource HeaderImage
        {
            get { return m_HeaderImage; }
            set
            {
                m_HeaderImage = value;
                RaisePropertyChanged(() => this.HeaderImage);
            }
        }

        #endregion

        #region Private Functions
         
        /// <summary>
        /// Read the wizard header image and sets it in the WPF property
        /// </summary>
        private void SetHeaderImage()
        {
            // Invoke runs synchronously, so HeaderImage is set before the constructor returns,
            // even when it is built on another thread.
            Application.Current.Dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                System.Drawing.Bitmap img = Jallavik.Shared.Pcoem.OEMGetWizardTopBitmap();
                BitmapImage bmpi = new BitmapImage();
                bmpi.BeginInit();
                System.IO.MemoryStream m = new System.IO.MemoryStream();

                img.Save(m, System.Drawing.Imaging.ImageFormat.Bmp);
                m.Seek(0, System.IO.SeekOrigin.Begin);
                bmpi.StreamSource = m;
                bmpi.EndInit();
                HeaderImage = bmpi;
            }));
            
        }
        
        /// <summary>
        /// Dialogs can have more than one control so the window is handled as a container.
        /// When set will raise the corresponding event
        /// </summary>
        public ModelBase CurrentPage
        {
            get { return m_CurrentPage; }
            set 
            { 
                m_CurrentPage = value;
                RaisePropertyChanged(() => this.CurrentPage);
            }
        }

        #endregion
        
          #region Commands

        /// <summary>
        /// Open help window
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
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
