/*
 * Code-behind for a folder picker window. It positions itself when its window handle is created
 * and pulls the tree into focus on the first selection change. It closes with DialogResult set by
 * OK or Cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions;
using System.Windows.Forms;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs
{
    /// <summary>
    /// Folder browser dialog
    /// </summary>
    public partial class FolderBrowserDialog : Window
    {
        /// <summary>
        /// Stays false until the first selection change has been handled, so later changes skip the
        /// focus and scroll step.
        /// </summary>
        bool _bIsInFront;

        /// <summary>
        /// Constructor
        /// </summary>
        public FolderBrowserDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Acts only when the sender is a TreeViewItem, and only once per window. It focuses the
        /// tree, scrolls the item into view and marks the event handled so it does not bubble
        /// further.
        /// </summary>
        private void TreeViewSelectedItemChanged(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = sender as TreeViewItem;
            if (item != null && _bIsInFront == false)
            {
                DirectoryTreeView.Focus();
                item.BringIntoView();
                _bIsInFront = true;
                e.Handled = true;
            }
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            this.SetWindowPosition();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
