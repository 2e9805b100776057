using System.Windows;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Extensions
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Centres a dialog on the main window, which becomes its owner; without one, on the screen.
        /// Called from OnSourceInitialized, before the dialog is placed.
        /// </summary>
        public static void SetWindowPosition(this Window window)
        {
            Window owner = window.Owner ?? Application.Current?.MainWindow;
            if (owner == null || owner == window || !owner.IsVisible)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
