using System;
using System.Resources;
using System.Windows;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.Protocols;
using System.Net;
using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Wraps one LDAP connection to the directory server. Connect must succeed before
    /// IsCorrectMetaVersion, which otherwise reports a connect error; Dispose assumes a connection
    /// exists.
    /// </summary>
    public class MetaDirectory
    {
        // Konstruktor
        public MetaDirectory(string sHostName, int iPort, bool bUseDataSourceLdaps, string sPasswort)
        {
            m_sLdap_HostName = sHostName;
            m_iLdap_Port = iPort;
            m_bUseDataSourceLdaps = bUseDataSourceLdaps;
            m_sPasswort = sPasswort;

            m_Log.Trace("Get MetaDirectory Version");
        }

        /// <summary>
        /// Das ist die Methode um die Serverzertifikat zu prüfen. 
        /// </summary>
        /// <param name="ldapConnection">LdapConnection object</param>
        /// <param name="certificate">Certificate object</param>
        /// <returns></returns>
        private bool VerifyServerCertificate(LdapConnection ldapConnection, X509Certificate certificate)
        {
            X509Certificate2 cert = new X509Certificate2(certificate);
            return cert.Verify();
        }

        /// <summary>
        /// Mit dieser Methode wird die Verbindung zum MetaDirectory hergestellt
        /// </summary>
        /// <param name="sError">Fehler beim herstellen der Verbindung</param>
        /// <returns></returns>
        public bool Connect(out string sError)
        {
            sError = string.Empty;

            try
            {
                // The DNS check runs only for host names; an IPv4 or IPv6 address skips it.
                if (!Tools.IsIPV4Address(m_sLdap_HostName) && !Tools.IsIPV6Address(m_sLdap_HostName) && !Tools.CanDNSResolve(m_sLdap_HostName))
                {
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaDNSResolve");
                    return false;
                }

                // The log line holds user, port and host only; the password is never written to
                // the trace.
                m_Log.Trace("Connect to LDAP Usr:" + m_sUserName + " Port:" + m_iLdap_Port + " Host:" +m_sLdap_HostName);

                NetworkCredential UserCredential = new NetworkCredential(m_sUserName, m_sPasswort);

                // Create an Ldap connection
                LdapDirectoryIdentifier ConnectUri = new LdapDirectoryIdentifier(m_sLdap_HostName, m_iLdap_Port);
                m_LdapConnection = new LdapConnection(ConnectUri);

                m_LdapConnection.Credential = UserCredential;
                // LDAP protocol version 3 is set before Bind so the bind and later searches use v3
                // sessions.
                m_LdapConnection.SessionOptions.ProtocolVersion = 3;

                if (m_bUseDataSourceLdaps)
                {
                    m_Log.Trace("Use LDAPs!");
                    // SSL must be switched on before Bind; setting it after the connection is
                    // bound has no effect on that session.
                    m_LdapConnection.SessionOptions.SecureSocketLayer = true;
                }

                // Basic auth sends the simple bind with the fixed root DN and the stored password;
                // over a connection without LDAPS these travel unencrypted.
                m_LdapConnection.AuthType = AuthType.Basic;

                // Bind is where network, DNS, TLS and credential failures are all raised, so every
                // one of them ends in the catch below.
                m_LdapConnection.Bind();

                m_Log.Trace("Connect to LDAP Leave");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("Error in Connect to LDAP", ex);
                // The credential case is told apart by the LDAP result code 49 (invalid
                // credentials), which does not depend on the language of the message text.
                if (ex is LdapException && ((LdapException)ex).ErrorCode == 49)
                {
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaConnectCredential");
                }
                else
                {
                    sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaConnect");
                }
                
                return false;
            }
        }

        /// <summary>
        /// Das ist die Methode um die Version des MetaDirectory zu 
        /// prüfen. Für Lync brauchen wir einen Add oder -ES Version sowie
        /// eingeschalteten Benutzerverwaltung.
        /// </summary>
        /// <param name="sError"> Fehler beim der Prüfung</param>
        /// <returns></returns>
        public bool IsCorrectMetaVersion(out string sError)
        {
            // Status der Prüfung vom Versionsabruf
            bool _bVersionRight = false;
            // Status der Prüfung der Verwaltungsversion.
            bool _bVersionUserManagementActive = false;

            sError = string.Empty;

            if (m_LdapConnection == null)
            {
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaConnect");
                m_Log.Debug("Can't connect to Metadirectory!");
                return false;
            }

            m_Log.Trace("Check MetaDirectory Version");
            try
            {
                // Wir brauchen den Wert "MetaFeatures" vom MetaDirectory.
                SearchRequest Request = new SearchRequest();

                Request.Attributes.Add("metaFeatures");

                SearchResponse Response = (SearchResponse)m_LdapConnection.SendRequest(Request);

                // Wir prüfen das Ergebnis der Anfrage. Wenn nichts vorhanden wurden
                // wird sError mit einem Fehler gefüllt. So können wir auf einmal Prüfen ob
                // und warum das Abfrage nicht stimmte.
                int iMetaFeatures = 0;
                // If several entries come back, the value from the last entry with attributes
                // wins; with no entries iMetaFeatures stays 0 and both checks below fail.
                foreach (SearchResultEntry Entry in Response.Entries)
                {
                    if (Entry.Attributes != null)
                    {
                        if (Entry.Attributes.Count > 0)
                        {
                           // A value that does not parse leaves iMetaFeatures at 0, which reads as
                           // no features.
                           Int32.TryParse(Entry.Attributes["metaFeatures"][0].ToString(),out iMetaFeatures);
                        }
                    }
                }

                // Bit 2 marks the required edition and bit 4 active user management; for example
                // metaFeatures 6 passes both, 2 fails only the second, 4 fails only the first.
                if((iMetaFeatures & 2) != 0)
                {
                    _bVersionRight = true;
                    m_Log.Trace("Meta Version is ok.");
                }
                else
                {
                    // Both missing features are reported together, joined by one space, so the
                    // caller can show every reason in one message.
                    sError = sError + ResourceServices.GetResourceText(Application.Current.Resources, "error_WrongMetaVersion");
                    m_Log.Error("Meta Version is not Enterprise Version");
                }

                if ((iMetaFeatures & 4) != 0)
                {
                    _bVersionUserManagementActive = true;
                    m_Log.Trace("User Managment is active.");
                }
                else
                {
                    // Wenn sError schon einen Inhalt hat dan fügen wir einfach ein Leerzeichen an.
                    // Und dann ersetzen einfach die Fehlermeldung.
                    if (sError != string.Empty)
                        sError = sError + " ";
                    sError = sError + ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaUserManagmentNotActiv");
                    m_Log.Error("Meta AD user administration missing!");
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves both flags false, so the method returns false with the
                // connect error.
                m_Log.Error<Exception>("Error", ex);
                sError = ResourceServices.GetResourceText(Application.Current.Resources, "error_MetaConnect");
            }

            // Returns true only when both feature bits were found.
            if (!_bVersionRight || !_bVersionUserManagementActive)
                return false;

            return _bVersionRight & _bVersionUserManagementActive;
        }

        /// <summary>
        /// Eine netter Finalizer für die Connection
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Calling Dispose without a successful Connect, or twice, throws on the null
                // field; the catch logs it instead of passing it on.
                m_LdapConnection.Dispose();
                m_LdapConnection = null;
                m_Log.Warn("LDAP Connection is Disposed");
            }
            catch (Exception ex)
            {
                m_Log.Error<Exception>("LDAP Connection Disposed", ex);
            }
        }

        LdapConnection m_LdapConnection = null;
        string m_sLdap_HostName = null;
        int m_iLdap_Port;
        bool m_bUseDataSourceLdaps = false;
        /// <summary>
        /// The bind DN is fixed; only host, port, LDAPS and password come from the caller.
        /// </summary>
        string m_sUserName = "cn=root,dc=meta";
        string m_sPasswort = "";
        private static Logger m_Log = LogManager.GetCurrentClassLogger();
    }
}
