/*
 * Reads single configuration values from the registry and writes a whole ConfigurationStore back
 * to it, under SOFTWARE\JALLAVIK\TalraTraCommunicator. A read can come from the current user, from
 * the local machine (trying the Wow6432Node path first) or from the Policies branch of either
 * hive, and converts the stored value to bool, int or string. Writes go to the current user's key,
 * which is created on demand, and store bool and int as DWORD and strings as REG_SZ.
 * SaveToRegistry walks the store's property dictionary and calls SaveRegistryValue once per
 * property.
 */
namespace Jallavik.TalraTra.TalraTraInfoEx
{
    using System;
    using System.Diagnostics;
    using NLog;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using System.Reflection;

    public class RegistryHelper
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        #region --- defines
        private const string PRODUCTROOT = "JALLAVIK";
        private const string PRODUCTROOTELEMENT = "TalraTraCommunicator";
        #endregion

        #region --- Get
        /// <summary>
        /// Returns true and sets paramValue only when the key and value exist and the value
        /// converts for the requested type; on a false return paramValue keeps its incoming value,
        /// so callers can preload a default. The type argument, not T, picks the conversion, and
        /// Convert.ChangeType then turns the result into T.
        /// </summary>
        public bool TryGetRegistryValue<T>(string sParamKey, ref T paramValue, Type type, bool bFromLocalMaschine, bool bFromPolicy)
        {
            string strRegKey = GetRegistryBasePath();
            if (bFromPolicy)
            {
                strRegKey = GetRegistryPolicyBasePath();
            }
            RegistryKey RegBaseKey = null;

            // For machine values outside Policies, the Wow6432Node path is tried first; the plain
            // path is used only if that key is missing.
            if (bFromLocalMaschine)
            {
                if (!bFromPolicy)
                {
                    string strRegKey32 = GetRegistryBasePathWow6432Node();
                    RegBaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey32, false);

                    if (RegBaseKey == null)
                    {
                        RegBaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey, false);
                    }
                }
                else
                {
                    RegBaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey, false);
                }

            }
            else
            {
                RegBaseKey = Registry.CurrentUser.OpenSubKey(strRegKey, false);
            }


            if (RegBaseKey == null)
            {
                // Misses in the machine hive are not traced; only those in the user hive are.
                if (bFromLocalMaschine == false)
                    m_Log.Trace("Can't find registry key {0}", strRegKey);
                return false;
            }

            object currRegValue = RegBaseKey.GetValue(sParamKey);

            if (currRegValue == null)
            {
                if (bFromLocalMaschine == false)
                    m_Log.Trace("Can't find registry value {0}\\{1}", strRegKey, sParamKey);
                RegBaseKey.Close();

                return false;
            }

            String strRegValue = currRegValue.ToString();
            RegBaseKey.Close();

            if (type == typeof(bool))
            {
                // Any value whose text is not exactly 1 reads as false: a DWORD 1 gives true,
                // while 2 or the string true gives false.
                bool bValue = (currRegValue.ToString() == "1");
                paramValue = (T)Convert.ChangeType(bValue, typeof(T));
                m_Log.Trace("Reading Key: " + sParamKey + " Value: " + paramValue.ToString());
                return true;
            }
            else if (type == typeof(int))
            {
                int iValue = 0;
                // Non-numeric text fails the read instead of defaulting to 0.
                if (int.TryParse(strRegValue, out iValue))
                {
                    paramValue = (T)Convert.ChangeType(iValue, typeof(T));
                    m_Log.Trace("Reading Key: " + sParamKey + " Value: " + paramValue.ToString());
                    return true;
                }
                else
                    return false;
            }
            else if (type == typeof(string))
            {
                paramValue = (T)Convert.ChangeType(currRegValue, typeof(T));
                m_Log.Trace("Reading Key: " + sParamKey + " Value: " + paramValue.ToString());
                return true;
            }
            else
                return false;
        }
        #endregion

        #region --- Set
        public bool SaveToRegistry(ConfigurationStore ConfigStore)
        {
            bool bRetSuccess = true;
            try
            {
                Dictionary<string, PropertyInfo> PropertyDict = ConfigStore.GetPropertyDictionary();

                foreach (KeyValuePair<string, PropertyInfo> enumKey in PropertyDict)
                {
                    object oPropertyInfo = enumKey.Value.GetValue(ConfigStore, null);


                    // A list of ints is stored as one comma-separated string: [3, 7, 12] becomes
                    // 3,7,12 once the trailing comma is cut, and an empty list is written as an
                    // empty string.
                    if (enumKey.Value.PropertyType == typeof(List<int>))
                    {
                        string strTempPropertyInfo = string.Empty;
                        List<int> tempList = (List<int>)oPropertyInfo;
                        foreach (int actValue in tempList)
                        {
                            strTempPropertyInfo = strTempPropertyInfo + actValue.ToString() + ",";
                        }
                        if (strTempPropertyInfo != string.Empty) strTempPropertyInfo = strTempPropertyInfo.Substring(0, strTempPropertyInfo.Length - 1);
                        // The &= keeps the loop going after a failed value, so every property is
                        // tried and the result is false if any one failed; an exception instead
                        // stops the loop and makes the result false.
                        bRetSuccess &= SaveRegistryValue(enumKey.Key, strTempPropertyInfo, typeof(string));
                    }
                    else
                    {
                        // A null property value reaches SaveRegistryValue, which deletes that
                        // registry value.
                        bRetSuccess &= SaveRegistryValue(enumKey.Key, oPropertyInfo, enumKey.Value.PropertyType);
                    }

                }
            }
            catch (Exception e)
            {
                bRetSuccess = false;
                m_Log.ErrorException("Error Saving", e);
            }

            return bRetSuccess;
        }

        /// <summary>
        /// Creates SOFTWARE\JALLAVIK\TalraTraCommunicator under HKCU step by step, making the
        /// parent first only when it does not exist.
        /// </summary>
        private void GenerateRegistryBasePath()
        {
            string strSOFTWARE = "SOFTWARE";

            // Do not remove this trace!!!
            m_Log.Trace("GetRegistryBasePath returns {0}", strSOFTWARE);

            // Opened writable so the TalraTraCommunicator subkey can be created below it.
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSOFTWARE + "\\" + PRODUCTROOT, true);

            if (key == null)
            {
                RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSOFTWARE, true);

                softwareKey.CreateSubKey(PRODUCTROOT).Close();
                softwareKey.Flush();
                softwareKey.Close();

                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSOFTWARE + "\\" + PRODUCTROOT, true);
            }
            // CreateSubKey opens the subkey if it already exists, so calling this on a complete
            // path changes nothing.
            key.CreateSubKey(PRODUCTROOTELEMENT).Close();
            key.Flush();
            key.Close();
        }

        private string GetRegistryBasePathWow6432Node()
        {
            string strBasePath = string.Format(@"SOFTWARE\Wow6432Node\{0}\{1}", PRODUCTROOT, PRODUCTROOTELEMENT);

            m_Log.Trace("GetRegistryBasePath returns {0}", strBasePath);

            return strBasePath;
        }

        private string GetRegistryBasePath()
        {
            string strBasePath = string.Format(@"SOFTWARE\{0}\{1}", PRODUCTROOT, PRODUCTROOTELEMENT);

            m_Log.Trace("GetRegistryBasePath returns {0}", strBasePath);

            return strBasePath;
        }

        private string GetRegistryPolicyBasePath()
        {
            string strBasePath = string.Format(@"SOFTWARE\Policies\{0}\{1}", PRODUCTROOT, PRODUCTROOTELEMENT);

            m_Log.Trace("GetRegistryBasePath returns {0}", strBasePath);

            return strBasePath;
        }

        /// <summary>
        /// Save specific Value into registry
        /// </summary>
        /// <typeparam name="T"> Type of parameter (int, string, bool)</typeparam>
        /// <param name="sParamKey"> </param>
        /// <param name="paramValue"> </param>
        /// <param name="type"> </param>
        /// <returns> </returns>
        public bool SaveRegistryValue<T>(string sParamKey, T paramValue, Type type)
        {
            // Writes always target HKCU; a missing base key is created through
            // GenerateRegistryBasePath and then opened again.
            string strRegBasePath = GetRegistryBasePath();
            RegistryKey RegBaseKey = Registry.CurrentUser.OpenSubKey(strRegBasePath, true);

            if (RegBaseKey == null)
            {
                m_Log.Trace("Can't find registry key {0}", strRegBasePath + "\\" + sParamKey);
                GenerateRegistryBasePath();
                RegBaseKey = Registry.CurrentUser.OpenSubKey(strRegBasePath, true);
            }

            bool bReturn = false;

            // A null value counts as success: the named value is deleted if present, and nothing
            // is written.
            if (paramValue == null)
            {
                m_Log.Info("ParamValue for Key " + sParamKey + " is null! Removing Key!");
                bReturn = true;

                if (RegBaseKey.GetValue(sParamKey) != null)
                {
                    RegBaseKey.DeleteValue(sParamKey);
                }
            }
            else
            {


                if (type == typeof(bool))
                {

                    // The casts go through object, so paramValue must really be of the type named
                    // by type; otherwise the cast throws InvalidCastException, which
                    // SaveToRegistry catches.
                    int tmpValue = ((Boolean)(object)paramValue) ? 1 : 0;
                    RegBaseKey.SetValue(sParamKey, tmpValue, RegistryValueKind.DWord);

                    bReturn = true;
                }
                // These are separate ifs rather than else-ifs, but type can match only one of
                // them, so at most one write happens.
                if (type == typeof(int))
                {
                    int tmpValue = (int)(object)paramValue;
                    RegBaseKey.SetValue(sParamKey, tmpValue, RegistryValueKind.DWord);

                    bReturn = true;
                }
                if (type == typeof(string))
                {
                    string tmpValue = (string)(object)paramValue;
                    RegBaseKey.SetValue(sParamKey, tmpValue, RegistryValueKind.String);
                    bReturn = true;
                }
            }

            // Any other type leaves bReturn false: nothing is written, an error is logged and
            // Flush is skipped.
            if (bReturn == false)
                m_Log.Error("Writing " + sParamKey + " not successfully");
            else
                RegBaseKey.Flush();

            RegBaseKey.Close();
            return bReturn;
        }
        #endregion
    }
}
