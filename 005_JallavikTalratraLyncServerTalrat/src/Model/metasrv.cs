/*
 * Carries one server's metadata for XML deserialization and display: host name and IP, admin, LDAP
 * and LDAPS ports, an LDAPS flag and a version string. Only host raises PropertyChanged.
 * sSSLSupport turns the flag into localized Yes/No text.
 */
using System;
using System.Xml.Serialization;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    using System.ComponentModel;
    using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
    using System.Windows;

    /// <summary>
    /// AnonymousType with an empty-namespace root means the XML root element is expected to be
    /// named metasrv with no namespace.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class metasrv : INotifyPropertyChanged
    {
        private string hostField;
        private string hostipField;
        /// <summary>
        /// Ports are held as ushort, so the XML values must fit 0 to 65535 or deserialization
        /// fails.
        /// </summary>
        private ushort adminportField;
        private ushort ldapportField;
        private ushort ldapsportField;
        private byte ldapssupportedField;
        private string versionField;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <remarks/>
        public string host
        {
            get
            {
                return this.hostField;
            }
            set
            {
                this.hostField = value;
                // The only setter that raises PropertyChanged, so bindings see later changes to
                // host but not to the other properties.
                NotifyPropertyChanged("host");
            }
        }

        /// <remarks/>
        public string hostip
        {
            get
            {
                return this.hostipField;
            }
            set
            {
                this.hostipField = value;
            }
        }

        /// <remarks/>
        public ushort adminport
        {
            get
            {
                return this.adminportField;
            }
            set
            {
                this.adminportField = value;
            }
        }


        public ushort ldapport
        {
            get
            {
                return this.ldapportField;
            }
            set
            {
                this.ldapportField = value;
            }
        }

        public ushort ldapsport
        {
            get
            {
                return this.ldapsportField;
            }
            set
            {
                this.ldapsportField = value;
            }
        }

        public byte ldapssupported
        {
            get
            {
                return this.ldapssupportedField;
            }
            set
            {
                this.ldapssupportedField = value;
            }
        }

        /// <summary>
        /// Only ldapssupported equal to 1 gives the "Yes" resource text. Any other value, such as 0
        /// or 2, gives "No". Having no setter, it is skipped by XmlSerializer and computed fresh on
        /// each read.
        /// </summary>
        public String sSSLSupport
        {
            get
            {
                if (this.ldapssupportedField == 1)
                {
                    return Common.ResourceServices.GetResourceText(Application.Current.Resources, "Yes");
                }
                else
                {
                    return Common.ResourceServices.GetResourceText(Application.Current.Resources, "No");
                }
            }
        }
        /// <remarks/>
        public string version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }

        
    }
}
