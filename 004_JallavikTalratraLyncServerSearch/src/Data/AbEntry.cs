using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Jallavik.Talratra.LyncServer.SearchConnector.Data
{
    /// <summary>
    /// One meta directory entry as the address book reply carries it. It keeps its values, so a
    /// later change search can write it again from the cache into another reply.
    /// </summary>
    public class AbEntry
    {
        internal const string Ns = "DistributionListExpander";

        public string sEntryIdMeta;
        public string sMail;

        /// <summary>
        /// Values by Lync field name.
        /// </summary>
        internal Dictionary<string, string> Values = new Dictionary<string, string>();

        internal static string Hash(string sText)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sText))).Replace("-", "");
            }
        }

        /// <summary>
        /// Appends the entry as an AbEntry item under itemsNode. Its Attributes hold, in ReturnList
        /// order, each asked field the entry has a value for, and AbEntryHash when asked.
        /// </summary>
        public void Add(XmlDocument doc, XmlNode itemsNode, List<string> returnList)
        {
            XmlElement item = doc.CreateElement("AbEntry", Ns);
            XmlElement attributes = Append(doc, item, "Attributes", null);
            foreach (string sName in returnList ?? new List<string>())
            {
                string sValue;
                if (sName == "AbEntryHash")
                {
                    sValue = Hash(string.Join("\n", Values.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "=" + v.Value)));
                }
                else if (!Values.TryGetValue(sName, out sValue))
                {
                    continue;
                }
                XmlElement attribute = Append(doc, attributes, "Attribute", null);
                Append(doc, attribute, "Name", sName);
                Append(doc, attribute, "Value", sValue);
            }
            string sDisplayName;
            if (Values.TryGetValue("displayName", out sDisplayName))
            {
                Append(doc, item, "DisplayName", sDisplayName);
            }
            Append(doc, item, "EntryId", sEntryIdMeta);
            // An empty Items list may come as i:nil, which must go once it holds items.
            ((XmlElement)itemsNode).RemoveAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance");
            itemsNode.AppendChild(item);
        }

        private static XmlElement Append(XmlDocument doc, XmlElement parent, string sName, string sText)
        {
            XmlElement element = doc.CreateElement(sName, Ns);
            if (sText != null)
            {
                element.InnerText = sText;
            }
            parent.AppendChild(element);
            return element;
        }
    }

    /// <summary>
    /// Turns the entries of a meta directory search into AbEntry items of the reply.
    /// </summary>
    public class AbEntries
    {
        internal const string EntryIdPrefix = "meta-";

        /// <summary>
        /// Appends at most maxResults entries under /SearchAbEntryResponse/SearchAbEntryResult/Items
        /// and returns how many were added. The entry id is the prefix and a hash of the DN.
        /// </summary>
        public int Add(XmlDocument doc, List<string> returnList, SearchResponse ldap, int maxResults, string shareName, string serviceId, out List<AbEntry> entries)
        {
            entries = new List<AbEntry>();
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", AbEntry.Ns);
            XmlNode itemsNode = doc.SelectSingleNode("/a:SearchAbEntryResponse/a:SearchAbEntryResult/a:Items", ns);
            foreach (SearchResultEntry ldapEntry in ldap.Entries)
            {
                if (entries.Count >= maxResults)
                {
                    break;
                }
                AbEntry entry = new AbEntry();
                foreach (KeyValuePair<string, string> field in FieldMapper.Fields)
                {
                    DirectoryAttribute attribute = ldapEntry.Attributes[field.Value];
                    if (attribute != null && attribute.Count > 0 && attribute[0] is string)
                    {
                        entry.Values[field.Key] = (string)attribute[0];
                    }
                }
                entry.sEntryIdMeta = EntryIdPrefix + AbEntry.Hash(ldapEntry.DistinguishedName);
                entry.Values.TryGetValue("mail", out entry.sMail);
                entry.Add(doc, itemsNode, returnList);
                entries.Add(entry);
            }
            return entries.Count;
        }
    }
}
