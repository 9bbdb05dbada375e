/*
 * Page of a Lync conversation-window add-in that builds a MainViewModel from the host settings and
 * binds it as DataContext. It applies the localized button and label text and the right-to-left
 * layout, then gathers the mobile numbers of the hosting conversation's participants into the view
 * model. Button and list handlers forward to the view model, which holds the message and number
 * state. The send handler requires both a message and numbers before calling SendRequest, which
 * does the configuration checks and the network call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Lync.Controls;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using LANDANIX.LyncSMS;

namespace LANDANIX.LyncSMS.ContextAddin
{
    public partial class MainPage : UserControl
    {
        const string ApplicationGuid = "{310A0448-AF7C-49B0-9D8B-CC59A13E63E3}";

        /// <summary>
        /// The Lync client object
        /// </summary>
        LyncClient client;
        private readonly MainViewModel _vm;
        private Conversation _conversation;

        public MainPage(IDictionary<string, string> settings)
        {
            InitializeComponent();
            _vm = new MainViewModel(settings);
            DataContext = _vm;
            btnSend.Content = _vm.Settings.SendButtonText;
            btnClear.Content = _vm.Settings.ClearButtonText;
            lblLoading.Text = _vm.Settings.Loading;

            LayoutRoot.FlowDirection = _vm.Settings.RTL ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            // The phone box stays left-to-right even under RTL layout, so digit strings and ';'
            // separators keep their reading order.
            txtPhoneNumbers.FlowDirection = System.Windows.FlowDirection.LeftToRight;

            try
            {
                // Returns the conversation the add-in is hosted in. On null the page keeps an
                // empty number list and shows no notice.
                _conversation = (Conversation)LyncClient.GetHostingConversation();
                if (_conversation == null) return;
                if (_conversation != null)
                {
                    // The first participant is skipped, so only the numbers of the participants
                    // after it are gathered.
                    foreach (var part in _conversation.Participants.Skip(1))
                    {
                        // Endpoints come back as an object array and only MobilePhone entries are
                        // kept. AddContact strips each display name to digits and skips numbers
                        // already listed.
                        var phones = (object[])
                            part.Contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                        foreach (var phone in phones.Cast<ContactEndpoint>().Where(phone => phone.Type == ContactEndpointType.MobilePhone))
                        {
                            _vm.AddContact(phone.DisplayName);
                        }
                    }
                    // Reached when no participant contributed a mobile number.
                    if (string.IsNullOrEmpty(_vm.PhoneNumbers))
                        _vm.DisplayMessage(_vm.Settings.NoPhoneFoundMessage);

                }

            }
            catch (Exception ex)
            {
                // Any failure while reading the conversation is reported in a message box, and the
                // constructor still completes, so the page loads.
                MessageBox.Show(ex.Message, "Error While GetHostingConversation", MessageBoxButton.OK);
            }
        }

        private void VmOnMessageSent()
        {
        }

        private void client_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            //// Update the UI to only allow the user to proceed when we have the Lync client signed in 
            if (e.NewState == ClientState.SignedIn)
            {
                btnSend.IsEnabled = true;
                contactSearchInputBox.IsEnabled = true;
            }
        }

        private void client_ClientDisconnected(object sender, EventArgs e)
        {
            // Undoes what client_StateChanged enables once the client is signed in.
            btnSend.IsEnabled = false;
            contactSearchInputBox.IsEnabled = false;
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Assigning SmsMessage recomputes the character counter through its setter.
            // DisplayMessage with an empty string clears the status text.
            _vm.SmsMessage = string.Empty;
            _vm.DisplayMessage(string.Empty);
        }

        private void btnClearMobileNumbers_Click(object sender, RoutedEventArgs e)
        {
            _vm.PhoneNumbers = string.Empty;
            _vm.DisplayMessage(string.Empty);
        }

        private void ContactSearchResultList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model takes the first phone-number endpoint of the picked search result and
            // adds it to the list.
            _vm.ContactSearchResultListHandler(e);
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // Both inputs are checked here, because SendRequest itself only checks the busy state
            // and the configuration.
            if (string.IsNullOrEmpty(_vm.SmsMessage))
            {
                _vm.DisplayMessage(_vm.Settings.NoMessageEnteredMessage);
                return;
            }
            if (string.IsNullOrEmpty(_vm.PhoneNumbers))
            {
                _vm.DisplayMessage(_vm.Settings.NoPhonesEnteredMessage);
                return;
            }
            _vm.SendRequest();
        }

    }
}
