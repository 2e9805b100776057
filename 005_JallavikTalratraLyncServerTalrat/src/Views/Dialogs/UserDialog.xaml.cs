/*
 * A modal window whose code-behind only positions itself and reports the choice. OK sets
 * DialogResult to true and Cancel sets it to false, which closes the window and becomes
 * ShowDialog's return value.
 */
using System;
using System.Windows;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs
{
    /// <summary>
    /// Client policy dialog for the selected users; its DataContext is a UsersPropertiesViewModel.
    /// </summary>
    public partial class UserDialog : Window
    {
        public UserDialog()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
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
    }
}
