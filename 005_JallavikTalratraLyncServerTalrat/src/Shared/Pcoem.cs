using System.Collections.Generic;
using System.Drawing;

namespace Jallavik.Shared
{
    /// <summary>
    /// The product's names and pictures, for the texts and headers of the program.
    /// </summary>
    public static class Pcoem
    {
        private static readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>
        {
            { "COMPANYNAME", "JALLAVIK" },
            { "COMPANYWEBSITE", string.Empty },
            { "COMPANYEMAIL", string.Empty },
            { "PN_SEARCHINTERCEPTOR_SHORT", "Search Interceptor" },
            { "PN_SEARCHINTERCEPTOR_LONG", "Search Interceptor for Lync" },
        };

        /// <summary>
        /// The string under sKey; empty for an unknown key.
        /// </summary>
        public static string OEMGetString(string sKey)
        {
            string sValue;
            return m_Strings.TryGetValue(sKey, out sValue) ? sValue : string.Empty;
        }

        /// <summary>
        /// The banner over the wizard and status pages: plain white.
        /// </summary>
        public static Bitmap OEMGetWizardTopBitmap()
        {
            return PlainBitmap(500, 60);
        }

        /// <summary>
        /// The logo of the about page: plain white.
        /// </summary>
        public static Image OEMGetLogoBitmap()
        {
            return PlainBitmap(100, 100);
        }

        private static Bitmap PlainBitmap(int iWidth, int iHeight)
        {
            Bitmap bitmap = new Bitmap(iWidth, iHeight);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
            }
            return bitmap;
        }
    }
}
