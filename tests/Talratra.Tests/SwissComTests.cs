/*
 * Runs the directory source under test against a local DirectoryServer that serves entries.json.
 * The tests cover sign-in, search by name, place and number, error reporting, and token renewal.
 * DirectoryServerFixture picks a free loopback port, starts the server and publishes its address
 * in an environment variable, all before any test instance is built. xUnit builds a new test class
 * instance for each test, so each test gets a fresh source and calls Init to obtain a token before
 * searching.
 */
using DirectorySearchServer;
using EICOMContactLib;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Talratra.Tests
{
    // Starts the directory API stand-in on a free loopback port with tokens that live three seconds.
    public sealed class DirectoryServerFixture : IDisposable
    {
        private readonly DirectoryServer server;

        public DirectoryServerFixture()
        {
            // Port 0 asks the system for any free port. The probe is stopped so that the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // entries.json is read from the test output folder.
            server = new DirectoryServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "entries.json"), port, 3);
            server.Start();
            Environment.SetEnvironmentVariable("ESWISSCOM_API_BASE", "http://127.0.0.1:" + port);
        }

        public void Dispose() { server.Dispose(); }
    }

    public class SwissComTests : IClassFixture<DirectoryServerFixture>
    {
        private readonly ISwissCom source = new ESwissCom.ESwissCom();

        /// <summary>
        /// The fixture parameter is not used here; it only makes xUnit create and start the server
        /// for this class.
        /// </summary>
        public SwissComTests(DirectoryServerFixture fixture) { }

        /// <summary>
        /// Joins the EntryIDs in result order with commas, so an empty result gives "".
        /// </summary>
        private string Ids(object result)
        {
            return string.Join(",", ((IECOMContacts)result).Cast<IECOMContact>().Select(c => c.EntryID));
        }

        [Fact]
        public void Init_SignsIn_OrGivesTheServersError()
        {
            Assert.True(source.Init("demo", "demo-pass", etvSearchType.Default));
            // A wrong password makes Init return false and leaves the server's error code and
            // description readable afterwards.
            Assert.False(source.Init("demo", "wrong", etvSearchType.Default));
            Assert.Equal("invalid_grant", source.GetLastError());
            source.GetLastErrorDetailed(out string error, out string detail);
            Assert.Equal("The user name or password is incorrect.", detail);
        }

        /// <summary>
        /// Default treats "Mül*" literally and finds nothing. Like matches "Mül" as a prefix and
        /// finds 1001, 1002 and 1003. Automatic behaves like Like when the value contains * and
        /// like Default when it does not. A location or the other fields narrow the result, for
        /// example to 1003 for Basel.
        /// </summary>
        [Theory]
        [InlineData(etvSearchType.Like, "Mül", null, null, null, "Basel", "1003")]
        [InlineData(etvSearchType.Default, "Meier", "Peter", "Kramgasse", "3011", null, "1004")]
        [InlineData(etvSearchType.Default, "Mül*", null, null, null, null, "")]
        [InlineData(etvSearchType.Like, "Mül", null, null, null, null, "1001,1002,1003")]
        [InlineData(etvSearchType.Automatic, "Mül*", null, null, null, null, "1001,1002,1003")]
        [InlineData(etvSearchType.Automatic, "Mül", null, null, null, null, "")]
        [InlineData(etvSearchType.Automatic, null, "A*", null, null, "Zürich", "1002")]
        public void SearchContact_FindsByNameAndPlace(etvSearchType type, string last, string first, string street, string zip, string location, string ids)
        {
            Assert.True(source.Init("demo", "demo-pass", type));
            var options = new ESwissCom.EFindOptions { LastName = last, FirstName = first, StreetAddress = street, AreaCode = zip, Location = location };
            Assert.Equal(ids, Ids(source.SearchContact(options)));
        }

        [Fact]
        public void SearchContact_ServerError_GoesToLastError()
        {
            Assert.True(source.Init("demo", "demo-pass", etvSearchType.Default));
            // Empty options are rejected by the server. SearchContact then returns null, and the
            // server's message goes to GetLastError.
            Assert.Null(source.SearchContact(new ESwissCom.EFindOptions()));
            Assert.Equal("The request is invalid.", source.GetLastError());
        }

        [Theory]
        [InlineData("Müller", "Hans", "PhoneBusiness", "+41441234567")]
        [InlineData("Müller", "Anna", "PhoneBusiness2", "+49301234567")]
        [InlineData("Mülhauser", "Eva", "PhoneBusiness", "+41615556677")]
        [InlineData("Mülhauser", "Eva", "FaxHome", "+41615556679")]
        [InlineData("Müller", "Anna", "BusinessAddressStreet", "Seestrasse 5 a 2. Stock")]
        [InlineData("Mülhauser", "Eva", "BusinessAddressStreet", "Postfach 123")]
        [InlineData("Müller", "Anna", "FirstName", "Anna Maria")]
        [InlineData("Mülhauser", "Eva", "LastName", "Mülhauser -Keller")]
        [InlineData("Müller", "Hans", "JobTitle", "Schreiner eidg. dipl.")]
        [InlineData("Müller", "Anna", "EMail2", "a.mueller@example.org")]
        public void SearchContact_MapsTheEntry(string last, string first, string field, string expected)
        {
            Assert.True(source.Init("demo", "demo-pass", etvSearchType.Default));
            // Takes the first match, so each name pair must identify its entry first in the
            // results.
            var contact = (IECOMContact)((IECOMContacts)source.SearchContact(new ESwissCom.EFindOptions { LastName = last, FirstName = first }))[0];
            // Reading the property by name lets one test check many fields, including streets
            // built from several parts and names with more than one part.
            Assert.Equal(expected, typeof(IECOMContact).GetProperty(field).GetValue(contact));
        }

        [Theory]
        [InlineData("+41441234567", false)]
        [InlineData("0041441234567", false)]
        [InlineData("0441234567*", false)]
        [InlineData("+41441234567", true)]
        public void SearchNumber_FindsTheEntry(string number, bool viaSearchContact)
        {
            Assert.True(source.Init("demo", "demo-pass", etvSearchType.Default));
            // LastName Meier alone finds 1004, yet 1001 is expected here, so a phone number,
            // whatever its form, decides the result.
            var options = new ESwissCom.EFindOptions { PhoneNo = number, LastName = "Meier" };
            Assert.Equal("1001", Ids(viaSearchContact ? source.SearchContact(options) : source.SearchNumber(options)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Search_RenewsAnExpiredToken(bool lookup)
        {
            Assert.True(source.Init("demo", "demo-pass", etvSearchType.Default));
            // Waiting 3.5 s outlasts the three-second token, so the search must get a new token
            // before returning 1004.
            Thread.Sleep(3500);
            var options = new ESwissCom.EFindOptions { LastName = "Meier", PhoneNo = lookup ? "0313112233" : null };
            Assert.Equal("1004", Ids(lookup ? source.SearchNumber(options) : source.SearchContact(options)));
        }
    }
}
