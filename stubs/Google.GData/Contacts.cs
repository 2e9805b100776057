// Stand-in for Google.Contacts and Google.GData.Contacts (Google's GData .NET client, not served by NuGet):
// the contacts request that GETs the Atom contacts feed and the contact read from its GData entry elements.
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Google.Contacts
{
    public class ContactsQuery
    {
        public ContactsQuery(string queryUri)
        {
            Uri = new Uri(queryUri);
        }

        public Uri Uri { get; }
    }

    public class ContactsRequest
    {
        /// <summary>The user's contacts feed; GOOGLE_CONTACTS_FEED_URL points it elsewhere.</summary>
        public static string ContactsFeedUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CONTACTS_FEED_URL") ?? "https://www.google.com/m8/feeds/contacts/default/full";

        public ContactsRequest(RequestSettings settings)
        {
            Settings = settings;
            Service = new Service(settings);
        }

        public RequestSettings Settings { get; }
        public Service Service { get; }

        /// <summary>The first page of the user's contacts, Settings.PageSize entries long.</summary>
        public Feed<Contact> GetContacts()
        {
            var query = new ContactsQuery(ContactsFeedUri + (Settings.PageSize > 0 ? "?max-results=" + Settings.PageSize : ""));
            return Parse<Contact>(Service.Query(query.Uri), query.Uri);
        }

        public Feed<T> Parse<T>(Stream inputStream, Uri uri) where T : Entry, new()
        {
            return new Feed<T>(Service, Settings, inputStream);
        }
    }

    public class Contact : Entry
    {
        private const string PhotoRel = "http://schemas.google.com/contacts/2008/rel#photo";
        internal static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        internal static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";

        public string Id { get; set; }
        public string Summary { get; set; }
        public Name Name { get; set; }
        public List<Organization> Organizations { get; set; }
        public List<PhoneNumber> Phonenumbers { get; set; }
        public List<StructuredPostalAddress> PostalAddresses { get; set; }
        public List<EMail> Emails { get; set; }
        public List<IMAddress> IMs { get; set; }
        public EMail PrimaryEmail => Emails.FirstOrDefault(x => x.Primary);
        public IMAddress PrimaryIMAddress => IMs.FirstOrDefault(x => x.Primary);
        /// <summary>gd:etag of the photo link; null when the contact has no photo.</summary>
        public string PhotoEtag { get; set; }
        public Uri PhotoUri { get; set; }
        public ContactEntry ContactEntry { get; set; }

        protected internal override void Parse(XElement e)
        {
            Id = (string)e.Element(Atom + "id");
            Summary = (string)e.Element(Atom + "summary");
            XElement name = e.Element(Gd + "name");
            if (name != null)
                Name = new Name { FullName = Text(name, "fullName"), GivenName = Text(name, "givenName"), FamilyName = Text(name, "familyName") };
            Organizations = e.Elements(Gd + "organization").Select(x => new Organization
            {
                Primary = Primary(x), Name = Text(x, "orgName"), Department = Text(x, "orgDepartment"), Title = Text(x, "orgTitle"),
                JobDescription = Text(x, "orgJobDescription")
            }).ToList();
            Phonenumbers = e.Elements(Gd + "phoneNumber").Select(x => new PhoneNumber { Rel = (string)x.Attribute("rel"), Value = x.Value }).ToList();
            PostalAddresses = e.Elements(Gd + "structuredPostalAddress").Select(x => new StructuredPostalAddress
            {
                Rel = (string)x.Attribute("rel"), Street = Text(x, "street"), City = Text(x, "city"), Region = Text(x, "region"),
                Postcode = Text(x, "postcode"), Country = Text(x, "country")
            }).ToList();
            Emails = e.Elements(Gd + "email").Select(x => new EMail { Address = (string)x.Attribute("address"), Primary = Primary(x) }).ToList();
            IMs = e.Elements(Gd + "im").Select(x => new IMAddress { Address = (string)x.Attribute("address"), Primary = Primary(x) }).ToList();
            XElement photo = e.Elements(Atom + "link").FirstOrDefault(x => (string)x.Attribute("rel") == PhotoRel);
            if (photo != null)
            {
                PhotoUri = new Uri((string)photo.Attribute("href"));
                PhotoEtag = (string)photo.Attribute(Gd + "etag");
            }
            ContactEntry = new ContactEntry
            {
                Websites = e.Elements(GContact + "website").Select(x => new Website { Href = (string)x.Attribute("href") }).ToList(),
                UserDefinedFields = e.Elements(GContact + "userDefinedField")
                    .Select(x => new UserDefinedField { Key = (string)x.Attribute("key"), Value = (string)x.Attribute("value") }).ToList()
            };
        }

        private static string Text(XElement e, string name) => (string)e.Element(Gd + name);

        private static bool Primary(XElement e) => (bool?)e.Attribute("primary") ?? false;
    }
}

namespace Google.GData.Contacts
{
    /// <summary>The gContact elements of a contact entry.</summary>
    public class ContactEntry
    {
        public List<Website> Websites { get; set; }
        public List<UserDefinedField> UserDefinedFields { get; set; }
    }

    public class Website
    {
        public string Href { get; set; }
    }

    public class UserDefinedField
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }

    public class Organization
    {
        public bool Primary { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
        public string JobDescription { get; set; }
    }

    public class PhoneNumber
    {
        public string Rel { get; set; }
        public string Value { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string Rel { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
    }

    public class EMail
    {
        public string Address { get; set; }
        public bool Primary { get; set; }
    }

    public class IMAddress
    {
        public string Address { get; set; }
        public bool Primary { get; set; }
    }
}
