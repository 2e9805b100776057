/*
 * Code-behind that links the user DataGrid to UsersConfigViewModel, with the same selection,
 * right-click and double-click handling as the policy view. It adds one step: focusing the filter
 * box clears the grid selection. Selection changes go to SelectOrDeselect as added and removed
 * lists, and on load that method is called with two nulls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NLog;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
	/// <summary>
	/// Interaction logic for LyncUsersView.xaml
	/// </summary>
	public partial class LyncUsersView
	{
        /// <summary>
        /// Static, so every instance shares one logger.
        /// </summary>
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

		public LyncUsersView()
		{
            m_Log.Trace("UsersView");
            InitializeComponent();

            // Attached after InitializeComponent, once UserGrid and tbFilter exist.
            UserGrid.SelectionChanged += UserGrid_SelectionChanged;
            tbFilter.GotFocus += tbFilter_GotFocus;
            this.Loaded += LyncUsersView_Loaded;
            UserGrid.PreviewMouseRightButtonUp += UserGrid_PreviewMouseRightButtonUp;
            UserGrid.PreviewMouseRightButtonDown += UserGrid_PreviewMouseRightButtonDown;
            UserGrid.PreviewMouseDoubleClick += UserGrid_PreviewMouseDoubleClick;
		}

        /// <summary>
        /// With no selected item a double-click does nothing, since there is no user to show.
        /// </summary>
        void UserGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (UserGrid.SelectedItem == null)
            {
                return;
            }

            var viewmodel = (UsersConfigViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.ShowUserProperties();
            }
        }

        /// <summary>
        /// Button down selects the row under the cursor before the release opens the context menu.
        /// </summary>
        void UserGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dataGrid    = sender as DataGrid;
            var point       = e.GetPosition(dataGrid);
            DataGridRow row = null;
            // Hits come top-most first; the walk stops at the first enclosing DataGridRow.
            VisualTreeHelper.HitTest(dataGrid,
                                     null,
                                     new HitTestResultCallback(result =>
                                     {
                                         row = FindVisualParent<DataGridRow>(result.VisualHit);
                                         if (row != null)
                                         {
                                             return HitTestResultBehavior.Stop;
                                         }
                                         return HitTestResultBehavior.Continue;
                                     }),
                                     new PointHitTestParameters(point));
            if (row != null)
            {
                // Setting IsSelected goes through the grid's selection, so SelectionChanged
                // reaches the view model.
                row.IsSelected = true;
            }
        }

        /// <summary>
        /// Opens "cmButton" at the grid on every right-button release, whether or not a row was
        /// hit.
        /// </summary>
        void UserGrid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var cm         = FindResource("cmButton") as ContextMenu;
            cm.PlacementTarget = (sender as DataGrid);
            cm.IsOpen = true;
        }

        /// <summary>
        /// SelectOrDeselect must accept null for both lists here.
        /// </summary>
        private void LyncUsersView_Loaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = (UsersConfigViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.SelectOrDeselect(null, null);
            }

        }

        private void UserGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewmodel = (UsersConfigViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.SelectOrDeselect(e.AddedItems, e.RemovedItems);
            }
        }

        private void tbFilter_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged with the cleared items as removed, so
            // the view model deselects them too.
            UserGrid.SelectedItems.Clear();
        }

        /// <summary>
        /// Climbs parent by parent, skipping the child itself, and returns null when the root is
        /// reached without a match.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            var parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            return FindVisualParent<T>(parentObject);
        }
	}
}
