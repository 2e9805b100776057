// Stand-in for Google's contacts feed server (GData contacts API v3), which cannot be reached here. It serves the
// entries and photos of a data file (contacts.xml) on 127.0.0.1 to requests that carry the data file's access token
// as bearer token: the feed pages by start-index/max-results with totalResults/startIndex/itemsPerPage and a next link.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GoogleContactsServer
{
    public class FeedServer : IDisposable
    {
        private const string FeedPath = "/m8/feeds/contacts/default/full";
        private const string PhotoPath = "/m8/feeds/photos/media/default/";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";
        private readonly XElement _data;
        private readonly int _pageLimit;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Serves dataFile on the port; a page holds at most pageLimit entries, whatever max-results asks.</summary>
        public FeedServer(string dataFile, int port, int pageLimit = 25)
        {
            _data = XElement.Load(dataFile);
            _pageLimit = pageLimit;
            BaseAddress = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseAddress + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseAddress { get; }
        public string FeedAddress => BaseAddress + FeedPath;

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url.PathAndQuery);
            string path = request.Url.AbsolutePath;
            byte[] body;
            if (request.Headers["Authorization"] != "Bearer " + (string)_data.Attribute("token"))
            {
                response.StatusCode = 401;
                body = Encoding.UTF8.GetBytes("Token invalid");
            }
            else if (path.StartsWith(PhotoPath))
            {
                XElement photo = _data.Elements("photo").FirstOrDefault(p => (string)p.Attribute("id") == path.Substring(PhotoPath.Length));
                if (photo == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = "image/jpeg";
                body = Convert.FromBase64String(photo.Value);
            }
            else if (path == FeedPath)
            {
                XElement source = _data.Element(Atom + "feed");
                var entries = source.Elements(Atom + "entry").ToList();
                int start = int.Parse(request.QueryString["start-index"] ?? "1");
                int size = Math.Min(int.Parse(request.QueryString["max-results"] ?? "25"), _pageLimit);
                var feed = new XElement(source.Name, source.Attributes(), source.Elements().Where(e => e.Name != Atom + "entry"),
                    new XElement(OpenSearch + "totalResults", entries.Count),
                    new XElement(OpenSearch + "startIndex", start),
                    new XElement(OpenSearch + "itemsPerPage", size));
                if (start - 1 + size < entries.Count)
                    feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("type", "application/atom+xml"),
                        new XAttribute("href", FeedAddress + "?start-index=" + (start + size) + "&max-results=" + size)));
                feed.Add(entries.Skip(start - 1).Take(size));
                foreach (XAttribute href in feed.Descendants(Atom + "link").Attributes("href").Where(a => a.Value.StartsWith("/")))
                    href.Value = BaseAddress + href.Value;
                response.ContentType = "application/atom+xml; charset=UTF-8";
                body = Encoding.UTF8.GetBytes(feed.ToString());
            }
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: GoogleContactsServer <contacts.xml> <port> [page limit]");
                return 2;
            }
            using (var server = new FeedServer(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 25))
            {
                Console.WriteLine("Google contacts stand-in: {0}", server.FeedAddress);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
