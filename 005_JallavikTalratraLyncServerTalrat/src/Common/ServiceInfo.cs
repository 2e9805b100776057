using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Details of this server for the log archive.
    /// </summary>
    public static class ServiceInfo
    {
        /// <summary>
        /// The system, and the state of IIS and the Lync server services (names starting with RTC).
        /// </summary>
        public static string Get()
        {
            StringBuilder sb = new StringBuilder(Environment.NewLine);
            sb.AppendLine("----------------------------- ServiceInfos -----------------------------");
            sb.AppendLine("Machine: " + Environment.MachineName + "  OS: " + Environment.OSVersion + "  CLR: " + Environment.Version);
            try
            {
                foreach (ServiceController service in ServiceController.GetServices().Where(s => s.ServiceName == "W3SVC" || s.ServiceName.StartsWith("RTC")))
                {
                    sb.AppendLine(service.ServiceName + " (" + service.DisplayName + "): " + service.Status);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Can't read services: " + ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Version and date of each web component in the bin folder sBinPath.
        /// </summary>
        public static string GetFileInfos(string sBinPath)
        {
            StringBuilder sb = new StringBuilder("Files in " + sBinPath + ":" + Environment.NewLine);
            foreach (string sFileName in Tools.GetWebComponentFileNames().Where(s => s != "web.nlog"))
            {
                string sFile = Path.Combine(sBinPath, sFileName);
                if (File.Exists(sFile))
                {
                    sb.AppendLine("  " + sFileName + " " + FileVersionInfo.GetVersionInfo(sFile).FileVersion + " " + File.GetLastWriteTime(sFile));
                }
                else
                {
                    sb.AppendLine("  " + sFileName + " not found");
                }
            }
            return sb.ToString();
        }
    }
}
