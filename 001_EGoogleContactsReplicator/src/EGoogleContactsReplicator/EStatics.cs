/*
 * Holds shared constants for the connector and two helpers. GetStringValue reads a
 * StringValueAttribute text from an enum member and caches the attribute. GoogleAuthStorePath
 * builds the per-client folder used for stored OAuth tokens and the declined marker.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace EGoogleContactsReplicator
{
    /// <summary>
    /// Carries a fixed text for an enum member, which GetStringValue reads.
    /// </summary>
    internal class StringValueAttribute : Attribute
    {
        private String _value;

        public StringValueAttribute(String value)
        {
            _value = value;
        }

        public String Value
        {
            get
            {
                return _value;
            }
        }
    }

    internal static class EStatics
    {
        internal const string DB_ID = "DB39";
        internal const string DATABASENAME = "Google";
        internal const string ENTRYIDSTORE = "GoogleContacts";
        internal const string GOOGLEAUTHSTORE = "GoogleAuthStore";

        internal const string EREPLICATOR_PASSWORD_PHRASE = "<config-password-phrase>";

        /// <summary>
        /// OpenSourceDatabase multiplies this by 1000 for a wait in milliseconds.
        /// </summary>
        internal const int iTimeoutSecondsOpenSourceDatabase = 300;  // default is 5 Minutes, MCAPI may provide itself another value

        internal static int requestSettingsPageSize = 200;
        internal static int requestSettingsMaximum = 100000;
        internal static bool requestSettingsAutoPaging = false;

        /// <summary>
        /// Maps an enum value to its StringValueAttribute, so reflection runs once per value that
        /// has the attribute.
        /// </summary>
        internal static Hashtable _stringValues = new Hashtable();

        internal static string UserDeclinedFilename = "UserDeclined.txt";

        /// <summary>
        /// Returns null when the member has no attribute; misses are not cached, so reflection runs
        /// again on every call for such values. A value that is not a named member, such as a
        /// combined flag, makes GetField return null, and the chained call then throws.
        /// </summary>
        internal static string GetStringValue(this Enum value)
        {
            // Get the type
            String output = null;
            Type type = value.GetType();

            // Check first in our cached results...
            if (_stringValues.ContainsKey(value))
                output = (_stringValues[value] as StringValueAttribute).Value;
            else
            {
                // Look for our 'StringValueAttribute' 
                // in the field's custom attributes

                StringValueAttribute[] attrs = type.GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
                if (attrs.Length > 0)
                {
                    _stringValues.Add(value, attrs[0]);
                    output = attrs[0].Value;
                }
            }

            return output;
        }

        /// <summary>
        /// Example: a client id "abc" gives &lt;assembly folder&gt;\GoogleAuthStore\abc.
        /// </summary>
        internal static String GoogleAuthStorePath(String sUserID)
        {
            return Path.Combine(GoogleAuthStorePathInternal, sUserID);
        }

        /// <summary>
        /// Prefers a GoogleAuthStore folder beside the executing assembly. Combining with a
        /// non-empty constant never gives an empty string, so the fallback under the local
        /// application data folder is used only when building the first path throws.
        /// </summary>
        private static String GoogleAuthStorePathInternal
        {
            get
            {
                try
                {
                    String sPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), GOOGLEAUTHSTORE);
                    if (!String.IsNullOrEmpty(sPath))
                        return sPath;
                }
                catch (Exception)
                {
                }
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "jallavik", "MetaServer4", GOOGLEAUTHSTORE);
            }
        }
    }
}
