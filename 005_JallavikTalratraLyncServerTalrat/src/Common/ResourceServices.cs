using System;
using System.Linq;
using System.Windows;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Texts of the program: the product name and the strings of Resources/Strings.xaml.
    /// </summary>
    public static class ResourceServices
    {
        private const string STRINGS_URI = "pack://application:,,,/SearchInterceptorAdmin;component/Resources/Strings.xaml";

        public static string GetProductName()
        {
            return Jallavik.Shared.Pcoem.OEMGetString("PN_SEARCHINTERCEPTOR_LONG");
        }

        /// <summary>
        /// The text under sKey in rd, or in the application resources when rd is null; null when
        /// there is none.
        /// </summary>
        public static string GetResourceText(ResourceDictionary rd, string sKey)
        {
            if (rd == null && Application.Current != null)
            {
                rd = Application.Current.Resources;
            }
            object oText = (rd == null) ? null : rd[sKey];
            return (oText == null) ? null : oText.ToString();
        }

        /// <summary>
        /// The texts exist in English only: whatever iLanguage holds, Strings.xaml is merged into the
        /// application resources (unless it already is) and its language code returned.
        /// </summary>
        public static string SetLanguage(int iLanguage)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            if (!merged.Any(d => d.Source != null && d.Source.OriginalString.EndsWith("Resources/Strings.xaml", StringComparison.OrdinalIgnoreCase)))
            {
                merged.Add(new ResourceDictionary { Source = new Uri(STRINGS_URI) });
            }
            return "en-US";
        }
    }
}
