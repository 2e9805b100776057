/*
 * Code-behind for the uninstall welcome view. The constructor just builds the XAML-defined layout,
 * with no logic or event handlers of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
    /// <summary>
    /// Interaction logic for UninstallWelcomeView.xaml
    /// </summary>
    public partial class UninstallWelcomeView : UserControl
    {
        public UninstallWelcomeView()
        {
            InitializeComponent();
        }
    }
}
