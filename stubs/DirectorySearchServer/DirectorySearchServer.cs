// Stand-in for the directory search HTTPS API (api/auth/AccessToken, api/etv/searchlight,
// api/etv/lookuplight) that 002 ESwissCom calls and that cannot be reached here. A small
// HttpListener server on 127.0.0.1 working on a data file of accounts and entries.
// Usage: DirectorySearchServer [--port N] [--data entries.json] [--expires SECONDS]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DirectorySearchServer
{
    public class DirectoryServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly int expiresIn;
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();

        public DirectoryServer(string dataFile, int port, int? expiresIn = null)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            this.expiresIn = expiresIn ?? (int)data["ExpiresIn"];
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                int status = 200;
                JObject answer;
                try { answer = Handle(ctx.Request, ref status); }
                catch (Exception ex) { status = 500; answer = Error(ex.Message, ex.ToString()); }
                Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, status);
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                try
                {
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch (Exception ex) { Console.WriteLine("  answer not sent: " + ex.Message); }
            }
        }

        private static JObject Error(string message, string detail)
        {
            return new JObject { ["Message"] = message, ["MessageDetail"] = detail };
        }

        private JObject Handle(HttpListenerRequest req, ref int status)
        {
            string path = req.Url.AbsolutePath.ToLowerInvariant();
            if (req.HttpMethod != "POST") { status = 405; return Error("The requested resource does not support http method '" + req.HttpMethod + "'.", path); }
            if (path == "/api/auth/accesstoken")
            {
                string user = req.QueryString["username"], pass = req.QueryString["password"];
                if (!data["Accounts"].Any(a => (string)a["Username"] == user && (string)a["Password"] == pass))
                {
                    status = 400;
                    return new JObject { ["error"] = "invalid_grant", ["error_description"] = "The user name or password is incorrect." };
                }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = DateTime.Now.AddSeconds(expiresIn);
                return new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = expiresIn };
            }
            if (path != "/api/etv/searchlight" && path != "/api/etv/lookuplight")
            {
                status = 404;
                return Error("No HTTP resource was found that matches the request URI.", path);
            }
            string auth = req.Headers["Authorization"] ?? "";
            string bearer = auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            DateTime expiry;
            lock (tokens)
                if (!tokens.TryGetValue(bearer, out expiry) || expiry < DateTime.Now)
                {
                    status = 401;
                    return Error("Authorization has been denied for this request.", bearer.Length == 0 ? "No bearer token." : "The access token is unknown or has expired.");
                }
            JObject query;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) query = JObject.Parse(reader.ReadToEnd());
            IEnumerable<JToken> records = path == "/api/etv/lookuplight" ? Lookup(query, ref status) : Search(query, ref status);
            if (records == null) return Error("The request is invalid.", "No search criteria were given.");
            return new JObject { ["Data"] = new JArray(new JObject { ["EtvRecords"] = new JArray(records) }) };
        }

        private static string Field(JObject query, string name)
        {
            string value = (string)query.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // Search type 1 (Like) matches the start of the value, any other (Default) the whole value.
        private static bool Matches(string value, string pattern, int searchType)
        {
            value = value ?? "";
            return searchType == 1 ? value.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
                                   : value.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<JToken> Search(JObject query, ref int status)
        {
            var criteria = new[] { "Lastname", "Firstname", "Street", "Zip", "Location" }
                .Select(f => new { Field = f, Pattern = Field(query, f), Type = (int?)query.GetValue(f + "SearchType", StringComparison.OrdinalIgnoreCase) ?? 0 })
                .Where(c => c.Pattern != null).ToList();
            if (criteria.Count == 0) { status = 400; return null; }
            return data["Entries"].Where(e => e["EntryAdds"].Any(a => criteria.All(c => Matches((string)a[c.Field], c.Pattern, c.Field == "Zip" || c.Field == "Location" ? 0 : c.Type)))).ToList();
        }

        // The looked-up value is taken in national form (spaces ignored); stored numbers are brought
        // to that form, +41 and 0041 becoming 0.
        private static string National(string number)
        {
            number = (number ?? "").Replace(" ", "");
            if (number.StartsWith("+41")) return "0" + number.Substring(3);
            if (number.StartsWith("0041")) return "0" + number.Substring(4);
            return number;
        }

        private IEnumerable<JToken> Lookup(JObject query, ref int status)
        {
            string value = Field(query, "value");
            if (value == null) { status = 400; return null; }
            return data["Entries"].Where(e => e["EntryAdds"].Any(a => (a["Services"] ?? new JArray())
                .Any(s => new[] { "TEL", "FAX", "NATEL" }.Contains((string)s["TypeGrpCode"]) && National((string)s["Value"]) == value.Replace(" ", "")))).ToList();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8089;
            int? expires = null;
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "entries.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") dataFile = args[i + 1];
                else if (args[i] == "--expires") expires = int.Parse(args[i + 1]);
            }
            var server = new DirectoryServer(dataFile, port, expires);
            server.Start();
            Console.WriteLine("Directory search stand-in listening on http://127.0.0.1:{0}/ (data {1})", port, dataFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
