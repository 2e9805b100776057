using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// The settings of the search connector. Every property with a RegKeyName is a registry value
    /// (RegistryHelper); CanBeNull marks those that a complete configuration may lack, IgnoreChanges
    /// those that do not count as a change of the user.
    /// </summary>
    public class ConfigurationStore : ICloneable
    {
        [RegKeyName("UseSearchIntern")]
        public bool bUseSearchIntern { get; set; }

        [RegKeyName("UseSearchExtern")]
        public bool bUseSearchExtern { get; set; }

        [RegKeyName("DataSourceHostName")]
        public string sDataSourceHostName { get; set; } = string.Empty;

        /// <summary>
        /// 712 is the directory's LDAP port, 714 its LDAPS port.
        /// </summary>
        [RegKeyName("DataSourcePort")]
        public string sDataSourcePort { get; set; } = "712";

        [RegKeyName("UseDataSourceLdaps")]
        public bool bUseDataSourceLdaps { get; set; }

        public string sDataSourcePass { get; set; }

        /// <summary>
        /// The password as Web.config holds it; the search connector decrypts it.
        /// </summary>
        public string sDataSourcePassCrypt
        {
            get { return Encryption.EncryptString(sDataSourcePass); }
        }

        /// <summary>
        /// The registry keeps the password encrypted, as Web.config does.
        /// </summary>
        [RegKeyName("DataSourcePass"), CanBeNull]
        public string sDataSourcePassStored
        {
            get { return sDataSourcePassCrypt; }
            set { sDataSourcePass = Encryption.DecryptString(value); }
        }

        [RegKeyName("Language")]
        public int iLanguage { get; set; }

        [RegKeyName("LogDirectory")]
        public string sLogDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"JALLAVIK\SearchInterceptorForLync\Log");

        /// <summary>
        /// Levels of the NLogLevel numbering.
        /// </summary>
        [RegKeyName("LogLevelFile")]
        public int iLogLevelFile { get; set; } = (int)NLogLevel.Warn;

        [RegKeyName("LogLevelEventLog")]
        public int iLogLevelEventLog { get; set; } = (int)NLogLevel.Off;

        [RegKeyName("MaxLogFileSizeMB")]
        public string sMaxLogFileSizeMB { get; set; } = "10";

        [RegKeyName("DontDeleteOldLogFiles")]
        public bool bDontDeleteOldLogFiles { get; set; }

        /// <summary>
        /// How many levels of sLogDirectory this tool created, so only those are removed again.
        /// </summary>
        [RegKeyName("CountLogSubDirectorysCreated"), IgnoreChanges]
        public int iCountLogSubDirectorysCreated { get; set; }

        [RegKeyName("ProductVersion"), CanBeNull, IgnoreChanges]
        public string sProductVersion { get; set; }

        /// <summary>
        /// Registry value name → property.
        /// </summary>
        public Dictionary<string, PropertyInfo> GetPropertyDictionary()
        {
            Dictionary<string, PropertyInfo> dict = new Dictionary<string, PropertyInfo>();
            foreach (PropertyInfo Property in GetType().GetProperties())
            {
                RegKeyName regKeyName = (RegKeyName)Attribute.GetCustomAttribute(Property, typeof(RegKeyName));
                if (regKeyName != null)
                {
                    dict.Add(regKeyName.sName, Property);
                }
            }
            return dict;
        }

        /// <summary>
        /// Compares the registry properties, leaving out those marked IgnoreChanges.
        /// </summary>
        public bool IsEqual(ConfigurationStore other)
        {
            foreach (PropertyInfo Property in GetPropertyDictionary().Values)
            {
                if (Property.GetCustomAttributes(typeof(IgnoreChanges), false).Length == 0 &&
                    !Equals(Property.GetValue(this, null), Property.GetValue(other, null)))
                {
                    return false;
                }
            }
            return true;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// One line per registry value, under a header telling saved from current settings.
        /// </summary>
        public string ToString(bool bSaved)
        {
            StringBuilder sb = new StringBuilder(Environment.NewLine);
            sb.AppendLine(bSaved ? "----- Saved configuration -----" : "----- Current configuration -----");
            foreach (var Property in GetPropertyDictionary())
            {
                sb.AppendLine(Property.Key + ": " + Property.Value.GetValue(this, null));
            }
            return sb.ToString();
        }
    }
}
