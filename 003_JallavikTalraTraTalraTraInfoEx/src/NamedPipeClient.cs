/*
 * Connects to a per-user named pipe on the local machine, then reads short text commands on a
 * separate thread and raises them as start, reload or stop events. Connect must succeed first, and
 * it starts the listener itself. Handlers run on the listener thread, which is why MessageManager
 * sends its work to the WPF dispatcher.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO;
using System.Threading;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    /// <summary>
    /// Carries the action that MessageManager switches on.
    /// </summary>
    public class TalratraMainMessageEventArgs : EventArgs
    {
        public E_ActionMessage eActionMessage;
        public TalratraMainMessageEventArgs(E_ActionMessage eActionMessage)
        {
            this.eActionMessage = eActionMessage;
        }
    }
    
    
	public class NamedPipeClient
	{
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        string m_UserSid;
        /// <summary>
        /// The user's SID string is appended in Connect, so each Windows user gets a separate pipe.
        /// </summary>
        string m_PipeName = "PTNamedPipe";
        NamedPipeClientStream m_pipeClient;
        public event TalratraMainMessageHandler TalratraMainMessage;
        public delegate void TalratraMainMessageHandler(TalratraMainMessageEventArgs PTMEventArg);
		public NamedPipeClient()
		{
			m_Log.Trace("NamedPipeClient Constructor");
            m_UserSid = WindowsIdentity.GetCurrent().User.ToString();
		}

        /// <summary>
        /// Waits up to 5000 ms for the server; on timeout or any other error it returns false and
        /// starts no listener.
        /// </summary>
        public bool Connect()
        {
            m_Log.Trace("NamedPipeClient Connect");
            String sPipeName = m_PipeName + m_UserSid;
            m_pipeClient = new NamedPipeClientStream(".", sPipeName, PipeDirection.InOut);

            try
            {
                m_pipeClient.Connect(5000);
            }
            catch (TimeoutException ex)
            {
                m_Log.Debug("Can't connect to namedpipe " + ex.Message);
                return false;
            }
            catch(Exception ex)
            {
                m_Log.ErrorException("Can't connect to namedpipe ", ex);
                return false;
            }
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // its loop ends.
            Thread thListener = new Thread(Listen);
            thListener.Start();
            return true;
        }
        
        /// <summary>
        /// Each read takes up to 10 chars into a cleared buffer, and a 0 char ends the command. Any
        /// unknown text, including an empty read at the end of the stream, sends stop and ends the loop.
        /// </summary>
        public void Listen()
        {
            char[] cRead = new char[10];
            String sRead = string.Empty;

            m_Log.Trace("Start NamePipe Listener");
            
            StreamReader reader = new StreamReader(m_pipeClient);
            bool bListen = true;
            do
            {
                // A broken pipe also sends stop, which shuts the application down.
                if (m_pipeClient.IsConnected == false)
                {
                    m_Log.Trace("NamePipe is broken");
					TalratraMainMessageEventArgs PTMEventArg = new TalratraMainMessageEventArgs(E_ActionMessage.stop);
					OnTalratraMainMessageHandler(PTMEventArg);
                    break;
                }
                sRead = "";
                Array.Clear(cRead, 0, 10);
                // A command longer than 10 characters, or split across reads, arrives in pieces
                // that fall to default and stop the listener.
                reader.Read(cRead, 0, 10);
                for (int i = 0; i < 10; i++)
                {
                    if (cRead[i] == 0)
                    {
                        break;
                    }
                    sRead += cRead[i];
                }
                switch (sRead)
                {
                    case "start":
                        {
                            m_Log.Trace("NamePipe received start");
							TalratraMainMessageEventArgs PTMEventArg = new TalratraMainMessageEventArgs(E_ActionMessage.start);
							OnTalratraMainMessageHandler(PTMEventArg);
                        }
                        break;
                    case "reload":
                        {
                            m_Log.Trace("NamePipe received load");
							TalratraMainMessageEventArgs PTMEventArg = new TalratraMainMessageEventArgs(E_ActionMessage.reload);
							OnTalratraMainMessageHandler(PTMEventArg);
                        }
                        break;
                    default:
                        m_Log.Trace("NamePipe received default, send stop");
						TalratraMainMessageEventArgs PTMEventArg1 = new TalratraMainMessageEventArgs(E_ActionMessage.stop);
						OnTalratraMainMessageHandler(PTMEventArg1);
                        bListen = false;
                        break;

                }
            } while (bListen);
            // Also closes the pipe stream.
            reader.Close();
        }
		/// <summary>
		/// Raises the event synchronously on the calling thread.
		/// </summary>
		private void OnTalratraMainMessageHandler(TalratraMainMessageEventArgs PTMEventArg)
		{
			// If there are no subscribers, do nothing    

			if (TalratraMainMessage != null)
			{
				TalratraMainMessage(PTMEventArg);
			}

		}

	}
}
