/*
 * Code-behind for the uninstall view. It only builds the layout declared in XAML, so all content
 * and behaviour come from the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
    /// <summary>
    /// Interaction logic for UninstallView.xaml
    /// </summary>
    public partial class UninstallView : UserControl
    {
        public UninstallView()
        {
            InitializeComponent();
        }
    }
}
