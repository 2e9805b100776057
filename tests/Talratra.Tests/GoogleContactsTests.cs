using EGoogleContactsReplicator;
using EICOMContactLib;
using GoogleContactsServer;
using Jallavik.Shared.Common.Crypto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Talratra.Tests
{
    /// <summary>001 EGoogleContactsReplicator against the Google contacts stand-in (pages of 2 entries).</summary>
    public class GoogleContactsTests : IDisposable
    {
        const string ClientId = "284061937512-standin.apps.googleusercontent.com";
        const string Secret = "GOCSPX-standin-client-secret";
        const string Config = "<GoogleContactsRoot><SourceUserName/><SourceUserPass/></GoogleContactsRoot>";
        static readonly string Data = AppDomain.CurrentDomain.BaseDirectory;
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "GoogleContactsTests-" + Guid.NewGuid().ToString("N"));
        readonly FeedServer _server;
        readonly EGoogleContactsServer _source = new EGoogleContactsServer();

        public GoogleContactsTests()
        {
            Directory.CreateDirectory(_tmp);
            // Port 0 lets the OS pick a free port; the listener is stopped so that FeedServer can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A page limit of 2 makes the five contacts span three pages (2, 2, 1), so paging is
            // exercised.
            _server = new FeedServer(Path.Combine(Data, "contacts.xml"), port, 2);
            // The variable is process-wide, and ContactsFeedUri reads it on each call, so it must
            // be set before any OpenSourceDatabase.
            Environment.SetEnvironmentVariable("GOOGLE_CONTACTS_FEED_URL", _server.FeedAddress);
            SignIn("ya29.standin-access-token");
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_tmp, true);
        }

        /// <summary>The user has signed in already: a token file in the FileDataStore folder that 001 names.</summary>
        static void SignIn(string accessToken)
        {
            // The folder sits beside the assembly and is shared by every test; each constructor
            // rewrites the token, which undoes the revoked one written by OpenFailsWithLastError.
            string store = Path.Combine(Path.GetDirectoryName(typeof(EGoogleContactsServer).Assembly.Location), "GoogleAuthStore", ClientId);
            Directory.CreateDirectory(store);
            // FileDataStore names its file by the stored type's full name, a dash and the key,
            // here "default".
            File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-default"),
                File.ReadAllText(Path.Combine(Data, "token.json")).Replace("ya29.standin-access-token", accessToken));
        }

        [Fact]
        public void ReadsClientSecretFile()
        {
            string path = Path.Combine(Data, "client_secret.json");
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.SetConfigurationData(path));
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.ReadConfigurationData(path, out string id, out string secret));
            Assert.Equal(new[] { ClientId, Secret }, new[] { id, secret });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{\"installed\":")]
        [InlineData("{\"installed\":{\"client_id\":\"x\"}}")]
        public void RejectsMissingEmptyOrInvalidFile(string text)
        {
            string path = Path.Combine(_tmp, "client_secret.json");
            // With null no file is written, which covers the missing-file case.
            if (text != null)
                File.WriteAllText(path, text);
            Assert.Equal((int)E_RESULT_CODES.eFAILED, _source.SetConfigurationData(path));
            Assert.Equal((int)E_RESULT_CODES.eFAILED, _source.ReadConfigurationData(path, out _, out _));
        }

        [Fact]
        public void EncryptedFileReadsBackTheSame()
        {
            string path = Path.Combine(_tmp, "client_secret.json"), enc = Path.Combine(_tmp, "enc_client_secret.json");
            File.Copy(Path.Combine(Data, "client_secret.json"), path);
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.EncodeConfigurationData(path));
            // EncodeConfigurationData writes enc_ plus the file name beside the input; a leading
            // "$" marks the encrypted text.
            Assert.StartsWith("$", File.ReadAllText(enc));
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.SetConfigurationData(enc));
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.ReadConfigurationData(enc, out string id, out string secret));
            Assert.Equal(new[] { ClientId, Secret }, new[] { id, secret });
        }

        [Fact]
        public void ListsContactAttributes()
        {
            Assert.Equal((int)E_RESULT_CODES.eOK, _source.GetConfigurationData(out string xml));
            var keys = XDocument.Parse(xml).Descendants("Key").Select(k => k.Value).ToList();
            Assert.Contains("PhoneMobile", keys);
            Assert.Contains("SIPAddress", keys);
        }

        [Fact]
        public void OpensWalksAllPagesAndCloses()
        {
            Assert.Equal(E_RESULT_CODES.eOK, _source.OpenSourceDatabase(ClientId, Config));
            // The index is zero-based and works before GetContactFirst: 1 is the second contact.
            Assert.Equal(E_RESULT_CODES.eOK, _source.GetContactAt(1, out IECOMContact second));
            Assert.Equal("Fitzwilliam Darcy", second.DisplayName);
            var names = new List<string>();
            E_RESULT_CODES result;
            // The walk crosses all three pages, and the end is reported as eFILENOTEXISTS, not
            // eOK.
            for (result = _source.GetContactFirst(out IECOMContact c); result == E_RESULT_CODES.eOK; result = _source.GetContactNext(out c))
                names.Add(c.DisplayName);
            Assert.Equal(E_RESULT_CODES.eFILENOTEXISTS, result);
            Assert.Equal(new[] { "Elizabeth Bennet", "Fitzwilliam Darcy", "Jane Bennet", "Charles Bingley", "Charlotte Lucas" }, names);
            Assert.Equal(E_RESULT_CODES.eOK, _source.CloseSourceDatabase());
            // After closing, reading fails instead of restarting.
            Assert.Equal(E_RESULT_CODES.eFAILED, _source.GetContactFirst(out _));
        }

        [Theory]
        [InlineData(false, "401")]
        [InlineData(true, "")]
        public void OpenFailsWithLastError(bool serverDown, string expected)
        {
            // With the server down the expected text is "", which every string contains, so only
            // the "error unknown" check applies.
            if (serverDown)
                _server.Dispose();
            else
                SignIn("ya29.revoked");
            Assert.Equal(E_RESULT_CODES.eFAILED, _source.OpenSourceDatabase(ClientId, Config));
            _source.GetLastError(out string error);
            Assert.Contains(expected, error);
            Assert.NotEqual("error unknown", error);
        }

        [Fact]
        public void MapsFieldsByRel()
        {
            Assert.Equal(E_RESULT_CODES.eOK, _source.OpenSourceDatabase(ClientId, Config));
            _source.GetContactFirst(out IECOMContact c);
            Assert.Equal(new[] { "0101", "0102", "900103", "0104", "0105", "0106", "0107" }, new[] { c.PhoneBusiness, c.PhoneHome,
                c.PhoneMobile, c.PagerTelephoneNumber, c.FaxBusiness, c.FaxHome, c.OtherTelephoneNumber }.Select(n => n.Split(' ').Last()));
            Assert.Equal(new[] { "Meryton", "Longbourn", "London" }, new[] { c.BusinessAddressCity, c.PrivateAddressCity, c.OtherAddressCity });
            Assert.Equal(new[] { "Longbourn Estates Ltd", "Accounts" }, new[] { c.Company, c.Department });
            Assert.Equal(new[] { "elizabeth.bennet@longbourn.example", "lizzy@mail.example", "e.bennet@meryton.example" }, new[] { c.EMail, c.EMail2, c.EMail3 });
            Assert.Equal("sip:elizabeth.bennet@longbourn.example", c.SIPAddress);
            Assert.Equal("https://longbourn.example/elizabeth", c.WebPageURL);
            // An unknown field gives "", not null.
            Assert.Equal(new[] { "C-1001", "" }, new[] { c.GetFieldValue("CustomerNo"), c.GetFieldValue("Nope") });
            // The photo must equal the bytes of the first photo element in contacts.xml.
            Assert.Equal(Convert.FromBase64String(XElement.Load(Path.Combine(Data, "contacts.xml")).Element("photo").Value), c.GetBinaryFieldValue("jpegPhoto"));
            _source.CloseSourceDatabase();
        }

        [Fact]
        public void ContactWithoutNameReadsEmptyNames()
        {
            // The contact is never parsed, so Name is null; the names still come back as "".
            var c = new EGoogleContact(new Google.Contacts.Contact());
            Assert.Equal(new[] { "", "", "" }, new[] { c.DisplayName, c.FirstName, c.LastName });
        }

        [Fact]
        public void IndexPastLoadedPageIsNotFound()
        {
            Assert.Equal(E_RESULT_CODES.eOK, _source.OpenSourceDatabase(ClientId, Config));
            // Index 2 lies past the first page of 2 (indices 0 and 1); GetContactAt does not fetch
            // further pages and leaves c null.
            Assert.Equal(E_RESULT_CODES.eFILENOTEXISTS, _source.GetContactAt(2, out IECOMContact c));
            Assert.Null(c);
            _source.CloseSourceDatabase();
        }

        [Fact]
        public void JobTitleIsOrganizationTitle()
        {
            Assert.Equal(E_RESULT_CODES.eOK, _source.OpenSourceDatabase(ClientId, Config));
            _source.GetContactFirst(out IECOMContact c);
            Assert.Equal("Accountant", c.JobTitle);
            _source.CloseSourceDatabase();
        }

        [Theory]
        [InlineData("0123456789ABCDEF", "0123456789ABCDEF")] // K1 = K2: single DES
        [InlineData("0123456789ABCDEF", "FEDCBA9876543210")]
        public void TripleDesMatchesFramework(string k1, string k2)
        {
            // The 32 hex digits give 16 key bytes, two digits per byte.
            byte[] key = Enumerable.Range(0, 16).Select(i => Convert.ToByte((k1 + k2).Substring(2 * i, 2), 16)).ToArray();
            // This is 24 ASCII bytes, three 8-byte blocks; PaddingMode.None needs a multiple of 8.
            byte[] plain = Encoding.ASCII.GetBytes("Now is the time for all ");
            SymmetricAlgorithm framework = k1 == k2 ? (SymmetricAlgorithm)DES.Create() : TripleDES.Create();
            framework.Mode = CipherMode.ECB;
            framework.Padding = PaddingMode.None;
            // Single DES takes the first 8 bytes; a 16-byte TripleDES key is two-key EDE.
            framework.Key = key.Take(k1 == k2 ? 8 : 16).ToArray();
            byte[] expected = framework.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            var enc = new ECrypto3DES_EDE2();
            var dec = new ECrypto3DES_EDE2 { m_dir = CipherDir.DECRYPTION };
            enc.UncheckedSetKey(key);
            dec.UncheckedSetKey(key);
            // In ECB mode each 8-byte block can be checked on its own against the framework
            // output.
            for (int off = 0; off < plain.Length; off += 8)
            {
                byte[] block = new byte[8], back = new byte[8];
                enc.ProcessAndXorBlock(plain.Skip(off).Take(8).ToArray(), null, ref block);
                Assert.Equal(expected.Skip(off).Take(8), block);
                dec.ProcessAndXorBlock(block, null, ref back);
                Assert.Equal(plain.Skip(off).Take(8), back);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("12345678")]
        [InlineData("{\"installed\":{\"client_id\":\"Zürich-ñ\"}}")]
        public void EncryptStringRoundTrip(string plain)
        {
            string cipher = ECryptoManager.EncryptString(plain, "phrase");
            Assert.StartsWith("$", cipher);
            Assert.Equal(plain, ECryptoManager.DecryptString(cipher, "phrase"));
        }
    }
}
