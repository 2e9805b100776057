using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.ServiceProcess;
using NLog;
using System.Windows;
using System.Management;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public sealed class LyncServerSimulator
    {
        #region Static Members and the List
        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Double-checked lock on a volatile field so only one simulator instance is ever created.
        /// </summary>
        private static volatile LyncServerSimulator m_Instance;
        private static object m_SyncRoot = new Object();
        #endregion

        #region public members
        /// <summary>
        /// Konfigurationspfad des HTTP Ports
        /// </summary>
        public int iPrimaryHttpPort;
        public int iPrimaryHttpsPort;
        public int iExternalHttpPort;
        public int iExternalHttpsPort;
        public string sDLExpansionInternalUri;
        public string sDLExpansionExternalUri;
        private LyncPolicy m_DefaultPolicyForSimulator = null;
        #endregion

        #region private members
        private List<LyncPolicy> m_PolicyListForSimulator = new List<LyncPolicy>();
        private List<LyncUser> m_LyncUsersForSimulator = new List<LyncUser>();
        private E_WEBCONFIGSTATUS m_WebConfigStatusIntern = E_WEBCONFIGSTATUS.UNKNOWN;
        private E_WEBCONFIGSTATUS m_WebConfigStatusExtern = E_WEBCONFIGSTATUS.UNKNOWN;
        private string m_sGroupExpansionDirIntern = String.Empty;
        private string m_sGroupExpansionDirExtern = String.Empty;
        public string sShareName;
        public string sServiceID;
        private string m_sOldVersionIntern;
        private string m_sOldVersionExtern;
        #endregion
        /// <summary>
        /// Per-user delay in milliseconds; with 599 users GetUsers sleeps about 1.8 seconds.
        /// </summary>
        int m_iDelayPerUser = 3;
        int m_iDelayCommand = 100;

        /// <summary>
        /// Name letters include umlauts and ß, so generated names test non-ASCII handling.
        /// </summary>
        const string _chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZÖÜÄß";
        private readonly Random _rng  = new Random();

        #region public getter properties
        public E_WEBCONFIGSTATUS WebConfigStatusIntern
        {
            get { return m_WebConfigStatusIntern; }
        }
        public E_WEBCONFIGSTATUS WebConfigStatusExtern
        {
            get { return m_WebConfigStatusExtern; }
        }
        public string sGroupExpansionDirIntern
        {
            get { return m_sGroupExpansionDirIntern; }
        }
        public string sGroupExpansionDirExtern
        {
            get { return m_sGroupExpansionDirExtern; }
        }
        public string sOldVersionIntern
        {
            get { return m_sOldVersionIntern; }
        }
        public string sOldVersionExtern
        {
            get { return m_sOldVersionExtern; }
        }
        public string sInternBinPath
        {
            get { return Path.Combine(m_sGroupExpansionDirIntern, "bin"); }
        }
        public string sExternBinPath
        {
            get { return Path.Combine(m_sGroupExpansionDirExtern, "bin"); }
        }
        #endregion

        public static LyncServerSimulator Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (m_Instance == null)
                        {
                            // The constructor calls GenerateUsers, which locks m_SyncRoot again;
                            // this works because C# locks are reentrant on the same thread.
                            m_Instance = new LyncServerSimulator();
                        }
                    }
                }
                return m_Instance;
            }
        }

        private LyncServerSimulator()
        {
            // Simulate default Policy
            m_PolicyListForSimulator.Add(new LyncPolicy("Global", false, "WebSearchAndFileDownload"));

            // Twelve non-global policies are needed, since GetUsers picks indexes 0 to 11 from the
            // collection.
            m_PolicyListForSimulator.Add(new LyncPolicy("1", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("2", false, "WebSearchAndFileDownload"));
            m_PolicyListForSimulator.Add(new LyncPolicy("3", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("4", false, "WebSearchAndFileDownload"));
            m_PolicyListForSimulator.Add(new LyncPolicy("12", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("22", false, "WebSearchAndFileDownload"));
            m_PolicyListForSimulator.Add(new LyncPolicy("32", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("42", false, "WebSearchAndFileDownload"));
            m_PolicyListForSimulator.Add(new LyncPolicy("13", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("23", false, "WebSearchAndFileDownload"));
            m_PolicyListForSimulator.Add(new LyncPolicy("33", true, "WebSearchOnly"));
            m_PolicyListForSimulator.Add(new LyncPolicy("43", false, "WebSearchAndFileDownload"));

            // Users are created once per instance, so every GetUsers call returns the same user
            // objects with new random policies.
            GenerateUsers();
        }
        /// <summary>
        /// Getting Info about Lync Server Share Folder
        /// </summary>
        /// <param name="sError">Error detail infos</param>
        /// <returns>retVal - specified or not?</returns>
        private bool GetShareFolderPath(out string sError)
        {
            sError = string.Empty;
            sShareName = "share";
            Thread.Sleep(m_iDelayCommand);
            return true;
        }

        /// <summary>
        /// Getting Informationen about all Lync Webservices
        /// </summary>
        /// <returns> </returns>
        public bool GetLyncWebServiceInfos(out string sError)
        {
            sError = string.Empty;
            // Der Ordner für GroupExpansion ist im share. Wenn wir Ihn nicht bekommen dan bringt auch nichts anderes zu versuchen.
           if (!GetShareFolderPath(out sError))
                return false;

            // Hole die Lync WebService ID.
            sServiceID = "1-WebServices-1";
            Thread.Sleep(m_iDelayCommand);

            // Hole die Lync Ordner für GroupExpansion
            m_sGroupExpansionDirIntern = "X:\\GroupExpansionDirSimu\\Int";
            // sError is never changed after GetShareFolderPath here, so these checks never return
            // false.
            if (sError != string.Empty)
                return false;
            m_sGroupExpansionDirExtern = "X:\\GroupExpansionDirSimu\\Ext";
            if (sError != string.Empty)
                return false;

            return true;
        }

        /// <summary>
        /// Getting WebService status
        /// </summary>
        /// <param name="sSearchConnectorPublicKeyToken">Version of current WebService ASSEMBLY</param>
        /// <returns>WEBCONFIGSTATUS</returns>
        public bool GetWebServiceStatus(ConfigurationStore ConfigStore, string sSearchConnectorPublicKeyToken, bool bIntern, out string sError)
        {
            sError = string.Empty;

            if (bIntern)
            {
                m_WebConfigStatusIntern = WebServerTools.IsInstalledOrHasChanged(m_sGroupExpansionDirIntern, ConfigStore, sSearchConnectorPublicKeyToken, sShareName, sServiceID, out m_sOldVersionIntern, out sError);
                // Any status other than ERROR counts as success; the caller reads the detail from
                // the status properties.
                return !(m_WebConfigStatusIntern == E_WEBCONFIGSTATUS.ERROR);
            }
            else
            {
                m_WebConfigStatusExtern = WebServerTools.IsInstalledOrHasChanged(m_sGroupExpansionDirExtern, ConfigStore, sSearchConnectorPublicKeyToken, sShareName, sServiceID, out m_sOldVersionExtern, out sError);
                return !(m_WebConfigStatusExtern == E_WEBCONFIGSTATUS.ERROR);
            }
        }

        /// <summary>
        /// Simuliert das Holen der Benutzerliste und Policyliste aus Lync 2010/2013.
        /// Jeder Benutzer bekommt eine zufällige Policy zugeordnet.
        /// </summary>
        /// <param name="LyncPolicys">Liste der Clientpolicys</param>
        /// <param name="LyncUserOriginal">Listevon LyncUser</param>
        /// <param name="sError">Detailfehlermeldung</param>
        /// <returns>retVal - wurde Benutzerliste abgerufen</returns>
        public bool GetUsers(LyncPolicyCollection LyncPolicys, List<LyncUser> LyncUserOriginal, out string sError)
        {
            // GetClientPolicy refills the passed collection first, so the indexes used below refer
            // to the twelve simulated non-global policies; its error text is discarded.
            GetClientPolicy(LyncPolicys, out sError);
            sError = string.Empty;

            // The caller's list is emptied and refilled with the simulator's own user objects, not
            // copies.
            LyncUserOriginal.Clear();

            foreach (LyncUser User in m_LyncUsersForSimulator)
            {
                Thread.Sleep(m_iDelayPerUser);

                // Next(0, 13) yields 0 to 12; 12, about one user in thirteen, keeps the global
                // default policy and 0 to 11 index the collection.
                int number = new Random(Guid.NewGuid().GetHashCode()).Next(0, 13);
                if (number == 12)
                {
                    // Wir simulieren auch mal einen Benutzer der noch die Globalpolicy hat.
                    User.ClientPolicy = LyncPolicys.DefaultLyncPolicy;
                }
                else
                {
                    User.ClientPolicy = LyncPolicys[number];
                }
                LyncUserOriginal.Add(User);
            }

            return true;
        }

        /// <summary>
        /// Die Übergebene Benutzerliste mit der zugeordneten Policy abändern
        /// </summary>
        /// <param name="Policies">LyncPolicyCollection - Lync Policies beinhaltet auch 'DefaultLyncPolicy' aus LyncClientPolicy Sektion</param>
        /// <param name="LyncUsers">LyncUsersCollection mit geändertem 'ClientPolicy' aus Search Interceptor Admin</param>
        /// <param name="sError">Fehler während des Vorgangs</param>
        /// <returns>retVal wenn Änderung der Benutzer erfolgreich abgeschlossen</returns>
        public bool ChangeUsersPolicy(LyncPolicyCollection Policies, LyncUsersCollection LyncUsers, out string sError)
        {
            m_Log.Trace("ChangeUsersPolicy ENTER ");
            sError = string.Empty;

            return true;
        }

        /// <summary>
        /// Simulated Lync Client Policy search
        /// </summary>
        /// <param name="LyncPolicies">Empty list will be filled with the simulated policies</param>
        /// <param name="sError">detail error infos</param>
        /// <returns>retVal - run transaction successfully</returns> 
        public bool GetClientPolicy(LyncPolicyCollection LyncPolicies, out string sError)
        {
            sError = string.Empty;
            LyncPolicies.LyncPolicyOriginal.Clear();
            // Hole die List aus Lync 
            foreach (LyncPolicy Policy in m_PolicyListForSimulator)
            {
                // The policy named exactly "Global" becomes the default and is left out of the
                // indexed list.
                if (Policy.sName == "Global")
                {
                    LyncPolicies.DefaultLyncPolicyOriginal = Policy;
                    m_DefaultPolicyForSimulator = Policy;
                }
                else
                {
                    LyncPolicies.LyncPolicyOriginal.Add(Policy);
                }
                // A fixed 100 ms per policy; 13 policies add about 1.3 seconds per call.
                Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Modify Policy Settings of Lync Client Policies
        /// </summary>
        /// <param name="policy">Lyncpolicy to modify</param>
        /// <param name="sError">Fehlermeldung bei falscher Ausführung - sError</param>
        /// <returns>retVal - Änderung der Lync Policy ausgeführt</returns>
        public bool ModifyClientPolicy(LyncPolicy policy, out string sError)
        {
            sError = string.Empty;

            return true;
        }

        /// <summary>
        /// Add Policy Settings of Lync Client Policies
        /// </summary>
        /// <param name="newPolicy">Lyncpolicy to Add</param>
        /// <param name="sError">Fehlermeldung bei falscher Ausführung - sError</param>
        /// <returns></returns>
        public bool AddClientPolicy(LyncPolicy newPolicy, out string sError)
        {
            Thread.Sleep(m_iDelayCommand);

            if (newPolicy.bIsEnabled)
                m_PolicyListForSimulator.Add(new LyncPolicy("Tag:" + newPolicy.sName, true, "WebSearchOnly"));
            else if (!newPolicy.bIsEnabled)
                m_PolicyListForSimulator.Add(new LyncPolicy("Tag:" + newPolicy.sName, true, "WebSearchAndFileDownload"));


            sError = string.Empty;

            return true;
        }

        /// <summary>
        /// Delete Lync Client Policies with given name
        /// </summary>
        /// <param name="sPolicyName">Name der Lync Policy die gelöscht werden soll</param>
        /// <param name="sError">Detail Fehlermeldung beim löschen</param>
        /// <returns> retVal wenn Löschen der Lync Client Policy vollständig erfolgreich ausgeführt wurde</returns>
        public bool DelClientPolicy(string sPolicyName, out string sError)
        {
            sError = string.Empty;
            Thread.Sleep(m_iDelayCommand);
            return true;
        }

        /// <summary>
        /// Erstelle zufällige Test-Benutzer für den Simulator.
        /// </summary>
        private void GenerateUsers()
        {
            lock (m_SyncRoot)
            {
                // Erstelle 599 Benutzer um so viele wie möglich zu Testen.
                for (int i = 1; i < 600; i++)
                {
                    LyncUser user = new LyncUser();
                    user.sDisplayName = GetRandomUserName();
                    user.sIdentity = "CN=" + user.sDisplayName + ",CN=Users,DC=lynctest,DC=local";
                    user.sSamAccountName = "[" + i + "]" + user.sDisplayName.Replace(" ", ".");
                    m_LyncUsersForSimulator.Add(user);
                }
            }
        }

        private bool IsRandomSelected()
        {
            // Next(0, 2) yields 0 or 1, so true and false each come up about half the time.
            int number = new Random(Guid.NewGuid().GetHashCode()).Next(0, 2);
            return (number == 0) ? true : false;
        }

        private LyncPolicy GetRandomPolicy()
        {
            // Only the first five policies, "Global" through "4", can be picked.
            int number = new Random(Guid.NewGuid().GetHashCode()).Next(0, 5);
            return m_PolicyListForSimulator[number];
        }

        private string GetRandomUserName()
        {
            Random rnd = new Random(Guid.NewGuid().GetHashCode());
            // First name 3 to 9 letters, last name 5 to 21, because the upper bound of Next is
            // exclusive.
            int size = rnd.Next(3, 10);
            int size2 = rnd.Next(5, 22);
            return RandomString(size) + ' ' + RandomString(size2);
        }

        private string RandomString(int size)
        {
            var chars = new char[size];

            for (int i = 0; i < size; i++)
            {
                if (i == 0)
                {
                    // Only the first letter stays uppercase; the rest are lowered, giving names
                    // like "Müller"-shaped words.
                    chars[i] = _chars[_rng.Next(_chars.Length)];
                }
                else
                {
                    chars[i] = _chars[_rng.Next(_chars.Length)];
                    chars[i] = Char.ToLower(chars[i]);
                }
            }
            return new String(chars);
        }
    }
}
