/*
 * Turns start, reload and stop commands from the pipe client and conversation events from the Lync
 * connector into web pages shown in toast and info windows, searched by the caller's address. Init
 * must run first: it creates the connector, loads the registry configuration and probes the
 * internal or external server with one GET. Only a passing probe sets the flag that lets
 * conversation events through. The caller's sip or tel URI becomes query parameters of the page
 * URL. Open info windows are kept per conversation, and work that creates windows or calls Init is
 * sent to the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Lync.Model.Conversation;
using System.Windows.Interop;
using Microsoft.Lync.Model;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;


namespace Jallavik.TalraTra.TalraTraInfoEx
{
	#region EventDelegate
	#endregion

	public class MessageManager
	{
		#region Member
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared configuration singleton; hosts, ports, schemes, service paths, language and hide
        /// lists are all read from it each time a URI is built, so a reload changes the next URI.
        /// </summary>
        static ConfigurationStore m_Config = ConfigurationStore.Instance;
		/// <summary>
		/// Created and subscribed only when Init runs with bReload false; every later Init reads
		/// its sign-in state through it.
		/// </summary>
		LyncConnector m_LConnector;
		/// <summary>
		/// Holds the "session" cookie from the last 200 response in DoesUriExist; it is copied into
		/// the WinINet store for the root URI when WinINet has none there.
		/// </summary>
		System.Net.Cookie m_SessionCookie;
		/// <summary>
		/// Gate for conversation events: reset at the start of each registry reload and set only
		/// when a probe passes, so a failed reload blocks all windows.
		/// </summary>
		bool m_bConfigOK = false;
		/// <summary>
		/// Set at the top of the first Init call, even if the configuration then fails to load; the
		/// pipe start and reload handlers decide from it whether Init may run.
		/// </summary>
		bool m_bInitHasRun = false;
		/// <summary>
		/// Intranet sign-in state seen at the last registry load; Init forces a reload when the
		/// client's state differs, and GetMetaSearchUri picks the internal or external server from
		/// it.
		/// </summary>
		bool m_bLyncClientSignedInFromIntranet = false;
        /// <summary>
        /// Per-conversation info windows, used to find and close the window when its conversation
        /// ends.
        /// </summary>
        Dictionary<Conversation, InfoWindow> m_InfoWindowList = new Dictionary<Conversation, InfoWindow>();
        #endregion

		/// <summary>
		/// Only subscribes to pipe messages; the connector and configuration wait for a start
		/// message to call Init.
		/// </summary>
		public MessageManager(NamedPipeClient NPClient)
		{
            NPClient.TalratraMainMessage += new NamedPipeClient.TalratraMainMessageHandler(NPClient_TalratraMainMessage);

		}

		#region WinAPIs
		/// <summary>
		/// WinINet import that stores a cookie for a URL; with a null cookie name the data string
		/// carries name=value itself.
		/// </summary>
		[DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        /// <summary>
        /// Reads a WinINet cookie into the buffer; size is passed in and updated, and a false
        /// return leaves the reason in the last Win32 error.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
		public static extern bool InternetGetCookie(
		   string url,
		   string cookieName,
		   StringBuilder cookieData,
		   ref int size
		);
		#endregion

        /// <summary>
        /// bReload false builds the connector and hooks its events, so that call must come first;
        /// bReloadRegistry reloads the configuration and re-probes. Example: the connector's reload
        /// event calls Init(true,false), which probes again only if the intranet state changed
        /// since the last load.
        /// </summary>
        public void Init(bool bReload, bool bReloadRegistry)
        {
            m_Log.Trace("Init Enter");
            m_bInitHasRun = true;
            if(!bReload)
            {
                m_LConnector = new LyncConnector();
                // Handlers are hooked once here; every reload reuses them.
                m_LConnector.RaiseConversationEvent += new EventHandler<ConversationEventArgs>(m_LConnector_RaiseConversationEvent);
                m_LConnector.RaiseConfigReloadEvent += new EventHandler<EventArgs>(m_LConnector_RaiseConfigReloadEvent);
            }

            // Neuer Intern/Extern Start
            if (m_bLyncClientSignedInFromIntranet != m_LConnector.LyncClient.SignInConfiguration.SignedInFromIntranet)
            {
                // A move between intranet and outside needs the other server, so the registry path
                // runs even when the caller did not ask for it.
                bReloadRegistry = true;
            }
            // Neuer Intern/Extern End

            if(bReloadRegistry)
            {
                // Cleared first so that any return below leaves conversation events blocked.
                m_bConfigOK = false;
                if(!m_Config.Load())
                {
                    m_Log.Warn("Registry Configuration is malfunction");
                    return;
                }

                string sUri = m_Config.sMetaServerIntern;
                // Probe URL: scheme, host and port, the Lync web service path, index.html? and a
                // query with s=0 and the language code.
                string sBaseUri = GetUri(false,true);
                sUri = sBaseUri + "s=0&c=" + m_Config.iLanguage + "I1I4I1I1I1I4I1item";
                // Neuer Intern/Extern Start
                m_bLyncClientSignedInFromIntranet = m_LConnector.LyncClient.SignInConfiguration.SignedInFromIntranet;
                // Only the server matching the current sign-in location is probed; the other is
                // not checked.
                if (m_bLyncClientSignedInFromIntranet)
                {
                    // An empty internal host leaves processing off while signed in on the
                    // intranet.
                    if (m_Config.sMetaServerIntern != null && m_Config.sMetaServerIntern != string.Empty)
                    {
                        // Passes on 200, and also on 401 or 403, so a server that asks for login
                        // still enables processing.
                        if (DoesUriExist(sUri, GetRootUri(true)))
                        {
                            m_bConfigOK = true;
                        }
                    }
                }
                else
                {
                    // Intern/Extern Ende
                    if (m_Config.sMetaServerExtern != null && m_Config.sMetaServerExtern != string.Empty)
                    {
                        // Outside the intranet the probe URL is rebuilt from the external host,
                        // port and scheme.
                        sBaseUri = GetUri(false, false);
                        sUri = sBaseUri + "s=0&c=" + m_Config.iLanguage + "I1I4I1I1I1I4I1item";
                        if (DoesUriExist(sUri, GetRootUri(false)))
                        {
                            m_bConfigOK = true;
                        }
                    }
                }
                if (!m_bConfigOK)
                    m_Log.Warn("Configuration not OK!, Calls will not processed!");
            }
            m_Log.Trace("Init Exit");

        }

        #region NPEvents
        /// <summary>
        /// Runs on the pipe listener thread, so each action is sent to the WPF dispatcher; Invoke
        /// blocks the listener until the UI work is done.
        /// </summary>
        private void NPClient_TalratraMainMessage(TalratraMainMessageEventArgs PTMEventArg)
        {
            m_Log.Trace("NPClient send:" + PTMEventArg.eActionMessage.ToString());
            switch (PTMEventArg.eActionMessage)
            {
                case E_ActionMessage.stop:
                    
                    // The listener sends stop when the pipe breaks or an unknown command arrives,
                    // and leaves its loop in both cases.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Application.Current.Shutdown();
                    });
                    break;
                case E_ActionMessage.reload:
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Before the start message there is no connector to reload; start loads the registry.
                        if(m_bInitHasRun)
                            Init(true,true);
                    });
                    break;
                case E_ActionMessage.start:
                    // Init runs only for the first start; later start messages are ignored.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if(!m_bInitHasRun)
                            Init(false,true);
                    });
                    break;
            }

        }
        #endregion
        private string GetRootUri(bool bIntern)
        {
            string sRootUri = "http://";
            //Intern begin
            if(bIntern)
            {
                if (m_Config.bMetaForceHTTPSIntern)
                {
                    sRootUri = "https://";
                }

                sRootUri += m_Config.sMetaServerIntern;
                sRootUri = sRootUri + ":" + m_Config.iMetaPortIntern;
            }
            // Intern End
            else
            {
                if (m_Config.bMetaForceHTTPSExtern)
                {
                    sRootUri = "https://";
                }

                sRootUri += m_Config.sMetaServerExtern;
                sRootUri = sRootUri + ":" + m_Config.iMetaPortExtern;
            }

            return sRootUri;
        }
        private string GetUri(bool bForToast,bool bIntern)
        {
            string sBaseUri = GetRootUri(bIntern);

            if (bForToast)
                sBaseUri = sBaseUri + "/" + m_Config.sToastWebService + "/index.html?";
            else
                sBaseUri = sBaseUri + "/" + m_Config.sLyncWebService + "/index.html?";

            return sBaseUri;
        }

        /// <summary>
        /// Sends one GET with the current Windows credentials, redirects off and HTTP/1.0. Returns
        /// true on 200, 401 or 403; any other status, a timeout or another exception from the
        /// response gives false. On 200 it also hands the session cookie to WinINet.
        /// </summary>
        private bool DoesUriExist(string sUri, string sRootUri)
        {
            
            m_Log.Trace("DoesUriExist Enter Uri:" + sUri + "  sRootUri:" + sRootUri);
            // A fresh container per probe, so only cookies from this response are read back below.
            CookieContainer cookies = new CookieContainer();
            HttpWebRequest oHttpWebRequest = (HttpWebRequest)WebRequest.Create(sUri);
            oHttpWebRequest.Method = "GET";
            oHttpWebRequest.ContentType = "text/html";
            // With redirects off the status of the first response decides the result.
            oHttpWebRequest.AllowAutoRedirect = false;
            oHttpWebRequest.CookieContainer = cookies;
            oHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
            oHttpWebRequest.ContentType = "text/html";
            oHttpWebRequest.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
            // 150000 ms is 150 seconds; Init runs on the dispatcher, so a slow server holds the UI
            // thread up to that long.
            oHttpWebRequest.Timeout = 150000;
            oHttpWebRequest.Method = "GET";
            oHttpWebRequest.ProtocolVersion = HttpVersion.Version10;
            
            try
            {
                string strResponse = string.Empty;
                using (HttpWebResponse HttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse())
                {
                    HttpStatusCode eStatusCode = HttpWebResponse.StatusCode;
                    if (eStatusCode == HttpStatusCode.OK)
                    {
                        Uri uri = new Uri(sUri);
                        CookieCollection CoColl = cookies.GetCookies(uri);
                        // Null when the response set no cookie named session.
                        m_SessionCookie = CoColl["session"];
                        if(m_SessionCookie != null && m_SessionCookie.ToString() != string.Empty)
                        {
                            string saveSession = m_SessionCookie.ToString();
                            // A cookie with an empty value prints as "session=" and is not copied.
                            if (saveSession != "session=")
                            {
                                // Buffer size in characters for InternetGetCookie, which updates
                                // it.
                                int nCookieSize = 256;
                                StringBuilder sbCookieString = new StringBuilder(nCookieSize);

                                //Check for new cookies 

                                if (!InternetGetCookie(sRootUri, "session", sbCookieString, ref nCookieSize))
                                {

                                    // ERROR_NO_MORE_ITEMS: WinINet holds no cookie for this address.
                                    if (Marshal.GetLastWin32Error() == 259)

                                        InternetSetCookie(sRootUri, null, m_SessionCookie.ToString());

                                }
                            }
                        }

                        HttpWebResponse.Close();
                    }
                    m_Log.Trace("DoesUriExist Exit OK");
                    // Other success codes such as 204 also reach here and give false.
                    return eStatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    // A 401 or 403 shows that the server and path answer, so it counts as
                    // existing.
                    if (((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Forbidden ||
                        ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        m_Log.Trace("DoesUriExist Exit Unauthorized");
                        oHttpWebRequest = null;
                        return true;
                    }
                        
                }
                m_Log.Warn("WebException:" + wex.Message);
                m_Log.Trace("DoesUriExist Exit");
            }
            catch(Exception ex)
            {
                // Any other exception from the request or response is logged and gives false.
                m_Log.ErrorException("Error Request URI:" + sUri, ex);

            }
            oHttpWebRequest = null;
            return false;
        }

        #region ConversationEvents
        /// <summary>
        /// Init(true,false) re-reads the registry only if the intranet state changed, and runs on
        /// the dispatcher thread.
        /// </summary>
        void m_LConnector_RaiseConfigReloadEvent(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Init(true,false);
            });

        }

		/// <summary>
		/// Ignores every event until Init's probe passed. A ConversationEnds event closes and
		/// forgets that conversation's window. Otherwise it builds the toast URI, applies the
		/// domain and number hide lists, then may show a toast beside the Lync toast window and,
		/// when iShowInfoWindow is 2, an info window: at once for chat, or for calls when they
		/// reach connecting.
		/// </summary>
		void m_LConnector_RaiseConversationEvent(object sender, ConversationEventArgs e)
		{
			#region example
            m_Log.Trace("m_bConfigOK:" + m_bConfigOK);
			if (!m_bConfigOK)
				return;


            // Handled before any URI is built, since an ended conversation needs none.
            if(e.EType == E_EventType.ConversationEnds)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if(m_InfoWindowList.ContainsKey(e.oConversation))
                    {
                        InfoWindow oInfo = m_InfoWindowList[e.oConversation];
                        oInfo.Close();
                        m_InfoWindowList.Remove(e.oConversation);
                    }
                });
                return;
            }
           
			// Empty when the inviter is missing or cannot be searched; nothing is shown then.
			String sUri = GetMetaSearchUri(e.oConversation,true);
			if (sUri == string.Empty)
				return;

			string sRemoteParticipant = ((Contact)(e.oConversation.Properties[ConversationProperty.Inviter])).Uri;
			if (sRemoteParticipant == string.Empty)
				return;
			bool bLyncToastVisible = true;

			// Looked up before dispatching; null turns the toast off and makes the info window use
			// the constructor without the toast window.
			var wndLyncToast = GetLyncToastWnd();
			if (wndLyncToast == null)
				bLyncToastVisible = false;

			// Filtering and window creation run on the UI thread, which owns the WPF windows and
			// the window list.
			Application.Current.Dispatcher.Invoke(() =>
			{
                
                if (sRemoteParticipant != "")
                {
                    string sContactUri = sRemoteParticipant.ToLower();
                    // The first four lowercase characters pick the scheme.
                    string sSubContactUri = sContactUri.Substring(0, 4);
                    m_Log.Debug("INCOMING ContactUri: " + sContactUri);
                    if (sSubContactUri == "sip:")
                    {
                        if (m_Config.sHideInfoIfDomain != String.Empty)
                        {
                            if (sContactUri.Contains('@'))
                            {
                                string sDomain = sContactUri.Split('@')[1];
                                string[] hideDomains = m_Config.sHideInfoIfDomain.Split(new char[] { ',' });
                                foreach (string value in hideDomains)
                                {
                                    string sDomainTrim = value.Trim();
                                    // This is a substring match, so "example.com" also hides
                                    // "sub.example.com.au". An empty entry, such as one from a
                                    // trailing comma, is skipped.
                                    if (sDomainTrim != "" && sDomain.Contains(sDomainTrim))
                                    {
                                        m_Log.Trace("Domain " + sDomain + " found in " + m_Config.sHideInfoIfDomain);
                                        // This return only ends the dispatcher callback: neither
                                        // toast nor info window is shown.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    if (sSubContactUri == "tel:")
                    {
                        if (m_Config.sHideInfoIfNumber != String.Empty)
                        {
                            // Number is the text after tel:, e.g. tel:+4930123 gives +4930123,
                            // which each list entry is tested as a prefix of.
                            string sNumber = sContactUri.Substring(4);
                            m_Log.Debug("INCOMING CALL Telfonnumber: " + sNumber);
                            string[] hideNumbers = m_Config.sHideInfoIfNumber.Split(new char[] { ',' });
                            foreach (string value in hideNumbers)
                            {
                                string sNumberTrim = value.Trim();
                                // A prefix match. An empty entry, such as one from ",,", is
                                // skipped.
                                if (sNumberTrim != "" && sNumber.StartsWith(sNumberTrim))
                                {
                                    m_Log.Trace("Telnumber " + sNumber + " found in " + m_Config.sHideInfoIfNumber);
                                    return;
                                }
                            }
                        }
                    }
                    
                }

        		// The URI is built again here, and the new ToastWindow is not stored afterwards.
        		if (m_Config.bShowToast && bLyncToastVisible )
				{
					m_Log.Trace("new ToastWindow");
					string sUri1 = GetMetaSearchUri(e.oConversation,true);
					if (sUri1 != string.Empty)
					{
						ToastWindow oTWindow = new ToastWindow(sUri1,wndLyncToast);

					}
				}
				// Only the value 2 turns the info window on.
				if (m_Config.iShowInfoWindow == 2)
				{
                    // GetConversationType reports InstantMessage only when no audio/video state
                    // matched, so calls with chat are not hidden here.
                    if (GetConversationType(e.oConversation) == E_EventType.InstantMessage)
                    {
                        if (m_Config.bHideInfoWindowIfChat)
                        {
                            return;
                        }
                    }
					// For calls the window waits for the connecting state in
					// oConversation_PropertyChanged, which builds its own URI there.
					if (e.EType == E_EventType.IncomingCall || e.EType == E_EventType.OutgoingCall)
					{
						e.oConversation.PropertyChanged += this.oConversation_PropertyChanged;
					}
					else
					{
						// Display name of the remote contact, falling back to the inviter URI
						// without its sip: or tel: prefix.
						string sContact = e.RemoteContact.GetContactInformation(ContactInformationType.DisplayName).ToString();

						if (sContact == "")
						{
							sContact = ((Contact)(e.oConversation.Properties[ConversationProperty.Inviter])).Uri;
							if (sContact != "")
							{
								string sSubContact = sContact.Substring(0, 4);
								if (sSubContact == "sip:" || sSubContact == "tel:")
								{
									sContact = sContact.Substring(4);
								}
							}
						}
						// The info window uses the view=3 variant of the search URI.
						string sUriForWindow = GetMetaSearchUri(e.oConversation,false);
						InfoWindow oWindow;
						if (wndLyncToast != null)
						{
                            oWindow = new InfoWindow(sUriForWindow, m_Config, e.oConversation, sContact, wndLyncToast);
							
						}
						else
						{
                            oWindow = new InfoWindow(sUriForWindow, m_Config, e.oConversation, sContact);
							m_Log.Trace("Call InfoWindow.Show (2) Visiblity = " + oWindow.Visibility);

						}
                        // Stored before Closed is hooked, so InfoWindow_Closed can remove it by
                        // its conversation.
                        m_InfoWindowList.Add(e.oConversation, oWindow);
                        oWindow.Closed += new EventHandler(InfoWindow_Closed);
					}
				}
			});
			#endregion
		}
		/// <summary>
		/// Terminated wins. Otherwise an audio/video modality in Notified state means incoming and
		/// one in Connecting means outgoing; only when neither matched does an instant message
		/// modality make it InstantMessage. Anything else stays Undefined.
		/// </summary>
		private E_EventType GetConversationType(Conversation oConversation)
		{
			E_EventType eType = E_EventType.Undefined;
            if (oConversation.State == ConversationState.Terminated)
			{
				eType = E_EventType.ConversationEnds;
				return eType; //Conversation is closed!
			}

			if (oConversation.Modalities.ContainsKey(ModalityTypes.AudioVideo) &&
				oConversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Notified)
			{
				eType = E_EventType.IncomingCall;

			}
			if (oConversation.Modalities.ContainsKey(ModalityTypes.AudioVideo) &&
				oConversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connecting &&
				oConversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.Disconnected)
			{

				eType = E_EventType.OutgoingCall;
			}


			if (eType == E_EventType.Undefined && oConversation.Modalities.ContainsKey(ModalityTypes.InstantMessage))
			{
				eType = E_EventType.InstantMessage;
			}

			return eType;
		}
        
		/// <summary>
		/// Builds the search page URL from the inviter's URI: ordinary sip addresses search by
		/// address, sip addresses at the nomail domain and tel numbers search by number. Returns
		/// empty for no inviter, a URI ending in phone-context=notknown, an empty URI, tel:* or a
		/// tel value with no digits. bIsToast picks the toast service and the paged view 4 instead
		/// of view 3.
		/// </summary>
		private String GetMetaSearchUri(Conversation oConversation, bool bIsToast)
		{
            if(((Contact)(oConversation.Properties[ConversationProperty.Inviter])) == null)
            {
                m_Log.Debug("ConversationProperty.Inviter is null return");
                return string.Empty;
            }
			string sContactUri = ((Contact)(oConversation.Properties[ConversationProperty.Inviter])).Uri;
            
            if (sContactUri.EndsWith("phone-context=notknown"))
            {
                m_Log.Debug("ConversationProperty.Inviter is notknown return:" + sContactUri);
                return string.Empty;
            }
			
			Contact RemoteContact = ((Contact)(oConversation.Properties[ConversationProperty.Inviter]));
			
			//Neuer Intern / extern Begin
			string sUri = GetUri(bIsToast,m_bLyncClientSignedInFromIntranet);
			//Neuer Intern / extern Ende

            string sSearch = string.Empty;
            m_Log.Debug("sContactUri" + sContactUri);
			m_Log.Trace("sContactUri:" + sContactUri);
			
			if (sContactUri != "")
			{
				string sSubContactUri = sContactUri.Substring(0, 4);
				if (sSubContactUri == "sip:")
				{
                    string[] sArrUriParts = sContactUri.Split(new char[] { '@' });
                    // Domain compared without case. Example: sip:4930123_x@nomail keeps 4930123
                    // and gives searchNumber=+4930123.
                    if(sArrUriParts[sArrUriParts.Length-1].ToLower() == "nomail")
                    {
                        string sNewContactUri = sArrUriParts[0];
                        sNewContactUri = sNewContactUri.Substring(4);
                        string sValuesplit = sNewContactUri.Split(new char[] { '_' })[0];
                        sSearch = sSearch + "searchNumber=+" + sValuesplit;
                    }
                    else
                    {
                        sContactUri = sContactUri.Replace("sip:", "");
                        sSearch = sSearch + "orf=" + sContactUri + "|28|31";
                    }
				}
				if (sSubContactUri == "tel:")
				{
                    string sValuesplit = sContactUri.Substring(4);
                    if(sValuesplit == "*")
                        return string.Empty;
                    // Only used to reject values without digits; the search keeps the original
                    // text, e.g. tel:+49-30 gives searchNumber=+49-30.
                    string sDigits = Regex.Replace(sValuesplit, @"[^\d]", "");
                    
                    if (sDigits == string.Empty)
                    {
                        m_Log.Debug("ConversationProperty.Inviter is not a number return:" + sDigits);
                        return string.Empty;
                    }
                    
                        sSearch = sSearch + "searchNumber=" + sContactUri.Substring(4);
				}
			}
            else
            {
                m_Log.Debug("ConversationProperty.Inviter is empty return");
                return string.Empty;

            }
            m_Log.Trace("ConversationProperty.Inviter is OK: " + sSearch);
            // Query suffix with the configured language; the toast adds paging values for one
            // item.
            string sOption = "&s=0&lang=" + m_Config.iLanguage + "&view=3";
            if (bIsToast)
                sOption = "&s=0&lang=" + m_Config.iLanguage + "&view=4&page=4&count=1&page=1&item=1";
			// Undefined and ConversationEnds add no ConversationType.
			switch(GetConversationType(oConversation))
			{
				case E_EventType.IncomingCall:
					sOption += "&ConversationType=IC";
					break;
				case E_EventType.InstantMessage:
					sOption += "&ConversationType=IM";
					break;
				case E_EventType.OutgoingCall:
					sOption += "&ConversationType=OC";
					break;
			}

			// The signed-in user's own display name goes last, e.g.
			// ...&view=3&ConversationType=IC&MyDisplayName=name.
			string sDisplayName = oConversation.SelfParticipant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
			sOption += "&MyDisplayName=" + sDisplayName;
            

			sUri = sUri + sSearch + sOption;
			m_Log.Trace(sUri);
            return sUri;
		}

		/// <summary>
		/// Subscribed for calls by the conversation handler. When call state or AV modality state
		/// changes to the value 1, it builds the view=3 URI and opens an info window on the
		/// dispatcher thread.
		/// </summary>
		void oConversation_PropertyChanged(object sender, ConversationPropertyChangedEventArgs e)
		{

			if (e.Property == ConversationProperty.CallState || e.Property == ConversationProperty.AVModalityState)
			{
				// The raw value is compared as an int for both properties.
				if ((int)e.Value == 1) //Connecting
				{
					Conversation conv = (Conversation)sender;
                    Contact RemoteContact = ((Contact)(conv.Properties[ConversationProperty.Inviter]));
                    // Fallback contact when the conversation has no inviter.
                    if(RemoteContact == null)
                    {
                        if(e.Property == ConversationProperty.AVModalityState)
                        {
                            RemoteContact = conv.Properties[ConversationProperty.AVModalityState] as Contact;
                        }
                        
                    }

					// An empty URI means the caller cannot be searched, so no window opens.
					string sUriForWindow = GetMetaSearchUri(conv,false);
                    if (sUriForWindow == string.Empty)
                        return;
					Application.Current.Dispatcher.Invoke(() =>
					{
						// Call state and AV modality state both reach connecting; the first opens the window.
						if (m_Config.iShowInfoWindow == 2 && !m_InfoWindowList.ContainsKey(conv))
						{
							string sContact = RemoteContact.GetContactInformation(ContactInformationType.DisplayName).ToString();

							if (sContact == "")
							{
								sContact = ((Contact)(conv.Properties[ConversationProperty.Inviter])).Uri;
								if (sContact != "")
								{
									string sSubContact = sContact.Substring(0, 4);
									if (sSubContact == "sip:" || sSubContact == "tel:")
									{
										sContact = sContact.Substring(4);
									}
								}
							}
                            // Opened without the Lync toast window, unlike the chat path.
                            InfoWindow oWindow = new InfoWindow(sUriForWindow, m_Config, conv, sContact);
                            m_Log.Trace("Call InfoWindow.Show (1)");
                            m_InfoWindowList.Add(conv,oWindow);
                            oWindow.Closed += new EventHandler(InfoWindow_Closed);
						}
					});

				}
			}
		}
        /// <summary>
        /// Raised however the window closes, including Close from a ConversationEnds event;
        /// removing a key that is already gone does nothing.
        /// </summary>
        private void InfoWindow_Closed(object sender, EventArgs e)
        {
            m_Log.Trace("This is InfoWindow_Closed");
            Conversation conv = ((InfoWindow)sender).oConversation;
            m_InfoWindowList.Remove(conv);
        }
        #endregion

		/// <summary>
		/// Walks the windows yielded by the Windows helper and takes the first whose title is one
		/// of four toast titles, or contains lync or skype with a width from 100 to under 240 and
		/// height from 100 to under 300. Example: left 10, top 20, right 230, bottom 270 gives 220
		/// by 250, a match. Returns null when nothing matches.
		/// </summary>
		private WindowsHelper GetLyncToastWnd()
		{
			WindowsHelper wndFoundToastWindow = null;
			Windows wnds = new Windows(false, false);
			foreach(WindowsHelper wnd in wnds)
			{
				m_Log.Debug("wnd.Title:" + wnd.Title);
				if (wnd.Title == "Lync Toast")
				{
					m_Log.Debug("Found Lync Toast:" + wnd.Title);
					wndFoundToastWindow = wnd;
					break;
				}
				if (wnd.Title == "Lync-Popup")
				{
					m_Log.Debug("Found Lync Toast:" + wnd.Title);
					wndFoundToastWindow = wnd;
					break;
				}
                if (wnd.Title == "Skype for Business-Benachrichtigung")
                {
                    m_Log.Debug("Found Lync Toast:" + wnd.Title);
                    wndFoundToastWindow = wnd;
                    break;
                }
                if (wnd.Title == "Skype for Business Toast")
                {
                    m_Log.Debug("Found Lync Toast:" + wnd.Title);
                    wndFoundToastWindow = wnd;
                    break;
                }
                string sTitle = wnd.Title.ToLower();

                if (sTitle.Contains("lync") || sTitle.Contains("skype"))
                {
                    float top = wnd.Position.Top;
                    float left = wnd.Position.Left;
                    int right = wnd.Position.Right;
                    int bottom = wnd.Position.Bottom;

                    float iWidth = right - left;
                    float iHeight = bottom - top;
                    m_Log.Debug(String.Format("WndName: {0} ToastPos: With:{1} Height:{2} top:{3} left:{4} right:{5} button:{6}", wnd.Title, iWidth, iHeight, top, left, right, bottom));
                    if (iWidth >= 100 && iWidth < 240)
                    {
                        if (iHeight >= 100 && iHeight < 300)
                        {
                            m_Log.Debug("Found Lync Toast over high/with:" + wnd.Title);
                            wndFoundToastWindow = wnd;
                            break;
                        }
                    }
                    

                }
			}

            if (wndFoundToastWindow == null)
                m_Log.Warn("Can't find Lync Toast!");
			return wndFoundToastWindow;
		}

        /// <summary>
        /// Writes the configuration store back; nothing in Init calls it.
        /// </summary>
        public void SaveConfigToRegistry()
        {
            m_Config.Save();
        }


	}

}
