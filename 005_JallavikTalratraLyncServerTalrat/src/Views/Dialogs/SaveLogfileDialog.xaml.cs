/*
 * Code-behind for the save-logfile window. Its only handler is OK, which sets DialogResult to true
 * and so closes a window shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs
{
    /// <summary>
    /// SaveLogfile dialog
    /// </summary>
    public partial class SaveLogfileDialog : Window
    {
        public SaveLogfileDialog()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

    }
}
