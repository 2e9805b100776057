using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for DataSourceView.xaml
	/// </summary>
	public partial class DataSourceView
	{
		public DataSourceView()
		{
			InitializeComponent();
			// This must follow InitializeComponent, because tbInfo is created there. The text
			// comes from the application resources under "DataSourceInfo".
			tbInfo.Text = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "DataSourceInfo");
			// PasswordBox.Password cannot be bound, so it is copied from and to the view model here.
			DataContextChanged += (s, e) => { var vm = DataContext as DataSourceConfigViewModel; if (vm != null) PBPassword.Password = vm.sDataSourcePass ?? ""; };
			PBPassword.PasswordChanged += (s, e) => { var vm = DataContext as DataSourceConfigViewModel; if (vm != null && (vm.sDataSourcePass ?? "") != PBPassword.Password) vm.sDataSourcePass = PBPassword.Password; };
		}
	}
}
