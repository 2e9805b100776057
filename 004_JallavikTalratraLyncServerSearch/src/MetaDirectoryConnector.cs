/*
 * Hooks into a WCF service as a message inspector that adds directory entries to address-book
 * search replies. SearchBehaviorExtensionElement lets configuration attach
 * SearchConnectorBehavior, which installs a MetaDirectorySearchConnector on each endpoint
 * dispatcher. The static constructor reads appSettings once, opens the shared LdapConnector, and
 * sets m_bAllowProcessing from the server's feature check. For each SearchAbEntry call,
 * AfterReceiveRequest resolves the caller's UPN and parses the body into an EntryRequest, which
 * WCF hands to BeforeSendReply. That method searches LDAP for the room the reply leaves, merges
 * the results into the reply XML, and rebuilds the message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Xml;
using System.Configuration;
using System.IO;
using System.DirectoryServices.Protocols;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using NLog;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Reflection;

using Jallavik.Talratra.LyncServer.SearchConnector.Data;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.SearchConnector
{
    /// <summary>
    /// Service behavior that does its work in ApplyDispatchBehavior. The other two interface
    /// methods are empty.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Class)]
    public class SearchConnectorBehavior : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            // Method purposely left unimplemented
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // ChannelDispatchers holds ChannelDispatcherBase items, and the cast skips any that
            // are not ChannelDispatcher. Each endpoint gets its own inspector instance, but every
            // instance shares the static state of MetaDirectorySearchConnector.
            for (int i = 0; i < serviceHostBase.ChannelDispatchers.Count; i++)
            {
                ChannelDispatcher dispatcher = serviceHostBase.ChannelDispatchers[i] as ChannelDispatcher;

                if (dispatcher != null)
                {
                    foreach (EndpointDispatcher endpointDispatcher in dispatcher.Endpoints)
                    {
                        endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new MetaDirectorySearchConnector());
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Method purposely left unimplemented
        }
    }

    /// <summary>
    /// Every field is static, so the configuration, the single LdapConnector, the domain context
    /// and the result cache are shared by all endpoints and all concurrent calls.
    /// </summary>
    public class MetaDirectorySearchConnector : IDispatchMessageInspector
    {
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        private static string m_sMetaHost;
        /// <summary>
        /// Default port, kept when MetaHostPort is missing or not an integer.
        /// </summary>
        private static int m_iMetaHostPort = 712;

        /// <summary>
        /// Read first by both inspector methods. While it is false, requests and replies pass
        /// through unchanged.
        /// </summary>
        private static bool m_bAllowProcessing = false;

        private static bool m_bUseDataSourceLdaps = false;
        private static string m_sDataSourcePass;

        private static LdapConnector m_LdapConnector;

        private static PrincipalContext m_principalContext;

        public static string m_sShareName;

        public static string m_sServiceID;

        /// <summary>
        /// Holds the last basic-search result list per user name, replaced on each basic search
        /// that finds entries, and read by DoChangeSearch. Nothing in this class removes entries,
        /// so it keeps one list for every user seen.
        /// </summary>
        private static ConcurrentDictionary<string, List<AbEntry>> m_SearchResponseCache = new ConcurrentDictionary<string, List<AbEntry>>();

        /// <summary>
        /// Runs once, before the type is first used. Configuration and the LDAP connection are
        /// therefore set up before any inspector handles a message.
        /// </summary>
        static MetaDirectorySearchConnector()
        {
            m_Log.Trace("Static MetaDirectorySearchConnector Constructor");
            //Load Configfile
            LoadConfig();
        }


        /// <summary>
        /// Order matters here. Host, port, LDAPS flag and password must be read before the
        /// LdapConnector is built, because its constructor binds at once.
        /// </summary>
        private static void LoadConfig()
        {
            m_sMetaHost = System.Configuration.ConfigurationManager.AppSettings["MetaHost"];
            m_Log.Trace("Get Metaserver " + m_sMetaHost + " from Config");

            string sMetaHostPort = System.Configuration.ConfigurationManager.AppSettings["MetaHostPort"];
            m_Log.Trace("Get Metaserver Port " + sMetaHostPort + " from Config");
            // For example, "1000" sets port 1000, while a missing or non-numeric value leaves 712.
            if (int.TryParse(sMetaHostPort, out int iMetaHostPort))
            {
                m_iMetaHostPort = iMetaHostPort;
            }

            m_sShareName = System.Configuration.ConfigurationManager.AppSettings["Share"];
            m_Log.Trace("Get Share " + m_sShareName + " from Config");

            m_sServiceID = System.Configuration.ConfigurationManager.AppSettings["WebServiceId"];
            m_Log.Trace("Get ServiceID " + m_sServiceID + " from Config");

            string sUseDataSourceLdaps = System.Configuration.ConfigurationManager.AppSettings["UseDataSourceLdaps"];
            // The comparison is case-insensitive, so "True" and "TRUE" both enable LDAPS. Any
            // other value, or a missing key, leaves it off.
            if (sUseDataSourceLdaps != null && sUseDataSourceLdaps.ToLower() == "true")
            {
                m_bUseDataSourceLdaps = true;
            }

            string sDataSourcePass = System.Configuration.ConfigurationManager.AppSettings["DataSourcePass"];
            // The config holds this value in encrypted form. When the key is missing, the password
            // stays null.
            if (sDataSourcePass != null)
            {
                m_sDataSourcePass = Encryption.DecryptString(sDataSourcePass);
            }

            m_LdapConnector = new LdapConnector(m_sMetaHost, m_iMetaHostPort, m_bUseDataSourceLdaps, m_sDataSourcePass);
            // Processing starts off and is switched on only when IsCorrectMetaVersion returns
            // true.
            m_bAllowProcessing = false;
            if (m_LdapConnector != null)
            {
                if (m_LdapConnector.IsCorrectMetaVersion())
                {
                    m_bAllowProcessing = true;
                }
            }

            string DomainName = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
            m_Log.Trace("DomainName: " + DomainName);
            // Context for the machine's own domain, used to turn caller SIDs into UPNs.
            m_principalContext = new PrincipalContext(ContextType.Domain, DomainName);

        }

        /// <summary>
        /// Rebuilds the connector and re-runs the feature check only when the field is null.
        /// Otherwise it returns the shared instance as it is.
        /// </summary>
        private LdapConnector _LdapConnector
        {
            get
            {
                if (m_LdapConnector == null)
                {
                    m_LdapConnector = new LdapConnector(m_sMetaHost, m_iMetaHostPort, m_bUseDataSourceLdaps, m_sDataSourcePass);
                    if (m_LdapConnector != null)
                    {
                        if (m_LdapConnector.IsCorrectMetaVersion())
                        {
                            m_bAllowProcessing = true;
                        }
                        else
                        {
                            m_bAllowProcessing = false;
                        }
                    }
                    else
                    {
                        m_Log.Warn("Can't connect to MetaDirectory");
                        m_bAllowProcessing = false;
                    }
                }
                return m_LdapConnector;
            }
        }

        /// <summary>
        /// Returns the parsed EntryRequest, which WCF passes back as correlationState to
        /// BeforeSendReply for the same call. Returning null tells BeforeSendReply to leave the
        /// reply alone. Every failure path logs and returns, so a problem here never stops the
        /// request from reaching the service.
        /// </summary>
        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            EntryRequest entryRequest = null;

            try
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Reset();
                stopWatch.Start();
                DateTime dateRequestStart = DateTime.Now;
                string sUserName = string.Empty;
                if (!m_bAllowProcessing)
                {
                    return null;
                }

                string action = request.Headers.Action;
                m_Log.Trace("Request Action:" + action);
                // Case-insensitive substring test on the SOAP action, so any action containing
                // this text qualifies. Other operations are not post-processed.
                if (!action.ToLower().Contains("searchabentry"))
                {
                    return null;
                }

                // Without a security context, the user name stays empty and the search still runs,
                // with an empty value in the impersonation control.
                if (System.ServiceModel.ServiceSecurityContext.Current != null && System.ServiceModel.ServiceSecurityContext.Current.PrimaryIdentity != null)
                {
                    IIdentity oSPIdentity = System.ServiceModel.ServiceSecurityContext.Current.PrimaryIdentity;
                    
                    try
                    {

                        // UserSid is read by reflection because IIdentity does not declare it. For
                        // an identity type without that property, GetProperty returns null, the
                        // call throws, and the catch below returns null.
                        object userSid = oSPIdentity.GetType().GetProperty("UserSid").GetValue(oSPIdentity, null);
                        if (userSid == null)
                        {
                            m_Log.Error("Can't get UserSid for " + oSPIdentity.Name);
                        }

                        SecurityIdentifier sid = (SecurityIdentifier)userSid;
                        // When the SID does not resolve to a domain user, null is returned and the
                        // reply gets no extra results.
                        UserPrincipal user = UserPrincipal.FindByIdentity(m_principalContext, IdentityType.Sid, sid.Value);

                        if (user != null)
                        {
                            m_Log.Trace("User: " + user.UserPrincipalName);
                            sUserName = user.UserPrincipalName;
                        }
                        else
                        {
                            m_Log.Trace("User is null");
                            return null;
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        m_Log.ErrorException("Error in getUser", ex);
                        return null;
                    }
                }
                m_Log.Trace("sUserName:" + sUserName);
                
                try
                {
                    // A WCF message body can be read only once, so it is buffered. One copy
                    // replaces request for the service, and the other is read here.
                    MessageBuffer RequestBuf = request.CreateBufferedCopy(int.MaxValue);
                    request = RequestBuf.CreateMessage();
                    Message msg = RequestBuf.CreateMessage();

                    if (m_Log.IsTraceEnabled)
                    {
                        m_Log.Trace("Received:{0}", msg.ToString());
                    }
                    if (!msg.IsEmpty)
                    {
                        XmlDictionaryReader messageDocument = msg.GetReaderAtBodyContents();

                        m_Log.Trace("RequestType:{0}", messageDocument.LocalName);

                        // Only a body whose root element is SearchAbEntry is parsed. For any other
                        // body, entryRequest stays null.
                        if (messageDocument.LocalName == "SearchAbEntry")
                        {
                            XmlDocument XML = new XmlDocument();
                            XML.Load(messageDocument);
                            messageDocument.Close();


                            EntryRequest newEntryRequest = new EntryRequest();
                            newEntryRequest.dateRequestStart = dateRequestStart;
                            newEntryRequest.ReadData(XML);
                            newEntryRequest.sUserName = sUserName;
                            entryRequest = newEntryRequest;
                            m_Log.Trace("Serachtext {0} Serachverb {1}", entryRequest.basicSearch.Value, entryRequest.basicSearch.Verb);
                            
                        }
                    }
                }
                catch (Exception ex2)
                {
                    m_Log.ErrorException("Error", ex2);
                }

                if (m_Log.IsDebugEnabled)
                {
                    // Dividing ticks by Frequency gives seconds. For example, 30000 ticks at
                    // 10000000 per second is 0.003.
                    double timeTaken = (double)stopWatch.ElapsedTicks / (double)System.Diagnostics.Stopwatch.Frequency;
                    m_Log.Debug("AfterReceiveRequest TimeTaken:" + timeTaken.ToString());
                }

            }
            catch (Exception ex)
            {
                m_Log.ErrorException("Error", ex); 
            }

            return entryRequest;
        }

        /// <summary>
        /// Acts only when AfterReceiveRequest produced an EntryRequest. It buffers the reply, loads
        /// the body as XML, reads the result code and item count, and lets DoBasicSearch or
        /// DoChangeSearch append directory entries. It rebuilds the reply only when one of them
        /// returns true. Otherwise the buffered copy of the original reply is sent.
        /// </summary>
        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            Stopwatch stopWatch = new Stopwatch();
            if (m_Log.IsDebugEnabled)
            {
                stopWatch.Reset();
                stopWatch.Start();
            }
            try
            {
                if (!m_bAllowProcessing || correlationState == null)
                {
                    return;
                }
                // reply is replaced by a fresh copy first, so it stays readable even if a later
                // step throws.
                MessageBuffer ResponseBuf = reply.CreateBufferedCopy(int.MaxValue);
                reply = ResponseBuf.CreateMessage();
                Message msg = ResponseBuf.CreateMessage();
                int iResponseItemCount = 0;
                if (!msg.IsEmpty)
                {
                    m_Log.Trace("Message not Empty");
                    XmlDictionaryReader reader = msg.GetReaderAtBodyContents();
                    if (reader.LocalName == "SearchAbEntryResponse")
                    {
                        XmlDocument XML = new XmlDocument();
                        XML.Load(reader);
                        reader.Close();

                        // Prefixes used by the XPath queries. a binds the reply's service
                        // namespace, b the serialization arrays and i XML schema-instance.
                        XmlNamespaceManager ds = new XmlNamespaceManager(XML.NameTable);
                        ds.AddNamespace("a", "DistributionListExpander");
                        ds.AddNamespace("b", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                        ds.AddNamespace("i", "http://www.w3.org/2001/XMLSchema-instance");

                        XmlNode ResponseCodeElement = XML.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Metadata/a:ResponseCode", ds);
                        
                        // The writer is filled only when tracing is on. Otherwise the stream stays
                        // empty and sLogLine is an empty string.
                        MemoryStream pOS = new MemoryStream();
                        XmlTextWriter xmlWriter = new XmlTextWriter(pOS, Encoding.Unicode);
                        pOS.Flush();
                        pOS.Position = 0L;

                        if (m_Log.IsTraceEnabled)
                        {
                            m_Log.Trace("------------------------------------------------------------------------------------------------");
                            m_Log.Trace("-------------------------- RESPONSE LyncServer");
                            m_Log.Trace("------------------------------------------------------------------------------------------------");
                            xmlWriter.Formatting = Formatting.Indented;
                            XML.WriteContentTo(xmlWriter);
                            xmlWriter.Flush();
                            pOS.Position = 0L;
                        }
                        string sLogLine = new StreamReader(pOS).ReadToEnd();
                        if (m_Log.IsTraceEnabled)
                        {
                            m_Log.Trace(sLogLine);
                        }

                        if (ResponseCodeElement != null)
                        {
                            string sResponseResult = ResponseCodeElement.InnerText;
                            m_Log.Trace("responseStatusCode {0}", sResponseResult);
                            // Only these three codes are extended. Any other code leaves the reply
                            // untouched.
                            if (sResponseResult == "Succeeded" || sResponseResult == "NoEntryFound" || sResponseResult == "Empty")
                            {
                                XmlNode ResponseItems = XML.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Items", ds);
                                if (ResponseItems != null)
                                {
                                    // Items already in the reply count against the client's limit.
                                    // For example, 3 child nodes here leave MaxResultNum minus 3
                                    // for LDAP.
                                    iResponseItemCount = ResponseItems.ChildNodes.Count;
                                    EntryRequest entryRequest = (EntryRequest)correlationState; 
                                    if (entryRequest.eRequestTyp == ERequestType.BasicSearch)
                                    {
                                        m_Log.Trace("Call DoBasicSearch");
                                        if (DoBasicSearch(entryRequest, iResponseItemCount, XML))
                                        {
                                            if (ResponseCodeElement != null)
                                            {
                                                // Once directory entries have been added, a code
                                                // saying nothing was found would contradict the
                                                // items, so the code is set to Succeeded.
                                                if (sResponseResult == "NoEntryFound" || sResponseResult == "Empty")
                                                {
                                                    ResponseCodeElement = XML.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Metadata/a:ResponseCode", ds);
                                                    ResponseCodeElement.InnerText = "Succeeded";
                                                    m_Log.Trace("Change ResponseCode to Succeeded");
                                                }
                                            }

                                            // This rendering only feeds the trace log.
                                            // AddDataToOutput builds the reply from XML itself.
                                            MemoryStream stream1 = new MemoryStream();
                                            XmlTextWriter xmlWriter1 = new System.Xml.XmlTextWriter(stream1, System.Text.Encoding.Unicode);
                                            xmlWriter1.Formatting = System.Xml.Formatting.Indented;
                                            XML.WriteContentTo(xmlWriter1);
                                            xmlWriter1.Flush();
                                            stream1.Flush();
                                            stream1.Position = 0;
                                            StreamReader sr1 = new System.IO.StreamReader(stream1);
                                            if (m_Log.IsTraceEnabled)
                                            {
                                                m_Log.Trace("------------------------------------------------------------------------------------------------");
                                                m_Log.Trace("-------------------------- RESPONSE DoBasicSearch");
                                                m_Log.Trace("------------------------------------------------------------------------------------------------");
                                                m_Log.Trace(sr1.ReadToEnd());
                                            }


                                            // Replaces reply with a message built from the edited
                                            // document.
                                            AddDataToOutput(ResponseBuf, XML, ref reply, ds);

                                        }

                                    }
                                    else
                                    {
                                        m_Log.Trace("-------------> ERequestType: " + entryRequest.eRequestTyp.ToString());
                                        // Request types other than BasicSearch and ChangeSearch
                                        // leave the reply as it was.
                                        if (entryRequest.eRequestTyp == ERequestType.ChangeSearch)
                                        {
                                            if (entryRequest == null)
                                            {
                                                m_Log.Warn("entryRequest == null");
                                            }
                                            if (XML == null)
                                            {
                                                m_Log.Warn("responseDocument == null");
                                            }
                                            if (DoChangeSearch(entryRequest, iResponseItemCount, XML))
                                            {

                                                if (ResponseCodeElement != null)
                                                {
                                                    if (sResponseResult == "NoEntryFound" || sResponseResult == "Empty")
                                                    {
                                                        ResponseCodeElement = XML.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Metadata/a:ResponseCode", ds);
                                                        ResponseCodeElement.InnerText = "Succeeded";
                                                        m_Log.Trace("Change ResponseCode to Succeeded");
                                                    }
                                                }

                                                MemoryStream stream1 = new MemoryStream();
                                                XmlTextWriter xmlWriter1 = new System.Xml.XmlTextWriter(stream1, System.Text.Encoding.Unicode);
                                                xmlWriter1.Formatting = System.Xml.Formatting.Indented;
                                                XML.WriteContentTo(xmlWriter1);
                                                xmlWriter1.Flush();
                                                stream1.Flush();
                                                stream1.Position = 0;
                                                StreamReader sr1 = new System.IO.StreamReader(stream1);
                                                if (m_Log.IsTraceEnabled)
                                                {
                                                    m_Log.Trace("------------------------------------------------------------------------------------------------");
                                                    m_Log.Trace("-------------------------- RESPONSE DoChangeSearch");
                                                    m_Log.Trace("------------------------------------------------------------------------------------------------");
                                                    m_Log.Trace(sr1.ReadToEnd());
                                                }
                                                AddDataToOutput(ResponseBuf, XML, ref reply, ds);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex2)
            {
                m_Log.ErrorException("Error in Response", ex2);
            }
            {
                if (m_Log.IsDebugEnabled)
                {
                    double timeTaken = (double)stopWatch.ElapsedTicks / (double)System.Diagnostics.Stopwatch.Frequency;
                    m_Log.Debug("AfterReceiveRequest TimeTaken:" + timeTaken.ToString());
                }
                EntryRequest entryRequest = (EntryRequest)correlationState;
                TimeSpan newTime = DateTime.Now - entryRequest.dateRequestStart; 
                m_Log.Debug("Request TimeTaken:" + newTime.TotalSeconds.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the LDAP search added at least one entry to ResponseDoc, and in
        /// that case caches those entries under the user name. For example, MaxResultNum 20 with 5
        /// items already present gives an LDAP size limit of 15. With 20 items present, iMaxResult
        /// is 0 and no search runs.
        /// </summary>
        private bool DoBasicSearch(EntryRequest entryRequest, int iResponseItemCount, XmlDocument ResponseDoc)
        {
            try
            {
                int iMaxRequest = entryRequest.metadata.MaxResultNum;
                int iMaxResult = iMaxRequest - iResponseItemCount;
                m_Log.Trace("iMaxResult: {0}", iMaxResult);
                if (iMaxResult > 0)
                {
                    int iResultCount = 0;

                    string sSearch = entryRequest.basicSearch.Value;
                    FieldMapper fieldMapper = new FieldMapper();
                    // A null or empty filter means no searchable field matched. No search runs and
                    // the method returns false.
                    string sLdapFilter = fieldMapper.GetSearchFilter(entryRequest.basicSearch.SearchList, sSearch, true);
                    List<AbEntry> SearchResult = null;
                    if (!string.IsNullOrEmpty(sLdapFilter))
                    {
                        SearchResponse LDAPsearchResponse = _LdapConnector.Search(sLdapFilter, iMaxResult, entryRequest.sUserName);
                        _LdapConnector.bInUse = false;
                        if (LDAPsearchResponse != null)
                        {
                            AbEntries abEntries = new AbEntries();
                            // Add writes the entries into ResponseDoc, returns their count, and
                            // hands back the list that is cached below.
                            iResultCount = abEntries.Add(ResponseDoc, entryRequest.metadata.ReturnList, LDAPsearchResponse, iMaxResult, m_sShareName, m_sServiceID, out SearchResult);
                        }
                    }

                    // A search with no hits leaves this user's earlier cache entry in place.
                    if (iResultCount > 0)
                    {
                        if (m_SearchResponseCache.ContainsKey(entryRequest.sUserName))
                        {
                            m_SearchResponseCache[entryRequest.sUserName] = SearchResult;
                        }
                        else
                        {
                            m_SearchResponseCache.TryAdd(entryRequest.sUserName, SearchResult);
                        }

                        m_Log.Trace("DoBasicSearch iCount:" + iResultCount + " Function return true");
                        return true;
                    }



                }
            }
            catch (Exception ex)
            {

                m_Log.ErrorException("Error in DoBasicSearch", ex);
            }
            m_Log.Trace("DoBasicSearch Function return false");
            return false;
        }

        /// <summary>
        /// For each change search, an entry-id or mail/SIP value is answered from this user's
        /// cached basic-search results. Any other value becomes an LDAP filter. The remaining
        /// filters are OR-ed into one query limited to the room left in the reply. Returns true
        /// when cache hits and LDAP results together added at least one entry.
        /// </summary>
        private bool DoChangeSearch(EntryRequest entryRequest, int iResponseItemCount, XmlDocument ResponseDoc)
        {
            try
            {
                int iMaxRequest = entryRequest.metadata.MaxResultNum;
                int iMaxResult = iMaxRequest - iResponseItemCount;
                int iCount = 0;
                m_Log.Trace("iMaxResult: {0}", iMaxResult);
                if (iMaxResult > 0)
                {
                    XmlNamespaceManager responseNameSpaceManager = new XmlNamespaceManager(ResponseDoc.NameTable);
                    responseNameSpaceManager.AddNamespace("a", "DistributionListExpander");
                    responseNameSpaceManager.AddNamespace("b", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                    responseNameSpaceManager.AddNamespace("i", "http://www.w3.org/2001/XMLSchema-instance");
                    m_Log.Trace("changeSearches.Count: {0}", entryRequest.changeSearches.Count);

                    XmlNode itemsNode = ResponseDoc.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Items", responseNameSpaceManager);

                    List<string> ldapFilters = new List<string>();

                    FieldMapper fieldMapper = new FieldMapper();
                    foreach (ChangeSearch changeSearch in entryRequest.changeSearches)
                    {
                        m_Log.Trace("SerachOn " + String.Join(",", changeSearch.SearchOn.ToArray()) + ", SearchValue ->" + changeSearch.Value + "<-");

                        string sChangeSearchValue = changeSearch.Value;
                        // Without a cache entry for this user, every value goes to LDAP.
                        if (m_SearchResponseCache.ContainsKey(entryRequest.sUserName))
                        {
                            List<AbEntry> CachedResults = m_SearchResponseCache[entryRequest.sUserName];

                            // When a cache exists, an entry-id or mail/SIP value never reaches
                            // LDAP, because continue skips it whether or not a cached entry
                            // matched. The break adds at most one cached entry per value.
                            if (fieldMapper.bIsEntryIdSearch(sChangeSearchValue))
                            {
                                foreach (var CachedEntry in CachedResults)
                                {
                                    if (CachedEntry.sEntryIdMeta == sChangeSearchValue)
                                    {
                                        m_Log.Trace("Found entryIDMeta " + CachedEntry.sEntryIdMeta + "==" + sChangeSearchValue);
                                        // Cache hits are written straight into the reply's Items
                                        // node and counted.
                                        CachedEntry.Add(ResponseDoc, itemsNode, entryRequest.metadata.ReturnList);
                                        iCount++;
                                        break;
                                    }
                                }
                                continue;
                            }
                            else if (fieldMapper.bIsMailOrSip(sChangeSearchValue))
                            {
                                foreach (var CachedEntry in CachedResults)
                                {
                                    if (CachedEntry.sMail == sChangeSearchValue)
                                    {
                                        m_Log.Trace(CachedEntry.sMail + "==" + sChangeSearchValue);
                                        CachedEntry.Add(ResponseDoc, itemsNode, entryRequest.metadata.ReturnList);
                                        iCount++;
                                        break;
                                    }
                                }
                                continue;
                            }

                        }



                        string sLdapFilter = fieldMapper.GetSearchFilter(changeSearch.SearchOn, changeSearch.Value, true);
                        // null means no LDAP field matched SearchOn. Null and empty filters are
                        // both left out of the query.
                        if (sLdapFilter == null)
                        {
                            m_Log.Warn("Can't find LDAP field");
                        }
                        if (sLdapFilter != null && sLdapFilter != string.Empty)
                        {
                            m_Log.Trace("Add Filter:" + sLdapFilter);
                            ldapFilters.Add(sLdapFilter);
                        }
                    }

                    string sFullLdapFilter = string.Empty;
                    // A single filter is used as it is. Two or more are OR-ed, so (a=1) and (b=2)
                    // become (|(a=1)(b=2)).
                    if (ldapFilters.Count > 1)
                    {
                        sFullLdapFilter = "(|";
                    }
                    foreach (string sLdapFilter in ldapFilters)
                    {
                        sFullLdapFilter += sLdapFilter;
                    }

                    if (ldapFilters.Count > 1)
                    {
                        sFullLdapFilter += ")";
                    }


                    // An empty string means every value was a cache hit or produced no filter, so
                    // no LDAP request is sent.
                    if (sFullLdapFilter != string.Empty)
                    {
                        m_Log.Trace("sLdapFilter -> " + sFullLdapFilter);
                        m_Log.Trace("iResponseItemCount -> " + iResponseItemCount);
                        SearchResponse LDAPsearchResponse = _LdapConnector.Search(sFullLdapFilter, iMaxResult, entryRequest.sUserName);
                        _LdapConnector.bInUse = false;
                        if (LDAPsearchResponse != null)
                        {
                            AbEntries abEntries = new AbEntries();
                            List<AbEntry> SearchResult = new List<AbEntry>();
                            // The returned list is not cached here. Only DoBasicSearch fills the
                            // cache.
                            iCount += abEntries.Add(ResponseDoc, entryRequest.metadata.ReturnList, LDAPsearchResponse, iMaxResult, m_sShareName, m_sServiceID, out SearchResult);
                        }
                        else
                        {
                            m_Log.Trace("LdapResponse is null");
                        }
                    }
                    _LdapConnector.bInUse = false;
                    if (iCount > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                m_Log.ErrorException("Error in DoChangeSearch", ex);
                return false;
            }

        }

        /// <summary>
        /// Turns the edited document back into a Message. It writes the XML as binary XML to memory
        /// and reads it back with every quota at its maximum, so large replies are not rejected. It
        /// then creates a message with the old reply's version and action. Headers and properties
        /// are cleared before copying them from the old reply, so the new message holds no
        /// duplicates, such as a second Action header.
        /// </summary>
        private void AddDataToOutput(MessageBuffer ResponseBuf, XmlDocument ResponseDoc, ref Message Reply, XmlNamespaceManager ResponseNamespaceManager)
        {
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    XmlDictionaryWriter xmlBinaryWriter = XmlDictionaryWriter.CreateBinaryWriter(stream);
                    ResponseDoc.WriteTo(xmlBinaryWriter);
                    xmlBinaryWriter.Flush();
                    stream.Position = 0;
                    XmlDictionaryReaderQuotas Quotas = new XmlDictionaryReaderQuotas()
                    {
                        MaxArrayLength = int.MaxValue,
                        MaxBytesPerRead = int.MaxValue,
                        MaxDepth = int.MaxValue,
                        MaxNameTableCharCount = int.MaxValue,
                        MaxStringContentLength = int.MaxValue
                    };
                    XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, Quotas);
                    Message msg = System.ServiceModel.Channels.Message.CreateMessage(Reply.Version, Reply.Headers.Action, reader);
                    msg.Headers.Clear();
                    msg.Headers.CopyHeadersFrom(Reply);
                    msg.Properties.Clear();
                    msg.Properties.CopyProperties(Reply.Properties);
                    // The buffered copy reads the whole body before the using block disposes the
                    // stream under the reader. Reply is then built from that copy, so it no longer
                    // depends on the stream.
                    ResponseBuf = msg.CreateBufferedCopy(int.MaxValue);
                    Reply = ResponseBuf.CreateMessage();
                }
            }

        }

    }

    /// <summary>
    /// Configuration extension element: registering this type lets a service's behavior
    /// configuration create a SearchConnectorBehavior.
    /// </summary>
    public class SearchBehaviorExtensionElement : BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            return new SearchConnectorBehavior();
        }

        public override Type BehaviorType
        {
            get
            {
                return typeof(SearchConnectorBehavior);
            }
        }

    }


}
