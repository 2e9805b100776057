// Stand-in for Google.GData.Client (Google's GData .NET client, not served by NuGet): requests settings,
// the OAuth 2.0 parameters, the Atom feed with its paging values, and the HTTP GET with the bearer token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Google.GData.Client
{
    public class OAuth2Parameters
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public class RequestSettings
    {
        public RequestSettings(string applicationName, OAuth2Parameters parameters)
        {
            Application = applicationName;
            OAuth2Parameters = parameters;
        }

        public string Application { get; }
        public OAuth2Parameters OAuth2Parameters { get; }
        /// <summary>max-results of a query; -1 leaves it to the server.</summary>
        public int PageSize { get; set; } = -1;
        /// <summary>Most entries Entries yields when AutoPaging; -1 for all.</summary>
        public int Maximum { get; set; } = -1;
        /// <summary>Entries follows the next links to the later pages.</summary>
        public bool AutoPaging { get; set; }
    }

    public class Service
    {
        private readonly RequestSettings _settings;

        public Service(RequestSettings settings)
        {
            _settings = settings;
        }

        /// <summary>GETs the URI with the access token; an HTTP error throws WebException.</summary>
        public Stream Query(Uri queryUri)
        {
            var request = (HttpWebRequest)WebRequest.Create(queryUri);
            request.Headers["Authorization"] = "Bearer " + _settings.OAuth2Parameters.AccessToken;
            request.Headers["GData-Version"] = "3.0";
            request.UserAgent = _settings.Application;
            return request.GetResponse().GetResponseStream();
        }
    }

    public class AtomFeed
    {
        /// <summary>href of the feed's rel="next" link, null on the last page.</summary>
        public string NextChunk { get; set; }
        public int TotalResults { get; set; }
        public int StartIndex { get; set; }
        public int ItemsPerPage { get; set; }
    }

    /// <summary>An Atom entry read from the feed into its typed form.</summary>
    public abstract class Entry
    {
        internal static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

        protected internal abstract void Parse(XElement entry);
    }

    /// <summary>One page of a feed.</summary>
    public class Feed<T> where T : Entry, new()
    {
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";
        private readonly Service _service;
        private readonly RequestSettings _settings;
        private readonly List<T> _entries;

        public Feed(Service service, RequestSettings settings, Stream stream)
        {
            _service = service;
            _settings = settings;
            XElement feed;
            using (stream)
                feed = XDocument.Load(stream).Root;
            AtomFeed = new AtomFeed
            {
                TotalResults = (int?)feed.Element(OpenSearch + "totalResults") ?? 0,
                StartIndex = (int?)feed.Element(OpenSearch + "startIndex") ?? 1,
                ItemsPerPage = (int?)feed.Element(OpenSearch + "itemsPerPage") ?? 0,
                NextChunk = feed.Elements(Entry.Atom + "link").Where(l => (string)l.Attribute("rel") == "next")
                    .Select(l => (string)l.Attribute("href")).FirstOrDefault()
            };
            _entries = feed.Elements(Entry.Atom + "entry").Select(x => { var t = new T(); t.Parse(x); return t; }).ToList();
        }

        public AtomFeed AtomFeed { get; }
        public int TotalResults => AtomFeed.TotalResults;
        public int StartIndex => AtomFeed.StartIndex;
        public int PageSize => AtomFeed.ItemsPerPage;
        public IEnumerable<T> Entries => _settings.AutoPaging ? AllEntries() : _entries;

        private IEnumerable<T> AllEntries()
        {
            int n = 0;
            for (Feed<T> page = this; page != null; page = page.AtomFeed.NextChunk == null ? null
                : new Feed<T>(_service, _settings, _service.Query(new Uri(page.AtomFeed.NextChunk))))
            {
                foreach (T entry in page._entries)
                {
                    if (_settings.Maximum >= 0 && n++ >= _settings.Maximum)
                        yield break;
                    yield return entry;
                }
            }
        }
    }
}
