/*
 * Reads and edits the IIS setup of a web application found by its port, and installs or removes
 * that application's component files. GetGroupExpansionDir and GetAppPoolName walk the IIS sites
 * for a binding on a given port and return the physical folder or the application pool of its
 * /GroupExpansion application. StartService and StopService build on GetAppPoolName to drive that
 * pool and poll its state. IsInstalledOrHasChanged, ChangeOrAddConfig and RemoveConfig read, write
 * and strip appSettings keys and serviceModel elements in the folder's Web.config through private
 * helpers that share one lookup of add elements by key. CopyFiles, CopyLogConfigFile and
 * RemoveFiles move files between an install folder under the application base directory and the
 * target folder and its bin. Failures come back as false, an empty string or ERROR, mostly with a
 * localized text from the WPF application resources in sError.
 */
using Microsoft.Win32;
using Microsoft.Web.Administration;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Holds only static members, so every call opens its own ServerManager or XmlDocument. The
    /// only state shared between calls is the logger and the pool timeout.
    /// </summary>
    public class WebServerTools
    {
        // Get an instance of a logger
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper bound in seconds for the start and stop wait loops. With 3-second polls, 300
        /// allows at most 100 state reads before the loop gives up.
        /// </summary>
        private static int m_iIISApplicationPoolTimeOutSec = 300;

        /// <summary>
        /// Returns the physical path of the first virtual directory of the /GroupExpansion
        /// application, taken from the first site that has a binding on iPort and such an
        /// application. When nothing matches, both the result and sError are empty. Only an
        /// exception fills sError, with the error_GetWebserverConfig text formatted with the port.
        /// </summary>
        public static string GetGroupExpansionDir(int iPort, out string sError)
        {
            sError = String.Empty;

            try
            {
                // Disposed on every exit path, including the early return from inside the nested
                // loops.
                using var serverManager = new Microsoft.Web.Administration.ServerManager();

                foreach (Microsoft.Web.Administration.Site siteDefault in serverManager.Sites)
                {
                    foreach (Microsoft.Web.Administration.Binding binding in siteDefault.Bindings)
                    {
                        // Bindings without an endpoint are skipped. A site with two bindings on
                        // the same port has its applications scanned once per binding.
                        if (binding != null)
                        {
                            if (binding.EndPoint != null)
                            {
                                if (binding.EndPoint.Port == iPort)
                                {
                                    foreach (var application in siteDefault.Applications)
                                    {

                                        // The path match is exact and case-sensitive. A site on
                                        // the port that lacks this application lets the search go
                                        // on to later bindings and sites.
                                        if (application.Path == "/GroupExpansion")
                                        {
                                            // Takes the first entry of the application's
                                            // VirtualDirectories collection. An application with
                                            // none throws, and the catch turns that into the error
                                            // text.
                                            string sPhysicalPath = application.VirtualDirectories[0].PhysicalPath;
                                            m_Log.Trace("GroupExpansion for Port:" + iPort.ToString() + " is " + sPhysicalPath);
                                            return sPhysicalPath; 
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error", ex);
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_GetWebserverConfig");
                sError = string.Format(sFormat, iPort.ToString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs the same search as GetGroupExpansionDir but returns the application pool name of
        /// the matched /GroupExpansion application instead of its folder. StartService and
        /// StopService depend on its convention of an empty result with sError set only on an
        /// exception.
        /// </summary>
        public static string GetAppPoolName(int iPort, out string sError)
        {
            sError = String.Empty;

            try
            {
                using var serverManager = new Microsoft.Web.Administration.ServerManager();

                foreach (Microsoft.Web.Administration.Site siteDefault in serverManager.Sites)
                {
                    foreach (Microsoft.Web.Administration.Binding binding in siteDefault.Bindings)
                    {
                        if (binding != null)
                        {
                            if (binding.EndPoint != null)
                            {
                                if (binding.EndPoint.Port == iPort)
                                {
                                    foreach (var application in siteDefault.Applications)
                                    {

                                        if (application.Path == "/GroupExpansion")
                                        {
                                            string sApplicationPoolName = application.ApplicationPoolName;
                                            m_Log.Trace("ApplicationPoolName for Port:" + iPort.ToString() + " is " + sApplicationPoolName);
                                            return sApplicationPoolName;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error", ex);
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_GetWebserverConfig");
                sError = string.Format(sFormat, iPort.ToString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads Web.config under sPath and reports whether the search settings are missing, differ
        /// from CurrentConfig and the given share and web service id, or already match. Any load or
        /// read failure returns ERROR with sError filled in.
        /// </summary>
        public static E_WEBCONFIGSTATUS IsInstalledOrHasChanged(string sPath, ConfigurationStore CurrentConfig, string sPublicKeyToken, string sShareName, string sWebserviceId, out string sOldPSCVersion, out string sError)
        {
            // bHasinstalled becomes true only when MetaHost is present, and stays true only when
            // MetaHostPort is present too. Every other key only feeds bHasChanged.
            bool bHasinstalled = false;
            bool bHasChanged = false;
            sOldPSCVersion = null;

            // sWebConfigFilePath stays empty until the bin check passes. An exception thrown
            // earlier, for example from Path.Combine on a null sPath, therefore yields an error
            // text with an empty file name.
            string sWebConfigFilePath = sError = string.Empty;
            m_Log.Debug("sPath:" + sPath);

            try 
	        {	        

                string sBinPath = Path.Combine(sPath, @"bin");
                // A missing bin folder counts as an error, not as NotInstalled.
                if (!Directory.Exists(sBinPath))
                {
                    string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_DirectoryNotFound");
                    m_Log.Error("Can't find director " + sBinPath);
                    sError = string.Format(sFormat, sBinPath);
                    return E_WEBCONFIGSTATUS.ERROR;
                }

                sWebConfigFilePath = Path.Combine(sPath, @"Web.config");
                m_Log.Trace("sWebConfigFilePath:" + sWebConfigFilePath);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(sWebConfigFilePath);

                //pruefe ob MetaHost konfiguriert ist
                string sMetaHost = GetConfigValue(xmlDocument, "MetaHost");
                // A missing key comes back as null from GetConfigValue. That null also makes the
                // next comparison report a change whenever the current host name is set.
                if (sMetaHost != null) bHasinstalled = true;

                //pruefe ob Metahost umkonfiguriert werden muss
                if (sMetaHost != CurrentConfig.sDataSourceHostName) bHasChanged = true;

                //pruefe ob MetaHostPort konfiguriert ist
                string sMetaHostPort = GetConfigValue(xmlDocument, "MetaHostPort");
                // Overrides the flag set from MetaHost. With MetaHost present but MetaHostPort
                // missing, the result is NotInstalled even when other keys differ.
                if (sMetaHostPort == null) bHasinstalled = false;

                //pruefe ob MetaHostPort umkonfiguriert werden muss
                if (sMetaHostPort != CurrentConfig.sDataSourcePort) bHasChanged = true;

                //pruefe ob UseDataSourceLdaps konfiguriert ist
                if (GetConfigValue(xmlDocument, "UseDataSourceLdaps") != null)
                {
                    // An unparseable stored value leaves bLDAPS false, so a stored "yes" compared
                    // with a current true counts as changed. A missing key is never compared at
                    // all.
                    bool bLDAPS = false;
                    bool.TryParse(GetConfigValue(xmlDocument, "UseDataSourceLdaps"), out bLDAPS);

                    //pruefe ob UseDataSourceLdaps umkonfiguriert werden muss
                    if (CurrentConfig.bUseDataSourceLdaps != bLDAPS) bHasChanged = true;
                }

                //pruefe ob PSCVersion konfiguriert ist
                string sPSCVersion = GetConfigValue(xmlDocument, "PSCVersion");
                // sOldPSCVersion ends up null when the key is missing, the stored version when it
                // differs, and the equal current version otherwise. Example: stored 1.0 against
                // current 1.1 gives Changed with sOldPSCVersion 1.0.
                if (sPSCVersion != null)
                {
                    bool bHasPSCVersion = false;
                    bool.TryParse(GetConfigValue(xmlDocument, "PSCVersion"), out bHasPSCVersion);

                    //pruefe ob PSCVersion umkonfiguriert werden muss
                    if (CurrentConfig.sProductVersion != sPSCVersion)
                    {
                        bHasChanged = true;
                        sOldPSCVersion = sPSCVersion;
                    }
                    else
                        sOldPSCVersion = CurrentConfig.sProductVersion;
                }

                //pruefe Kennwort
                string sPassword = GetConfigValue(xmlDocument, "DataSourcePass");
                // Compares the stored value with the encrypted form held in CurrentConfig as plain
                // strings; nothing is decrypted here.
                if (CurrentConfig.sDataSourcePassCrypt != sPassword) bHasChanged = true;

                //pruefe ShareName
                if (GetConfigValue(xmlDocument, "Share") != sShareName) bHasChanged = true;

                //pruefe WebserviceID
                if (GetConfigValue(xmlDocument, "WebServiceId") != sWebserviceId) bHasChanged = true;
                    
                // The three branches cover every case, so inside the try the method always returns
                // here. The final ERROR is reached only after an exception.
                if (bHasinstalled == false)
                    return E_WEBCONFIGSTATUS.NotInstalled;
                else if (bHasChanged)
                    return E_WEBCONFIGSTATUS.Changed;
                else if (bHasChanged == false)
                    return E_WEBCONFIGSTATUS.NotChanged;
            }
            catch (Exception ex)
            {
                // Every exception reports error_FileCantAccess, including a missing Web.config and
                // parse errors from malformed XML thrown by Load.
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_FileCantAccess");
                sError = string.Format(sFormat, sWebConfigFilePath);
                m_Log.Error<Exception>("Error", ex);
	        }

            return E_WEBCONFIGSTATUS.ERROR;
        }

        /// <summary>
        /// Brings the appSettings keys, the behavior extension and the service behavior element in
        /// line with CurrentConfig. The file is only written when something differs. Returns false
        /// with sError set on a missing path, a failed backup, a failed load or a failed save. A
        /// failure while editing returns false with sError left empty.
        /// </summary>
        public static bool ChangeOrAddConfig(string sWebConfigDir, ConfigurationStore CurrentConfig, string sPublicKeyToken, string sShareName, string sWebserviceId, out string sError)
        {
            // Set by any step that changes the XML, and decides whether Web.config is written at
            // all.
            bool bSave = false;
            m_Log.Trace("sPublicKeyToken: " + sPublicKeyToken);
            sError = string.Empty;

            // sWebConfigDir is the folder holding Web.config, not the file itself.
            if (sWebConfigDir == null)
            {
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_OpenConfigFile");
                sError = string.Format(sFormat, "");
                return false;
            }

            string sFilePath = Path.Combine(sWebConfigDir, "Web.config");
      
            try
            {
                // The backup is taken only when none exists, so the first copy of Web.config is
                // kept across later runs. A missing Web.config makes File.Copy throw and ends the
                // method here with error_CopyFile.
                if (!File.Exists(sFilePath + "_original_JALLAVIK"))
                {
                    m_Log.Trace("Copy Web.config to Werb.Config_original_JALLAVIK");
                    File.Copy(sFilePath, sFilePath + "_original_JALLAVIK", true);
                }
            }
            catch (Exception ex)
            {
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_CopyFile");
                sError = string.Format(sFormat, sFilePath, sFilePath + "_original_JALLAVIK");
                m_Log.Error("Error Copy files " , ex);
                return false;
            }
            
            XmlDocument xmlDocument = new XmlDocument();

            try
            {
                xmlDocument.Load(sFilePath);
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error", ex);
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_OpenConfigFile");
                sError = string.Format(sFormat, sFilePath);
                return false;
            }

            try
            {
                //Wert appSettings
                XmlNode xmlAppSettings = xmlDocument.SelectSingleNode(@"configuration/appSettings");

                // Without an appSettings element no keys are added, but the serviceModel steps
                // below still run.
                if (xmlAppSettings != null)
                {
                    string sOldValue;

                    //Wert MetaHost pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "MetaHost", CurrentConfig.sDataSourceHostName, out sOldValue)) bSave = true;


                    //Wert MetaHostPort pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "MetaHostPort", CurrentConfig.sDataSourcePort, out sOldValue))  bSave = true;

                    //Wert PSCVersion pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "PSCVersion", CurrentConfig.sProductVersion, out sOldValue)) bSave = true;

                    //Wert UseDataSourceLdaps pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "UseDataSourceLdaps", CurrentConfig.bUseDataSourceLdaps.ToString(), out sOldValue)) bSave = true;

                    //Wert Password pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "DataSourcePass", CurrentConfig.sDataSourcePassCrypt, out sOldValue)) bSave = true;

                    //Wert Share pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "Share", sShareName, out sOldValue)) bSave = true;

                    //Wert WebserviceID pruefen und ggfls aktualisieren
                    if (ChangeConfigValue(xmlDocument, xmlAppSettings, "WebServiceId", sWebserviceId, out sOldValue)) bSave = true;
                }

                //Wert system.serviceModel\extensions\behaviorExtensions
                XmlNode xmlBehaviorExtensions = xmlDocument.SelectSingleNode(@"configuration/system.serviceModel/extensions/behaviorExtensions");

                if (xmlBehaviorExtensions != null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    m_Log.Trace("Assembly: " + assembly.FullName);
                    AssemblyName assemblyName = assembly.GetName();
                    m_Log.Trace("AssemblyName: " + assembly.FullName);
                    string sAssemblyVersion = assemblyName.Version.ToString();
                    string sType = @"Jallavik.Talratra.LyncServer.SearchConnector.SearchBehaviorExtensionElement, SearchConnector, Version=" + sAssemblyVersion + ", Culture=neutral";
                    if (sPublicKeyToken != String.Empty)
                        sType += ", PublicKeyToken=" + sPublicKeyToken;
                    m_Log.Trace("sType: " + sType);

                    // Looks up the extension by its name attribute. An existing entry without a
                    // type attribute makes the indexer below return null and throw, which ends in
                    // the edit catch.
                    XmlNode xmlSettings = xmlBehaviorExtensions.SelectSingleNode("add[@name='JallavikSearchConnector']");
                    //Element nicht vorhanden, zufuegen
                    if (xmlSettings == null)
                    {
                        XmlElement Settings = xmlDocument.CreateElement("add");
                        Settings.SetAttribute("name", "JallavikSearchConnector");
                        Settings.SetAttribute("type", sType);
                        xmlBehaviorExtensions.AppendChild(Settings);
                        m_Log.Trace("JallavikSearchConnector is null");
                        bSave = true;
                    }
                    else
                        //Element vorhanden aber Wert Ungleich
                        if (xmlSettings.Attributes["type"].Value != sType)
                        {
                            m_Log.Trace("JallavikSearchConnector has changed");
                            xmlSettings.Attributes["type"].Value = sType;
                            bSave = true;
                        }
                }

                //Wert system.serviceModel\behaviors\serviceBehaviors\AuthenticationServiceTypeBehaviors
                XmlNode xmlserviceBehaviors = xmlDocument.SelectSingleNode(@"configuration/system.serviceModel/behaviors/serviceBehaviors/behavior[@name='AuthenticationServiceTypeBehaviors']");

                // The behavior element is only added when absent and has no attributes to compare,
                // so an existing one never sets bSave.
                if (xmlserviceBehaviors != null)
                {
                    //Element nicht vorhanden, zufuegen
                    if (xmlserviceBehaviors.SelectSingleNode("JallavikSearchConnector") == null)
                    {
                        XmlElement Settings = xmlDocument.CreateElement("JallavikSearchConnector");
                        xmlserviceBehaviors.AppendChild(Settings);
                        bSave = true;
                    }
                }

              

                // Writes only when some step above changed something; otherwise the file is left
                // untouched.
                if (bSave)
                {
                    m_Log.Trace("Saving Web.config");
                    xmlDocument.Save(sFilePath);
                }
                else
                {
                    m_Log.Trace("NotSaving Web.config because not changes!");
                }

            }
            catch (Exception ex)
            {
                // Edit failures and failures of the save above land here and return false with
                // sError still empty.
                m_Log.Error<Exception>("Error", ex);
                return false;
            }


            // Writes again when bSave is set. Only a failure at this point reports the
            // error_SaveConfigFile text.
            try
            {
                if (bSave)
                {
                    m_Log.Trace("Saving Web.config");
                    xmlDocument.Save(sFilePath);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error", ex);
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_SaveConfigFile");
                sError = string.Format(sFormat, sFilePath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes out every key and element that ChangeOrAddConfig adds, always saves Web.config,
        /// and then deletes the backup. Failing to delete the backup is only logged and still
        /// returns true.
        /// </summary>
        public static bool RemoveConfig(String sWebConfigDir, out string sError)
        {
            sError = string.Empty;

            // A null folder gives the open-file error with an empty name, the same as in
            // ChangeOrAddConfig.
            if (sWebConfigDir == null)
            {
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_OpenConfigFile");
                sError = string.Format(sFormat, "");
                return false;
            }

            string sFilePath = Path.Combine(sWebConfigDir, "Web.config");

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(sFilePath);

                //Wert appSettings
                XmlNode xmlAppSettings = xmlDocument.SelectSingleNode(@"configuration/appSettings");

                // RemoveConfigValue skips keys that are absent, so a second run finds nothing to
                // remove and still succeeds.
                if (xmlAppSettings != null)
                {
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "MetaHost");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "MetaHostPort");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "PSCVersion");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "UseDataSourceLdaps");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "DataSourcePass");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "Share");
                    RemoveConfigValue(xmlDocument, xmlAppSettings, "WebServiceId");
                }

                //Wert system.serviceModel\extensions\behaviorExtensions
                XmlNode xmlBehaviorExtensions = xmlDocument.SelectSingleNode(@"configuration/system.serviceModel/extensions/behaviorExtensions");

                if (xmlBehaviorExtensions != null)
                {
                    XmlNode xmlSettings = xmlBehaviorExtensions.SelectSingleNode("add[@name='JallavikSearchConnector']");

                    if (xmlSettings != null)
                    {
                        xmlBehaviorExtensions.RemoveChild(xmlSettings);
                    }
                }

                //Wert system.serviceModel\behaviors\serviceBehaviors\AuthenticationServiceTypeBehaviors
                XmlNode xmlserviceBehaviors = xmlDocument.SelectSingleNode(@"configuration/system.serviceModel/behaviors/serviceBehaviors/behavior[@name='AuthenticationServiceTypeBehaviors']");

                if (xmlserviceBehaviors != null)
                {
                    XmlNode xmlSettings = xmlserviceBehaviors.SelectSingleNode("JallavikSearchConnector");
                    if (xmlSettings != null)
                    {
                        xmlserviceBehaviors.RemoveChild(xmlSettings);
                    }
                }

                // The file is written even when nothing was removed.
                m_Log.Trace("Saving Web.config");
                xmlDocument.Save(sFilePath);
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error", ex);
                // Load, edit and save failures all report the error_OpenConfigFile text with the
                // file path.
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_OpenConfigFile");
                sError = string.Format(sFormat, sFilePath);
                m_Log.Error<Exception>("Error", ex);
                return false;
            }

            try
            {
                // File.Delete raises no error for a file that does not exist, so a run without a
                // backup still reaches return true. The backup is deleted, not restored, and
                // Web.config keeps the state just saved.
                File.Delete(sFilePath + "_original_JALLAVIK");
            }
            catch (Exception ex)
            {
                m_Log.Error("Error Remove file " + sFilePath + "_original_JALLAVIK", ex);
            }

            return true;
        }

        /// <summary>
        /// Copies only web.nlog from the install folder into sPath, overwriting any existing copy.
        /// </summary>
        public static bool CopyLogConfigFile(string sPath, out string sError, bool bIntern)
        {
            m_Log.Trace("Copy Files ENTER sPath = " + sPath);
            sError = string.Empty;
            string sDestFile = string.Empty;
            string sSourceFile = string.Empty;

            // The source is a fixed subfolder of the application base directory, not of the
            // current working directory.
            string sInstallPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LyncWWW");

            try
            {
                if (!Directory.Exists(sInstallPath))
                {
                    string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_CantFoundInstallFiles");
                    sError = string.Format(sFormat, sInstallPath);
                    m_Log.Fatal("Can't found install files on " + sInstallPath);
                    return false;
                }

                sSourceFile = Path.Combine(sInstallPath, "web.nlog");
                sDestFile = Path.Combine(sPath, "web.nlog");
                // A missing source file or target folder throws here. sSourceFile and sDestFile
                // are set first, so the error text names both.
                File.Copy(sSourceFile, sDestFile, true);
            }
            catch (Exception ex)
            {
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_CopyFile");
                sError = string.Format(sFormat, sSourceFile, sDestFile);
                m_Log.Error<Exception>("Error", ex);
                return false;
            }

            return true;

        }
            
        /// <summary>
        /// Copies every component file listed by Tools.GetWebComponentFileNames from the install
        /// folder into the web application folder, overwriting existing copies.
        /// </summary>
        public static bool CopyFiles(string sPath, out string sError, bool bIntern)
        {
            m_Log.Trace("Copy Files ENTER sPath = " + sPath);
            sError = string.Empty;
            string sDestFile = string.Empty;
            string sSourceFile = string.Empty;

            string sInstallPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LyncWWW");

            try
            {
                if (!Directory.Exists(sInstallPath))
                {
                    string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_CantFoundInstallFiles");
                    sError = string.Format(sFormat, sInstallPath);
                    m_Log.Fatal("Can't found install files on " + sInstallPath);
                    return false;
                }

                m_Log.Trace("Service directory: " + sPath);

                //Inetpub to bin
                string sBinPath = Path.Combine(sPath, @"bin");

                // web.nlog goes to sPath itself and every other name goes to sPath\bin. Example:
                // the list {web.nlog, A.dll} copies to sPath\web.nlog and sPath\bin\A.dll.
                string[] sFileNames = Tools.GetWebComponentFileNames();

                for (int i = 0; i < sFileNames.Length; i++)
                {
                    string sFileName = sFileNames[i];
                    sSourceFile = Path.Combine(sInstallPath, sFileName);

                    // The name match is exact and case-sensitive.
                    if (sFileNames[i] == "web.nlog")
                    {
                        sDestFile = Path.Combine(sPath, sFileName);
                        File.Copy(sSourceFile, sDestFile, true); 
                    }
                    else
                    {
                        // bin is not created here. If it is missing, File.Copy throws and the file
                        // that failed is named in sError, while files copied before the failure
                        // stay in place.
                        sDestFile = Path.Combine(sBinPath, sFileName);
                        File.Copy(sSourceFile, sDestFile, true);
                    }

                    
                }


            }
            catch (Exception ex)
            {
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_CopyFile");
                sError = string.Format(sFormat, sSourceFile, sDestFile);
                m_Log.Error<Exception>("Error", ex);
                return false;
            }

            m_Log.Trace("Copy Files EXIT");
            return true;
        }

        public static bool RemoveFiles(String sPath, out string sError, bool bExtern = false)
        {
            sError = string.Empty;
            string sFile = string.Empty;

            try
            {
                if (!Directory.Exists(sPath))
                {
                    m_Log.Fatal("Can't found Director " + sPath);
                    string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_DirectoryNotFound");
                    sError = string.Format(sFormat, sPath);
                    return false;
                }

                // Path.GetDirectoryName strips the Ext or Int part again below. Both web.nlog and
                // bin are therefore looked up directly under the given sPath, whatever bExtern is.
                if (bExtern)
                    sPath = Path.Combine(sPath, @"Ext");
                else
                    sPath = Path.Combine(sPath, @"Int");

                string sFilePath = Path.Combine(Path.GetDirectoryName(sPath), "web.nlog");

                if (File.Exists(sFilePath))
                {
                    File.Delete(sFilePath);
                    m_Log.Trace("Remove web.log " + sFilePath);
                }

                string sBinPath = Path.Combine(Path.GetDirectoryName(sPath), @"bin");
               
                if (!Directory.Exists(sBinPath))
                {
                    m_Log.Fatal("Can't found Director " + sBinPath);
                    string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_DirectoryNotFound");
                    sError = string.Format(sFormat, sBinPath);
                    return false;
                }

                DirectoryInfo diSourceDirectory = new DirectoryInfo(sBinPath);

                //build only file names
                string[] sFileNames = Tools.GetWebComponentFileNames();

                // Only files whose names are on the component list are deleted, matched
                // case-sensitively by the array's default comparer, so any other file in bin
                // stays. sFile keeps the name being deleted for the error text.
                foreach (var fi in diSourceDirectory.GetFiles())
                {
                    //only file names in List to keep the others
                    if (sFileNames.Contains(fi.Name))
                    {
                        sFile = fi.Name;
                        fi.Delete();
                    }
                }                
            }
            catch (Exception ex)
            {
                // A failure before any bin file is reached, such as deleting web.nlog, leaves
                // sFile empty in the message.
                string sFormat = ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "error_RemoveFile");
                sError = string.Format(sFormat, sFile);
                m_Log.Error<Exception>("Error", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes the add element for sValueName in appSettings carry sValue, and returns true only
        /// when the XML changed. A missing key with a null value does nothing; a missing key with a
        /// value appends an add with key and value. A present key with a null value is removed, and
        /// one with a different value is updated. sOldValue is the stored value, or null when the
        /// key was missing.
        /// </summary>
        private static bool ChangeConfigValue(XmlDocument xmlDocument, XmlNode xmlAppSettings, string sValueName, string sValue, out string sOldValue)
        {
            bool bRet = false;
            sOldValue = null;

            XmlNode xmlSettings = xmlAppSettings.SelectSingleNode("add[@key='" + sValueName + "']");

            //Element nicht vorhanden, zufuegen
            if (xmlSettings == null)
            {
                if (sValue != null)
                {
                    XmlElement Settings = xmlDocument.CreateElement("add");
                    Settings.SetAttribute("key", sValueName);
                    Settings.SetAttribute("value", sValue);
                    xmlAppSettings.AppendChild(Settings);
                    m_Log.Trace(sValueName + " is null");
                    bRet = true;
                }
            }
            else
            {
                XmlElement element = (XmlElement)xmlSettings;
                // GetAttribute returns an empty string when the value attribute is absent, so such
                // an element is updated to any non-empty sValue.
                string sRealValue = element.GetAttribute("value");

                sOldValue = sRealValue;

                //Element vorhanden aber Wert Ungleich
                if (sRealValue != sValue)
                {
                    //Element loeschen
                    if (sValue == null)
                    {
                        xmlAppSettings.RemoveChild(xmlSettings);
                        m_Log.Trace(sValueName + " has changed from  " + sOldValue + " to null");
                    }
                    else
                    {
                        m_Log.Trace(sValueName + " has changed from  " + sOldValue  + " to " + sValue);
                        element.SetAttribute("value", sValue);
                    }

                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Removes only the first add element with this key; any further ones with the same key
        /// remain.
        /// </summary>
        private static void RemoveConfigValue(XmlDocument xmlDocument, XmlNode xmlAppSettings, string sValueName)
        {
            XmlNode xmlSettings = xmlAppSettings.SelectSingleNode("add[@key='" + sValueName + "']");

            if (xmlSettings != null)
            {
                xmlAppSettings.RemoveChild(xmlSettings);
            }
        }

        /// <summary>
        /// Returns null when appSettings or the key is missing, and an empty string when the key
        /// exists without a value attribute. Callers treat null as not configured. Only the first
        /// add with that key is read.
        /// </summary>
        private static string GetConfigValue(XmlDocument xmlDocument, string sValueName)
        {
            string sValue = null;
            //Wert appSettings
            XmlNode xmlAppSettings = xmlDocument.SelectSingleNode(@"configuration/appSettings");

            if (xmlAppSettings != null)
            {
                XmlNode xmlSettings = xmlAppSettings.SelectSingleNode("add[@key='" + sValueName + "']");
                if (xmlSettings != null)
                {
                    sValue = ((XmlElement)xmlSettings).GetAttribute("value");
                    m_Log.Trace(sValueName + " = " + sValue);
                }
            }

            return sValue;
        }

        /// <summary>
        /// Brings the pool of the /GroupExpansion application on iPort to Started, and returns true
        /// at once if it already is. Otherwise it waits up to about 4 seconds for the pool to reach
        /// Stopped, calls Start and polls every 3 seconds for up to
        /// m_iIISApplicationPoolTimeOutSec. It returns true once Start has been called, whatever
        /// state the pool reaches.
        /// </summary>
        public static bool StartService(int iPort)
        {
            string sError = string.Empty;

            string sApplicationPoolName = GetAppPoolName(iPort, out sError);
            m_Log.Trace("Start AppPool " + sApplicationPoolName + " Port:" + iPort.ToString());

            // Only an exception inside GetAppPoolName sets sError. When no site matches, the empty
            // pool name goes on to the lookup below.
            if (sError != string.Empty)
            {
                return false;
            }


            ServerManager serverManager = new ServerManager();
            // SingleOrDefault throws if more than one pool matches the name when case is ignored.
            // This call is outside any try.
            var oAppPool = serverManager.ApplicationPools.SingleOrDefault(apool => apool.Name.Equals(sApplicationPoolName, StringComparison.InvariantCultureIgnoreCase));

            if (oAppPool == null)
            {
                serverManager.Dispose();
                return false;
            }

            ObjectState eAppPoolStatus = ObjectState.Unknown;

            // Reading State can throw, so it is read once more after 5 seconds. A second failure
            // propagates to the caller.
            try
            {
                eAppPoolStatus = oAppPool.State;
            }
            catch (Exception ex)
            {
                m_Log.Debug<Exception>("Error Starting AppPool" , ex);
                m_Log.Trace("Waiting 5 secs for AppPoolStatus");
                Thread.Sleep(5000);
                eAppPoolStatus = oAppPool.State;
            }

            if (eAppPoolStatus == ObjectState.Started)
            {
                serverManager.Dispose();
                return true;
            }

            // Polls once a second, at most 4 times, for the pool to reach Stopped. Example: a pool
            // that stops after 2.5 seconds is seen as Stopped on the third poll.
            int iRetryStop = 0;
            //Wait until to stopping
            while (eAppPoolStatus != ObjectState.Stopped && iRetryStop < 4)
            {
                iRetryStop++;
                Thread.Sleep(1000);
                eAppPoolStatus = oAppPool.State;
            }

            //AppPool is still not stopped, cannot start
            if (oAppPool.State != ObjectState.Stopped)
            {
                serverManager.Dispose();
                return false;
            }

            // Start returns the state right after the request, and the loop below waits only while
            // that state is Starting.
            eAppPoolStatus = oAppPool.Start();

            int iWaitForRunning = 0;

            //Wait until service running or error
            while (eAppPoolStatus == ObjectState.Starting && iWaitForRunning < m_iIISApplicationPoolTimeOutSec)
            {
                // The counter grows by 3 for each 3-second sleep, so with the 300-second limit the
                // loop polls at most 100 times.
                iWaitForRunning += 3;
                Thread.Sleep(3000);
                eAppPoolStatus = oAppPool.State;
            }

            m_Log.Debug("StartAppPool has state {0}", oAppPool.State);

            serverManager.Dispose();
            return true;


        }

        /// <summary>
        /// Stops the pool of the /GroupExpansion application on iPort. It returns false when the
        /// pool is missing or not in Started, so an already stopped pool also yields false.
        /// Otherwise it calls Stop, polls every 3 seconds while the state is Stopping, and returns
        /// true only if the pool ends in Stopped.
        /// </summary>
        public static bool StopService(int iPort)
        {
            string sError = string.Empty;

            string sApplicationPoolName = GetAppPoolName(iPort, out sError);
            m_Log.Trace("Stopping AppPool " + sApplicationPoolName + " Port:" + iPort.ToString());

            if (sError != string.Empty)
            {
                return false;
            }

           

            ServerManager serverManager = new ServerManager();
            var oAppPool = serverManager.ApplicationPools.SingleOrDefault(apool => apool.Name.Equals(sApplicationPoolName, StringComparison.InvariantCultureIgnoreCase));

            // This State read is outside the try below, so an exception from it propagates
            // directly to the caller.
            if (oAppPool == null || oAppPool.State != ObjectState.Started)
            {
                serverManager.Dispose();
                return false;
            }

            ObjectState eAppPoolStatus = ObjectState.Unknown;

            try
            {
                eAppPoolStatus = oAppPool.State;
            }
            catch (Exception ex)
            {
                m_Log.Debug<Exception>("Error Stopping AppPool" , ex);
                m_Log.Trace("Waiting 5 secs for AppPoolStatus");
                Thread.Sleep(5000);
                eAppPoolStatus = oAppPool.State;
            }

            // Reached only when the pool was Started just above, so this exit applies only if it
            // stopped in the meantime.
            if (eAppPoolStatus == ObjectState.Stopped)
            {
                serverManager.Dispose();
                return true;
            }

            eAppPoolStatus = oAppPool.Stop();

            int iWaitForStopped = 0;

            //Wait until service stopped or error
            while (eAppPoolStatus == ObjectState.Stopping && iWaitForStopped < m_iIISApplicationPoolTimeOutSec)
            {
                iWaitForStopped += 3;
                Thread.Sleep(3000);
                eAppPoolStatus = oAppPool.State;
            }

            m_Log.Debug("StoppAppPool has state {0}", oAppPool.State);

            // A timeout while the pool is still Stopping, or any state other than Stopped, returns
            // false.
            if (oAppPool.State != ObjectState.Stopped)
            {
                serverManager.Dispose();
                return false;
            }


            serverManager.Dispose();
            return true;
        }

    }

}
