/*
 * Serves Google contacts to a COM host as a contact source. It checks an OAuth client-secrets
 * file, authorizes a user with Google, loads that user's contacts and then hands them out one at a
 * time. OpenSourceDatabase parses the XML settings and waits, with a timeout, for InitAsync.
 * InitAsync clears a declined marker, gets credentials through GetCredentialsAsync, converts them
 * with GetOldOauthCredentials and fills the contact list. The GetContact methods work only after a
 * successful open, and CloseSourceDatabase drops the list. The contact list and connector state
 * are static, so all instances share them; each instance has its own cancellation source, which
 * InitAsync also uses to report failure.
 */
using Jallavik.Shared.Common.Crypto;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EICOMContactLib;
using Google.Apis.Util.Store;
using Google.Apis.Auth.OAuth2;

namespace EGoogleContactsReplicator
{
    [ComVisible(true)]
    [Guid("D81D11EB-D3C1-4C65-8A72-1A962448CF4D")]
    [ProgId("EGoogleContactsReplicator.EGoogleContactsServer")]
    public class EGoogleContactsServer : EICOMContactLib.IContactSrv, IEGoogleContactsConfig
    {
        /// <summary>
        /// Shared by every instance: each constructor sets it to Unknown, a successful
        /// authorization sets Available, an "access_denied" answer sets UserDeclined, and any other
        /// authorization error sets Unknown again.
        /// </summary>
        internal static EGoogleConnectorState eConnectorState { get; private set; }

        static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in OpenSourceDatabase and cancelled by InitAsync when it fails, so
        /// OpenSourceDatabase can tell a failed run from a successful one; its token also goes to
        /// AuthorizeAsync.
        /// </summary>
        private CancellationTokenSource _cancelToken;

        /// <summary>
        /// Static, so CloseSourceDatabase on any instance clears the list for all of them.
        /// </summary>
        static EGoogleContacts _contacts = null;

        /// <summary>
        /// Written by InitAsync and EncodeConfigurationData, and read by GetLastError.
        /// </summary>
        private string _sLastError = null;
        /// <summary>
        /// Holds a path only after LoadClientID accepted it; otherwise it is empty.
        /// </summary>
        private string _ValidatedPathClientId = string.Empty;

        public EGoogleContactsServer()
        {
            // The handler is static, so removing it before adding it keeps one subscription
            // however many instances are created.
            System.AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Creating any new instance resets the shared state that older instances see.
            eConnectorState = EGoogleConnectorState.Unknown;
        }

        /// <summary>
        /// Prefix checks run in this order because "System.Net.Http" is also a prefix of the
        /// Primitives and Extensions names; checking it first would load the wrong assembly for
        /// those. Each match reloads by simple name, so whatever version Assembly.Load finds is
        /// returned.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("System.Net.Http.Primitives"))
                return Assembly.Load("System.Net.Http.Primitives");

            if (args.Name.StartsWith("System.Net.Http.Extensions"))
                return Assembly.Load("System.Net.Http.Extensions");

            if (args.Name.StartsWith("System.Net.Http"))
                return Assembly.Load("System.Net.Http");

            if (args.Name.StartsWith("Newtonsoft.Json"))
                return Assembly.Load("Newtonsoft.Json");

            // Returning null leaves the load to fail as it normally would.
            return null;
        }

        /// <summary>
        /// Returns eOK without touching any file; ClearAuthStore is a separate method.
        /// </summary>
        public int ResetAuthStore()
        {
            return (int)E_RESULT_CODES.eOK;
        }

        /// <summary>
        /// Both outputs start empty, so they stay empty on failure. A null path passes the
        /// empty-string check, but File.Exists(null) is false, so LoadClientID throws and the
        /// method returns eFAILED.
        /// </summary>
        public int ReadConfigurationData(string sPathClientId, out string sClientId, out string sClientPass)
        {
            sClientId = string.Empty;
            sClientPass = string.Empty;

            if (sPathClientId != string.Empty)
            {
                try
                {
                    var clientId = LoadClientID(sPathClientId);

                    sClientId = clientId.Item1;
                    sClientPass = clientId.Item2;

                    return (int)E_RESULT_CODES.eOK;
                }
                catch (Exception e)
                {
                    // A missing file, an empty file, bad JSON or a missing id or secret all end
                    // here and give eFAILED.
                    _Logger.Trace("Authentication failed:", e);
                }
            }

            return (int)E_RESULT_CODES.eFAILED;
        }

