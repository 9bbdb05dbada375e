// Stand-in for the Lync 2013 SDK's Microsoft.Lync.Model: one signed-in client whose contacts come
// from contacts.txt. The real SDK's Microsoft.Lync.Model.dll replaces it on Windows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        SignedIn
    }

    public enum ContactInformationType
    {
        ContactEndpoints
    }

    public enum ContactEndpointType
    {
        PhoneNumber,
        PrivateLine
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientState NewState { get; set; }
    }

    public class LyncClient
    {
        private static readonly LyncClient Client = new LyncClient();

        // The stand-in never signs out, so these are not raised.
#pragma warning disable 67
        public event EventHandler ClientDisconnected;
        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
#pragma warning restore 67

        /// <summary>
        /// Always ready: -1 would mean that the client is still starting.
        /// </summary>
        public int Capabilities
        {
            get { return 0; }
        }

        public ContactManager ContactManager { get; } = new ContactManager();

        /// <summary>
        /// The one client there is, whatever is asked.
        /// </summary>
        public static LyncClient GetClient(bool separateInstance)
        {
            return Client;
        }
    }

    public class ContactManager
    {
        public Contact GetContactByUri(string uri)
        {
            return new Contact(uri);
        }
    }

    public class Contact
    {
        private readonly string _uri;

        public Contact(string uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// The contact's endpoints as a List of ContactEndpoint objects; none for an unknown uri.
        /// </summary>
        public object GetContactInformation(ContactInformationType type)
        {
            return ContactBook.Endpoints.Where(endpoint => endpoint[0] == _uri)
                .Select(endpoint => (object)new ContactEndpoint(ContactBook.EndpointType<ContactEndpointType>(endpoint), endpoint[3]))
                .ToList();
        }
    }

    public class ContactEndpoint
    {
        public ContactEndpoint(ContactEndpointType type, string displayName)
        {
            Type = type;
            DisplayName = displayName;
        }

        public ContactEndpointType Type { get; private set; }
        public string DisplayName { get; private set; }
    }
}
