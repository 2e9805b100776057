/*
 * Code-behind for the log settings view: a double-click on the directory text box opens the
 * configured log folder in the shell.
 */
using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
using System.IO;
using System.Windows.Input;
using System.Diagnostics;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for LogConfigView.xaml
	/// </summary>
	public partial class LogConfigView : UserControl
    {
        public LogConfigView()
        {
            InitializeComponent();
        }

        private void tbDirectory_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The DataContext must be a LogConfigViewModel; the cast throws for any other type.
            LogConfigViewModel  viewmodel   = (LogConfigViewModel)this.DataContext;
            string              sDirectory  = viewmodel.sLogDirectory;
            // Directory.Exists is false for null, empty or missing paths, so nothing happens then.
            if (Directory.Exists(sDirectory))
            {
                Process.Start(sDirectory);
            }
        }
    }
}