        public int SetConfigurationData(string sPathClientId)
        {
            // Cleared first so a failed check does not leave an older path in place.
            _ValidatedPathClientId = string.Empty;

            try
            {
                LoadClientID(sPathClientId);

                _ValidatedPathClientId = sPathClientId;

                return (int)E_RESULT_CODES.eOK;
            }
            catch (Exception e)
            {
                _Logger.Trace("Authentication failed:", e);
            }

            return (int)E_RESULT_CODES.eFAILED;
        }

        /// <summary>
        /// Lists every public property name of EGoogleContact as a Key element inside one Attribute
        /// element, for example
        /// &lt;Attributes&gt;&lt;Attribute&gt;&lt;Key&gt;A&lt;/Key&gt;&lt;Key&gt;B&lt;/Key&gt;&lt;/Attribute&gt;&lt;/Attributes&gt;.
        /// Because XmlWriter writes to a StringBuilder, the declaration says encoding="utf-16".
        /// </summary>
        public int GetConfigurationData(out string sXmlAttributes)
        {
            StringBuilder sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Attributes");

                writer.WriteStartElement("Attribute");

                foreach (var attr in typeof(EGoogleContact).GetProperties())
                    writer.WriteElementString("Key", attr.Name);

                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.WriteEndDocument();
            }

            sXmlAttributes = sb.ToString();

