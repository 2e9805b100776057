/*
 * Wraps one LDAP connection to the directory server. The constructor stores the host, port, LDAPS
 * flag and password, asks FieldMapper for the attribute list, and binds at once through Connect.
 * GetMetaVersion and IsCorrectMetaVersion send requests with no base DN or filter to read single
 * server attributes. Search sends subtree queries under a fixed base and reconnects first when the
 * last bind failed or Dispose cleared the connection. Connect and Search share bIsConnected, which
 * records whether the latest bind succeeded.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Text;
using System.Net;
using System.Diagnostics;
using NLog;
using Jallavik.Talratra.LyncServer.SearchConnector.Data;

namespace Jallavik.Talratra.LyncServer.SearchConnector
{
    public class LdapConnector
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base DN for every Search, whose subtree scope covers everything under it.
        /// </summary>
        private string m_sTargetOU = "dc=web";          // Provide your search base
        public LdapConnection LdapConnection;

        /// <summary>
        /// Passed as the credential user name in Connect. With Basic auth it is sent as the DN of a
        /// simple bind.
        /// </summary>
        private string m_sUserName = "cn=root,dc=meta";
        private string m_sPasswort = "";

        private string m_sLdap_HostName;
        private int m_iLdap_Port;
        /// <summary>
        /// Attribute names fetched once in the constructor. Search asks the server to return only
        /// these attributes on each entry.
        /// </summary>
        private string[] m_LdapAttributes;

        private bool m_bUseDataSourceLdaps;

        /// <summary>
        /// True only after a Bind has succeeded. Search keeps trying to reconnect while it is
        /// false.
        /// </summary>
        private bool bIsConnected = false;
        

        private FieldMapper m_mapper;


        public bool bInUse = false;

        public LdapConnector(string sHostName, int iPort, bool bUseDataSourceLdaps, string sPasswort)
        {
            m_sLdap_HostName = sHostName;
            m_iLdap_Port = iPort;

            m_mapper = new FieldMapper();
            m_LdapAttributes = m_mapper.GetLdapFields();
            m_bUseDataSourceLdaps = bUseDataSourceLdaps;
            m_sPasswort = sPasswort;
            // Connect never throws. Its result decides whether Search sends requests or first
            // connects again.
            bIsConnected = Connect();
        }

        /// <summary>
        /// Builds a new connection on every call, replaces the field with it, then binds. When
        /// creation or Bind fails it returns false instead of throwing, and the field keeps the new
        /// unbound connection.
        /// </summary>
        public bool Connect()
        {
            try
            {
                m_Log.Trace("Connect to LDAP");
                m_Log.Trace("Connect to LDAP Usr:" + m_sUserName + " Port:" + m_iLdap_Port + " Host:" + m_sLdap_HostName);
                NetworkCredential cred = new NetworkCredential(m_sUserName, m_sPasswort);
                LdapDirectoryIdentifier id = new LdapDirectoryIdentifier(m_sLdap_HostName, m_iLdap_Port);
                LdapConnection = new LdapConnection(id);
                LdapConnection.Credential = cred;

                LdapConnection.SessionOptions.ProtocolVersion = 3;

                // SSL has to be set before Bind opens the socket. The configured port is used as
                // given, so with LDAPS on it has to be the server's LDAPS port.
                if (m_bUseDataSourceLdaps)
                {
                    m_Log.Trace("Use LDAPs!");
                    LdapConnection.SessionOptions.SecureSocketLayer = true;
                }

                // Basic is a simple bind, so the DN and password in the credential go to the
                // server as they are. Only the LDAPS option above encrypts them on the wire.
                LdapConnection.AuthType = AuthType.Basic;

                // Bind throws on rejected credentials or an unreachable host, and the catch turns
                // that into false.
                LdapConnection.Bind();
                m_Log.Trace("Connect to LDAP Leave");
                return true;
            }
            catch (Exception e)
            {
                m_Log.ErrorException("Error in Connect to LDAP", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the first metaVersion value from the first returned entry that has any
        /// attributes. No connection, no such entry, or an exception all give the same fallback
        /// string, so callers can't tell these cases apart.
        /// </summary>
        public string GetMetaVersion()
        {
            if (LdapConnection == null)
            {
                m_Log.Debug("Can't connect to Metadirectory!");
                return "xxxxx";
            }
            try
            {
                // No base DN or filter is set, and only metaVersion is requested.
                SearchRequest searchRequest = new SearchRequest();
                searchRequest.Attributes.Add("metaVersion");
                SearchResponse searchResponse = (SearchResponse)LdapConnection.SendRequest(searchRequest);
                foreach (SearchResultEntry entry in searchResponse.Entries)
                {
                    if (entry.Attributes != null && entry.Attributes.Count > 0)
                    {
                        string VersionString = entry.Attributes["metaVersion"][0].ToString();
                        m_Log.Debug("MetaVersion: " + VersionString);
                        return VersionString;
                    }
                }
            }
            catch (Exception ex)
            {
                
                m_Log.Error("Error", ex);
            }
            return "xxxxx";
        }

        /// <summary>
        /// Reads metaFeatures as an integer bit set and logs whether bits 2 and 4 are set. Returns
        /// false when no entry carries a value that parses as an integer. Exceptions are logged and
        /// fall through to the checks after the try.
        /// </summary>
        public bool IsCorrectMetaVersion()
        {
            bool bEnterpriseEd = false;
            bool bADConnector = false;
            bool bMetaFeaturesFound = false;
            m_Log.Trace("Check MetaDirectory Version");
            try
            {
                SearchRequest searchRequest = new SearchRequest();
                searchRequest.Attributes.Add("metaFeatures");
                SearchResponse searchResponse = (SearchResponse)LdapConnection.SendRequest(searchRequest);

                if (searchResponse == null)
                {
                    m_Log.Error("Can't get features response from MetaDirectory, stop processing");
                    return false;
                }
                if (searchResponse.Entries == null)
                {
                    m_Log.Error("Can't get features from MetaDirectory, stop processing");
                    return false;
                }

                int iFeatures = 0;
                foreach (SearchResultEntry entry in searchResponse.Entries)
                {
                    if (entry.Attributes != null)
                    {
                        // Entries without metaFeatures, or with a value that is not an integer,
                        // are skipped. TryParse writes the parsed number into iFeatures.
                        if ((entry.Attributes["metaFeatures"] != null) && (entry.Attributes["metaFeatures"][0] != null) 
                            && (int.TryParse(entry.Attributes["metaFeatures"][0].ToString(), out iFeatures)))
                        {
                            bMetaFeaturesFound = true;
                        }
                    }
                }

                if (bMetaFeaturesFound)
                {
                    // Bit test examples: 6 & 2 = 2, so bit 2 counts as set. 4 & 2 = 0, so it is
                    // logged as missing. Likewise, 6 & 4 is non-zero, so bit 4 passes.
                    if ((iFeatures & 2) != 0) 
                    {
                        bEnterpriseEd = true;
                        m_Log.Trace("Meta Version is ok.");
                    }
                    else
                    {
                        m_Log.Error("Meta Version is not Enterprise Version");
                    }
                    
                    if ((iFeatures & 4) != 0)
                    {
                        bADConnector = true;
                        m_Log.Trace("User Management is active.");
                    }
                    else
                    {
                        m_Log.Error("Meta AD user administration missing!");
                    }
                }
                
            }
            catch (Exception ex)
            {
                m_Log.ErrorException("Error", ex);
            }

            if (!bMetaFeaturesFound)
            {
                m_Log.Error("Can't get attribute metaFeatures from features of the MetaDirectory, checking Versionnumber");

                if (!bEnterpriseEd || !bADConnector)
                {
                    m_Log.Error("Can't get attribute metaFeatures from features of the MetaDirectory, stop processing"); 
                    bMetaFeaturesFound = false;
                }
            }
            return bMetaFeaturesFound;
        }

        /// <summary>
        /// Always returns true. The connection is disposed whether or not the last Connect
        /// succeeded, and the field is cleared so the next Search reconnects.
        /// </summary>
        public bool Dispose()
        {
            if (LdapConnection != null)
            {
                LdapConnection.Dispose();
                m_Log.Warn("LDAP Connection is Disposed");
            }
            LdapConnection = null;
            return true;
        }

        /// <summary>
        /// Returns null when no connection can be made or the request throws, so callers must
        /// check. iResultCount becomes the server-side size limit; when more entries match, the
        /// entries up to the limit are returned.
        /// </summary>
        public SearchResponse Search(string sFilter, int iResultCount, string sUserName)
        {
            SearchResponse oSearchResponse = null;

            try
            {
                m_Log.Trace("m_sTargetOU:" + m_sTargetOU + " sFilter:" + sFilter + "iResultCount:" + iResultCount.ToString());
                // Subtree search under m_sTargetOU that returns only the FieldMapper attributes.
                SearchRequest searchRequest = new SearchRequest(m_sTargetOU, sFilter, SearchScope.Subtree, m_LdapAttributes); // only look in this group!

                // ASCII encoding replaces every character outside 7-bit ASCII with '?', so such
                // names reach the server altered. A null user name throws here, and Search then
                // returns null.
                byte[] ascii = (new ASCIIEncoding()).GetBytes(sUserName);
                // Marked non-critical and server-side. A server that does not recognise this
                // control may ignore it and still run the search.
                DirectoryControl impersonateAuthority = new DirectoryControl("1.3.6.1.4.1.10924.233.12", ascii, false, true);
                searchRequest.Controls.Add(impersonateAuthority);
                
                
                // For example, a limit of 15 with 40 matching entries ends in SizeLimitExceeded,
                // which the first catch turns into the partial response.
                searchRequest.SizeLimit = iResultCount;
                // Dispose clears the connection, and a failed bind leaves it unbound, so this
                // reconnects on demand. If the reconnect fails, bIsConnected stays false, nothing
                // is sent, and the next search tries again.
                if (LdapConnection == null || !bIsConnected)
                {
                    m_Log.Warn("Reconnect to LDAP Server");
                    this.bIsConnected = this.Connect();
                }
                if (bIsConnected)
                {
                    oSearchResponse = (SearchResponse)LdapConnection.SendRequest(searchRequest);
                }
                else
                {
                    m_Log.Error("Can't search MetaDirectory because, there is no LDAP Connection"); 
                }
            }
            catch (DirectoryOperationException ex) when (ex.Response.ResultCode == ResultCode.SizeLimitExceeded)
            {
                // More entries match than the size limit allows: the server stops there and
                // still sends the entries found so far.
                oSearchResponse = (SearchResponse)ex.Response;
            }
            catch (Exception ex)
            {
                m_Log.ErrorException("Error in Search Filter:" + sFilter, ex);
            }
            if (oSearchResponse != null)
            {
                m_Log.Trace("response Count:" + oSearchResponse.Entries.Count.ToString());
            }
            return oSearchResponse;
        }
    }
}
