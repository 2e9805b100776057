/*
 * Adapts a remote directory web API to the contact-lookup interfaces from EICOMContactLib.
 * ESwissCom is the COM-visible entry point. Init stores the search mode and asks
 * ESwissComHttpClient for a bearer token. SearchContact or SearchNumber then turn an
 * IDatabaseFindOptions, such as EFindOptions, into a JSON request body. The HTTP client posts that
 * body, takes the record array at Data[0].EtvRecords from the reply and wraps it in EContacts,
 * which builds an EContact over each JSON entry when it is read. The token, its expiry and the
 * credentials sit in a client that every ESwissCom instance shares through a static field, so Init
 * has to succeed before searches can authenticate.
 */
using EICOMContactLib;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace ESwissCom
{
    /// <summary>
    /// Read-only view over one directory record. Its getters derive names, street, phone numbers
    /// and e-mails on each call from the JSON they were given, and every setter and field-access
    /// method throws.
    /// </summary>
    internal class EContact : IECOMContact
    {
        /// <summary>
        /// Only the first element of the record's EntryAdds array is kept. Every field getter reads
        /// from it, so data in later EntryAdds elements is never shown.
        /// </summary>
        private JToken jContact;
        private string entryID;

        /// <summary>
        /// Expects the entry to have an EntryId value and a non-empty EntryAdds array. If either is
        /// missing, construction fails with an exception instead of producing a partial contact.
        /// </summary>
        public EContact(JToken jEntry)
        {
            entryID = jEntry["EntryId"].ToString();
            jContact = jEntry["EntryAdds"][0];
        }
        /// <summary>
        /// A key that is absent from the JSON object becomes an empty string, not null. That lets
        /// the name and address code test Length without null checks.
        /// </summary>
        private string GetValue(string sKey)
        {
            JToken jString = jContact[sKey];
            return (jString != null ? jString.ToString() : string.Empty);
        }
        /// <summary>
        /// Appends suffix, house number, house description, apartment, floor and PO box to Street,
        /// each after one space and only when non-empty. Example: Street "Bahnhofstrasse" with
        /// HouseNo "12" gives "Bahnhofstrasse 12".
        /// </summary>
        private string GetAddressStreet()
        {
            string sAddress = GetValue("Street");
            string sTemp = GetValue("StreetSuffix");
            if (sTemp.Length > 0) sAddress += " " + sTemp;
            
            sTemp = GetValue("HouseNo");
            if (sTemp.Length > 0) sAddress += " " + sTemp;
            
            sTemp = GetValue("HouseDesc");
            if (sTemp.Length > 0) sAddress += " " + sTemp;
            
            sTemp = GetValue("Apartment");
            if (sTemp.Length > 0) sAddress += " " + sTemp;
            
            sTemp = GetValue("Floor");
            if (sTemp.Length > 0) sAddress += " " + sTemp;
            
            sTemp = GetValue("PoBox");
            if (sTemp.Length > 0) sAddress += " " + sTemp;

            // When Street itself is empty, the first appended part leaves a leading space.
            // Example: only PoBox "Postfach 5" builds " Postfach 5", and this trim returns
            // "Postfach 5".
            return sAddress.TrimStart(' ');
        }
        /// <summary>
        /// Filters the Services array down to entries whose TypeGrpCode equals sTypeCode and keeps
        /// their Value tokens in JSON order. idx then picks the nth match, and an idx past the end
        /// yields an empty string. The record needs a Services array, and every element needs a
        /// TypeGrpCode, or the lookup throws.
        /// </summary>
        private string GetService(string sTypeCode, int idx)
        {
            JToken[] jToken = jContact["Services"]
                .Where(x => x["TypeGrpCode"].ToString().Equals(sTypeCode))
                .Select(x => x["Value"])
                .ToArray();
            string sValue = string.Empty;
            if (idx < jToken.Length)
            {
                // Phone-like types go through GetNumberFormatted. Every other type, such as EMAIL
                // or URL, is returned exactly as stored.
                if (sTypeCode == "TEL" || sTypeCode == "FAX" || sTypeCode == "NATEL") return GetNumberFormatted(jToken[idx].ToString());
                sValue = jToken[idx].ToString();
            }
            return sValue;
        }
        /// <summary>
        /// Strips spaces, then rewrites a national number into international form. Example: "044
        /// 123 45 67" becomes "0441234567" and then "+41441234567". "0049 30 1234" becomes
        /// "0049301234" and then "+49301234". A number already starting with "+" only loses its
        /// spaces.
        /// </summary>
        private string GetNumberFormatted(string sNumber)
        {
            sNumber = sNumber.Replace(" ", "");
            // The Length > 2 guard leaves very short values such as "01" untouched. The check on
            // the second character keeps "00" prefixes for the next step.
            if (sNumber.Length > 2 && sNumber[0] == '0' && sNumber[1] != '0') sNumber = "+41" + sNumber.Substring(1);
            if (sNumber.StartsWith("00", StringComparison.Ordinal))
            {
                sNumber = sNumber.Remove(0, 2);
                sNumber = sNumber.Insert(0, "+");
            }
            return sNumber;
        }

        public string DatabaseName
        {
            get
            {
                return "Swisscom directories Data";
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Fixed value, the same for every contact. Only EntryID comes from the record itself.
        /// </summary>
        public string EntryIDDB
        {
            get
            {
                return "DB16";
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Also fixed for every contact, independent of the JSON data.
        /// </summary>
        public string EntryIDStore
        {
            get
            {
                return "00000007";
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Returns the EntryId text captured in the constructor.
        /// </summary>
        public string EntryID
        {
            get
            {
                return entryID;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// The record is not consulted here. Callers get an empty display name and have only
        /// FirstName and LastName to work with.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Joins Firstname and FirstnameSuffix, adding a space only when both are non-empty.
        /// Examples: "Anna" plus "" gives "Anna", "" plus "Maria" gives "Maria" with no leading
        /// space, and "Anna" plus "Maria" gives "Anna Maria".
        /// </summary>
        public string FirstName
        {
            get
            {
                string sName = GetValue("Firstname");
                string sTemp = GetValue("FirstnameSuffix");
                return string.Format("{0}{1}{2}", sName, (sName.Length > 0 && sTemp.Length > 0 ? " " : ""), sTemp);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Same joining rule as FirstName, applied to Lastname and LastnameSuffix.
        /// </summary>
        public string LastName
        {
            get
            {
                string sName = GetValue("Lastname");
                string sTemp = GetValue("LastnameSuffix");
                return string.Format("{0}{1}{2}", sName, (sName.Length > 0 && sTemp.Length > 0 ? " " : ""), sTemp);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Same joining rule, applied to Profession and ProfessionSuffix.
        /// </summary>
        public string JobTitle
        {
            get
            {
                string sName = GetValue("Profession");
                string sTemp = GetValue("ProfessionSuffix");
                return string.Format("{0}{1}{2}", sName, (sName.Length > 0 && sTemp.Length > 0 ? " " : ""), sTemp);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string Company
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string Department
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OfficeRoomNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string CustomerID
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// The business address is the only address this class fills. The private and other address
        /// properties below always return empty strings.
        /// </summary>
        public string BusinessAddressStreet
        {
            get
            {
                return GetAddressStreet();
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Postal code comes from the record's Zip key, and the city from its Location key.
        /// </summary>
        public string BusinessAddressPostalCode
        {
            get
            {
                return GetValue("Zip");
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string BusinessAddressCity
        {
            get
            {
                return GetValue("Location");
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string BusinessAddressState
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string BusinessAddressCountry
        {
            get
            {
                return GetValue("Country");
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrivateAddressStreet
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrivateAddressPostalCode
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrivateAddressCity
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrivateAddressState
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrivateAddressCountry
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherAddressStreet
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherAddressPostalCode
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherAddressCity
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherAddressState
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherAddressCountry
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// The three e-mail properties are the first, second and third EMAIL services in JSON
        /// order. With only one EMAIL entry, EMail2 and EMail3 are empty.
        /// </summary>
        public string EMail
        {
            get
            {
                return GetService("EMAIL",0);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string EMail2
        {
            get
            {
                return GetService("EMAIL", 1);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string EMail3
        {
            get
            {
                return GetService("EMAIL", 2);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string SIPAddress
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Only the first URL service is exposed. Any further URL entries are not reachable through
        /// this class.
        /// </summary>
        public string WebPageURL
        {
            get
            {
                return GetService("URL", 0);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// TEL services are assigned to the phone properties purely by position: index 0 is
        /// PhoneBusiness, 1 is PhoneBusiness2, and so on up to 14 for TTYTTDTelephoneNumber.
        /// Example: a record with three TEL entries fills PhoneBusiness, PhoneBusiness2 and
        /// CompanyMainTelephoneNumber and leaves the rest empty.
        /// </summary>
        public string PhoneBusiness
        {
            get
            {
                return GetService("TEL", 0);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PhoneBusiness2
        {
            get
            {
                return GetService("TEL", 1);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string CompanyMainTelephoneNumber
        {
            get
            {
                return GetService("TEL", 2);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string AssistantTelephoneNumber
        {
            get
            {
                return GetService("TEL", 3);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PhoneHome
        {
            get
            {
                return GetService("TEL", 4);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PhoneHome2
        {
            get
            {
                return GetService("TEL", 5);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PrimaryTelephoneNumber
        {
            get
            {
                return GetService("TEL", 6);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// Position 7 of the TEL list. A record with fewer than eight TEL services therefore has an
        /// empty mobile number.
        /// </summary>
        public string PhoneMobile
        {
            get
            {
                return GetService("TEL", 7);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string CarTelephoneNumber
        {
            get
            {
                return GetService("TEL", 8);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string RadioTelephoneNumber
        {
            get
            {
                return GetService("TEL", 9);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string PagerTelephoneNumber
        {
            get
            {
                return GetService("TEL", 10);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string OtherTelephoneNumber
        {
            get
            {
                return GetService("TEL", 11);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string CallbackTelephoneNumber
        {
            get
            {
                return GetService("TEL", 12);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string ISDNTelephoneNumber
        {
            get
            {
                return GetService("TEL", 13);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string TTYTTDTelephoneNumber
        {
            get
            {
                return GetService("TEL", 14);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// FaxBusiness and FaxHome are the first and second FAX services, formatted like the phone
        /// numbers.
        /// </summary>
        public string FaxBusiness
        {
            get
            {
                return GetService("FAX", 0);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string FaxHome
        {
            get
            {
                return GetService("FAX", 1);
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string Body
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string DirectWebLink
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        public string CtiServerUserName
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new Exception("not implemented");
            }
        }

        /// <summary>
        /// The generic key-based accessors are not supported. Callers have to use the named
        /// properties.
        /// </summary>
        public string GetFieldValue(string bstrKey)
        {
            throw new Exception("not implemented");
        }

        public object GetBinaryFieldValue(string bstrKey)
        {
            throw new Exception("not implemented");
        }

        public void SetFieldValue(string bstrKey, string bstrValue)
        {
            throw new Exception("not implemented");
        }

        public void SetBinaryFieldValue(string bstrKey, object varValue)
        {
            throw new Exception("not implemented");
        }
    }

    /// <summary>
    /// Collection and enumerator in one object: GetEnumerator returns this instance, so iteration
    /// position is kept in Index here. Both Current and the indexer wrap the raw JSON records on
    /// demand.
    /// </summary>
    internal class EContacts : IECOMContacts, IEnumerable, IEnumerator
    {
        public JArray arrContacts;

        /// <summary>
        /// The token must be a JSON array. Any other kind fails this cast with an
        /// InvalidCastException.
        /// </summary>
        public EContacts(JToken jContacts)
        {
            arrContacts = (JArray)jContacts;
        }

        /// <summary>
        /// Starts before the first element, so Current is only valid after MoveNext has returned
        /// true.
        /// </summary>
        private int Index = -1;
        /// <summary>
        /// Each read builds a new EContact over the same JSON token. Two reads of Current return
        /// distinct objects holding the same data.
        /// </summary>
        public object Current
        {
            get
            {
                return new EContact(arrContacts[Index]);
            }
        }

        public int Count
        {
            get
            {
                return arrContacts.Count;
            }
        }

        /// <summary>
        /// Pre-increments and then compares. With two records: -1 to 0 gives true, 0 to 1 gives
        /// true, and 1 to 2 gives false.
        /// </summary>
        public bool MoveNext()
        {
            if (++Index < arrContacts.Count) return true;
            return false;
        }

        /// <summary>
        /// Putting Index back to -1 is what lets the same object be enumerated again from the
        /// start.
        /// </summary>
        public void Reset()
        {
            Index = -1;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return this;
        }

        /// <summary>
        /// The parameter Index hides the field of the same name, so random access reads any
        /// position without moving the enumerator.
        /// </summary>
        public object this[int Index]
        {
            get
            {
                return new EContact(arrContacts[Index]);
            }
        }
    }

    /// <summary>
    /// COM-registered class. The Guid and ProgId are what COM clients use to create it.
    /// </summary>
    [Guid("774F3FBA-7EDB-43BB-ADB6-F60825D21154")]
    [ProgId("ESwissCom")]
    public class ESwissCom : ISwissCom
    {
        /// <summary>
        /// Static fields, so every ESwissCom instance in the process shares one token, one set of
        /// credentials and the search mode from the last Init.
        /// </summary>
        private static readonly ESwissComHttpClient client = new ESwissComHttpClient();
        private static Logger m_Log = LogManager.GetCurrentClassLogger();
        private static etvSearchType etvSearch;

        /// <summary>
        /// Sets TLS 1.2 and 1.3 process-wide before any request, stores the search mode and returns
        /// whether a token was obtained. Network or JSON exceptions are logged, copied into
        /// LastError and turned into a false result.
        /// </summary>
        public bool Init(string sUser, string sPass, etvSearchType etv)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            try
            {
                etvSearch = etv;
                return client.Access(sUser, sPass);
            }
            catch (Exception ex)
            {
                LastError.Message = ex.Message;
                LastError.Description = ex.ToString();
                m_Log.Error(ex);
            }
            return false;
        }

        public void Exit()
        {
        }

        /// <summary>
        /// Only in Automatic mode does the pattern decide the type: a trailing '*' selects Like,
        /// anything else selects Default. Example: "Mül*" gives Like and "Müller" gives Default. In
        /// other modes eType is returned unchanged. The result is an int because it goes into the
        /// JSON body as a number. Last() throws on an empty string, so callers check the length
        /// first.
        /// </summary>
        private int CheckAutomaticSearchType(etvSearchType eType, string sPattern)
        {
            if(etvSearch == etvSearchType.Automatic)
            {
                if(sPattern.Last() == '*') eType = etvSearchType.Like;
                else eType = etvSearchType.Default;
            }

            return (int)eType;
            
        }
        /// <summary>
        /// Builds a JSON object from the non-empty criteria. Names and street also carry a search
        /// type, while zip and location are sent without one. Null and empty criteria are both
        /// skipped.
        /// </summary>
        public object SearchContact(IDatabaseFindOptions findOptions)
        {
            try
            {
                JObject jsSearchPattern = new JObject();
                if (findOptions.LastName != null && findOptions.LastName.Length > 0)
                {
                    // The search type must be computed before the trim on the next line, because
                    // trimming removes the trailing '*' that CheckAutomaticSearchType looks for.
                    jsSearchPattern["lastnameSearchType"] = CheckAutomaticSearchType(etvSearch, findOptions.LastName);
                    // Trim('*') strips stars at both ends and writes the result back into the
                    // caller's find options. The caller therefore sees the trimmed text after the
                    // call.
                    findOptions.LastName = findOptions.LastName.Trim('*');
                    jsSearchPattern["lastname"] = findOptions.LastName;
                }
                if (findOptions.FirstName != null && findOptions.FirstName.Length > 0)
                {
                    jsSearchPattern["firstnameSearchType"] = CheckAutomaticSearchType(etvSearch, findOptions.FirstName);
                    findOptions.FirstName = findOptions.FirstName.Trim('*');
                    jsSearchPattern["firstname"] = findOptions.FirstName;
                }
                if (findOptions.StreetAddress != null && findOptions.StreetAddress.Length > 0)
                {
                    jsSearchPattern["streetSearchType"] = CheckAutomaticSearchType(etvSearch, findOptions.StreetAddress);
                    findOptions.StreetAddress = findOptions.StreetAddress.Trim('*');
                    jsSearchPattern["Street"] = findOptions.StreetAddress;
                }
                if (findOptions.AreaCode != null && findOptions.AreaCode.Length > 0)
                {
                    findOptions.AreaCode = findOptions.AreaCode.Trim('*');
                    jsSearchPattern["zip"] = findOptions.AreaCode;
                }
                    
                if (findOptions.Location != null && findOptions.Location.Length > 0)
                {
                    findOptions.Location = findOptions.Location.Trim('*');
                    jsSearchPattern["location"] = findOptions.Location;
                }
                
                // A phone number takes precedence. The name and address pattern built above is
                // discarded, and only the number lookup runs.
                if (findOptions.PhoneNo != null && findOptions.PhoneNo.Length > 0)
                    return SearchNumber(findOptions);

                // Returns the IECOMContacts result, or null when the API reports an error or
                // authentication fails.
                return client.SearchLight(jsSearchPattern.ToString());
            }
            catch (Exception ex)
            {
                LastError.Message = ex.Message;
                LastError.Description = ex.ToString();
                m_Log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Normalizes the number to a national form with a leading 0. Example: "+41441234567" and
        /// "0041441234567" both become "0441234567", while "0441234567" and "+49301234" pass
        /// through unchanged. Spaces are not removed here. A null PhoneNo throws inside the try
        /// block, and the method returns null.
        /// </summary>
        public object SearchNumber(IDatabaseFindOptions findOptions)
        {
            try
            {
                findOptions.PhoneNo = findOptions.PhoneNo.Trim('*');
                string sTel = "0";
                if (findOptions.PhoneNo.Length > 3 && findOptions.PhoneNo.Substring(0, 3) == "+41")
                    sTel += findOptions.PhoneNo.Substring(3);
                else if (findOptions.PhoneNo.Length > 4 && findOptions.PhoneNo.Substring(0, 4) == "0041")
                    sTel += findOptions.PhoneNo.Substring(4);
                else
                    sTel = findOptions.PhoneNo;

                JObject jsSearchPattern = new JObject();
                // The request body has a single "value" key holding the normalized number.
                jsSearchPattern["value"] = sTel;

                return client.LookupLight(jsSearchPattern.ToString());
            }
            catch (Exception ex)
            {
                LastError.Message = ex.Message;
                LastError.Description = ex.ToString();
                m_Log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns whatever message the last failing call stored. None of these methods clears it
        /// after a success, so it can describe an earlier failure.
        /// </summary>
        public string GetLastError()
        {
            return LastError.Message ; 
        }

        /// <summary>
        /// Message goes to sError and the longer Description to sErrorTranslated. Description holds
        /// either the exception text or the API's error description. The return value is 0 in every
        /// case.
        /// </summary>
        public int GetLastErrorDetailed(out string sError, out string sErrorTranslated)
        {
            sError = LastError.Message;
            sErrorTranslated = LastError.Description;
            return 0;
        }
    }

    /// <summary>
    /// Wraps the directory's HTTP endpoints. It obtains and renews the bearer token, posts search
    /// bodies and converts the JSON replies into EContacts or LastError entries.
    /// </summary>
    internal class ESwissComHttpClient
    {
        private static string accessToken = string.Empty;
        /// <summary>
        /// Starts at the current time, so a search before any successful Access already counts as
        /// expired. It then calls Access with the empty default credentials.
        /// </summary>
        private DateTime _dtExpiration = DateTime.Now;

        /// <summary>
        /// Kept only after a successful Access, so SearchLight and LookupLight can request a new
        /// token once the old one expires.
        /// </summary>
        private string _sUser = string.Empty;
        private string _sPass = string.Empty;

        // Base address of the directory API; ESWISSCOM_API_BASE points it elsewhere (e.g. a local stand-in).
        static string apiBase => Environment.GetEnvironmentVariable("ESWISSCOM_API_BASE") ?? "https://api.multisource.ch";
        /// <summary>
        /// Shared client used only for token requests. Search requests create their own client in
        /// PostSearch.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Holds the result of the most recent search or lookup. Each new result replaces it.
        /// </summary>
        private static EContacts oContacts;

        /// <summary>
        /// Sends the URL-encoded credentials in the query string of an empty JSON POST. A reply
        /// with access_token stores the token, credentials and expiry. Otherwise the reply's error
        /// and error_description go to LastError and the method returns false.
        /// </summary>
        public bool Access(string sUser, string sPass) 
        {
            string userEncoded = WebUtility.UrlEncode(sUser);
            string passwordEncoded = WebUtility.UrlEncode(sPass);
            Uri apiUri = new Uri(apiBase + "/api/auth/AccessToken?username=" + userEncoded + "&password=" + passwordEncoded);

            // Runs the async POST on a thread-pool thread and blocks until it finishes. An HTTP
            // failure surfaces from Wait as an AggregateException, which Init catches.
            Task<string> t = Task.Run(() => PostAccess(apiUri));
            t.Wait();

            JObject jSon = JsonConvert.DeserializeObject(t.Result) as JObject;

            JToken jToken = jSon["access_token"];

            if (jToken != null)
            {

                JToken jExpires = jSon["expires_in"];
                // expires_in is read as seconds from now. Example: 3600 received at 10:00:00 sets
                // the expiry to 11:00:00.
                _dtExpiration = DateTime.Now.AddSeconds(double.Parse(jExpires.ToString()));
                _sUser = sUser;
                _sPass = sPass;
                accessToken = jToken.ToString();
                return true;
            }

            LastError.Message = jSon["error"].ToString();
            LastError.Description = jSon["error_description"].ToString();

            return false;
        }

        /// <summary>
        /// Renews the token when it has expired, then posts the pattern to the searchlight
        /// endpoint. The records are read from the first Data element of the reply. When they are
        /// absent, the reply's Message and MessageDetail are copied into LastError and null is
        /// returned.
        /// </summary>
        public IECOMContacts SearchLight(string jsSearchPattern)
        {
            if(_dtExpiration < DateTime.Now)
            {
                if (!Access(_sUser, _sPass)) return null;
            }

            Uri apiUri = new Uri(apiBase + "/api/etv/searchlight");
            
            StringContent content = new StringContent(jsSearchPattern, Encoding.UTF8, "application/json");

            Task<string> t = Task.Run(() => PostSearch(apiUri, content));
            t.Wait();

            JObject jSon = JsonConvert.DeserializeObject(t.Result) as JObject;

            // The JSONPath returns null when Data is empty or the first element has no EtvRecords,
            // and that sends the call down the error branch.
            JToken jToken = jSon.SelectToken("$.Data[0].EtvRecords");
            if(jToken != null)
            {
                oContacts = new EContacts(jToken);

                return oContacts;
            }

            LastError.Message = jSon["Message"].ToString();
            LastError.Description = jSon["MessageDetail"].ToString();
            return null;
        }

        /// <summary>
        /// Same flow as SearchLight, but it posts to the lookuplight endpoint, which SearchNumber
        /// uses for phone-number searches.
        /// </summary>
        public IECOMContacts LookupLight(string jsSearchPattern)
        {
            if (_dtExpiration < DateTime.Now)
            {
                if (!Access(_sUser, _sPass)) return null;
            }

            Uri apiUri = new Uri(apiBase + "/api/etv/lookuplight");

            StringContent content = new StringContent(jsSearchPattern, Encoding.UTF8, "application/json");

            Task<string> t = Task.Run(() => PostSearch(apiUri, content));
            t.Wait();

            JObject jSon = JsonConvert.DeserializeObject(t.Result) as JObject;

            JToken jToken = jSon.SelectToken("$.Data[0].EtvRecords");
            if (jToken != null)
            {
                oContacts = new EContacts(jToken);

                return oContacts;
            }

            LastError.Message = jSon["Message"].ToString();
            LastError.Description = jSon["MessageDetail"].ToString();
            return null;
        }

        /// <summary>
        /// Posts an empty JSON body and returns the response text whatever the status code. Access
        /// then inspects the JSON for either a token or an error.
        /// </summary>
        private static async Task<string> PostAccess(Uri u)
        {
            HttpContent content = new StringContent("", Encoding.UTF8, "application/json");

            using (HttpResponseMessage response = await client.PostAsync(u, content))
            {
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Builds the Authorization header from accessToken at call time, so a token renewed by
        /// Access is picked up by the next search. The body is returned regardless of status, and
        /// the callers parse it.
        /// </summary>
        private static async Task<string> PostSearch(Uri u, HttpContent c)
        {
            using (HttpClient client = new HttpClient
            {
                DefaultRequestHeaders = { { "Authorization", "bearer " + accessToken } },
            })
            using (HttpResponseMessage response = await client.PostAsync(u, c))
            {
                return await response.Content.ReadAsStringAsync();
            }
        }
    }

    /// <summary>
    /// COM-creatable holder of search criteria. SearchContact and SearchNumber read its name,
    /// street, area code, location and phone fields, and write star-trimmed values back into them.
    /// </summary>
    [Guid("2140E256-C1E1-42E9-AE9E-72BD3CB0131C")]
    [ProgId("ESwissCom.EFindOptions")]
    public class EFindOptions : IDatabaseFindOptions
    {
        /// <summary>
        /// All string criteria default to null. The search methods treat null and empty the same
        /// way and leave that criterion out of the request.
        /// </summary>
        private string sFirstName;
        private string sLastName;
        private string sStreetAddress;
        private string sAreaCode;
        private string sLocation;
        private string sPhoneNo;
        private string sEMail;
        private string sUrl;
        private int iCountryCode;

        public string FirstName
        {
            get
            {
                return sFirstName;
            }
            set
            {
                sFirstName = value;
            }
        }

        public string LastName
        {
            get
            {
                return sLastName;
            }
            set
            {
                sLastName = value;
            }
        }

        public string StreetAddress
        {
            get
            {
                return sStreetAddress;
            }
            set
            {
                sStreetAddress = value;
            }
        }

        public string AreaCode
        {
            get
            {
                return sAreaCode;
            }
            set
            {
                sAreaCode = value;
            }
        }

        public string Location
        {
            get
            {
                return sLocation;
            }
            set
            {
                sLocation = value;
            }
        }

        public string PhoneNo
        {
            get
            {
                return sPhoneNo;
            }
            set
            {
                sPhoneNo = value;
            }
        }

        public string EMail
        {
            get
            {
                return sEMail;
            }
            set
            {
                sEMail = value;
            }
        }

        public int CountryCode
        {
            get
            {
                return iCountryCode;
            }
            set
            {
                iCountryCode = value;
            }
        }

        public string Url
        {
            get
            {
                return sUrl;
            }
            set
            {
                sUrl = value;
            }
        }
    }
}
