/*
 * Code-behind that links the policy DataGrid to LyncPolicyViewModel. Selection changes go to
 * SelectOrDeselect as added and removed lists, and loading calls it with two nulls. A right-button
 * press selects the row under the cursor, and the release then opens the "cmButton" context menu,
 * so the menu acts on that row. A double-click shows the selected policy's properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views
{
    /// <summary>
    /// Interaction logic for LyncPolicyView.xaml
    /// </summary>
    public partial class LyncPolicyView
    {
        public LyncPolicyView()
        {
            InitializeComponent();

            // Handlers are attached after InitializeComponent because PolicyGrid exists only from
            // then on.
            PolicyGrid.SelectionChanged += PolicyGrid_SelectionChanged;
            Loaded += LyncPolicyView_Loaded;
            PolicyGrid.PreviewMouseRightButtonUp += PolicyGrid_PreviewMouseRightButtonUp;
            PolicyGrid.PreviewMouseRightButtonDown += PolicyGrid_PreviewMouseRightButtonDown;
            PolicyGrid.PreviewMouseDoubleClick += PolicyGrid_PreviewMouseDoubleClick;

        }

        /// <summary>
        /// The preview event fires before the grid handles the click; with nothing selected there
        /// is no policy to show.
        /// </summary>
        void PolicyGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (PolicyGrid.SelectedItem == null)
            {
                return;
            }

            var viewmodel = (LyncPolicyViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.ShowPolicyProperties();
            }
        }

        /// <summary>
        /// Runs on button down so the row is selected before the release opens the menu. A click on
        /// a header or on empty space finds no row and leaves the selection as it was.
        /// </summary>
        void PolicyGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            
           
            var point = e.GetPosition(dataGrid);
            DataGridRow row = null;
            // Hits come top-most first; the callback climbs from each visual to its enclosing
            // DataGridRow and stops at the first one found.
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
        /// Opens the menu on every right-button release over the grid, whether or not a row was
        /// hit.
        /// </summary>
        void PolicyGrid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var cm         = FindResource("cmButton") as ContextMenu;
            cm.PlacementTarget = (sender as DataGrid);
            cm.IsOpen = true;
        }

        private void PolicyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewmodel = (LyncPolicyViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.SelectOrDeselect(e.AddedItems, e.RemovedItems);
            }
        }

        private void LyncPolicyView_Loaded(object sender, RoutedEventArgs e)
        {
            // On load both lists are passed as null, so SelectOrDeselect must accept null
            // arguments.
            var viewmodel = (LyncPolicyViewModel)this.DataContext;
            if (viewmodel != null)
            {
                viewmodel.SelectOrDeselect(null, null);
            }

        }

        /// <summary>
        /// Returns the nearest ancestor of type T, never the child itself, or null at the tree
        /// root. For example, a TextBlock hit inside a cell climbs through the DataGridCell to its
        /// DataGridRow.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child)
            where T : DependencyObject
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
