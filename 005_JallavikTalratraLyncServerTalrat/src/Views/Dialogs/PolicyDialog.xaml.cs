/*
 * Code-behind for the domain policy window. It positions itself when its handle is created, puts
 * keyboard focus in tBNewName once loaded, and closes with DialogResult from OK or Cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs
{
    /// <summary>
    /// Domain policy dialog
    /// </summary>
    public partial class PolicyDialog : Window
    {
        public PolicyDialog()
        {
            InitializeComponent();

            // Focus is set in Loaded because the text box cannot take keyboard focus before the
            // window's visual tree is ready.
            Loaded += new RoutedEventHandler(PolicyDialog_Loaded);

        }

        private void PolicyDialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            tBNewName.Focus();
        }

        #region DialogForm Events

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            this.SetWindowPosition();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion
    }
}
