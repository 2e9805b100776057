/*
 * Code-behind for the about view, where hyperlink clicks launch their target through the shell.
 * The license link is treated as a path relative to the application's base directory. Other links
 * start their URI as given.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for AboutView.xaml
	/// </summary>
	public partial class AboutView : UserControl
	{
		public AboutView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// NavigateUri's text is appended to the base directory string, so the license link must
		/// hold a relative file name.
		/// </summary>
		private void HandleLicenseClick(object sender, RoutedEventArgs e)
		{
			Hyperlink link = (Hyperlink)sender;
            ProcessStartInfo psi = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + link.NavigateUri);
            Process.Start(psi);
            // Marks the Click as handled so it does not keep routing up the tree.
            e.Handled = true;
		}
        private void HandleLinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            Process.Start(new ProcessStartInfo(link.NavigateUri.ToString()));
            e.Handled = true;
        }
		
	}
}
