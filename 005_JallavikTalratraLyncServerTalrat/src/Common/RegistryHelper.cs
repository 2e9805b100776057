/*
 * Keeps ConfigurationStore's settings as values of one key under HKLM\SOFTWARE, whose path comes
 * from GetRegistryBasePath. SaveToRegistry walks the store's property dictionary and writes each
 * property through SaveRegistryValue, which stores bool and int as DWORD and strings as REG_SZ.
 * TryGetRegistryValue reads one value back as a bool, int or string. Reads open the key read-only
 * and fail quietly when it is missing, while writes create it first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Reads and writes the settings of ConfigurationStore under HKLM, since they belong to the
    /// server and not to the admin who runs the tool.
    /// </summary>
    public class RegistryHelper
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        #region --- defines
        /// <summary>
        /// Together these give SOFTWARE\JALLAVIK\SearchInterceptorForLync; RemoveFromRegistry also
        /// deletes the first level on its own once it is empty.
        /// </summary>
        private const string PRODUCTROOT = "JALLAVIK";
        private const string PRODUCTROOTELEMENT = "SearchInterceptorForLync";
        #endregion

        #region --- Get
        /// <summary>
        /// Returns false and leaves paramValue unchanged when the key or value is missing, when an
        /// int does not parse, or for any type other than bool, int or string; type chooses the
        /// conversion and T receives its result.
        /// </summary>
        public bool TryGetRegistryValue<T>(string sParamKey, ref T paramValue, Type type)
        {
            string strRegKey = GetRegistryBasePath();
            RegistryKey RegBaseKey = Registry.LocalMachine.OpenSubKey(strRegKey, false);
            if (RegBaseKey == null)
            {
                m_Log.Trace("Can't find registry key {0}", strRegKey);
                return false;
            }

            object currRegValue = RegBaseKey.GetValue(sParamKey);
            RegBaseKey.Close();
            if (currRegValue == null)
            {
                m_Log.Trace("Can't find registry value {0}\\{1}", strRegKey, sParamKey);
                return false;
            }

            if (type == typeof(bool))
            {
                // bool is stored as DWORD 1 or 0.
                bool bValue = (currRegValue.ToString() == "1");
                // Any other stored value, such as 2 or the string "true", reads as false.
                paramValue = (T)Convert.ChangeType(bValue, typeof(T));
            }
            else if (type == typeof(int))
            {
                int iValue = 0;
                // A DWORD comes back boxed as int and goes through ToString, so a string value
                // like "42" also parses, while "abc" makes the read fail.
                if (!int.TryParse(currRegValue.ToString(), out iValue))
                {
                    return false;
                }
                paramValue = (T)Convert.ChangeType(iValue, typeof(T));
            }
            else if (type == typeof(string))
            {
                // Any value kind, DWORD included, turns into its text here.
                paramValue = (T)Convert.ChangeType(currRegValue.ToString(), typeof(T));
            }
            else
            {
                return false;
            }
            m_Log.Trace("Reading Key: " + sParamKey + " Value: " + paramValue);
            return true;
        }
        #endregion

        #region --- Set
        /// <summary>
        /// Results are combined with &amp;=, so one failed property does not stop the others; true
        /// means every property was written, and values written before an exception stay in the
        /// registry.
        /// </summary>
        public bool SaveToRegistry(ConfigurationStore ConfigStore)
        {
            bool bRetSuccess = true;
            try
            {
                foreach (KeyValuePair<string, PropertyInfo> enumKey in ConfigStore.GetPropertyDictionary())
                {
                    object oValue = enumKey.Value.GetValue(ConfigStore, null);

                    // List<int> values are stored as a comma-joined string, as Load reads them.
                    if (enumKey.Value.PropertyType == typeof(List<int>))
                    {
                        // For example, a list 1, 5, 9 becomes "1,5,9", and an empty list becomes
                        // an empty string.
                        bRetSuccess &= SaveRegistryValue(enumKey.Key, string.Join(",", (List<int>)oValue), typeof(string));
                    }
                    else
                    {
                        // A property type other than bool, int or string makes SaveRegistryValue
                        // return false, and with it the whole save, unless the value is null.
                        bRetSuccess &= SaveRegistryValue(enumKey.Key, oValue, enumKey.Value.PropertyType);
                    }
                }
            }
            catch (Exception e)
            {
                bRetSuccess = false;
                m_Log.Error(e, "Error Saving");
            }
            return bRetSuccess;
        }

        /// <summary>
        /// Save specific Value into registry; a null value removes it.
        /// </summary>
        public bool SaveRegistryValue<T>(string sParamKey, T paramValue, Type type)
        {
            // CreateSubKey opens the key writable and creates any missing levels, so the first
            // save also creates the company key.
            RegistryKey RegBaseKey = Registry.LocalMachine.CreateSubKey(GetRegistryBasePath());
            bool bReturn = false;

            if (paramValue == null)
            {
                m_Log.Info("ParamValue for Key " + sParamKey + " is null! Removing Key!");
                // false: a value that is already absent is not an error.
                RegBaseKey.DeleteValue(sParamKey, false);
                bReturn = true;
            }
            else if (type == typeof(bool))
            {
                // true becomes 1 and false becomes 0, the form that TryGetRegistryValue compares
                // with "1".
                RegBaseKey.SetValue(sParamKey, ((bool)(object)paramValue) ? 1 : 0, RegistryValueKind.DWord);
                bReturn = true;
            }
            else if (type == typeof(int))
            {
                RegBaseKey.SetValue(sParamKey, (int)(object)paramValue, RegistryValueKind.DWord);
                bReturn = true;
            }
            else if (type == typeof(string))
            {
                RegBaseKey.SetValue(sParamKey, (string)(object)paramValue, RegistryValueKind.String);
                bReturn = true;
            }

            // Flush runs only after a successful write, before the key is closed.
            if (bReturn == false)
                m_Log.Error("Writing " + sParamKey + " not successfully");
            else
                RegBaseKey.Flush();

            RegBaseKey.Close();
            return bReturn;
        }
        #endregion

        #region --- Remove
        /// <summary>
        /// Deletes the product's key with all its values, and the company key once it is empty.
        /// </summary>
        public bool RemoveFromRegistry(out string sError)
        {
            sError = string.Empty;
            try
            {
                // false: a product key that is already gone is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(GetRegistryBasePath(), false);
                string sRoot = @"SOFTWARE\" + PRODUCTROOT;
                using (RegistryKey RootKey = Registry.LocalMachine.OpenSubKey(sRoot, false))
                {
                    // The company key is removed only when nothing is left in it, neither another
                    // product's key nor any value.
                    if (RootKey != null && RootKey.SubKeyCount == 0 && RootKey.ValueCount == 0)
                    {
                        Registry.LocalMachine.DeleteSubKey(sRoot, false);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error(ex, "Error removing registry key " + GetRegistryBasePath());
                sError = ex.Message;
                return false;
            }
            return true;
        }
        #endregion

        private string GetRegistryBasePath()
        {
            return string.Format(@"SOFTWARE\{0}\{1}", PRODUCTROOT, PRODUCTROOTELEMENT);
        }
    }
}
