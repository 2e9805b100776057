/*
 * Tests the address-book search connector's data layer: EntryRequest parses SearchAbEntry XML,
 * FieldMapper turns fields and a value into an LDAP filter, and AbEntries writes LDAP results into
 * a response document. The System.DirectoryServices.Protocols result types have no public
 * constructors, so New calls their non-public constructors and Put appends to their non-public
 * InnerList. Read fills the Req template, so every parsed request has MaxResultNum 20 and the same
 * ReturnList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Reflection;
using System.Xml;
using Jallavik.Talratra.LyncServer.SearchConnector.Data;
using Xunit;

public class SearchConnectorTests
{
    /// <summary>
    /// {0} receives the search element. Metadata is fixed so that each test varies only the search
    /// part.
    /// </summary>
    const string Req = "<SearchAbEntry xmlns='DistributionListExpander'><AbEntryRequest>{0}<Metadata><MaxResultNum>20</MaxResultNum>"
        + "<ReturnList>displayName,mail,abEntryHash</ReturnList></Metadata></AbEntryRequest></SearchAbEntry>";

    static EntryRequest Read(string sBody)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(string.Format(Req, sBody));
        EntryRequest request = new EntryRequest();
        request.ReadData(doc);
        return request;
    }

    [Fact]
    public void ReadData_BasicSearch()
    {
        EntryRequest r = Read("<BasicSearch><SearchList>givenName,sn</SearchList><Value>eva</Value><Verb>BeginsWith</Verb></BasicSearch>");
        Assert.Equal(ERequestType.BasicSearch, r.eRequestTyp);
        Assert.Equal(new[] { "givenName", "sn" }, r.basicSearch.SearchList);
        Assert.Equal("eva", r.basicSearch.Value);
        Assert.Equal(SearchVerb.BeginsWith, r.basicSearch.Verb);
        Assert.Equal(20, r.metadata.MaxResultNum);
        // The request lists abEntryHash, yet AbEntryHash is expected, so the reader corrects the
        // casing of that name.
        Assert.Equal(new[] { "displayName", "mail", "AbEntryHash" }, r.metadata.ReturnList);
    }

    [Fact]
    public void ReadData_ChangeSearch_KeepsQueriesWithValue()
    {
        // The second query has no Value, and only the first is expected to remain.
        EntryRequest r = Read("<ChangeSearch><AbEntryRequest.ChangeSearchQuery><SearchOn>mail</SearchOn><Value>eva@example.org</Value></AbEntryRequest.ChangeSearchQuery>"
            + "<AbEntryRequest.ChangeSearchQuery><SearchOn>sn</SearchOn></AbEntryRequest.ChangeSearchQuery></ChangeSearch>");
        Assert.Equal(ERequestType.ChangeSearch, r.eRequestTyp);
        ChangeSearch c = Assert.Single(r.changeSearches);
        Assert.Equal(new[] { "mail" }, c.SearchOn);
        Assert.Equal("eva@example.org", c.Value);
    }

    /// <summary>
    /// Two fields are ORed, each with a trailing wildcard. displayName searches cn, and the special
    /// characters *, ( and ) in the value become \2a, \28 and \29 under LDAP filter escaping. A
    /// field with no mapping gives null, and an empty value gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("givenName,sn", "eva", "(|(givenName=eva*)(sn=eva*))")]
    [InlineData("displayName", "a*(b)", "(cn=a\\2a\\28b\\29*)")]
    [InlineData("msRTCSIP-PrimaryUserAddress", "eva", null)]
    [InlineData("sn", "", "")]
    public void GetSearchFilter(string sFields, string sValue, string sExpected)
    {
        Assert.Equal(sExpected, new FieldMapper().GetSearchFilter(new List<string>(sFields.Split(',')), sValue, true));
    }

    static object New(Type t, params object[] args) =>
        Activator.CreateInstance(t, BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);

    static void Put(object collection, object item) =>
        ((ArrayList)collection.GetType().GetProperty("InnerList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(collection)).Add(item);

    static SearchResultEntry Entry(string sDn, string sCn, string sMail)
    {
        // The attribute collection is filled through IDictionary, keyed by attribute name, because
        // its own add members are not public.
        IDictionary attrs = (IDictionary)New(typeof(SearchResultAttributeCollection));
        foreach (string[] nv in new[] { new[] { "cn", sCn }, new[] { "mail", sMail } })
        {
            DirectoryAttribute a = new DirectoryAttribute { Name = nv[0] };
            Put(a, nv[1]);
            attrs.Add(nv[0], a);
        }
        // The constructor arguments are attributes, controls and distinguished name, in that
        // order.
        return (SearchResultEntry)New(typeof(SearchResultEntry), attrs, new DirectoryControl[0], sDn);
    }

    [Fact]
    public void AbEntries_Add_WritesAskedFieldsOfAtMostMaxResultsEntries()
    {
        // The list holds two entries, but Add receives a maximum of 1, so only the first one is
        // written.
        object list = New(typeof(SearchResultEntryCollection));
        Put(list, Entry("cn=Eva,dc=web", "Eva Muster", "eva@example.org"));
        Put(list, Entry("cn=Max,dc=web", "Max Muster", "max@example.org"));
        SearchResponse ldap = (SearchResponse)New(typeof(SearchResponse));
        typeof(SearchResponse).GetProperty("Entries").SetValue(ldap, list);
        XmlDocument doc = new XmlDocument();
        // Items starts with i:nil set, and the expected output has no nil attribute, so Add clears
        // it when it writes entries.
        doc.LoadXml("<SearchAbEntryResponse xmlns='DistributionListExpander'><SearchAbEntryResult><Items xmlns:i='http://www.w3.org/2001/XMLSchema-instance' i:nil='true'/></SearchAbEntryResult></SearchAbEntryResponse>");

        // The entries have no title attribute, so no title Attribute is written. displayName is
        // filled from cn.
        int iCount = new AbEntries().Add(doc, new List<string> { "mail", "title", "displayName" }, ldap, 1, "share", "1-WebServices-1", out List<AbEntry> entries);

        Assert.Equal(1, iCount);
        Assert.Equal("eva@example.org", entries[0].sMail);
        Assert.True(new FieldMapper().bIsEntryIdSearch(entries[0].sEntryIdMeta));
        // Removing the default-namespace declarations keeps the comparison about element structure
        // and values.
        Assert.Equal("<Items xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><AbEntry><Attributes>"
            + "<Attribute><Name>mail</Name><Value>eva@example.org</Value></Attribute><Attribute><Name>displayName</Name><Value>Eva Muster</Value></Attribute>"
            + "</Attributes><DisplayName>Eva Muster</DisplayName><EntryId>" + entries[0].sEntryIdMeta + "</EntryId></AbEntry></Items>",
            doc.DocumentElement.FirstChild.FirstChild.OuterXml.Replace(" xmlns=\"DistributionListExpander\"", ""));
    }
}
