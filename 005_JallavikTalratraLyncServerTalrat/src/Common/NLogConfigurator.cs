/*
 * Loads an NLog XML configuration from web.nlog into _NlogConfig, compares its file targets and
 * logger rules with the values in a ConfigurationStore, and writes the adjusted configuration back
 * to disk. ReadConfigFile has to succeed first, because HasChanges and ModifyAndWrite both read
 * the shared _NlogConfig and otherwise see only the empty default object. HasChanges and
 * ModifyAndWrite check and set the same four file-target values and the two rule levels, so after
 * a successful ModifyAndWrite the same store should report no changes.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.NLog4XML;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    internal class NLogConfigurator
    {
        private static NLog.Logger _Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced only when ReadConfigFile deserializes successfully, changed in place by
        /// ModifyAndWrite, and serialized as a whole by WriteConfigFile.
        /// </summary>
        private NLogConfiguration _NlogConfig = new NLogConfiguration();
        private const string LOG_TARGETNAME_FILE = "Logfile";
        private const string LOG_TARGETNAME_EVENTLOG = "EventLog";
        private const int LOGFILE_SIZE = 1024 * 1024 * 10;
        /// <summary>
        /// When old log files are deleted, maxArchiveFiles is set to one less than this, which is
        /// 9.
        /// </summary>
        public const int LogKeepFiles = 10;

        public const string sLogConfigFileName = "web.nlog";

        public NLogConfigurator()
        {
        }

        /// <summary>
        /// Returns a tri-state result: null if the file is missing or its XML cannot be parsed,
        /// false for any other read error, and true on success. On any failure the previous
        /// _NlogConfig is kept.
        /// </summary>
        public bool? ReadConfigFile(string sPath)
        {
            string sPathAndFile = Path.Combine(sPath, sLogConfigFileName);
            if (! System.IO.File.Exists(sPathAndFile))
            {
                _Log.Warn("Error NLog Config File not exists " + sPathAndFile);
                return null;
            }

            bool? bresult = false;
            StreamReader sr = null;
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(NLogConfiguration));
                sr = new StreamReader(sPathAndFile);
                _NlogConfig = (NLogConfiguration)xs.Deserialize(sr);
                sr.Close();
                bresult = true;
            }
            catch(Exception e)
            {
                // XmlSerializer wraps parse errors in an exception whose InnerException is the
                // XmlException. Any other error is logged and returns false.
                if (e.InnerException != null && e.InnerException.GetType() == typeof(XmlException))
                {
                    _Log.Error("Error parsing NLog Config File " + sPathAndFile, e.InnerException);
                    bresult = null;
                }
                else
                {
                    _Log.Error("Error reading NLog Config File " + sPathAndFile, e);
                    bresult = false;
                }
                if (sr != null)
                {
                    sr.Close();
                }

            }

            return bresult;
        }

        /// <summary>
        /// Returns true as soon as any checked value differs from the store. A break leaves only
        /// the inner loop, but bresult stays true. The expected file name is SearchLogIntern.log or
        /// SearchLogExtern.log inside ConfigStore.sLogDirectory.
        /// </summary>
        public bool HasChanges(ConfigurationStore ConfigStore, bool bIntern)
        {
            bool bresult = false;

            string sLogFileName = "SearchLog";
            if (bIntern)
            {
                sLogFileName += "Intern.log";
            }
            else
            {
                sLogFileName += "Extern.log";
            }

            string sNewLogFilePath = Path.Combine(ConfigStore.sLogDirectory, sLogFileName);

            foreach (object o in _NlogConfig.Items)
            {
                if (o.GetType() == typeof(NLog4XML.NLogTargets))
                {
                    foreach (NLog4XML.Target t in (o as NLog4XML.NLogTargets).Items)
                    {
                        if (t.GetType() == typeof(NLog4XML.File))
                        {
                            NLog4XML.File f = t as NLog4XML.File;
                            int iVal = int.MaxValue;
                            // If parsing fails, TryParse sets iVal to 0 and does not keep
                            // int.MaxValue. An empty or non-numeric maxArchiveFiles therefore
                            // differs from both int.MaxValue and 9 and is reported as a change.
                            int.TryParse(f.maxArchiveFiles, out iVal);
                            if (ConfigStore.bDontDeleteOldLogFiles && iVal != int.MaxValue)
                            {
                                bresult = true;
                                break;
                            }

                            if (!ConfigStore.bDontDeleteOldLogFiles && iVal != (LogKeepFiles - 1))
                            {
                                bresult = true;
                                break;
                            }

                            long lval = 10;
                            // A failed parse sets lval to 0, so the expected size becomes 0 bytes.
                            // For example, "25" becomes 25 * 1024 * 1024 = 26214400.
                            long.TryParse(ConfigStore.sMaxLogFileSizeMB, out lval);
                            lval = lval * 1024 * 1024;
                            if (lval != f.archiveAboveSize)
                            {
                                bresult = true;
                                break;
                            }

                            // This is an exact, case-sensitive string comparison, so a path that
                            // differs only in letter case or separators counts as a change.
                            if (f.fileName != sNewLogFilePath)
                            {
                                bresult = true;
                                break;
                            }
                        }
                    }
                }
                if (o.GetType() == typeof(NLog4XML.NLogRules))
                {
                    // Only rules whose writeTo is exactly "Logfile" or "EventLog" are compared.
                    // The enum level is compared as its integer value with the stored int.
                    foreach (NLog4XML.NLogLoggerRule n in (o as NLog4XML.NLogRules).logger)
                    {
                        if (n.writeTo == LOG_TARGETNAME_FILE)
                        {
                            if(((int)n.minlevel) != ConfigStore.iLogLevelFile)
                            {
                                bresult = true;
                                break;
                            }
                        }

                        if (n.writeTo == LOG_TARGETNAME_EVENTLOG)
                        {
                            if (((int)n.minlevel) != ConfigStore.iLogLevelEventLog)
                            {
                                bresult = true;
                                break;
                            }
                        }
                    }
                }
            }

            return bresult;
        }

        /// <summary>
        /// Applies the same settings that HasChanges checks to every File target and to the
        /// matching rules, then writes the file. It returns false if anything throws or the write
        /// fails, and the in-memory changes stay in _NlogConfig either way.
        /// </summary>
        public bool ModifyAndWrite(string sPath, ConfigurationStore ConfigStore, bool bIntern)
        {            
            bool bresult = false;
            string sFileName = Path.Combine(sPath, sLogConfigFileName);
            try
            {
                string sLogFileName = "SearchLog";
                if (bIntern)
                {
                    sLogFileName += "Intern.log";
                }
                else
                {
                    sLogFileName += "Extern.log";
                }

                string sNewLogFilePath = Path.Combine(ConfigStore.sLogDirectory, sLogFileName);
                foreach (object o in _NlogConfig.Items)
                {
                    if (o.GetType() == typeof(NLog4XML.NLogTargets))
                    {
                        foreach (NLog4XML.Target t in (o as NLog4XML.NLogTargets).Items)
                        {
                            if (t.GetType() == typeof(NLog4XML.File))
                            {
                                NLog4XML.File f = t as NLog4XML.File;
                                // Keeping old files is expressed as int.MaxValue archives.
                                // Otherwise 9 are kept, the same values HasChanges expects.
                                if (ConfigStore.bDontDeleteOldLogFiles)
                                {
                                    f.maxArchiveFiles = int.MaxValue.ToString();
                                }
                                else
                                {
                                    f.maxArchiveFiles = (LogKeepFiles - 1).ToString();
                                }

                                long lval = 0;
                                long.TryParse(ConfigStore.sMaxLogFileSizeMB, out lval);
                                lval = 10;
                                // The last TryParse decides the value. "25" gives 26214400 bytes,
                                // and text that is not a number gives 0.
                                long.TryParse(ConfigStore.sMaxLogFileSizeMB, out lval);
                                lval = lval * 1024 * 1024;
                                f.archiveAboveSize = lval;

                                f.fileName = sNewLogFilePath;
                            }
                        }
                    }
                    if (o.GetType() == typeof(NLog4XML.NLogRules))
                    {
                        foreach (NLog4XML.NLogLoggerRule n in (o as NLog4XML.NLogRules).logger)
                        {                            
                            if (n.writeTo == LOG_TARGETNAME_FILE)
                            {
                                // The stored int is cast directly to NLogLevel, so it must match
                                // the enum's numbering for the rule to get the intended level.
                                n.minlevel = (NLogLevel)ConfigStore.iLogLevelFile;
                            }

                            if (n.writeTo == LOG_TARGETNAME_EVENTLOG)
                            {
                                n.minlevel = (NLogLevel)ConfigStore.iLogLevelEventLog;
                            }                             
                        }
                    }
                }


                bresult = WriteConfigFile(sFileName);
            }
            catch(Exception e)
            {
                _Log.Error("Logfile ModifyAndWrite Error File " + sFileName, e);
            }
            
            return bresult;
        }

        /// <summary>
        /// Creates or overwrites the whole file with the current _NlogConfig. The using block
        /// closes the writer even when Serialize throws, and the exception is then logged and false
        /// is returned.
        /// </summary>
        private bool WriteConfigFile(string sPathAndFileName)
        {
            bool bresult = false;
            try
            {
                XmlSerializer xs = new XmlSerializer(_NlogConfig.GetType());
                using (StreamWriter sr = new StreamWriter(sPathAndFileName))
                {
                    xs.Serialize(sr, _NlogConfig);
                }
                bresult = true;
            }
            catch (Exception e)
            {
                _Log.Error("Error writing NLog Config File " + sPathAndFileName, e);
            }

            return bresult;
        }
    }
}
