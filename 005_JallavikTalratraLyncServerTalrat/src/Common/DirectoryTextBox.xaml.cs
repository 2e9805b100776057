/*
 * A folder-name editor that filters typed characters and commits the edit against the bound
 * FolderModel. Typed text goes through TB_PreviewTextInput, which rejects characters invalid in
 * file names and reports them in a popup. Return, Escape, Tab and loss of keyboard focus all call
 * EndEdit. EndEdit restores the earlier name if the box is blank, and it blocks the commit when an
 * unselected entry of ParentsFolders already has the typed name. The handlers share
 * _bFolderNameExists and keep bCanApply on the folder browser view model in step with it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.IO;
using System.Linq;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Interaktionslogik für DirectoryTextBox.xaml
    /// </summary>
    public partial class DirectoryTextBox : UserControl
    {
        string _sNewFolder;
        /// <summary>
        /// Stays null until TB_TextChanged captures the first text of a fresh, selected folder.
        /// EndEdit puts it back when the box is left blank.
        /// </summary>
        string _sOriginalFolderName = null;
        /// <summary>
        /// A one-shot guard: the capture, select-all and focus in TB_TextChanged happen only once
        /// per control instance.
        /// </summary>
        bool _bTextHasChanged = false;
        /// <summary>
        /// Set by Return, Escape or Tab and cleared by any other key. While it is set,
        /// TB_PreviewTextInput neither shows nor hides the popup, so it leaves alone the popup
        /// state that EndEdit set.
        /// </summary>
        bool _bEnterIsPressed = false;
        /// <summary>   
        /// The logger.
        /// </summary>
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        private bool _bFolderNameExists = false;
        public DirectoryTextBox()
        {
            InitializeComponent();
            _sNewFolder = ResourceServices.GetResourceText(Application.Current.Resources, "NewFolder");
            // The preview focus event is used so that setting Handled can keep focus in the box
            // while a duplicate name is shown.
            TB.PreviewLostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(TB_PreviewLostKeyboardFocus);
            TB.TextChanged += new System.Windows.Controls.TextChangedEventHandler(TB_TextChanged);
            TB.PreviewTextInput += new TextCompositionEventHandler(TB_PreviewTextInput);
            TB.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(TB_PreviewMouseLeftButtonDown);
            TB.KeyDown += new System.Windows.Input.KeyEventHandler(TB_KeyDown);
        }

        void TB_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Escape || e.Key == Key.Tab)
            {
                _bEnterIsPressed = true;
                EndEdit();
            }
            else
                _bEnterIsPressed = false;
        }

        void TB_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            e.Handled = EndEdit();
        }

        /// <summary>
        /// Returns true only when a duplicate is found. Example: a selected folder is renamed
        /// "Docs" and an unselected entry in ParentsFolders is named "Docs", so the FolderExists
        /// popup opens, Apply is disabled and true is returned. Otherwise a selected folder is
        /// committed by clearing bIsFresh and enabling Apply.
        /// </summary>
        private bool EndEdit()
        {
            bool bHandled = false;

            if (TB.Text.Trim() == String.Empty)
            {
                TB.Text = _sOriginalFolderName;
            }

            // This is an exact type match, so a subclass of FolderModel skips all the commit
            // logic.
            if (DataContext.GetType() == typeof(FolderModel))
            {
                FolderModel oFolder = (FolderModel) DataContext;
                // An unselected folder is neither checked nor committed.
                if (!oFolder.bIsSelected)
                    return bHandled;
                foreach (var oParentInFolder in oFolder.ParentsFolders)
                {
                    // String == is ordinal and case-sensitive, so "docs" does not collide with
                    // "Docs". Entries that are not FolderModel yield null and do not match a typed
                    // name.
                    if ((oParentInFolder as FolderModel)?.sFolderName == TB.Text && !oParentInFolder.bIsSelected)
                    {
                        bHandled = true;
                        PopupText.Text = ResourceServices.GetResourceText(Application.Current.Resources, "FolderExists");
                        pup.IsOpen = true;
                        // StaysOpen keeps the warning visible when the user clicks elsewhere.
                        pup.StaysOpen = true;
                        m_Log.Trace("Show Pupup: FolderExists");
                        _bFolderNameExists = true;
                        ((FolderModel)DataContext).FolderBrowserVM.bCanApply = false;
                        return bHandled;
                    }
                }
                ((FolderModel)DataContext).bIsFresh = false;
                if (!_bFolderNameExists)
                {
                    // Only the concrete FolderBrowserViewModel has bIsCreateDirNotInProgress.
                    // TB_TextChanged sets it false when the edit starts, and this sets it true
                    // again on commit.
                    if (((FolderModel)DataContext).FolderBrowserVM.GetType() == typeof(ViewModels.FolderBrowserViewModel))
                        ((ViewModels.FolderBrowserViewModel)((FolderModel)DataContext).FolderBrowserVM).bIsCreateDirNotInProgress = true;

                    ((FolderModel)DataContext).FolderBrowserVM.bCanApply = true;
                    pup.IsOpen = false;
                }
                m_Log.Trace("_bFolderNameExists:" + _bFolderNameExists.ToString());
            }
            return bHandled;
        }

        void TB_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string sText = e.Text;
            // Aggregate removes every invalid file-name character from the input, so any
            // difference means one was typed. For example, "?" becomes "", which differs, so the
            // character is rejected and Handled keeps it out of the box.
            if (Path.GetInvalidFileNameChars().Aggregate(sText, (current, c) => current.Replace(c.ToString(), String.Empty)) != sText && !_bEnterIsPressed)
            {
                string sPop = ResourceServices.GetResourceText(Application.Current.Resources, "FolderCharsNotAllow");
                string sChars = ((char) 92) + " " + ((char) 47) + " : ? " + ((char) 34) + "< > |";
                // The character list fills the placeholder in the localized message.
                sPop = string.Format(sPop, sChars);
                pup.IsOpen = true;
                PopupText.Text = sPop;
                m_Log.Trace("show Popup FolderCharsNotAllow");
                e.Handled = true;
                _bFolderNameExists = false;
                ((FolderModel)DataContext).FolderBrowserVM.bCanApply = true;
            }
            else if (!_bEnterIsPressed)
            {
                _bFolderNameExists = false;
                pup.IsOpen = false;
                m_Log.Trace("hide Popup");
                ((FolderModel)DataContext).FolderBrowserVM.bCanApply = true;
            }

        }

        void TB_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking a folder that is still fresh empties the box, so the user types a new name
            // instead of editing the existing text.
            if (DataContext.GetType() == typeof(FolderModel) && ((FolderModel)DataContext).bIsFresh)
            {
                TB.Text = String.Empty;
                _bFolderNameExists = false;
            }
        }

        void TB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any edit, also by Backspace or Delete, may have cleared a duplicate name.
            _bFolderNameExists = false;
            // The first text change of a fresh, selected folder records the starting name, selects
            // it for overtyping and marks directory creation as in progress.
            if (DataContext != null && DataContext.GetType() == typeof(FolderModel) && ((FolderModel)DataContext).bIsFresh && ((FolderModel)DataContext).bIsSelected && !_bTextHasChanged)
            {
                _bTextHasChanged = true;
                _sOriginalFolderName = TB.Text;
                TB.SelectAll();
                TB.Focus();
                if (((FolderModel)DataContext).FolderBrowserVM.GetType() == typeof(ViewModels.FolderBrowserViewModel))
                    ((ViewModels.FolderBrowserViewModel)((FolderModel)DataContext).FolderBrowserVM).bIsCreateDirNotInProgress = false;
                ((FolderModel)DataContext).FolderBrowserVM.bCanApply = true;
            }
        }
    }
}
