using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Locator um die MetaDirectory Server im Netzwerk zu finden
    /// </summary>
    public sealed class MetaDirectoryLocator : ModelBase
    {
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Volatile together with the second null check in Instance lets callers skip the lock once
        /// the single instance exists.
        /// </summary>
        private static volatile MetaDirectoryLocator m_Instance;
        private static object m_SyncRoot = new Object();
        private int m_iListenerCount = 0;
        private List<UdpClientInfos> m_UdpClients = new List<UdpClientInfos>();
        /// <summary>
        /// Milliseconds a blocking receive waits before it fails with SocketError.TimedOut.
        /// </summary>
        private int m_iReceiveTimeout = 5000;
        private const int m_iServerPort = 7300;
        private List<metasrv> m_MetasrvList = new List<metasrv>();
        /// <summary>
        /// Ends a search after iTimeOutCheckStartIntervall (30 s) at the latest. EndReceive disposes
        /// the timer, so the 10 s period normally never applies.
        /// </summary>
        private Timer m_TimeOutCheckTimer;
        private const int iTimeOutCheckIntervall = 10000;
        private const int iTimeOutCheckStartIntervall = 30000;
		
        /// <summary>
        /// Timeout check
        /// </summary>
        public void TimeOutCheckTimerAction(object stateInfo)
        {
            EndReceive();
        }

        /// <summary>
        /// Per-socket record, kept so that EndReceive can close every client of the current search.
        /// </summary>
        struct UdpClientInfos
        {
            public UdpClient client;
            public IPEndPoint Endpoint;
            public bool bHasTimeout;

            public UdpClientInfos(UdpClient _client,IPEndPoint _Endpoint)
            {
                client = _client;
                Endpoint = _Endpoint;
                bHasTimeout = false;
            }
        }

        /// <summary>
        /// Number of sockets still waiting for replies. Setting it to 0 through this property ends
        /// the search, so GetMetaserv resets the field directly and opening a search does not call
        /// EndReceive.
        /// </summary>
        public int iListenerCount
        {
            get 
            {
                return m_iListenerCount;
            }
            set
            {
                m_iListenerCount = value;
                if(m_iListenerCount == 0)
                {
                    EndReceive();
                }
            }
        }

        public static MetaDirectoryLocator Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new MetaDirectoryLocator();
                        }
                    }
                }
                return m_Instance;
            }
        }

        private MetaDirectoryLocator()
        {
        }

        /// <summary>
        /// Starts a search. It opens one broadcast socket per masked IPv4 address on every adapter
        /// that is up, plus one multicast socket for the first IPv6 address found. Replies collect
        /// in MetasrvList, and ListenerEnd signals the end.
        /// </summary>
        public void GetMetaserv(IPAddress[] ipAddresses)
        {
            lock (m_SyncRoot)
            {
                //Timer
                TimerCallback TimeOutChecker = new TimerCallback(TimeOutCheckTimerAction);
                m_TimeOutCheckTimer = new Timer(TimeOutChecker, null, iTimeOutCheckStartIntervall, iTimeOutCheckIntervall);          

                m_UdpClients.Clear();
                m_MetasrvList.Clear();
                m_iListenerCount = 0;
                // Bound views see the emptied list before any reply can arrive.
                RaisePropertyChanged(() => MetasrvList);

                bool bIpv6set = false;
                byte[] MetaservRequest = Encoding.ASCII.GetBytes("<client><request>findserver</request></client>");
                try
                {
                    NetworkInterface[] Adapters = NetworkInterface.GetAllNetworkInterfaces();
                    m_Log.Trace("Count NetworkInterfaces:" + Adapters.Length);
                    foreach (NetworkInterface n in Adapters)
                    {
                        m_Log.Trace("Found: " + n.Name);
                        if (n.OperationalStatus == OperationalStatus.Up)
                        {
                            foreach (UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    IPAddress local = ip.Address;
                                    IPAddress mask = ip.IPv4Mask;
                                    // Addresses without an IPv4 mask get no socket, because no
                                    // broadcast address can be derived for them.
                                    if (mask != null)
                                    {
                                        iListenerCount += 1;
                                        IPAddress Broadcast = GetBroadcastAddress(local, mask);
                                        UdpClient udpclient = new UdpClient();                                        
                                        udpclient.EnableBroadcast = true;
                                        IPEndPoint endPoint = new IPEndPoint(Broadcast, m_iServerPort);
                                        udpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, m_iReceiveTimeout);
                                        // Both callbacks read this layout: client, target
                                        // endpoint, local address, mask, broadcast or multicast
                                        // address, request bytes.
                                        object[] state = new object[6] { udpclient, endPoint, local, mask, Broadcast, MetaservRequest };
                                        m_UdpClients.Add(new UdpClientInfos(udpclient,endPoint));
                                        udpclient.Client.ReceiveTimeout = m_iReceiveTimeout;
                                        udpclient.BeginSend(MetaservRequest, MetaservRequest.Length, endPoint, SendAddressOverUdp, state);
                                    }
                                }
                                else if ((ip.Address.AddressFamily == AddressFamily.InterNetworkV6) && (bIpv6set == false))
                                {
                                    iListenerCount += 1;
                                    UdpClient udpclient = new UdpClient(m_iServerPort, AddressFamily.InterNetworkV6);
                                    udpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                                    
                                    // FF02::1 is the link-local all-nodes multicast address.
                                    IPAddress LocalMulticastAddress = IPAddress.Parse("FF02::1");
                                    IPv6MulticastOption ipv6MulticastOption = new IPv6MulticastOption(LocalMulticastAddress);

                                    //Outbound Multicastaddress
                                    IPEndPoint endPoint = new IPEndPoint(LocalMulticastAddress, m_iServerPort);

                                    udpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, m_iReceiveTimeout);

                                    // For IPv6 the local address and the mask are null. The
                                    // receive callback only logs index 2.
                                    object[] state = new object[6] { udpclient, endPoint, null, null, LocalMulticastAddress, MetaservRequest };
                                    

                                    m_UdpClients.Add(new UdpClientInfos(udpclient, endPoint));
                                    udpclient.Client.ReceiveTimeout = m_iReceiveTimeout;

                                    udpclient.BeginSend(MetaservRequest, MetaservRequest.Length, endPoint, SendAddressOverUdp, state);
                                    bIpv6set = true;
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    m_Log.Error("Error", e);
                }
            }            
        }

        /// <summary>
        /// Ends the search. It notifies ListenerEnd, closes all sockets so that pending receives
        /// complete with ObjectDisposedException, and stops the timer. It is called by the timer,
        /// by the listener count reaching 0, or directly, so ListenerEnd can fire more than once per
        /// search.
        /// </summary>
        public void EndReceive()
        {
            OnListenerEnd();
            
            m_Log.Trace("EndReceive");
            lock (m_SyncRoot)
            {
                for (int i = 0; i < m_UdpClients.Count; i++)
                {
                    m_UdpClients[i].client.Close();
                }

                if(m_TimeOutCheckTimer != null)
                {
                    m_TimeOutCheckTimer.Dispose();
                    m_TimeOutCheckTimer = null;
                }
            }
        }

        /// <summary>
        /// Receive callback. It takes the datagram of the completed receive with EndReceive and
        /// re-arms BeginReceive before parsing, so a reply that does not deserialize does not stop
        /// further receiving.
        /// </summary>
        private void GetAddressOverUdp(IAsyncResult result)
        {
            m_Log.Trace("GetAddressOverUdp ENTER");
            object[] state = (object[])result.AsyncState;
            UdpClient client = (UdpClient)state[0];
            String sData = String.Empty;

            try
            {
                IPEndPoint ep = null;
                IPAddress localip = (IPAddress)state[2];
                IPAddress subnetmask = (IPAddress)state[3];
                IPAddress broadcastaddress = (IPAddress)state[4];
                m_Log.Trace("Calling EndReceive");
                Byte[] receivedata = client.EndReceive(result, ref ep);
                m_Log.Trace("Calling GetAddressOverUdp");
                client.BeginReceive(GetAddressOverUdp, state);

                if (receivedata.Length == 0)
                {
                    m_Log.Trace("Calling GetAddressOverUdp");
                }
                m_Log.Trace("Calling EndReceive Return");
                sData = Encoding.ASCII.GetString(receivedata);

                // FromXml returns null for invalid XML; such a reply is not recorded.
                metasrv Metasrv = (metasrv)FromXml(sData, typeof(metasrv));
                lock (m_MetasrvList)
                {
                    // Servers are deduplicated by host name, and the first reply for a host is
                    // kept.
                    if (Metasrv != null && m_MetasrvList.All(x => x.host != Metasrv.host))
                    {
                        m_MetasrvList.Add(Metasrv);
                        RaisePropertyChanged(() => MetasrvList);
                        m_Log.Trace(Metasrv.host + " " + Metasrv.hostip + " " + Metasrv.version + " -> " + localip);
                    }
                }
            }
            catch (SocketException f)
            {
                m_Log.Warn("Socket Error", f);
                m_Log.Trace("--------->" + f.SocketErrorCode);
                // Only a timeout or an interruption marks this socket as finished. The count is
                // decremented atomically, so sockets timing out together each count once, and the
                // last socket to finish ends the search.
                if (f.SocketErrorCode == SocketError.TimedOut || f.SocketErrorCode == SocketError.Interrupted)
                {
                    if (Interlocked.Decrement(ref m_iListenerCount) == 0)
                    {
                        EndReceive();
                    }
                    client.Close();                    
                }
                
            }
            catch (ObjectDisposedException f)
            {
                m_Log.Warn("Error:" + f.StackTrace, f);
                //EndReceive verursacht eine ObjectDisposedException wenn BeginReceive kein Ergebniss liefert. 
                //Dies dient zum Beenden des Threads welcher auf eine Antwort von BeginReceive wartet
            }
            catch (Exception e)
            {
                m_Log.Error("Error", e);
            }
        }

        /// <summary>
        /// Send callback. It arms the receive first, then sends the same request again after 2
        /// seconds, so a reply to either send reaches the pending receive.
        /// </summary>
        private void SendAddressOverUdp(IAsyncResult result)
        {
            try
            {
                object[] state = (object[])result.AsyncState;
                UdpClient client = (UdpClient)state[0];
                IPEndPoint broadcast = (IPEndPoint)state[1];
                Byte[] request = (Byte[])state[5];
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, m_iReceiveTimeout);
                client.Client.ReceiveTimeout = m_iReceiveTimeout;
                client.BeginReceive(GetAddressOverUdp, state);

                Thread.Sleep(2000);
                client.Send(request, request.Length, broadcast);
                
            }
            catch (Exception e)
            {
                m_Log.Error("Error:" + e.Message, e);
            }
            
        }

        /// <summary>
        /// Angehängte EventHandler bei Listenerende informieren
        /// </summary>
        private void OnListenerEnd()
        {
            if (ListenerEnd != null)
            {
                ListenerEnd();
            }
        }

        /// <summary>
        /// Errechne die Broadcast Addresse anhand der IP und Subnetmask
        /// </summary>
        private IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }
            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Returns the live list. Receive callbacks extend it under a lock on the list itself, and
        /// their change notifications come from pool threads.
        /// </summary>
        public List<metasrv> MetasrvList
        {
            get { return m_MetasrvList; }
            set
            {
                m_MetasrvList = value;
                RaisePropertyChanged(() => MetasrvList);
            }
        }
        public delegate void ListenerEndHandler();
        /// <summary>
        /// Suche beendet
        /// </summary>
        public event ListenerEndHandler ListenerEnd;

        /// <summary>
        /// String to XML object deserializing
        /// </summary>
        public static object FromXml(string sXml, Type ObjType)
        {
            // Returns null if deserialization fails for any reason, and the error is only logged.
            // DTDs are rejected and no external resources are resolved while reading.
            object o = null;

            try
            {
                System.Xml.Serialization.XmlSerializer xmlSer = new
                System.Xml.Serialization.XmlSerializer(ObjType);
                System.IO.StringReader sr = new System.IO.StringReader(sXml);
                System.Xml.XmlTextReader xr = new System.Xml.XmlTextReader(sr);
                xr.DtdProcessing = DtdProcessing.Prohibit;
                xr.XmlResolver = null;
                o = xmlSer.Deserialize(xr);
                xr.Close();
                sr.Close();

            }
            catch (Exception e)
            {
                m_Log.Error("Error:", e);
            }
            return o;
        }
	}
}
