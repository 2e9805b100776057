/*
 * Code-behind for the main view: the constructor only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using NLog;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView : UserControl
	{
        /// <summary>
        /// Static logger that all instances of the class share.
        /// </summary>
        private static Logger m_Log = LogManager.GetCurrentClassLogger();
		public MainView()
		{
            InitializeComponent();
		}


		
	}
}
