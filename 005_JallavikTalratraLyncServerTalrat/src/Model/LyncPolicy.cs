/*
 * Holds a named policy whose enabled state is read from its address book availability text.
 * Setting bIsEnabled rewrites that text and raises notifications for the flag, the text and the
 * status image. CompareTo and Clone use only the name and the availability text.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class LyncPolicy : ModelBase, IComparable, ICloneable
    {
        public LyncPolicy(string sNameIN, bool bIsEnabledIN, string sAddressBookAvailabilityIN)
        {
            sName = sNameIN;
            // The bIsEnabled setter writes sAddressBookAvailability, but the next line assigns it
            // again, so the passed text wins; for example (true, "WebSearchAndFileDownload") gives
            // a disabled policy.
            bIsEnabled = bIsEnabledIN;
            sAddressBookAvailability = sAddressBookAvailabilityIN;
        }

        public string sName { get; set; }

        public ImageSource Image
        {
            get
            {
                if (bIsEnabled)
                {
                    return doGetImageSourceFromResource("Validate.png");
                }
                return null;
            }
        }

        internal static ImageSource doGetImageSourceFromResource(string psResourceName)
        {
            // Builds a WPF pack URI into the Resources folder of the named application assembly.
            string sResourceName = "pack://application:,,,/SearchInterceptorAdmin;component/Resources/" + psResourceName;
            return new ImageSourceConverter().ConvertFromString(sResourceName) as ImageSource;
        }

        public string sAddressBookAvailability { get; set; }

        public bool bIsEnabled 
        {
            get 
            {
                // Any other value, null included, reads as disabled.
                return sAddressBookAvailability == "WebSearchOnly";
            }
            set 
            {
                if (value)
                {
                    sAddressBookAvailability = "WebSearchOnly";
                }
                else
                {
                    sAddressBookAvailability = "WebSearchAndFileDownload";
                }
                RaisePropertyChanged(() => bIsEnabled);
                RaisePropertyChanged(() => sAddressBookAvailability);
                // Image is derived from bIsEnabled, so bindings to it must be told as well.
                RaisePropertyChanged(() => Image);
            }
        }

        /// <summary>
        /// Compare with Equals
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            int iReturn = 0;
            try
            {
                // A null argument gives -1. For two policies the sum is never negative, so it only
                // separates equal (0) from different, not which sorts first.
                if (obj == null) return -1;
                if (obj is LyncPolicy)
                {
                    LyncPolicy OtherObj = (LyncPolicy)obj;
                    // The sizes of the two results are added together, so zero means both fields
                    // are equal and any other value that a field differs.
                    iReturn = iReturn + Math.Abs(sName.CompareTo(OtherObj.sName));
                    iReturn = iReturn + Math.Abs(sAddressBookAvailability.CompareTo(OtherObj.sAddressBookAvailability));

                    return iReturn;
                }
            }
            catch (Exception ex)
            {
                // A null name or availability text on this instance makes the CompareTo call on it
                // throw; that is logged and -1 returned.
                m_Log.Error("Error", ex);
                return -1;
            }
            // Reached only for non-null arguments that are not a LyncPolicy.
            throw new ArgumentException("object is not a LyncPolicy");
        }

        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Clone this LyncPolicy
        /// </summary>
        /// <returns>LyncPolicy Object</returns>
        public object Clone()
        {
            try
            {
                // The availability text is passed as well, so the copy keeps it exactly, as the
                // constructor's last assignment overrides the enabled flag.
                return new LyncPolicy(sName, bIsEnabled, sAddressBookAvailability);
                
            }
            catch(Exception ex)
            {
                m_Log.Error("Error in Clone User ", ex);
            }
            
            return null;
        }
    }
}
