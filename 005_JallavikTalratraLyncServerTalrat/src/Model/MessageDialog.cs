/*
 * Holds the state of an in-app message dialog for binding: header, message text, a type that picks
 * the icon, visibility, and optional OK and NO callbacks. Setting the header, message or
 * visibility raises change notifications through ModelBase.
 */
using System;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
    using System.Windows;

    public class MessageDialog: ModelBase, IEquatable<MessageDialog>
    {
        /// <summary>
        /// Collapsed by default, but the constructor sets it to Visible, so a newly built dialog
        /// starts out shown.
        /// </summary>
        private Visibility m_DialogVisibility = Visibility.Collapsed;
       
        private String m_sHeader;

        /// <summary>
        /// Parameterless callback type for the OK and NO actions. Either callback may be left null.
        /// </summary>
        public delegate void FunctionOnExit();
        public FunctionOnExit OKFunction;
        public FunctionOnExit NOFunction;

        private string m_sMessage;


        public String sHeader
        {
            get
            {
                return this.m_sHeader;  
            }
            set
            {
                m_sHeader = value;
                this.RaisePropertyChanged(() => this.sHeader);
            }
        }
        public String sMessage
        {
            get
            {
                return this.m_sMessage;
            }
            set
            {
                m_sMessage = value;
                this.RaisePropertyChanged(() => this.sMessage);
            }
        }

        public Visibility DialogVisibility { 
            get { 
                return this.m_DialogVisibility; 
            }
            set
            {
                this.m_DialogVisibility = value;
                RaisePropertyChanged(()=>this.DialogVisibility);
            }
        }

        /// <summary>
        /// A plain field, so changing it after construction raises no notification, and DialogIcon
        /// is not refreshed.
        /// </summary>
        public E_DIALOG_TYPE eDialogType = E_DIALOG_TYPE.Info;

        public MessageDialog(String sHeaderText, String sMessageText, E_DIALOG_TYPE eDialogTypeIN, FunctionOnExit funcOK = null, FunctionOnExit funcCancel = null)
        {
            this.sHeader = sHeaderText;
            this.sMessage = sMessageText;
            this.eDialogType = eDialogTypeIN;
            this.OKFunction = funcOK;
            this.NOFunction = funcCancel;
            this.DialogVisibility = System.Windows.Visibility.Visible;

        }
        
        /// <summary>
        /// Info gives Info.png, Question and YesNoCancel both give QuestionMarkBlue.png, and Warn
        /// gives Warning.png. Any other type gives null, so no icon is shown.
        /// </summary>
        public System.Windows.Media.ImageSource DialogIcon
        {
            get
            {
                System.Windows.Media.ImageSource retVal = null;
                switch (eDialogType)
                {
                    case E_DIALOG_TYPE.Info:
                        retVal = doGetImageSourceFromResource("Info.png");
                        break;
                    case E_DIALOG_TYPE.Question:
                        retVal = doGetImageSourceFromResource("QuestionMarkBlue.png");
                            break;
                    case E_DIALOG_TYPE.YesNoCancel:
                        retVal = doGetImageSourceFromResource("QuestionMarkBlue.png");
                        break;
                    case E_DIALOG_TYPE.Warn:
                        retVal = doGetImageSourceFromResource("Warning.png");
                        break;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Builds a WPF pack URI to the named file in the Resources folder of the
        /// SearchInterceptorAdmin assembly, then converts it with ImageSourceConverter. The "as"
        /// cast gives null if the result is not an ImageSource.
        /// </summary>
        internal static System.Windows.Media.ImageSource doGetImageSourceFromResource(String psResourceName)
        {
            
            var tempUri = "pack://application:,,,/SearchInterceptorAdmin;component/Resources/" + psResourceName;
            return new System.Windows.Media.ImageSourceConverter().ConvertFromString(tempUri) as System.Windows.Media.ImageSource;
        }

        /// <summary>
        /// Two dialogs are equal when their type and header match. Message text and callbacks are
        /// ignored.
        /// </summary>
        public bool Equals(MessageDialog other)
        {
            if (other.eDialogType != this.eDialogType)
            { 
                return false;
            }
            if(other.m_sHeader != this.m_sHeader)
            {
                return false;
            }
            return true;
        }
    }
}
