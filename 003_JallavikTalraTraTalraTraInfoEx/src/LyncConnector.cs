using System;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    public class ConversationEventArgs : EventArgs
    {
        public E_EventType EType;
        public Conversation oConversation;
        public Contact RemoteContact;
        public ConversationEventArgs(E_EventType EType, Conversation oConversation, Contact RemoteContact)
        {
            this.EType = EType;
            this.oConversation = oConversation;
            this.RemoteContact = RemoteContact;
        }
    }

    /// <summary>
    /// Attaches to the running Lync client and tells MessageManager of its conversations and of a
    /// new sign-in.
    /// </summary>
    public class LyncConnector
    {
        static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        public LyncClient LyncClient { get; private set; }
        public event EventHandler<ConversationEventArgs> RaiseConversationEvent;
        public event EventHandler<EventArgs> RaiseConfigReloadEvent;

        public LyncConnector()
        {
            LyncClient = LyncClient.GetClient();
            LyncClient.StateChanged += LyncClient_StateChanged;
            LyncClient.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
            LyncClient.ConversationManager.ConversationRemoved += ConversationManager_ConversationRemoved;
        }

        /// <summary>
        /// A new sign-in may be from the intranet or from outside; MessageManager checks which.
        /// </summary>
        void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            m_Log.Trace("Lync client state " + e.NewState);
            if (e.NewState == ClientState.SignedIn && RaiseConfigReloadEvent != null)
                RaiseConfigReloadEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Incoming calls and chats come in notified. Any other new conversation was started here
        /// and counts as an outgoing call, whose window MessageManager opens once it connects.
        /// </summary>
        void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            Modality oModality;
            E_EventType eType = E_EventType.OutgoingCall;
            if (e.Conversation.Modalities.TryGetValue(ModalityTypes.AudioVideo, out oModality) && oModality.State == ModalityState.Notified)
                eType = E_EventType.IncomingCall;
            else if (e.Conversation.Modalities.TryGetValue(ModalityTypes.InstantMessage, out oModality) && oModality.State == ModalityState.Notified)
                eType = E_EventType.InstantMessage;
            Raise(eType, e.Conversation);
        }

        void ConversationManager_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            Raise(E_EventType.ConversationEnds, e.Conversation);
        }

        void Raise(E_EventType eType, Conversation oConversation)
        {
            m_Log.Trace("Conversation event " + eType);
            object oInviter;
            oConversation.Properties.TryGetValue(ConversationProperty.Inviter, out oInviter);
            if (RaiseConversationEvent != null)
                RaiseConversationEvent(this, new ConversationEventArgs(eType, oConversation, oInviter as Contact));
        }
    }
}
