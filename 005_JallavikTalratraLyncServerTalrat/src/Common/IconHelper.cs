/*
 * Gets shell icons for files and folders through SHGetFileInfo and wraps them as WPF image
 * sources. GetFileIcon and GetFolderIcon build SHGFI flags from the requested size and variant.
 * They query the shell with UseFileAttributes, so the icon comes from the name and the passed
 * attribute, clone the result and destroy the shell's handle. The Source methods turn that clone
 * into a BitmapSource and dispose it.
 */
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Interop;
using System.Windows;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public class  IconHelper
    {
        public enum IconSize { Large = 0, Small = 1 }
        public enum FolderType { Open = 0, Closed = 1}
        public static ImageSource GetFileIconSource(string sPath, IconHelper.IconSize size)
        {
            using (Icon icon = GetFileIcon(sPath, size, false))
            {
                // The using block disposes the cloned Icon once the BitmapSource has been built
                // from its handle.
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
        }
        public static Icon GetFileIcon(string name, IconHelper.IconSize size, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // Adding flags works like OR because each SHGFI flag is a separate bit and is added at
            // most once.
            uint flags = (uint)(Shell32.SHGFI.Icon | Shell32.SHGFI.UseFileAttributes);
            if (true == linkOverlay) flags += (uint)Shell32.SHGFI.LinkOverlay;

            /* Check the size specified for return. */
            if (IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;

            // With UseFileAttributes and the Normal attribute, the icon is chosen by the name's
            // extension, and the file need not exist.
            Shell32.SHGetFileInfo(name, (uint)Shell32.FileAttribute.Normal, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            // Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            User32.DestroyIcon(shfi.hIcon);		// Cleanup
            return icon;
        }
        public static ImageSource GetFolderIconSource(string sPath, IconHelper.IconSize size, IconHelper.FolderType folderType)
        {
            using (Icon icon = GetFolderIcon(sPath, size, folderType))
            {
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
        }
        public static Icon GetFolderIcon(string sPath, IconHelper.IconSize size, IconHelper.FolderType folderType)
        {
            uint flags = (uint)(Shell32.SHGFI.Icon | Shell32.SHGFI.UseFileAttributes);

            // OpenIcon asks for the open-folder image instead of the closed one.
            if (FolderType.Open == folderType){
                flags += (uint)Shell32.SHGFI.OpenIcon;}
            if (IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;
            // Call function with UseFileAttributes flag
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // The Directory attribute makes the shell return a folder icon for any path string.
            Shell32.SHGetFileInfo(sPath, (uint)Shell32.FileAttribute.Directory, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
            Icon.FromHandle(shfi.hIcon);
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            User32.DestroyIcon(shfi.hIcon);
            return icon;
        }
    }
}
