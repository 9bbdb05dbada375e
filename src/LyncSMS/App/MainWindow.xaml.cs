/*
 * Builds the main window's view model, either from settings in an HTML file named on the command
 * line when that file exists or from defaults, then connects to the running Lync client and
 * preloads phone numbers of contacts passed at startup. Lync sign-in and disconnect events enable
 * and disable the send button and the contact search. Button and selection handlers forward to the
 * view model. The send button checks for an empty message and an empty phone list before
 * SendRequest runs its own settings checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Lync.Controls;
using Microsoft.Lync.Model;
using LANDANIX.Common;
using Binding = System.Windows.Data.Binding;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace LANDANIX.LyncSMS.App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {

        #region Fields

        private const string ApplicationGuid = "{310A0448-AF7C-49B0-9D8B-CC59A13E63E3}";
        private const string HtmlFileParamsArg = "<param name=\"initParams\" value=\"";

        private LyncClient client;
        private MainViewModel _vm;

        #endregion


        #region Constructors
        public MainWindow()
        {
            InitializeComponent();
            // The view model must exist before it becomes the DataContext and before the finally
            // block reads its Settings.
            DefineVMModel();
            DataContext = _vm;

            try                   
            {
                client = LyncClient.GetClient(false);
                // Polls every 100 ms, fetching the client again, as long as its capabilities cast
                // to int equal -1; the constructor does not finish until that value changes.
                while ((int)client.Capabilities == -1)
                {
                    System.Threading.Thread.Sleep(100);
                    client = LyncClient.GetClient(false);
                }
                client.ClientDisconnected += client_ClientDisconnected;
                client.StateChanged += client_StateChanged;

                //POPULATE MOBILE NUMBERS FROM ARGUMENTS, IF ANY
                if (string.IsNullOrEmpty(Params.Contacts)) return;

                // Each comma-separated entry is stripped of '<' and '>' before lookup, and ToList
                // runs every lookup before any number is added.
                IEnumerable<Contact> selectedContacts = Params.Contacts.Split(new[] { ',' }).
                    Select(contact => client.ContactManager.GetContactByUri(contact.Replace("<", string.Empty).Replace(">", string.Empty))).ToList();
                
                //Parameters can be a group of contacts or just 1 contact
                foreach (var contact in selectedContacts)
                {
                    var contactEndpoints = (List<object>) contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                    // Only private-line endpoints are added, each through AddContact, which skips
                    // numbers already in the list.
                    foreach (var phone in contactEndpoints.Cast<ContactEndpoint>().Where(phone => phone.Type == ContactEndpointType.PrivateLine))
                    {
                        _vm.AddContact(phone.DisplayName);
                    }
                }

            }
            catch (Exception ex)
            {
                // Numbers added before a failed lookup stay in the list.
                MessageBox.Show(ex.Message, "Error While GetClient", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                //SET TEXTS FROM CONFIG OR SETTINGS FILE
                btnSend.Content = _vm.Settings.SendButtonText;
                // Because these lines sit in finally, the texts and the flow direction are applied
                // on every path, including the early return when no contacts were passed and after
                // an error.
                btnClear.Content = _vm.Settings.ClearButtonText;
                lblLoading.Text = _vm.Settings.Loading;

                //SET RTL or LTR from Config
                LayoutRoot.FlowDirection = _vm.Settings.RTL ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
                // The phone box stays left-to-right even in an RTL layout, so the digits and ';'
                // keep their order.
                txtPhoneNumbers.FlowDirection = System.Windows.FlowDirection.LeftToRight;

            }
        }

        private void _vm_MessageSent()
        {
            
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Any failure while reading or parsing the file falls back to the default view model, for
        /// example no closing quote, an entry with nothing after '=', or a repeated key.
        /// </summary>
        void DefineVMModel()
        {
            //Default view model
            if (string.IsNullOrEmpty(Params.HtmlFile) || !File.Exists(Params.HtmlFile))
            {
                _vm = new MainViewModel();
            }
            else
            {
                //Service View model
                try
                {
                    using (StreamReader stream = new StreamReader(Params.HtmlFile))
                    {
                        string html = stream.ReadToEnd();
                        int iStart = html.IndexOf(HtmlFileParamsArg, StringComparison.Ordinal) + HtmlFileParamsArg.Length;
                        int iEnd = html.IndexOf("\"", iStart, StringComparison.Ordinal);
                        // The parameters are the text between the marker and the next double
                        // quote. Line breaks are removed, so the value may span lines.
                        string initParams = html.Substring(iStart, iEnd - iStart).Replace("\r\n", string.Empty);
                        string[] initParamsSplit = initParams.Split(new[] { "," }, StringSplitOptions.None);
                        // Each comma-separated entry splits at its first '=' only, so
                        // "RestUrl=…?a={0}&b={1}" keeps its later '=' signs in the value. Keys and
                        // values are trimmed, and values cannot contain commas.
                        Dictionary<string, string> settingsDictionary =
                            initParamsSplit.ToDictionary(item => item.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries)[0].Trim(), item => item.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries)[1].Trim());

                        _vm = new MainViewModel(settingsDictionary);

                    }
                }
                catch (Exception)
                {
                    //Default view model with resource DEFAULT Values;
                    _vm = new MainViewModel();
                }
            }
        }
        #endregion

        #region Lync Client  Management

        private void client_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            //Client connected we can send
            if (e.NewState == ClientState.SignedIn)
            {
                // Only SignedIn enables the controls; other states leave them as they are.
                btnSend.IsEnabled =  true;
                contactSearchInputBox.IsEnabled = true;
            }

        }
        void client_ClientDisconnected(object sender, EventArgs e)
        {
            //Lync logged out, we can't send sms more
            btnSend.IsEnabled = false;
            contactSearchInputBox.IsEnabled = false;
        }
        #endregion

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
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
            _vm.ContactSearchResultListHandler(e);
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // The message is checked before the phone list, so when both are empty only the
            // missing-message text shows.
            if (string.IsNullOrEmpty(_vm.SmsMessage))
            {
                _vm.DisplayMessage(_vm.Settings.NoMessageEnteredMessage);
            }
            else if (string.IsNullOrEmpty(_vm.PhoneNumbers))
            {
                _vm.DisplayMessage(_vm.Settings.NoPhonesEnteredMessage);
            }
            else _vm.SendRequest();

        }
    }

}
