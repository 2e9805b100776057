using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    /// <summary>
    /// The settings of this program. Each public property is kept in the registry under a value of
    /// its own name: RegistryHelper writes them all under HKCU, and Load reads HKLM, then HKCU, then
    /// the user's and the machine's policy, so a later one wins. A value found nowhere keeps what the
    /// property held.
    /// </summary>
    public class ConfigurationStore
    {
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        RegistryHelper m_RegistryHelper = new RegistryHelper();

        /// <summary>
        /// Loaded when first used, so saving on exit writes back the stored settings even when no
        /// start came over the pipe.
        /// </summary>
        public static ConfigurationStore Instance { get; } = new ConfigurationStore();

        private ConfigurationStore()
        {
            Load();
        }

        public string sMetaServerIntern { get; set; } = string.Empty;
        public string sMetaServerExtern { get; set; } = string.Empty;
        public int iMetaPortIntern { get; set; } = 80;
        public int iMetaPortExtern { get; set; } = 80;
        public bool bMetaForceHTTPSIntern { get; set; }
        public bool bMetaForceHTTPSExtern { get; set; }
        public string sToastWebService { get; set; } = string.Empty;
        public string sLyncWebService { get; set; } = string.Empty;
        public int iLanguage { get; set; }
        public string sHideInfoIfDomain { get; set; } = string.Empty;
        public string sHideInfoIfNumber { get; set; } = string.Empty;
        public bool bShowToast { get; set; } = true;
        /// <summary>2 shows the info window.</summary>
        public int iShowInfoWindow { get; set; } = 2;
        public bool bHideInfoWindowIfChat { get; set; }
        public int iInfoWindowTop { get; set; } = 100;
        public int iInfoWindowLeft { get; set; } = 100;
        public int iInfoWindowHeight { get; set; } = 600;
        public int iInfoWindowWidth { get; set; } = 800;

        /// <summary>Registry value name → property.</summary>
        public Dictionary<string, PropertyInfo> GetPropertyDictionary()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => p.Name);
        }

        /// <summary>
        /// False only when the registry cannot be read.
        /// </summary>
        public bool Load()
        {
            try
            {
                foreach (var Property in GetPropertyDictionary())
                {
                    object o = Property.Value.GetValue(this, null);
                    bool bFound = m_RegistryHelper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType, true, false);
                    bFound |= m_RegistryHelper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType, false, false);
                    bFound |= m_RegistryHelper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType, false, true);
                    bFound |= m_RegistryHelper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType, true, true);
                    if (bFound)
                        Property.Value.SetValue(this, o, null);
                }
            }
            catch (Exception ex)
            {
                m_Log.ErrorException("Error in Load Config", ex);
                return false;
            }
            return true;
        }

        public bool Save()
        {
            return m_RegistryHelper.SaveToRegistry(this);
        }

        public void GetInfoWindowPosition(out int top, out int left, out int height, out int width)
        {
            top = iInfoWindowTop;
            left = iInfoWindowLeft;
            height = iInfoWindowHeight;
            width = iInfoWindowWidth;
        }

        public void SetInfoWindowPosition(double top, double left, double height, double width)
        {
            iInfoWindowTop = (int)top;
            iInfoWindowLeft = (int)left;
            iInfoWindowHeight = (int)height;
            iInfoWindowWidth = (int)width;
        }
    }
}
