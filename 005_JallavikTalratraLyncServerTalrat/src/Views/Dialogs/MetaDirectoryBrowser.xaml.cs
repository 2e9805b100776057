/*
 * Code-behind for the meta server selection window. It shows a localized info line and positions
 * itself when its handle is created. It closes as accepted on OK or on a double click in the
 * server grid, and as rejected on Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs
{
    /// <summary>
    /// Meta server dialog
    /// </summary>
    public partial class MetaDirectoryBrowser : Window
    {
        public MetaDirectoryBrowser()
        {
            InitializeComponent();
            // Hooked on the preview (tunnelling) event, so a double click anywhere inside the grid
            // reaches this handler before the grid's child controls and accepts the dialog.
            MetaServerGrid.PreviewMouseDoubleClick += new MouseButtonEventHandler(MetaServerGrid_PreviewMouseDoubleClick);
            tbInfo.Text = ResourceServices.GetResourceText(Application.Current.Resources, "infoMetaServerBroser");
        }

        void MetaServerGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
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
