/*
 * Wraps Lync Server management cmdlets behind a lazily created shared instance. Each method that
 * calls a cmdlet builds a fresh runspace that imports the Lync module, runs one pipeline, closes
 * the runspace, and reports success as a bool, with a resource-based message in the out parameter.
 * GetShareFolderPath and GetLyncWebServiceInfos fill public fields (share UNC path, service id,
 * web ports, DL expansion URIs) and the private group expansion directories. GetWebServiceStatus
 * and the bin path properties then read those, so the info call has to come first. GetUsers and
 * GetClientPolicy load users and client policies into collections the caller owns, and the other
 * methods write policy changes back through Grant-, New-, Set- and Remove-CsClientPolicy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows;

using NLog;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin
{
    /// <summary>
    /// Declares no constructor, so the default public one exists alongside Instance. All state
    /// below is per object, except the logger and the lock, which are static.
    /// </summary>
    public class LyncServer
    {
        /// <summary>
        /// Marked volatile so that the unlocked first check in Instance reads the reference written
        /// inside the lock by another thread.
        /// </summary>
        private static volatile LyncServer m_Instance = null;
        /// <summary>
        /// The four port fields are filled only by GetLyncWebServiceInfos. A value that
        /// int.TryParse cannot read becomes 0, and 0 is also what makes that method fall back from
        /// the HTTP port to the HTTPS port.
        /// </summary>
        public int iPrimaryHttpPort = 0;
        public int iPrimaryHttpsPort = 0;
        public int iExternalHttpPort = 0;
        public int iExternalHttpsPort = 0;
        /// <summary>
        /// The two DL expansion URIs are copied as text from the WebServer service result and are
        /// not read again inside this class.
        /// </summary>
        public string sDLExpansionInternalUri;
        public string sDLExpansionExternalUri;
        /// <summary>
        /// UNC path of the FileStore service, set by GetShareFolderPath and passed on to
        /// WebServerTools.IsInstalledOrHasChanged in GetWebServiceStatus.
        /// </summary>
        public string sShareName;
        /// <summary>
        /// ServiceId of the WebServer service, set by GetLyncWebServiceInfos and also passed to
        /// IsInstalledOrHasChanged.
        /// </summary>
        public string sServiceID;

        /// <summary>
        /// Both statuses stay UNKNOWN until GetWebServiceStatus is called for the matching side
        /// (bIntern true or false).
        /// </summary>
        private E_WEBCONFIGSTATUS m_WebConfigStatusIntern = E_WEBCONFIGSTATUS.UNKNOWN;
        private E_WEBCONFIGSTATUS m_WebConfigStatusExtern = E_WEBCONFIGSTATUS.UNKNOWN;

        /// <summary>
        /// Physical group expansion directories, empty until GetLyncWebServiceInfos resolves them
        /// from the web ports. GetWebServiceStatus and the bin path properties depend on them.
        /// </summary>
        private string m_sGroupExpansionDirIntern = string.Empty;
        private string m_sGroupExpansionDirExtern = string.Empty;
        /// <summary>
        /// Filled only as out values of IsInstalledOrHasChanged, so they stay null until
        /// GetWebServiceStatus has run for that side.
        /// </summary>
        private string m_sOldVersionIntern;
        private string m_sOldVersionExtern;

        // Logger
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One lock object guards creation of the instance and also serializes GetUsers and
        /// ChangeUsersPolicy, so those two never run their cmdlets at the same time.
        /// </summary>
        static object m_SyncRoot = new object();

        public static LyncServer Instance
        {
            get
            {
                // The first check skips the lock once the instance exists. The second check inside
                // the lock stops two threads that both saw null from each creating an instance.
                if( m_Instance == null)
                {
                    lock( m_SyncRoot )
                    {
                        if ( m_Instance == null)
                            m_Instance = new LyncServer();
                    }
                }
                // Every caller after the first gets the same object, so the fields filled by one
                // caller are visible to all others.
                return m_Instance;
            }
        }

        /// <summary>
        /// Read-only view. Only GetWebServiceStatus with bIntern true changes this value.
        /// </summary>
        public E_WEBCONFIGSTATUS WebConfigStatusIntern
        {
            get
            {
                return m_WebConfigStatusIntern;
            }
        }

        /// <summary>
        /// Read-only view. Only GetWebServiceStatus with bIntern false changes this value.
        /// </summary>
        public E_WEBCONFIGSTATUS WebConfigStatusExtern
        {
            get
            {
                return m_WebConfigStatusExtern;
            }
        }

        public string sGroupExpansionDirIntern
        {
            get
            {
                return m_sGroupExpansionDirIntern;
            }
        }

        public string sGroupExpansionDirExtern
        {
            get
            {
                return m_sGroupExpansionDirExtern;
            }
        }

        public string sOldVersionIntern
        {
            get
            {
                return m_sOldVersionIntern;
            }
        }

        public string sOldVersionExtern
        {
            get
            {
                return m_sOldVersionExtern;
            }
        }

        public string sInternBinPath
        {
            get
            { 
                // Path.Combine appends "bin" to the directory. Before GetLyncWebServiceInfos has
                // set the directory it is empty, and Path.Combine("", "bin") yields the relative
                // path "bin".
                return System.IO.Path.Combine(m_sGroupExpansionDirIntern, "bin"); 
            }
        }

        public string sExternBinPath
        {
            get
            {
                // Same rule as sInternBinPath: an empty external directory gives the relative path
                // "bin".
                return System.IO.Path.Combine(m_sGroupExpansionDirExtern, "bin");
            }
        }

        /// <summary>
        /// Returns true only when the FileStore query yields at least one object. A cmdlet
        /// exception gives the error_PowerShellCmd text formatted with the command text and the
        /// exception message. An empty result or any other exception gives the error_PowerShellInit
        /// text.
        /// </summary>
        public bool GetShareFolderPath( out string sError )
        {
            m_Log.Trace("Enter Function");
            // Sets both the command text and the out parameter to empty in one statement, so
            // sError is empty on every success path.
            string sShellCommand = sError = string.Empty;

            // GetRunSpace returns the runspace unopened, so it is opened below and closed on each
            // exit path.
            Runspace runspace = GetRunSpace();
            try
            {
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command getCmd = new Command("Get-CsService");
                // CommandParameterCollection.Add with only a name adds a parameter called
                // FileStore that has no value.
                getCmd.Parameters.Add("FileStore");
                pipeline.Commands.Add(getCmd);

                Command selectCmd = new Command("Select-Object");
                string[] getValues = new string[] { "UncPath", "ServiceID" };
                selectCmd.Parameters.Add("Property", getValues);

                string fqdn = Common.Tools.GetLocalhostFqdn();
                // This string serves only as text for the trace log and the error message. The
                // pipeline runs only the Command objects added to pipeline.Commands.
                sShellCommand = "Get-CsService FileStore:" + fqdn + " | Select-Object UncPath, ServiceId";
                m_Log.Trace("ShellCommand: " + sShellCommand);
                Collection<PSObject> resultCollection = null;
                try
                {
                    // An exception thrown here is handled by the inner catch, which produces the
                    // command-specific message rather than the generic init message.
                    resultCollection = pipeline.Invoke();
                    PowerShellInstance.Streams.Error.ReadAll();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    runspace.Close(); 
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    return false;
                }                
                // Use foreach to loop through the output
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    m_Log.Trace("Result Count" + resultCollection.Count);
                    // When several FileStore services come back, each pass overwrites sShareName,
                    // so the last object's UncPath is kept.
                    foreach (PSObject outputItem in resultCollection)
                    {
                        // A null UncPath makes ToString throw, which the outer catch turns into
                        // the error_PowerShellInit text.
                        sShareName = outputItem.Members["UncPath"].Value.ToString();
                    }
                }
                else
                {
                    m_Log.Error("resultCollection is empty:" + sShellCommand);
                    // An empty or null result counts as failure, and sShareName keeps whatever
                    // value it held before.
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");                    
                    return false;
                }
                runspace.Close();
            }
            catch (Exception ex)
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }
            finally
            {
                runspace.Close();
            }
            
            return true;
        }

        /// <summary>
        /// Reads out some properties of Lync's Webserver (Get-CsService WebServer:)
        /// - PrimaryHttpPort
        /// - PrimaryHttpsPort
        /// - ExternalHttpPort
        /// - ExternalHttpsPort
        /// - DLExpansionInternalUri
        /// - DLExpansionExternalUri
        /// - sServiceId
        /// It also determines the physical locations of the web service
        /// </summary>
        /// <param name="sError"></param>
        /// <returns>True on Success; false otherwise.</returns>
        public bool GetLyncWebServiceInfos(out string sError)
        {
            m_Log.Trace("Enter Function");
            string sShellCommand = sError = string.Empty;

            // The share path has to be known before the web service data is useful to
            // GetWebServiceStatus, so a failure here returns at once with that method's error
            // text.
            if (!GetShareFolderPath(out sError))
            {
                return false;
            }

            Runspace runspace = GetRunSpace();
            try
            {
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command getCmd = new Command("Get-CsService");
                getCmd.Parameters.Add("WebServer");
                pipeline.Commands.Add(getCmd);

                Command selectCmd = new Command("Select-Object");
                string[] getValues = new string[] {"PrimaryHttpPort", "PrimaryHttpPort", "PrimaryHttpsPort", 
                    "ExternalHttpPort", "ExternalHttpsPort", "DLExpansionInternalUri", "DLExpansionExternalUri"
                };
                selectCmd.Parameters.Add("Property", getValues);

                string fqdn = Common.Tools.GetLocalhostFqdn();
                // Like the FileStore query, this string is used only for logs and messages, while
                // the pipeline runs the Command objects.
                sShellCommand = "Get-CsService WebServer:" + fqdn + " | Select-Object PrimaryHttpPort, PrimaryHttpsPort, ExternalHttpPort, ExternalHttpsPort, DLExpansionInternalUri, DLExpansionExternalUri, ServiceId";
                m_Log.Trace("ShellCommand: " + sShellCommand);
                Collection<PSObject> resultCollection = null;
                try
                {
                    resultCollection = pipeline.Invoke();
                    PowerShellInstance.Streams.Error.ReadAll();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    runspace.Close();
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    return false;
                }
                // Use foreach to loop through the output
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    m_Log.Trace("Result Count" + resultCollection.Count);
                    // Each result object overwrites all the public fields, so with several
                    // WebServer services the last object wins.
                    foreach (PSObject outputItem in resultCollection)
                    {
                        m_Log.Debug("PrimaryHttpPort:" + outputItem.Members["PrimaryHttpPort"].Value.ToString());
                        m_Log.Debug("PrimaryHttpsPort:" + outputItem.Members["PrimaryHttpsPort"].Value.ToString());
                        m_Log.Debug("ExternalHttpPort:" + outputItem.Members["ExternalHttpPort"].Value.ToString());
                        m_Log.Debug("ExternalHttpsPort:" + outputItem.Members["ExternalHttpsPort"].Value.ToString());
                        m_Log.Debug("DLExpansionInternalUri:" + outputItem.Members["DLExpansionInternalUri"].Value.ToString());
                        m_Log.Debug("DLExpansionExternalUri:" + outputItem.Members["DLExpansionExternalUri"].Value.ToString());

                        // TryParse writes 0 into the field when the text is not a number, for
                        // example "443" gives 443 but "" gives 0. Its bool result is ignored, so a
                        // parse failure is not reported.
                        int.TryParse(outputItem.Members["PrimaryHttpPort"].Value.ToString(),    out iPrimaryHttpPort);
                        int.TryParse(outputItem.Members["PrimaryHttpsPort"].Value.ToString(),   out iPrimaryHttpsPort);
                        int.TryParse(outputItem.Members["ExternalHttpPort"].Value.ToString(),   out iExternalHttpPort);
                        int.TryParse(outputItem.Members["ExternalHttpsPort"].Value.ToString(),  out iExternalHttpsPort);
                        // ToString on a null member value throws, and the outer catch then returns
                        // false with the error_PowerShellInit text. Some fields may already hold
                        // values from this object by then.
                        sDLExpansionInternalUri = outputItem.Members["DLExpansionInternalUri"].Value.ToString();
                        sDLExpansionExternalUri = outputItem.Members["DLExpansionExternalUri"].Value.ToString();
                        // ServiceId is read from the result here, even though it is not in the
                        // Select-Object property list above.
                        sServiceID              = outputItem.Members["ServiceId"].Value.ToString(); 
                    }
                }
                else
                {
                    m_Log.Error("resultCollection is empty:" + sShellCommand);
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                    return false;
                }
                runspace.Close();
            }
            catch (Exception ex)
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }
            finally
            {
                runspace.Close();
            }

            // Runs only after the runspace is closed. It maps the ports to physical directories
            // through WebServerTools, which reports failure by leaving a non-empty sError.
            try
            {
                // Get the physical path of web service
                if (iPrimaryHttpPort != 0)
                {
                    m_sGroupExpansionDirIntern = WebServerTools.GetGroupExpansionDir(iPrimaryHttpPort, out sError);
                    // Failure is detected from the error text, not from the returned directory.
                    // The callee's message stays in sError for the caller.
                    if (sError != string.Empty)
                    {
                        m_Log.Error("Can't get m_sGroupExpansionDirIntern iPrimaryHttpPort:" + iPrimaryHttpPort);
                        return false;
                    }
                }
                else
                {
                    m_sGroupExpansionDirIntern = WebServerTools.GetGroupExpansionDir(iPrimaryHttpsPort, out sError);
                    if (sError != string.Empty)
                    {
                        m_Log.Error("Can't get m_sGroupExpansionDirIntern iPrimaryHttpsPort:" + iPrimaryHttpsPort);
                        return false;
                    }
                }
                // The external directory is chosen the same way: the external HTTP port if it is
                // non-zero, otherwise the external HTTPS port.
                if (iExternalHttpPort != 0)
                {
                    m_sGroupExpansionDirExtern = WebServerTools.GetGroupExpansionDir(iExternalHttpPort, out sError);
                    if (sError != string.Empty)
                    {
                        m_Log.Error("Can't get m_sGroupExpansionDirIntern iPrimaryHttpPort:" + iPrimaryHttpPort);
                        return false;
                    }
                }
                else
                {
                    m_sGroupExpansionDirExtern = WebServerTools.GetGroupExpansionDir(iExternalHttpsPort, out sError);
                    if (sError != string.Empty)
                    {
                        m_Log.Error("Can't get m_sGroupExpansionDirIntern iPrimaryHttpPort:" + iPrimaryHttpsPort);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("GroupExpansionDirError", ex);
                // Unlike the other failure paths, this one returns the raw exception message
                // instead of a resource text.
                sError = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the internal or external web service directory against the configuration store
        /// and the connector token, using the directory, share name and service id that
        /// GetLyncWebServiceInfos stored. The resulting status and previous version are kept on
        /// this object for the matching side.
        /// </summary>
        public bool GetWebServiceStatus(ConfigurationStore ConfigStore, string sSearchConnectorPublicKeyToken, bool bIntern, out string sError)
        {
            sError = string.Empty;
            if (bIntern)
            {
                m_WebConfigStatusIntern = WebServerTools.IsInstalledOrHasChanged(m_sGroupExpansionDirIntern, ConfigStore, sSearchConnectorPublicKeyToken, sShareName, sServiceID, out m_sOldVersionIntern, out sError);
                // Only an ERROR status counts as failure. Every other status, UNKNOWN included,
                // returns true.
                return (m_WebConfigStatusIntern == E_WEBCONFIGSTATUS.ERROR) ? false : true;

            }
            else
            {
                m_WebConfigStatusExtern = WebServerTools.IsInstalledOrHasChanged(m_sGroupExpansionDirExtern, ConfigStore, sSearchConnectorPublicKeyToken, sShareName, sServiceID, out m_sOldVersionExtern, out sError);
                return (m_WebConfigStatusExtern == E_WEBCONFIGSTATUS.ERROR) ? false : true;
            }
        }

        /// <summary>
        /// Replaces the contents of LyncUserOriginal with every Lync user that has an identity,
        /// linking each one to a policy object from LyncPolicies. Runs under the shared lock so it
        /// does not overlap with ChangeUsersPolicy.
        /// </summary>
        public bool GetUsers( LyncPolicyCollection LyncPolicies, List<LyncUser> LyncUserOriginal, out string sError )
        {
            m_Log.Trace("GetUsers ENTER");
            string sShellCommand = sError = string.Empty;
            lock (m_SyncRoot)
            {
                Runspace runspace = GetRunSpace();
                try
                {
                    // The list is cleared before anything can fail. A failed call therefore leaves
                    // it empty, or partly filled if an exception occurs in the middle of the loop.
                    LyncUserOriginal.Clear();

                    RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    PowerShell PowerShellInstance = PowerShell.Create();
                    PowerShellInstance.Runspace = runspace;

                    Command getCmd = new Command("Get-CsUser");
                    pipeline.Commands.Add(getCmd);

                    Command selectCmd = new Command("Select-Object");
                    string[] getValues = new string[] { "Identity", "ClientPolicy", "DisplayName", "SamAccountName" };
                    selectCmd.Parameters.Add("Property", getValues);

                    // Text for the error message only. The pipeline runs Get-CsUser alone.
                    sShellCommand = "Get-CsUser | Select-Object Identity,ClientPolicy,DisplayName,SamAccountName";
                    Collection<PSObject> resultCollection = null;
                    try
                    {
                        resultCollection = pipeline.Invoke();
                        PowerShellInstance.Streams.Error.ReadAll();
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Error", ex);
                        string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                        sError = string.Format(sTmp, sShellCommand, ex.Message);
                        runspace.Close();
                        return false;
                    }
                    if (resultCollection != null && resultCollection.Count > 0)
                    {
                        foreach (PSObject outputItem in resultCollection)
                        {
                            // Objects without an Identity are skipped silently and are not counted
                            // as errors.
                            if (outputItem.Members["Identity"].Value != null)
                            {
                                LyncUser user = new LyncUser();
                                user.sIdentity = outputItem.Members["Identity"].Value.ToString();
                                // A user with no client policy gets
                                // LyncPolicies.DefaultLyncPolicy. Otherwise the policy is looked
                                // up by the name the cmdlet returned.
                                if (outputItem.Members["ClientPolicy"].Value != null)
                                {
                                    string sTagName = outputItem.Members["ClientPolicy"].Value.ToString();
                                    user.ClientPolicy = LyncPolicies.GetPolicyByName(sTagName);
                                }
                                else
                                {
                                    user.ClientPolicy = LyncPolicies.DefaultLyncPolicy;
                                }
                                if (outputItem.Members["DisplayName"].Value != null)
                                {
                                    user.sDisplayName = outputItem.Members["DisplayName"].Value.ToString();
                                }
                                else
                                {
                                    m_Log.Trace("NO DisplayName for " + user.sClientPolicy);
                                }
                                // SamAccountName is read without a null check, so a missing value
                                // throws and ends the call through the outer catch with the
                                // error_PowerShellInit text.
                                user.sSamAccountName = outputItem.Members["SamAccountName"].Value.ToString();

                                LyncUserOriginal.Add(user);
                            }
                        }
                    }
                    else
                    {
                        // An empty user list is treated as a failure, reported with the command
                        // text and an empty detail message.
                        runspace.Close();
                        m_Log.Error("Result is empty:" + sShellCommand);
                        string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                        sError = string.Format(sTmp, sShellCommand, string.Empty);

                        return false;
                    }
                    runspace.Close();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                    runspace.Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends Grant-CsClientPolicy for each modified user whose client policy changed, one call
        /// per user, reusing one runspace and one PowerShell instance. Runs under the shared lock.
        /// </summary>
        public bool ChangeUsersPolicy( LyncPolicyCollection LyncPolicies, LyncUsersCollection LyncUsers, out string sError )
        {
            m_Log.Trace("ChangeUsersPolicy ENTER " );

            sError = string.Empty;
            string sShellCommand = string.Empty;
            lock (m_SyncRoot)
            {
                try
                {
                    // The using blocks dispose the runspace and the PowerShell instance on every
                    // exit, including the early return inside the loop.
                    using (Runspace runspace = GetRunSpace())
                    {
                        runspace.Open();
                        using (PowerShell PowerShellInstance = PowerShell.Create())
                        {
                            PowerShellInstance.Runspace = runspace;

                            foreach (LyncUser user in LyncUsers.GetModifiedUsers())
                            {
                                // Users that are modified without a policy change are passed over,
                                // so they cause no cmdlet call.
                                if (LyncUsers.HasClientPolicyChanged(user))
                                {
                                    // The "{null}" text appears only in the log. The PolicyName
                                    // parameter below is given the property value itself, which
                                    // may be null.
                                    string sPolicyName = (user.sClientPolicy == null) ? "{null}" : user.sClientPolicy;
                                    m_Log.Trace("Process User " + user.sDisplayName + " Policy:" + sPolicyName + " IsSelected:" + user.bIsSelected.ToString());
                                    // AddCommand appends to the instance's current pipeline, so
                                    // without this Clear the previous user's command would still
                                    // be part of the next call.
                                    PowerShellInstance.Commands.Clear();
                                    PowerShellInstance.AddCommand("Grant-CsClientPolicy");
                                    PowerShellInstance.AddParameter("Identity", user.sIdentity);
                                    m_Log.Trace("Add Policy " + user.sClientPolicy + " to User " + user.sDisplayName);
                                    PowerShellInstance.AddParameter("PolicyName", user.sClientPolicy);
                                    sShellCommand = "Grant-CsClientPolicy -Identity " + user.sIdentity + " -PolicyName " + user.sClientPolicy;
                                    try
                                    {
                                        m_Log.Trace(sShellCommand);
                                        PowerShellInstance.Invoke();
                                        // Non-terminating errors are only traced. A user whose
                                        // grant reports an error this way still counts as success.
                                        foreach (ErrorRecord errResult in PowerShellInstance.Streams.Error.ReadAll())
                                        {
                                            m_Log.Trace(errResult.ErrorDetails);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The first exception ends the loop. Grants already made
                                        // for earlier users stay applied, and the users after this
                                        // one are not processed.
                                        m_Log.Error("Error", ex);
                                        runspace.Close();
                                        string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                                        sError = string.Format(sTmp, sShellCommand, ex.Message);
                                        return false;
                                    }
                                }
                            }
                            runspace.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                    return false;
                }
            }
            sError = string.Empty;
            return true;
        }
        /// <summary>
        /// Reloads every client policy into LyncPolicies. The "Global" policy becomes
        /// DefaultLyncPolicyOriginal, and the others go into LyncPolicyOriginal under their name
        /// with "Tag:" removed.
        /// </summary>
        public bool GetClientPolicy( LyncPolicyCollection LyncPolicies, out string sError )
        {
            m_Log.Trace("Enter Function");
            sError = string.Empty;

            string sShellCommand = string.Empty;
            try
            {
                // Cleared up front, so the list holds only the policies from this call, or none if
                // the call fails. DefaultLyncPolicyOriginal is not reset here.
                LyncPolicies.LyncPolicyOriginal.Clear();

                Runspace runspace = GetRunSpace();
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command getCmd = new Command("Get-CsClientPolicy");
                pipeline.Commands.Add(getCmd);

                Command selectCmd = new Command("Select-Object");
                string[] getValues = new string[] { "Identity", "AddressBookAvailability"};
                selectCmd.Parameters.Add("Property", getValues);

                // Text for the log and the error message. The pipeline runs only
                // Get-CsClientPolicy.
                sShellCommand = "Get-CsClientPolicy | Select-Object Identity, AddressBookAvailability";
                m_Log.Trace("Shell Command: " + sShellCommand);
                Collection<PSObject> resultCollection = null;
                try
                {
                    resultCollection = pipeline.Invoke();
                    PowerShellInstance.Streams.Error.ReadAll();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    runspace.Close();
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    return false;
                }
                // Unlike GetUsers, an empty result is not an error here. The method returns true
                // with an empty list.
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    m_Log.Trace("Result Count" + resultCollection.Count);
                    foreach (PSObject outputItem in resultCollection)
                    {
                        string sName = outputItem.Members["Identity"].Value.ToString();
                        string sAddressBookAvailability = outputItem.Members["AddressBookAvailability"].Value.ToString();
                        bool isEnabled = false;
                        // Only the exact text "WebSearchOnly" counts as enabled. Any other
                        // AddressBookAvailability value, such as "WebSearchAndFileDownload", gives
                        // false, and the raw text is kept in the policy as well.
                        if (sAddressBookAvailability == "WebSearchOnly")
                            isEnabled = true;

                        LyncPolicy pol = new LyncPolicy(sName, isEnabled, sAddressBookAvailability);
                        // The Identity is compared before "Tag:" is removed, so only the identity
                        // "Global" itself becomes the default policy.
                        if (sName == "Global")
                        {
                            LyncPolicies.DefaultLyncPolicyOriginal = pol;
                            m_Log.Trace("Add DefaultLyncPolicyOriginal");
                        }
                        else
                        {
                            // Replace removes every occurrence of "Tag:", not just a leading one.
                            // For example, "Tag:Sales" becomes "Sales".
                            pol.sName = pol.sName.Replace("Tag:", "");
                            m_Log.Trace("Add Policy Name " + pol.sName);
                            LyncPolicies.LyncPolicyOriginal.Add(pol);
                        }
                        m_Log.Trace("add Policy " + outputItem.Members["Identity"].Value.ToString() + " to List");
                    }
                }

                runspace.Close();

            }
            catch ( Exception ex )
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a client policy named after newPolicy.sName. It uses the same
        /// enabled-to-availability mapping that GetClientPolicy reads back, so a policy created
        /// enabled reloads as enabled.
        /// </summary>
        public bool AddClientPolicy( LyncPolicy newPolicy, out string sError)
        {
            sError = string.Empty;
            string sName = newPolicy.sName;
            m_Log.Trace("Enter AddClientPolicy for " + sName);
            string sShellCommand = string.Empty;
            try
            {
                Runspace runspace = GetRunSpace();
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command setCmd = new Command("New-CsClientPolicy");
                setCmd.Parameters.Add("Identity", sName);
                // An enabled policy gets WebSearchOnly and a disabled one gets
                // WebSearchAndFileDownload, which is the inverse of the test in GetClientPolicy.
                if (newPolicy.bIsEnabled)
                {
                    setCmd.Parameters.Add("AddressBookAvailability", "WebSearchOnly");
                    sShellCommand = "New-CsClientPolicy -Identity " + sName + " -AddressBookAvailability WebSearchOnly";
                }
                else
                {
                    setCmd.Parameters.Add("AddressBookAvailability", "WebSearchAndFileDownload");
                    sShellCommand = "New-CsClientPolicy -Identity " + sName + " -AddressBookAvailability WebSearchAndFileDownload";
                }                
                pipeline.Commands.Add(setCmd);
                Collection<PSObject> resultCollection = null;
                try
                {
                    resultCollection = pipeline.Invoke();
                    // Turns a non-terminating cmdlet error into an exception, so the catch below
                    // reports it with the command-specific message instead of returning true.
                    ThrowOnPipelineError(pipeline);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    runspace.Close();
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    return false;
                }
                // Cmdlet output is only traced and does not affect the result.
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    m_Log.Trace("Result Count" + resultCollection.Count);
                    foreach (PSObject outputItem in resultCollection)
                    {
                        m_Log.Trace(outputItem.ToString());
                    }
                }
                runspace.Close();

            }
            catch (Exception ex)
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Changes the address book availability of an existing policy with Set-CsClientPolicy,
        /// using the same enabled/disabled mapping as AddClientPolicy. The identity is policy.sName
        /// as stored, which for tagged policies is the name with "Tag:" removed.
        /// </summary>
        public bool ModifyClientPolicy(LyncPolicy policy, out string sError)
        {
            sError = string.Empty;
            m_Log.Trace("Enter AddClientPolicy for " + policy.sName);
            string sShellCommand = string.Empty;
            try
            {
                Runspace runspace = GetRunSpace();
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command setCmd = new Command("Set-CsClientPolicy");
                setCmd.Parameters.Add("Identity", policy.sName);
                if (policy.bIsEnabled)
                {
                    m_Log.Trace("Enable Policy " + policy.sName);
                    setCmd.Parameters.Add("AddressBookAvailability", "WebSearchOnly");
                    sShellCommand = "Set-CsClientPolicy -Identity " + policy.sName + " -AddressBookAvailability WebSearchOnly";
                }
                else
                {
                    m_Log.Trace("Disable Policy " + policy.sName);
                    setCmd.Parameters.Add("AddressBookAvailability", "WebSearchAndFileDownload");
                    sShellCommand = "Set-CsClientPolicy -Identity " + policy.sName + " -AddressBookAvailability WebSearchAndFileDownload";
                }
                // The command text is traced before the call, so the log shows the attempted
                // change even when it fails.
                m_Log.Trace(sShellCommand);
                pipeline.Commands.Add(setCmd);
                Collection<PSObject> resultCollection = null;
                try
                {
                    resultCollection = pipeline.Invoke();
                    // Error records in the pipeline make the call fail, as in AddClientPolicy.
                    ThrowOnPipelineError(pipeline);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    runspace.Close();
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    return false;
                }
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    m_Log.Trace("Result Count" + resultCollection.Count);
                    foreach (PSObject outputItem in resultCollection)
                    {
                        m_Log.Trace(outputItem.ToString());
                    }
                }
                runspace.Close();
            }
            catch (Exception ex)
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }
            return true;

        }

        /// <summary>
        /// Removes the client policy with the given identity through Remove-CsClientPolicy. Both a
        /// thrown cmdlet error and a non-terminating one give the error_PowerShellCmd text with the
        /// command and the message.
        /// </summary>
        public bool DelClientPolicy(string sPolicyName, out string sError)
        {
            m_Log.Trace("Enter DelClientPolicy for " + sPolicyName);
            sError = string.Empty;
            string sShellCommand = string.Empty;
            try
            {
                Runspace runspace = GetRunSpace();
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                PowerShell PowerShellInstance = PowerShell.Create();
                PowerShellInstance.Runspace = runspace;

                Command setCmd = new Command("Remove-CsClientPolicy");
                setCmd.Parameters.Add("Identity", sPolicyName);
                sShellCommand = "Remove-CsClientPolicy -Identity " + sPolicyName;                
                pipeline.Commands.Add(setCmd);
                Collection<PSObject> resultCollection = null;
                try
                {
                    resultCollection = pipeline.Invoke();
                    // Any record in the pipeline's error stream is rethrown here, so a removal
                    // that reports an error comes back as false.
                    ThrowOnPipelineError(pipeline);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Error", ex);
                    string sTmp = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellCmd");
                    sError = string.Format(sTmp, sShellCommand, ex.Message);
                    runspace.Close();
                    return false;
                }
                if (resultCollection != null && resultCollection.Count > 0)
                {
                    foreach (PSObject outputItem in resultCollection)
                    {
                        m_Log.Trace(outputItem.ToString());
                    }
                }
                runspace.Close();

            }
            catch (Exception ex)
            {
                m_Log.Error("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_PowerShellInit");
                return false;
            }
            return true;
        }


        /// <summary>
        /// A non-terminating error of the cmdlet fails the call like a thrown one.
        /// </summary>
        private static void ThrowOnPipelineError(Pipeline pipeline)
        {
            // Only the first error record is read and becomes the exception message. Further
            // records are left in the stream.
            if (pipeline.Error.Count > 0)
            {
                throw new Exception(pipeline.Error.Read().ToString());
            }
        }

        /// <summary>
        /// Builds an unopened runspace from the default session state with the "Lync" module
        /// imported and an AuthorizationManager for the shell id "MyShellId". Callers open and
        /// close it themselves.
        /// </summary>
        private Runspace GetRunSpace()
        {
            m_Log.Trace("Enter Function");
            try
            {
                InitialSessionState InitialSessionState = InitialSessionState.CreateDefault();
                // Importing the module at session creation makes the Lync cmdlets available to
                // every pipeline created in this runspace.
                InitialSessionState.ImportPSModule(new[] { "Lync" });
                InitialSessionState.AuthorizationManager = new AuthorizationManager("MyShellId");
                Runspace runSpace = RunspaceFactory.CreateRunspace(InitialSessionState);
                if (runSpace == null)
                {
                    m_Log.Error("Runspace is null!!!");
                }
                return runSpace;
            }
            catch (Exception ex)
            {
                m_Log.Error("GetRunSpace Error", ex);
            }
            // Reached only after an exception has been logged. Callers then receive null instead
            // of a runspace.
            return null;
        }


    }
}
