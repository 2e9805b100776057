using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavik.Talratra.LyncServer.SearchConnector.Data
{
    /// <summary>
    /// Maps the Lync address book field names of a request to the LDAP attributes of the meta
    /// directory and builds the LDAP filters. Field names are compared case-sensitively.
    /// </summary>
    public class FieldMapper
    {
        /// <summary>
        /// Lync field name to meta directory attribute. Lync fields missing here have no LDAP field.
        /// </summary>
        internal static readonly Dictionary<string, string> Fields = new Dictionary<string, string>
        {
            { "givenName", "givenName" }, { "sn", "sn" }, { "displayName", "cn" }, { "mail", "mail" },
            { "telephoneNumber", "telephoneNumber" }, { "mobile", "mobile" }, { "homePhone", "homePhone" },
            { "facsimileTelephoneNumber", "facsimileTelephoneNumber" }, { "company", "company" },
            { "title", "title" }, { "department", "department" }, { "physicalDeliveryOfficeName", "physicalDeliveryOfficeName" }
        };

        /// <summary>
        /// Every LDAP search asks for all mapped attributes, so an entry can answer any ReturnList.
        /// </summary>
        public string[] GetLdapFields()
        {
            return Fields.Values.Distinct().ToArray();
        }

        /// <summary>
        /// Returns "" when the value is empty, null when no Lync field maps to an LDAP attribute,
        /// else one term per attribute, OR-ed when there are several. With bBeginsWith the value
        /// matches as a prefix.
        /// </summary>
        public string GetSearchFilter(List<string> lyncFields, string value, bool bBeginsWith)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            string sValue = value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            List<string> terms = (lyncFields ?? new List<string>()).Where(f => Fields.ContainsKey(f.Trim()))
                .Select(f => Fields[f.Trim()]).Distinct().Select(a => "(" + a + "=" + sValue + (bBeginsWith ? "*" : "") + ")").ToList();
            if (terms.Count == 0)
            {
                return null;
            }
            return terms.Count == 1 ? terms[0] : "(|" + string.Concat(terms) + ")";
        }

        /// <summary>
        /// True for the entry ids that AbEntries hands out for meta directory entries.
        /// </summary>
        public bool bIsEntryIdSearch(string value)
        {
            return value != null && value.StartsWith(AbEntries.EntryIdPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// True for a mail address or a SIP URI, both of which hold an '@'.
        /// </summary>
        public bool bIsMailOrSip(string value)
        {
            return value != null && value.Contains("@");
        }
    }
}
