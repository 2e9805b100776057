/*
 * Wraps one Google Contacts entry behind the IECOMContact interface and turns its repeated,
 * rel-tagged data into the flat named fields that interface exposes. Each getter reads the wrapped
 * contact when it is called, through small lookup helpers. Phone numbers and postal addresses are
 * matched by their rel value, organization fields come from the primary or first organization, and
 * user-defined fields are matched by key. Identity fields combine a trimmed Google id with fixed
 * EStatics values. The photo comes from the shared EGoogleContactsImages cache, which
 * EGoogleContacts fills when it loads a page.
 */
using EICOMContactLib;
using Google.Contacts;
using Google.GData.Extensions;
using System.Linq;

namespace EGoogleContactsReplicator
{
    /// <summary>
    /// EGoogleContacts creates one instance per entry, and it holds no state beyond that entry, so
    /// two wrappers over the same Contact give the same values.
    /// </summary>
    internal class EGoogleContact : IECOMContact
    {
        /// <summary>
        /// The wrapped Google contact, set once by the constructor. Only the reference is stored,
        /// so every getter sees the contact's current collections.
        /// </summary>
        private Google.Contacts.Contact _GoogleContact;

        #region Construction

        /// <summary>
        /// Every getter dereferences cnt, so it must not be null.
        /// </summary>
        public EGoogleContact(Google.Contacts.Contact cnt)
        {
            this._GoogleContact = cnt;
        }

        #endregion

        #region Administration

        /// <summary>
        /// Returns the first organization flagged Primary, or the first organization when none is
        /// flagged; if two are flagged, the earlier one wins. It calls First, which throws
        /// InvalidOperationException on an empty collection, so each caller checks
        /// Organizations.Count first.
        /// </summary>
        private Organization OrganizationPrimary()
        {
            if (!_GoogleContact.Organizations.Any((x) => x.Primary == true))
            {
                return _GoogleContact.Organizations.First();
            }
            else
            {
                return _GoogleContact.Organizations.First(x => x.Primary == true);
            }
        }

