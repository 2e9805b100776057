// Stand-in for the Lync client SDK (Microsoft.Lync.Model.dll, installed with the Lync client SDK and
// not served by NuGet). It holds only the types and members that TalraTraInfoEx (003) calls: the
// client, its sign-in state and its conversations. There is no Lync client here, so nothing raises
// the events; on Windows the real SDK takes its place.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model
{
    public enum ClientState { Invalid, SignedOut, SigningIn, SignedIn, SigningOut }

    public enum ContactInformationType { DisplayName }

    public class Contact
    {
        public string Uri { get; internal set; }

        internal string DisplayName { get; set; }

        public object GetContactInformation(ContactInformationType type) => DisplayName;
    }

    public class SignInConfiguration
    {
        public bool SignedInFromIntranet { get; internal set; }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientState NewState { get; internal set; }
    }

    public class LyncClient
    {
        private static readonly LyncClient s_Client = new LyncClient();

        /// <summary>The client of this session (the real SDK attaches to the running Lync process).</summary>
        public static LyncClient GetClient() => s_Client;

        public SignInConfiguration SignInConfiguration { get; } = new SignInConfiguration();

        public Conversation.ConversationManager ConversationManager { get; } = new Conversation.ConversationManager();

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
    }
}

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationProperty { Inviter, CallState, AVModalityState }

    public enum ConversationState { Inactive, Active, Parked, Terminated }

    public enum ModalityTypes { AudioVideo, InstantMessage }

    /// <summary>Connecting is 1: MessageManager compares the raw value with 1.</summary>
    public enum ModalityState { Disconnected = 0, Connecting = 1, Notified = 2, Connected = 3 }

    public class Participant
    {
        public Contact Contact { get; internal set; }
    }

    public class Modality
    {
        public ModalityState State { get; internal set; }
    }

    public class ConversationPropertyChangedEventArgs : EventArgs
    {
        public ConversationProperty Property { get; internal set; }

        public object Value { get; internal set; }
    }

    public class Conversation
    {
        public IDictionary<ConversationProperty, object> Properties { get; } = new Dictionary<ConversationProperty, object>();

        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        public ConversationState State { get; internal set; }

        public Participant SelfParticipant { get; internal set; }

        public event EventHandler<ConversationPropertyChangedEventArgs> PropertyChanged;
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public Conversation Conversation { get; internal set; }
    }

    public class ConversationManager
    {
        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;
    }
}
