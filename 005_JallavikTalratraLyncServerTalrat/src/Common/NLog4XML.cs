using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Log levels in the order of NLog.xsd, so a level's number is the one stored in
    /// ConfigurationStore.iLogLevelFile and iLogLevelEventLog.
    /// </summary>
    public enum NLogLevel { Off, Trace, Debug, Info, Warn, Error, Fatal }
}

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.NLog4XML
{
    // The parts of NLog.xsd that NLogConfigurator reads and changes in web.nlog. Everything else in
    // the file (other elements and attributes) is kept as read, so writing the file back loses nothing.

    [XmlRoot("nlog", Namespace = NLogConfiguration.XmlNamespace)]
    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class NLogConfiguration
    {
        public const string XmlNamespace = "http://www.nlog-project.org/schemas/NLog.xsd";

        [XmlElement("targets", typeof(NLogTargets))]
        [XmlElement("rules", typeof(NLogRules))]
        [XmlAnyElement]
        public object[] Items = new object[0];

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr;
    }

    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class NLogTargets
    {
        [XmlElement("target")]
        public Target[] Items = new Target[0];

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr;
    }

    /// <summary>
    /// A target; xsi:type names its kind (File, EventLog).
    /// </summary>
    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    [XmlInclude(typeof(File))]
    [XmlInclude(typeof(EventLog))]
    public class Target
    {
        private XmlAttribute[] m_AnyAttr;

        [XmlAttribute]
        public string name;

        [XmlAnyElement]
        public XmlElement[] Any;

        /// <summary>
        /// Without xsi:type, which the serializer writes itself (Mono's hands it over here too).
        /// </summary>
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr
        {
            get { return m_AnyAttr == null ? null : m_AnyAttr.Where(a => a.NamespaceURI != XmlSchema.InstanceNamespace).ToArray(); }
            set { m_AnyAttr = value; }
        }
    }

    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class File : Target
    {
        [XmlAttribute]
        public string fileName;

        [XmlAttribute]
        public long archiveAboveSize;

        [XmlAttribute]
        public string maxArchiveFiles;
    }

    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class EventLog : Target
    {
    }

    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class NLogRules
    {
        [XmlElement("logger")]
        public NLogLoggerRule[] logger = new NLogLoggerRule[0];
    }

    [XmlType(Namespace = NLogConfiguration.XmlNamespace)]
    public class NLogLoggerRule
    {
        private NLogLevel m_minlevel;

        [XmlAttribute]
        public string writeTo;

        /// <summary>
        /// Written only when read or set, so a rule given by level or levels stays as it was.
        /// </summary>
        [XmlAttribute]
        public NLogLevel minlevel
        {
            get { return m_minlevel; }
            set { m_minlevel = value; minlevelSpecified = true; }
        }

        [XmlIgnore]
        public bool minlevelSpecified;

        [XmlAnyElement]
        public XmlElement[] Any;

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr;
    }
}
