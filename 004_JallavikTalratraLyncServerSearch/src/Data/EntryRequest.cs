/*
 * Turns an XML address-book search request into plain data objects. ReadData looks up three
 * optional sections under /dle:SearchAbEntry/dle:AbEntryRequest in a fixed order: BasicSearch,
 * then ChangeSearch, then Metadata. It fills the matching fields of the EntryRequest. Lists arrive
 * as comma-separated text and are split as they are, with no trimming. Anything absent keeps the
 * default set at construction.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NLog;

namespace Jallavik.Talratra.LyncServer.SearchConnector.Data
{
    /// <summary>
    /// Enums of the possible request types: BasicSearch or ChangeSearch
    /// </summary>
    public enum ERequestType { BasicSearch, ChangeSearch }


    /// <summary>
    /// Data Container of the entity request information
    /// </summary>
    public class EntryRequest
    {
        /// <summary>
        /// The default value is BasicSearch, so a request with no non-empty BasicSearch or
        /// ChangeSearch section still reports BasicSearch.
        /// </summary>
        public ERequestType eRequestTyp = new ERequestType();
        public BasicSearch basicSearch = new BasicSearch();
        public List<ChangeSearch> changeSearches = new List<ChangeSearch>();
        public SearchMetadata metadata = new SearchMetadata();
        /// <summary>
        /// ReadData never sets this or sUserName, so both keep these defaults unless a caller
        /// assigns them.
        /// </summary>
        public DateTime dateRequestStart = new DateTime();
        public string sUserName = string.Empty;
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read the data from the XML request document and fill appropriate data
        /// </summary>
        public void ReadData(XmlDocument RequestDocument)
        {
            // The XPath queries below use the dle prefix, so it must be bound to the request's
            // namespace URI for any node to match.
            XmlNamespaceManager ns = new XmlNamespaceManager(RequestDocument.NameTable);
            ns.AddNamespace("dle", "DistributionListExpander");
            ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            //BasicSearch
            XmlNode ABEntryBasicSearchNode = RequestDocument.SelectSingleNode("/dle:SearchAbEntry/dle:AbEntryRequest/dle:BasicSearch", ns);
            // An empty BasicSearch element has no children and leaves every basic-search field
            // untouched.
            if (ABEntryBasicSearchNode != null && ABEntryBasicSearchNode.ChildNodes.Count > 0)
            {
                eRequestTyp = ERequestType.BasicSearch;
                XmlNode ABEntrySearchList = ABEntryBasicSearchNode.SelectSingleNode("dle:SearchList", ns);
                if (ABEntrySearchList != null)
                {
                    // The text is split on commas with no trimming. For example, "givenName, sn"
                    // gives "givenName" and " sn", and empty text gives a list holding one empty
                    // string.
                    this.basicSearch.SearchList = new List<string>(ABEntrySearchList.InnerText.Split(new Char[] { ',' }));
                }
                XmlNode ABEntrySearchValue = ABEntryBasicSearchNode.SelectSingleNode("dle:Value", ns);
                if (ABEntrySearchValue != null)
                {
                    this.basicSearch.Value = ABEntrySearchValue.InnerText;
                    m_Log.Trace("basicSearchNodeValue.InnerText = " + ABEntrySearchValue.InnerText);
                    m_Log.Trace("basicSearch.Value = " + this.basicSearch.Value);
                }
                XmlNode ABEntryVerb = ABEntryBasicSearchNode.SelectSingleNode("dle:Verb", ns);
                if (ABEntryVerb != null)
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for unknown
                    // names such as "beginsWith". Nothing here catches it, so it reaches the
                    // caller after SearchList and Value are already set.
                    this.basicSearch.Verb = (SearchVerb)Enum.Parse(typeof(SearchVerb), ABEntryVerb.InnerText);
                }

            }
            //ChangeSearch
            XmlNode ABEntryChangeSearchNode = RequestDocument.SelectSingleNode("/dle:SearchAbEntry/dle:AbEntryRequest/dle:ChangeSearch", ns);
            // This section is read after BasicSearch, so when both are non-empty the request type
            // ends up as ChangeSearch.
            if (ABEntryChangeSearchNode != null && ABEntryChangeSearchNode.ChildNodes.Count > 0)
            {
                m_Log.Trace("--------------------> ChangeSearch");
                eRequestTyp = ERequestType.ChangeSearch;
                // Each child of ChangeSearch is treated as one query. A child without a
                // dle:SearchOn element, such as a text node, is skipped.
                foreach (XmlNode changeSearchQueryNode in ABEntryChangeSearchNode)
                {
                    XmlNode AbEntrySearchOnNode = changeSearchQueryNode.SelectSingleNode("dle:SearchOn", ns);
                    if (AbEntrySearchOnNode != null)
                    {
                        ChangeSearch changeSearch = new ChangeSearch();
                        string   sSearchOn= AbEntrySearchOnNode.InnerText;
                        changeSearch.SearchOn = new List<string>(sSearchOn.Split(new Char[] { ',' }));
                        m_Log.Trace("SearchOnNode.InnerText: " + AbEntrySearchOnNode.InnerText);
                        m_Log.Trace("sSearchOn: " + sSearchOn);
                        if (sSearchOn != null)
                        {
                            XmlNode ChangeSearchValue = changeSearchQueryNode.SelectSingleNode("dle:Value", ns);
                            if (ChangeSearchValue != null && ChangeSearchValue.InnerText != null)
                            {
                                changeSearch.Value = ChangeSearchValue.InnerText;
                                m_Log.Trace("Value = " + changeSearch.Value);
                                // An entry is kept only when it has both SearchOn and Value. A
                                // query lacking Value is logged and dropped, so changeSearches can
                                // stay empty even when eRequestTyp is ChangeSearch.
                                this.changeSearches.Add(changeSearch);
                            }
                            else
                            {
                                m_Log.Trace("SearchOnValue is null");
                            }
                        }
                        else
                        {
                            m_Log.Trace("sSearchOn is null");
                        }

                    }
                }
            }
 

        
            //Metadata
            XmlNode AbEntryMetadataNode = RequestDocument.SelectSingleNode("/dle:SearchAbEntry/dle:AbEntryRequest/dle:Metadata", ns);
            // MaxResultNum, ReturnList and FromDialPad are each read only when their own element
            // exists. Metadata without children keeps all defaults.
            if (AbEntryMetadataNode != null && AbEntryMetadataNode.ChildNodes.Count > 0)
            {
                /*MaxResultNum*/
                XmlNode maxResultNumNode = AbEntryMetadataNode.SelectSingleNode("dle:MaxResultNum", ns);
                if (maxResultNumNode != null)
                {
                    int iMaxResultNumValue = 0;
                    // When the text is not a valid integer, for example "ten", MaxResultNum keeps
                    // its default of 1.
                    if (int.TryParse(maxResultNumNode.InnerText, out iMaxResultNumValue))
                    {
                        this.metadata.MaxResultNum = iMaxResultNumValue;
                    }
                }
                /*ReturnList*/
                XmlNode AbEntryReturnListNode = AbEntryMetadataNode.SelectSingleNode("dle:ReturnList", ns);
                if (AbEntryReturnListNode != null)
                {
                  
                    // to avoids problems when the Syntax of the ReturnList Node is wrong
                    string sReturnList = AbEntryReturnListNode.InnerText;
                    // Replace is ordinal and case-sensitive. "phoneNumber,abEntryHash" becomes
                    // "phoneNumber,AbEntryHash" before splitting.
                    sReturnList = sReturnList.Replace("abEntryHash", "AbEntryHash"); // eg.  phoneNumber,abEntryHash,photoHash
                    m_Log.Trace("ReturnList: " + sReturnList);
                    this.metadata.ReturnList = new List<string>(sReturnList.Split(new Char[] { ',' }));
                }
                XmlNode fromDialPadNode = AbEntryMetadataNode.SelectSingleNode("dle:FromDialPad", ns);
                // Only the exact lowercase text "true" sets the flag. "True", "1" or "false" leave
                // FromDialPad null rather than false.
                if (fromDialPadNode != null && fromDialPadNode.InnerText == "true")
                {
                    this.metadata.FromDialPad = true;
                }
            }
        }
    }

    /// <summary>
    /// An abstract request with appropriate informations
    /// </summary>
    public class BasicSearch
    {
        /// <summary>
        /// This stays null unless the request contains a SearchList element.
        /// </summary>
        public List<string> SearchList;
        public string Value;
        /// <summary>
        /// Without a Verb element this keeps the enum default, Equals.
        /// </summary>
        public SearchVerb Verb;
    }

    /// <summary>
    /// Enums of the possible response states
    /// </summary>
    public enum ResponseState { Invalid, Success, MemberCountLimitExceeded, NotAuthorized, NotFound, SimultaneousRequestLimitExceeded }

    /// <summary>
    /// Additional values of the preview result
    /// </summary>
    public class SearchMetadata
    {
        /// <summary>
        /// This is the value used when Metadata or MaxResultNum is missing or cannot be parsed.
        /// </summary>
        public int MaxResultNum = 1;
        /// <summary>
        /// Null means the request did not set the option. ReadData never assigns SearchGroups or
        /// SortBy.
        /// </summary>
        public bool? FromDialPad;
        public bool? SearchGroups;
        public List<string> ReturnList;
        public string SortBy;
    }

    /// <summary>
    /// Enums of the Search verbs like BeginsWith or Equals
    /// </summary>
    public enum SearchVerb { Equals, BeginsWith }

    /// <summary>
    /// ReadData fills one ChangeSearch per query that has both SearchOn and Value. It does not
    /// assign AbEntryHash or PhotoHash.
    /// </summary>
    public class ChangeSearch
    {
        public List<string> SearchOn;
        public string Value;
        public string AbEntryHash;
        public string PhotoHash;
    }

}
