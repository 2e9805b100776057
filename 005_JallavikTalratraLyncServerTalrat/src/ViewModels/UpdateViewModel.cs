using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Initial view for the update dialog
    /// </summary>
    public class UpdateViewModel : StatusViewModel
    {
        #region Members

        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        #endregion

        #region Construction

        /// <summary>
        /// Call Base construction which will set all defined window and registers all properties to the view
        /// </summary>
        public UpdateViewModel()
        {
            // These header texts replace the save texts that the StatusViewModel constructor set.
            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "UpdateTitle");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "UpdateDescription");

            // Load the first Page which only shows text.
            CurrentPage = new StatusViewModel();
        }

        #endregion
        
        #region WPF Propertys

        /// <summary>
        /// This hides the wizard-only rule of the base class, so the update header is always shown.
        /// </summary>
        public bool HeaderVisibility
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
