/*
 * Code-behind for the general view, which only traces its construction and loads its XAML.
 */
using NLog;
using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for GeneralView.xaml
	/// </summary>
	public partial class GeneralView
	{
		/// <summary>
		/// Static, so every instance shares one logger.
		/// </summary>
		private static Logger m_Log = LogManager.GetCurrentClassLogger();

		public GeneralView()
		{
            m_Log.Trace("GeneralView");
            InitializeComponent();
		}

	}
}
