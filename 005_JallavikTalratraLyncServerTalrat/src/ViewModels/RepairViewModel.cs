/*
 * Shows the status page for a repair run: it swaps in the repair title and description and always
 * shows the header.
 */
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    class RepairViewModel : StatusViewModel
    {
        #region Members

        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        #endregion

         #region Construction

        public RepairViewModel()
        {
            // The StatusViewModel constructor has already set the save texts; these assignments
            // replace them.
            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "RepairTitle");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "RepairDescription");
        }

        #endregion

        #region WPF Propertys

        public bool HeaderVisibility
        {
            get
            {
                // True regardless of start type, unlike the base property, which shows the header
                // only in wizard mode.
                return true;
            }
        }

        #endregion
    }
}
