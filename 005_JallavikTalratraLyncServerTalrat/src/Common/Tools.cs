using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public static class Tools
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Folder next to this program that holds the files installed into the web service.
        /// </summary>
        private static string InstallFilesDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LyncWWW"); }
        }

        /// <summary>
        /// The files WebServerTools copies into (and removes from) a GroupExpansion folder;
        /// web.nlog goes into the folder itself, the others into its bin.
        /// </summary>
        public static string[] GetWebComponentFileNames()
        {
            return new string[] { "SearchConnector.dll", "NLog.dll", "web.nlog" };
        }

        /// <summary>
        /// Public key token of the search connector to install, as Web.config names it; empty when
        /// the assembly is missing or not signed.
        /// </summary>
        public static string GetPublicKeyToken()
        {
            try
            {
                byte[] token = AssemblyName.GetAssemblyName(Path.Combine(InstallFilesDir, "SearchConnector.dll")).GetPublicKeyToken();
                return (token == null) ? string.Empty : string.Concat(token.Select(b => b.ToString("x2")));
            }
            catch (Exception ex)
            {
                m_Log.Warn(ex, "Can't read the public key token of SearchConnector.dll");
                return string.Empty;
            }
        }

        public static bool CreateLogFileDir(string sLogDir)
        {
            try
            {
                Directory.CreateDirectory(sLogDir);
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error(ex, "Can't create log directory " + sLogDir);
                return false;
            }
        }

        /// <summary>
        /// Number of levels of sPath that do not exist yet, e.g. 2 for C:\a\b\c when only C:\a exists.
        /// </summary>
        public static int CountMissingSubDirs(string sPath)
        {
            int iCount = 0;
            string sDir = sPath.TrimEnd('\\', '/');
            while (!string.IsNullOrEmpty(sDir) && !Directory.Exists(sDir))
            {
                iCount++;
                sDir = Path.GetDirectoryName(sDir);
            }
            return iCount;
        }

        /// <summary>
        /// Deletes the search connector's log files in sLogDir, then sLogDir and its parents, as far
        /// as this tool created them (iCountSubDirs levels) and they are empty.
        /// </summary>
        public static bool RemoveLogDir(string sLogDir, int iCountSubDirs)
        {
            try
            {
                string sDir = sLogDir.TrimEnd('\\', '/');
                if (!Directory.Exists(sDir))
                {
                    return true;
                }
                foreach (string sFile in Directory.GetFiles(sDir, "SearchLog*.log"))
                {
                    File.Delete(sFile);
                }
                for (int i = 0; i < iCountSubDirs && Directory.Exists(sDir) && !Directory.EnumerateFileSystemEntries(sDir).Any(); i++)
                {
                    Directory.Delete(sDir);
                    sDir = Path.GetDirectoryName(sDir);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error(ex, "Can't remove log directory " + sLogDir);
                return false;
            }
        }

        public static string GetLocalhostFqdn()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            if (string.IsNullOrEmpty(properties.DomainName))
            {
                return properties.HostName;
            }
            return properties.HostName + "." + properties.DomainName;
        }

        public static bool IsIPV4Address(string sAddress)
        {
            IPAddress ip;
            return IPAddress.TryParse(sAddress, out ip) && ip.AddressFamily == AddressFamily.InterNetwork && sAddress.Split('.').Length == 4;
        }

        public static bool IsIPV6Address(string sAddress)
        {
            IPAddress ip;
            return IPAddress.TryParse(sAddress, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
        }

        public static bool CanDNSResolve(string sHostName)
        {
            try
            {
                return Dns.GetHostAddresses(sHostName).Length > 0;
            }
            catch (Exception ex)
            {
                m_Log.Warn(ex, "Can't resolve " + sHostName);
                return false;
            }
        }

        public static bool IsHostOrIPAddress(string sHost)
        {
            if (string.IsNullOrWhiteSpace(sHost))
            {
                return false;
            }
            return IsIPV4Address(sHost) || IsIPV6Address(sHost) || Uri.CheckHostName(sHost) == UriHostNameType.Dns;
        }

        /// <summary>
        /// True when sText holds only characters of a host name or IP address: ASCII letters,
        /// digits, '.', '-' and ':'. Empty text gives bAllowEmpty.
        /// </summary>
        public static bool ContainsOnlyDomainLetterOrDigits(string sText, bool bAllowEmpty)
        {
            if (string.IsNullOrEmpty(sText))
            {
                return bAllowEmpty;
            }
            return sText.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == ':');
        }

        /// <summary>
        /// Opens the help file next to this program, at sAnchor when one is given.
        /// </summary>
        public static void ShowHelp(string sAnchor)
        {
            string sHelpFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SearchInterceptorAdmin.chm");
            if (!File.Exists(sHelpFile))
            {
                m_Log.Warn("Help file not found: " + sHelpFile);
                return;
            }
            if (string.IsNullOrEmpty(sAnchor))
            {
                System.Windows.Forms.Help.ShowHelp(null, sHelpFile);
            }
            else
            {
                System.Windows.Forms.Help.ShowHelp(null, sHelpFile, System.Windows.Forms.HelpNavigator.Topic, sAnchor);
            }
        }

        public static void FlushLogManager()
        {
            NLog.LogManager.Flush();
        }
    }
}
