/*
 * Supplies the uninstall welcome page with its title, description and question. Each is looked up
 * in the application resources by key on every access rather than cached. The page reports itself
 * as valid and does nothing when the dialog ends.
 */
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class UninstallWelcomeViewModel : ControlsViewModelBase
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Welcomeline Uninstallation title
        /// </summary>
        public string sUninstallWelcomeTitle
        {
            get { return ResourceServices.GetResourceText(App.Current.Resources, "UninstallWelcomeDescriptionTitle"); }
        }

        /// <summary>
        /// Welcomeline Uninstallation description
        /// </summary>
        public string sUninstallWelcomeDescription
        {
            get { return ResourceServices.GetResourceText(App.Current.Resources, "UninstallWelcomeDescriptionDesc"); }
        }

        /// <summary>
        /// Welcomeline Uninstallation question
        /// </summary>
        public string sUninstallWelcomeQuestion
        {
            get { return ResourceServices.GetResourceText(App.Current.Resources, "UninstallWelcomeQuestion"); }
        }

        #region Overrides

        /// <summary>
        /// There is no input here, so the page is valid at once and EndDialog has no state to save
        /// or undo.
        /// </summary>
        internal override bool IsValid()
        {
            return true;
        }

        public override void EndDialog(bool bIsCancel)
        {
        }

        #endregion
    }
}