        /// <summary>
        /// Scans the phone numbers in list order and returns the first whose Rel equals the
        /// schema's string value, so a second number with the same rel is never reached. An
        /// unmatched schema gives an empty string, not null.
        /// </summary>
        private string Phonenumber(EGoogleRelSchema eRel)
        {
            foreach (var phnr in this._GoogleContact.Phonenumbers)
            {
                if (phnr.Rel == eRel.GetStringValue())
                {
                    return phnr.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the requested part of the first postal address whose Rel matches. That address
        /// answers even when the requested part is blank there, and a later address with the same
        /// Rel is not consulted.
        /// </summary>
        private string AddressPart(EGoogleRelSchema eRel, EGoogleAddressPart ePart)
        {
            foreach (var addr in this._GoogleContact.PostalAddresses)
            {
                if (addr.Rel == eRel.GetStringValue())
                {
                    switch (ePart)
                    {
                        case EGoogleAddressPart.eAddressPartCity:
                            return addr.City;
                        case EGoogleAddressPart.eAddressPartCountry:
                            return addr.Country;
                        case EGoogleAddressPart.eAddressPartPostcode:
                            return addr.Postcode;
                        case EGoogleAddressPart.eAddressPartRegion:
                            return addr.Region;
                        case EGoogleAddressPart.eAddressPartStreet:
                            return addr.Street;
                        // A part value outside the five handled cases falls through to the next
                        // matching address and in the end to the empty string.
                        default:
                            break;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds a user-defined field by exact, case-sensitive key, because == on strings compares
        /// ordinally. The first field with that key wins, and a missing key gives an empty string.
        /// </summary>
        private string UserDefinedFields(string sKey)
        {
            foreach (var UsrField in this._GoogleContact.ContactEntry.UserDefinedFields)
            {
                if( UsrField.Key == sKey ) 
                {
                    return UsrField.Value;
                }
            }

            return string.Empty;
        }

        #endregion

        #region IECOMContact Member

        public string AssistantTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Body maps to the contact's Summary text.
        /// </summary>
        public string Body
        {
            get
            {
                return this._GoogleContact.Summary;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// All five business address properties read the address whose Rel is the work schema. Each
        /// call rescans the address list, so reading all five walks it five times.
        /// </summary>
        public string BusinessAddressCity
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaWork, EGoogleAddressPart.eAddressPartCity);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string BusinessAddressCountry
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaWork, EGoogleAddressPart.eAddressPartCountry);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string BusinessAddressPostalCode
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaWork, EGoogleAddressPart.eAddressPartPostcode);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string BusinessAddressState
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaWork, EGoogleAddressPart.eAddressPartRegion);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string BusinessAddressStreet
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaWork, EGoogleAddressPart.eAddressPartStreet);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string CallbackTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string CarTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// The Count check guards OrganizationPrimary, whose First call would throw on a contact
        /// with no organizations.
        /// </summary>
        public string Company
        {
            get
            {
                if(this._GoogleContact.Organizations.Count == 0) 
                {
                    return string.Empty; 
                }

                return OrganizationPrimary().Name;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string CompanyMainTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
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
                throw new System.NotImplementedException();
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
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// DatabaseName, EntryIDDB and EntryIDStore return fixed EStatics values that are the same
        /// for every contact.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                return EStatics.DATABASENAME;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// This uses the same guard as Company. With organizations [A, B flagged primary], Company,
        /// Department and JobTitle all come from B.
        /// </summary>
        public string Department
        {
            get
            {
                if (this._GoogleContact.Organizations.Count == 0)
                {
                    return string.Empty;
                }

                return OrganizationPrimary().Department;
            }
            set
            {
                throw new System.NotImplementedException();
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
                throw new System.NotImplementedException();
            }
        }

        public string DisplayName
        {
            get
            {
                // A contact without a name element has no Name, which reads as an empty string.
                return this._GoogleContact.Name == null ? string.Empty : this._GoogleContact.Name.FullName;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EMail
        {
            get
            {
                if (this._GoogleContact.PrimaryEmail != null) 
                {
                    return this._GoogleContact.PrimaryEmail.Address;
                }

                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EMail2
        {
            get
            {
                // Takes the first address not flagged primary. With Emails [a (primary), b, c],
                // EMail gives a, EMail2 gives b and EMail3 gives c. The Count check relies on at
                // most one address being primary, so that a non-primary entry exists for First.
                if ( this._GoogleContact.Emails.Count > 1 )
                {
                    return this._GoogleContact.Emails.Where(x => x.Primary == false).First().Address;
                }

                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EMail3
        {
            get
            {
                if (this._GoogleContact.Emails.Count > 2)
                {
                    // Skip(1) passes over the address EMail2 returns, so EMail3 is the second
                    // non-primary address in list order.
                    return this._GoogleContact.Emails.Where(x => x.Primary == false).Skip(1).First().Address;
                }

                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EntryID
        {
            get
            {
                // Keeps only the text after the last "/base/" in the contact id, so an id ending
                // in "/base/abc" gives "abc". An id without that marker comes back whole, because
                // Split then returns a single element.
                return this._GoogleContact.Id.Split(new string[] { "/base/" }, System.StringSplitOptions.None).Last();
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EntryIDDB
        {
            get
            {
                return EStatics.DB_ID;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string EntryIDStore
        {
            get
            {
                return EStatics.ENTRYIDSTORE;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Each fax, pager, mobile, home, work and other number takes the first phone number with
        /// its rel, via Phonenumber.
        /// </summary>
        public string FaxBusiness
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaWorkFax);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string FaxHome
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaHomeFax);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// FirstName and LastName read the given and family name parts, and a contact without a
        /// Name reads as an empty string.
        /// </summary>
        public string FirstName
        {
            get
            {
                return this._GoogleContact.Name == null ? string.Empty : this._GoogleContact.Name.GivenName;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Only the key "jpegPhoto" yields data; the contact's photo ETag indexes the shared image
        /// cache. Any other key, a contact without a photo ETag, or an ETag missing from the cache
        /// gives null. A cached entry can itself be null when its download failed.
        /// </summary>
        public object GetBinaryFieldValue(string bstrKey)
        {
            if(bstrKey == "jpegPhoto" && !string.IsNullOrEmpty(_GoogleContact.PhotoEtag) && EGoogleContactsImages.Cache.ContainsKey(_GoogleContact.PhotoEtag))
            {
                return EGoogleContactsImages.Cache[_GoogleContact.PhotoEtag];
            }

            return null;
        }

        /// <summary>
        /// Text fields requested by key map to the entry's user-defined fields, so the caller's key
        /// must exactly match one stored there.
        /// </summary>
        public string GetFieldValue(string bstrKey)
        {
            return UserDefinedFields(bstrKey);
        }

        public string ISDNTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string JobTitle
        {
            get
            {
                if (this._GoogleContact.Organizations.Count == 0)
                {
                    return string.Empty;
                }

                return OrganizationPrimary().Title;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string LastName
        {
            get
            {
                return this._GoogleContact.Name == null ? string.Empty : this._GoogleContact.Name.FamilyName;
            }
            set
            {
                throw new System.NotImplementedException();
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
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Other addresses use the other rel schema with the same first-match lookup as the
        /// business ones.
        /// </summary>
        public string OtherAddressCity
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaOther, EGoogleAddressPart.eAddressPartCity);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string OtherAddressCountry
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaOther, EGoogleAddressPart.eAddressPartCountry);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string OtherAddressPostalCode
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaOther, EGoogleAddressPart.eAddressPartPostcode);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string OtherAddressState
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaOther, EGoogleAddressPart.eAddressPartRegion);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string OtherAddressStreet
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaOther, EGoogleAddressPart.eAddressPartStreet);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string OtherTelephoneNumber
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaOther);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PagerTelephoneNumber
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaPager);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PhoneBusiness
        {
            get
            {
                // The business phone uses the work rel, the same rel that selects the business
                // address.
                return Phonenumber(EGoogleRelSchema.eRelSchemaWork); 
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PhoneBusiness2
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PhoneHome
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaHome);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PhoneHome2
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PhoneMobile
        {
            get
            {
                return Phonenumber(EGoogleRelSchema.eRelSchemaMobile);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PrimaryTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Private addresses map to the home rel schema.
        /// </summary>
        public string PrivateAddressCity
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaHome, EGoogleAddressPart.eAddressPartCity);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PrivateAddressCountry
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaHome, EGoogleAddressPart.eAddressPartCountry);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PrivateAddressPostalCode
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaHome, EGoogleAddressPart.eAddressPartPostcode);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PrivateAddressState
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaHome, EGoogleAddressPart.eAddressPartRegion);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string PrivateAddressStreet
        {
            get
            {
                return AddressPart(EGoogleRelSchema.eRelSchemaHome, EGoogleAddressPart.eAddressPartStreet);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string RadioTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string SIPAddress
        {
            get
            {
                // The primary IM address is returned whatever its scheme, so a primary non-SIP
                // handle wins even when a sip: entry exists. Without a primary, the first IM whose
                // address starts with "sip:" is used; this StartsWith is case-sensitive, so "SIP:"
                // does not match.
                if(this._GoogleContact.IMs.Count > 0)
                {
                    if(this._GoogleContact.PrimaryIMAddress != null) 
                    {
                        return this._GoogleContact.PrimaryIMAddress.Address;
                    }
                    else
                    {
                        // Any runs before First, so First only runs when a matching entry exists
                        // and cannot throw.
                        if(this._GoogleContact.IMs.Any(x => x.Address.StartsWith("sip:")))
                        {
                            return this._GoogleContact.IMs.First(x => x.Address.StartsWith("sip:")).Address;
                        }
                    }                  
                }

                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public void SetBinaryFieldValue(string bstrKey, object varValue)
        {
            throw new System.NotImplementedException();
        }

        public void SetFieldValue(string bstrKey, string bstrValue)
        {
            throw new System.NotImplementedException();
        }

        public string TTYTTDTelephoneNumber
        {
            get
            {
                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public string WebPageURL
        {
            get
            {
                // Only the first website's Href, in list order, is exposed; further sites cannot
                // be reached through this interface.
                if (this._GoogleContact.ContactEntry.Websites.Count > 0)
                {
                    return this._GoogleContact.ContactEntry.Websites.First().Href;
                }

                return string.Empty;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }
        #endregion
    }
}
