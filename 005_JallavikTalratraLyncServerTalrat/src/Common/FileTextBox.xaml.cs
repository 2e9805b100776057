/*
 * Edits a file name bound to a FileModel. Typed characters that are invalid in file names are
 * rejected with a popup, and Return, Escape or Tab ends the edit. Unlike DirectoryTextBox there is
 * no duplicate-name check and no focus-loss handler. EndEdit's only effects are restoring a blank
 * name and clearing bIsFresh on a selected file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Linq;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Interaktionslogik für FileTextBox.xaml
    /// </summary>
    public partial class FileTextBox : UserControl
    {
        /// <summary>
        /// Ensures the original name is captured and selected only on the first qualifying text
        /// change.
        /// </summary>
        bool _bTextHasChanged = false;
        /// <summary>
        /// Set by the commit keys. While it is set, TB_PreviewTextInput leaves the popup as it is.
        /// </summary>
        bool _bEnterIsPressed = false;
        /// <summary>   
        /// The logger.
        /// </summary>
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until TB_TextChanged captures it. EndEdit restores it when the box is blank.
        /// </summary>
        private string _sOriginalFileName;
        public FileTextBox()
        {
            InitializeComponent();
            TB.TextChanged += new System.Windows.Controls.TextChangedEventHandler(TB_TextChanged);
            TB.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(TB_PreviewTextInput);
            TB.KeyDown += new System.Windows.Input.KeyEventHandler(TB_KeyDown);
        }

        void TB_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The return value of EndEdit is ignored here because no event can be cancelled from a
            // KeyDown commit.
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Tab)
            {
                _bEnterIsPressed = true;
                EndEdit();
            }
            else
                _bEnterIsPressed = false;
        }

        /// <summary>
        /// Always returns false, since there is no condition that blocks the edit.
        /// </summary>
        private bool EndEdit()
        {
            bool bHandled = false;

            if (TB.Text.Trim() == String.Empty)
            {
                TB.Text = _sOriginalFileName;
            }

            if (DataContext.GetType() == typeof(FileModel))
            {
                FileModel oFile = (FileModel) DataContext;
                if (!oFile.bIsSelected)
                    return bHandled;
                // Clearing bIsFresh marks the new name as committed.
                oFile.bIsFresh = false;
            }
            return bHandled;
        }

        void TB_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            string sText = e.Text;
            // Removing every invalid file-name character and comparing the result detects a
            // rejected character. For example, ":" becomes "", which differs, so Handled drops it.
            if (Path.GetInvalidFileNameChars().Aggregate(sText, (current, c) => current.Replace(c.ToString(), String.Empty)) != sText && !_bEnterIsPressed)
            {
                string sPop = ResourceServices.GetResourceText(Application.Current.Resources, "FileCharsNotAllow");
                string sChars = ((char)92) + " " + ((char)47) + " : ? " + ((char)34) + "< > |";
                sPop = string.Format(sPop, sChars);
                pup.IsOpen = true;
                PopupText.Text = sPop;
                m_Log.Trace("show Popup FolderCharsNotAllow");
                e.Handled = true;
                ((FileModel)DataContext).FolderBrowserVM.bCanApply = true;
            }
            else if (!_bEnterIsPressed)
            {
                pup.IsOpen = false;
                m_Log.Trace("hide Popup");
                ((FileModel)DataContext).FolderBrowserVM.bCanApply = true;
            }

        }


        void TB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // This is an exact FileModel type check. The guard makes the capture run once per
            // control, and only for a fresh, selected file.
            if (DataContext != null && DataContext.GetType() == typeof(FileModel) && ((FileModel)DataContext).bIsFresh && ((FileModel)DataContext).bIsSelected && !_bTextHasChanged)
            {
                _bTextHasChanged = true;
                _sOriginalFileName = TB.Text;
                TB.SelectAll();
                TB.Focus();
                ((FileModel)DataContext).FolderBrowserVM.bCanApply = true;
            }
        }
    }
}
