/*
 * Code-behind for the status view that moves keyboard focus to btn_OK each time the button becomes
 * enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
    /// <summary>
    /// Interaction logic for StatusView.xaml
    /// </summary>
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            InitializeComponent();
            btn_OK.IsEnabledChanged += new DependencyPropertyChangedEventHandler(btn_OK_IsEnabledChanged);
        }

        private void btn_OK_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsEnabled is a bool property, so the cast holds. A change to disabled leaves focus
            // where it is.
            if ((bool)e.NewValue)
            {
                btn_OK.Focus();
            }
        }
    }
}