            return (int)E_RESULT_CODES.eOK;
        }

        /// <summary>
        /// bParam0 is used as the client id. bParam1 must be XML with
        /// GoogleContactsRoot/SourceUserPass and SourceUserName; the SourceUserPass text goes to
        /// InitAsync in the client-secret position. A missing node causes a NullReferenceException,
        /// which returns eFAILED.
        /// </summary>
        public E_RESULT_CODES OpenSourceDatabase(string bParam0, string bParam1)
        {
            try
            {
                // A new source is made when there is none or the last one was cancelled, so an
                // earlier failure does not cancel this open at once.
                if (_cancelToken == null || _cancelToken.IsCancellationRequested)
                    _cancelToken = new CancellationTokenSource();

                XmlDocument sXmlConfig = new XmlDocument();
                sXmlConfig.LoadXml(bParam1);
                var sPass = sXmlConfig.DocumentElement.SelectSingleNode("/GoogleContactsRoot/SourceUserPass").InnerText;
                var sUser = sXmlConfig.DocumentElement.SelectSingleNode("/GoogleContactsRoot/SourceUserName").InnerText;

                // An empty name becomes "default", which is the key the stored token is filed
                // under.
                if (sUser.Length == 0)
                {
                    sUser = "default";
                }

                // StartNew with an async lambda returns Task<Task>; Unwrap makes Wait cover the
                // whole InitAsync run, not just its start. The wait lasts 300 * 1000 = 300000 ms.
                // If InitAsync cancels the token during the wait, Wait throws, and the catch
                // returns eFAILED.
                if (Task.Factory.StartNew(async () => { await InitAsync(bParam0, sPass, sUser); }).Unwrap().Wait(EStatics.iTimeoutSecondsOpenSourceDatabase * 1000, _cancelToken.Token))
                {
                    // InitAsync catches its own errors, so a finished task can still be a failure;
                    // the cancellation flag is what tells them apart.
                    return _cancelToken.IsCancellationRequested ? E_RESULT_CODES.eFAILED : E_RESULT_CODES.eOK;
                }
            }
            catch (Exception)
            {
                return E_RESULT_CODES.eFAILED;
            }

            // Reached when the timeout expires. The InitAsync task is not cancelled here and keeps
            // running.
            return E_RESULT_CODES.eWAITTIMEOUT;
        }

        /// <summary>
        /// Cancelling stops an authorization that is still waiting on the token. After this,
        /// GetContactFirst and GetContactNext return eFAILED until the next open.
        /// </summary>
        public E_RESULT_CODES CloseSourceDatabase()
        {
            _cancelToken?.Cancel();
            _cancelToken = null;
            _contacts = null;
            return E_RESULT_CODES.eOK;
        }

        /// <summary>
        /// eFILENOTEXISTS means the list gave no first contact. A null list throws inside the try,
        /// which gives eFAILED.
        /// </summary>
        public E_RESULT_CODES GetContactFirst(out IECOMContact ppContact)
        {
            try
            {
                ppContact = _contacts.GetFirst();

                if (ppContact == null)
                    return E_RESULT_CODES.eFILENOTEXISTS;

                return E_RESULT_CODES.eOK;
            }
            catch (Exception e)
            {
                ppContact = null;
                _Logger.Error(e);
                Trace.WriteLine(e);
                return E_RESULT_CODES.eFAILED;
            }
        }

        /// <summary>
        /// eFILENOTEXISTS marks the end of the list. A null list gives eFAILED, as in
        /// GetContactFirst.
        /// </summary>
        public E_RESULT_CODES GetContactNext(out IECOMContact ppContact)
        {
            try
            {
                ppContact = _contacts.GetNext();

                if (ppContact == null)
                    return E_RESULT_CODES.eFILENOTEXISTS;

                return E_RESULT_CODES.eOK;
            }
            catch (Exception e)
            {
                ppContact = null;
                _Logger.Error(e);
                Trace.WriteLine(e);
                return E_RESULT_CODES.eFAILED;
            }
        }

        public E_RESULT_CODES GetContactAt(int nIndex, out IECOMContact ppContact)
        {
            // The null-conditional index returns null when nothing is open, so the method returns
            // eFILENOTEXISTS rather than throwing.
            ppContact = (IECOMContact)_contacts?[nIndex];
            if (ppContact == null)
                return E_RESULT_CODES.eFILENOTEXISTS;

            return E_RESULT_CODES.eOK;
        }

        public void GetLastError(out string strError)
        {
            // The placeholder is stored, so later calls return it too until InitAsync or
            // EncodeConfigurationData record a real message.
            if (_sLastError == null)
                _sLastError = "error unknown";

            strError = _sLastError;
        }

        /// <summary>
        /// The callback is ignored.
        /// </summary>
        public void RegisterProgressCallback(object pCallBack)
        {
        }

        /// <summary>
        /// Deletes &lt;store&gt;\&lt;clientId&gt;\UserDeclined.txt if present. Only IOException is
        /// caught, so other errors, such as UnauthorizedAccessException, reach InitAsync's catch.
        /// </summary>
        static void ClearAuthStore(string sClientId)
        {
            try
            {
                string path = Path.Combine(EStatics.GoogleAuthStorePath(sClientId), EStatics.UserDeclinedFilename);

                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException ex)
            {
                _Logger.Debug(ex);
                // nothing to do
            }
        }

        /// <summary>
        /// Reads the client-secrets JSON, decrypts it first when needed, and returns (client id,
        /// client secret). Every failure throws a plain Exception, which both callers turn into
        /// eFAILED.
        /// </summary>
        private Tuple<String, String> LoadClientID(string sPathClientId)
        {
            _Logger.Trace("Path to clientID: '{0}'", sPathClientId);

            if (!File.Exists(sPathClientId))
                throw new Exception("File not found: " + sPathClientId);

            string sConfig = File.ReadAllText(sPathClientId);
            if (String.IsNullOrEmpty(sConfig))
                throw new Exception("File empty: " + sPathClientId);

            string sDecryptedConfig = String.Empty;
            // A leading '$' marks encrypted text; EncodeConfigurationData uses the same mark to
            // skip files that are already encoded.
            if (sConfig[0] == '$')
                sDecryptedConfig = ECryptoManager.DecryptString(sConfig, EStatics.EREPLICATOR_PASSWORD_PHRASE.ToString());
            else
                sDecryptedConfig = sConfig;

            // GoogleClientSecrets.Load reads from a stream, so the text is wrapped in a UTF-8
            // MemoryStream.
            GoogleClientSecrets sClientSecrets = GoogleClientSecrets.Load(new MemoryStream(Encoding.UTF8.GetBytes(sDecryptedConfig)));
            string sClientID = sClientSecrets.Secrets.ClientId;
            string sClientSecret = sClientSecrets.Secrets.ClientSecret;

            if (String.IsNullOrEmpty(sClientID))
                throw new Exception("client_id is null");

            if (String.IsNullOrEmpty(sClientSecret))
                throw new Exception("client_secret is null");

            return new Tuple<string, string>(sClientID, sClientSecret);
        }

        /// <summary>
        /// Needs _cancelToken to be set, as OpenSourceDatabase does, because the catch cancels it.
        /// The steps run in order: clear the declined marker, authorize, convert the token, then
        /// load contacts into the shared list.
        /// </summary>
        internal async Task InitAsync(string sClientId, string sClientSecret, string sUser)
        {
            try
            {
                var clientId = new Tuple<string, string>(sClientId, sClientSecret);

                // Reset Auth store
                ClearAuthStore(clientId.Item1);

                // Null means the user declined access; it becomes an "Incorrect credentials"
                // error.
                UserCredential creds = await GetCredentialsAsync(clientId, sUser);
                if (creds == null)
                    throw new Exception("Incorrect credentials");

                Google.GData.Client.OAuth2Parameters oauthParameters = GetOldOauthCredentials(creds, clientId);

                // An existing shared list is reused and refilled.
                if (_contacts == null)
                    _contacts = new EGoogleContacts();

                _contacts.GetGoogleContacts(oauthParameters);
            }
            catch (Exception e1)
            {
                // The inner exception's message is preferred because it usually holds the specific
                // cause.
                if (e1.InnerException != null)
                    _sLastError = e1.InnerException.Message;
                else
                    _sLastError = e1.Message;

                _Logger.Error(e1);
                _cancelToken.Cancel(true);
            }
        }

        /// <summary>
        /// Asks for the contacts scope only. Tokens are kept in a FileDataStore under the folder
        /// for this client id, with the second argument marking that path as full, and are keyed by
        /// sUser.
        /// </summary>
        private async Task<UserCredential> GetCredentialsAsync(Tuple<string, string> clientID, string sUser)
        {
            List<string> scope = new List<string> { "https://www.googleapis.com/auth/contacts" };
            try
            {
                UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    new ClientSecrets
                    {
                        ClientId = clientID.Item1,
                        ClientSecret = clientID.Item2,
                    },
                    scope,
                    sUser,
                    _cancelToken.Token,
                    new FileDataStore(EStatics.GoogleAuthStorePath(clientID.Item1), true)
                );

                eConnectorState = EGoogleConnectorState.Available;

                return credential;
            }
            catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException e)
            {
                // On "access_denied", the method writes an explanatory UserDeclined.txt under the
                // "GoogleAuthError" store folder and returns null.
                if (e.Error.Error == "access_denied")
                {
                    _Logger.Fatal("User declined access.");
                    eConnectorState = EGoogleConnectorState.UserDeclined;

                    System.IO.File.WriteAllText(Path.Combine(EStatics.GoogleAuthStorePath("GoogleAuthError"), EStatics.UserDeclinedFilename), "User refused to authorize GoogleConnector, delete this file to prompt for authorization again.");

                    return null;
                }
                else
                {
                    // A rethrow from this catch is not seen by the catch below, so eConnectorState
                    // keeps its previous value.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any other failure resets the shared state to Unknown before the exception goes
                // on to InitAsync.
                Trace.Write(ex);
                _Logger.Fatal("Could not get authorization: {0}", ex.Message);
                eConnectorState = EGoogleConnectorState.Unknown;
                throw;
            }
        }

        private Google.GData.Client.OAuth2Parameters GetOldOauthCredentials(UserCredential creds, Tuple<string, string> clientID)
        {
            // Copies the client id, client secret and the current token fields into the GData
            // parameter type that EGoogleContacts.GetGoogleContacts takes.
            return new Google.GData.Client.OAuth2Parameters()
            {
                ClientId = clientID.Item1,
                ClientSecret = clientID.Item2,
                Scope = creds.Token.Scope,
                AccessToken = creds.Token.AccessToken,
                RefreshToken = creds.Token.RefreshToken
            };
        }

        /*
         * Encode the google contacts configfile to do protect the clientcredentials
         */
        public int EncodeConfigurationData(String sPathClientId)
        {
            // Returns -3 for a missing file and eFAILED for an empty file, a null encryption
            // result or an exception. Otherwise it returns eOK, including when the file is already
            // encoded. The source is left unchanged, and the result is written beside it:
            // C:\cfg\client.json becomes C:\cfg\enc_client.json.
            try
            {
                if (!File.Exists(sPathClientId))
                {
                    return -3;
                }

                string sConfig = File.ReadAllText(sPathClientId);
                if (String.IsNullOrEmpty(sConfig))
                {
                    return (int)E_RESULT_CODES.eFAILED;
                }

                if (sConfig[0] == '$')
                {
                    return (int)E_RESULT_CODES.eOK;
                }

                String sFilenameWithoutExtension = Path.GetFileNameWithoutExtension(sPathClientId);
                String sExtension = Path.GetExtension(sPathClientId);
                String sPath = Path.GetDirectoryName(sPathClientId);
                var encryptedConfig = ECryptoManager.EncryptString(sConfig, EStatics.EREPLICATOR_PASSWORD_PHRASE.ToString());
                if (encryptedConfig == null)
                {
                    return (int)E_RESULT_CODES.eFAILED;
                }

                File.WriteAllText(Path.Combine(sPath, "enc_" + sFilenameWithoutExtension + sExtension), encryptedConfig);
                return (int)E_RESULT_CODES.eOK;
            }
            catch (Exception e)
            {
                Trace.Write(e);
                // Kept so GetLastError can report it.
                _sLastError = e.Message;
                return (int)E_RESULT_CODES.eFAILED;
            }
        }
    }
}
