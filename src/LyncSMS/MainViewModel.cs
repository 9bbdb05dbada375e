/*
 * Holds the SMS form state for the page through INotifyPropertyChanged and sends the message on a
 * BackgroundWorker. SendRequest validates the settings for the chosen WebRequestType and starts
 * the worker. _bg_DoWork issues either a SOAP call through WebService or a REST call through
 * WebClient, then blocks on the static ManualResetEvent until the async callback fills a
 * SendSMSResponse. _bg_RunWorkerCompleted shows the result and clears the message on success.
 * Numbers are kept as one ';'-separated string edited by AddContact and RemoveContact, and each
 * change to SmsMessage recomputes the remaining-characters counter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using LANDANIX.LyncSMS.ContextAddin;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Net;
using System.Threading;
using LANDANIX.Common;
using System.Windows.Media;
using Microsoft.Lync.Controls;
using Microsoft.Lync.Controls.Internal.Model.OcomModel;
using Microsoft.Lync.Controls.Internal.Model;
using System.Linq;

namespace LANDANIX.LyncSMS
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region ViewModel Init
        /// <summary>
        /// SendRequest checks IsBusy on this worker to refuse a second send while one is in flight.
        /// </summary>
        private readonly BackgroundWorker _bg = new BackgroundWorker();
        private readonly Regex _regexChecker = new Regex(@"^\s*(?:\+?(\d{1,4}))?([-. (]*(\d{1,4})[-. )]*)?((\d{1,4})[-. ]*(\d{2,4})(?:[-.x ]*(\d+))?)\s*$/g");
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied first, so a subscriber removed between the null check and the
            // call cannot leave a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Static, so it is shared by every MainViewModel instance. DoWork resets it and waits on
        /// it, and the service or REST completion callback sets it.
        /// </summary>
        public static ManualResetEvent ManualResetEvent = new ManualResetEvent(false);

        public Settings Settings { get; set; }

        public MainViewModel()
        {
            Initialize();
        }

        /// <summary>
        /// Keys are matched case-sensitively and unknown keys are ignored. A setting that is not
        /// supplied keeps the value the new Settings object starts with, and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        public MainViewModel(IEnumerable<KeyValuePair<string, string>> settingsDictionary)
        {
            Initialize();
            foreach (var setting in settingsDictionary)

                switch (setting.Key)
                {
                    case "ClearButtonText":
                        Settings.ClearButtonText = setting.Value;
                        break;
                    case "InvalidPhoneNumber":
                        Settings.InvalidPhoneNumber = setting.Value;
                        break;
                    case "NoMessageEnteredMessage":
                        Settings.NoMessageEnteredMessage = setting.Value;
                        break;
                    case "NoPhoneFoundMessage":
                        Settings.NoPhoneFoundMessage = setting.Value;
                        break;
                    case "NoPhonesEnteredMessage":
                        Settings.NoPhonesEnteredMessage = setting.Value;
                        break;
                    case "SendButtonText":
                        Settings.SendButtonText = setting.Value;
                        break;
                    case "Loading":
                        Settings.Loading = setting.Value;
                        break;
                    case "SuccessMessage":
                        Settings.SuccessMessage = setting.Value;
                        break;
                    case "Busy":
                        Settings.Busy = setting.Value;
                        break;
                    case "WebRequestType":
                        WebRequestType webRequestType;
                        // If the value does not parse, TryParse leaves the enum's zero value, and
                        // SendRequest's switch then decides what happens with it.
                        Enum.TryParse(setting.Value, out webRequestType);
                        Settings.WebRequestType = webRequestType;
                        break;
                    case "ServiceUrl":
                        Settings.ServiceUrl = setting.Value;
                        break;
                    case "ServiceMethod":
                        Settings.ServiceMethod = setting.Value;
                        break;
                    case "ServiceMessageParamName":
                        Settings.ServiceMessageParamName = setting.Value;
                        break;
                    case "ServicePhonesParamName":
                        Settings.ServicePhonesParamName = setting.Value;
                        break;
                    case "RestUrl":
                        Settings.RestUrl = setting.Value;
                        break;
                    case "RestMethod":
                        HttpMethod method;
                        // An unparsable value likewise becomes HttpMethod's zero value.
                        // SendRequest refuses REST sends only when the method is Undefined.
                        Enum.TryParse(setting.Value, out method);
                        Settings.RestMethod = method;
                        break;
                    case "MaxSmsChars":
                        var maxSmsChars = 70;
                        // TryParse sets the out value to 0 on failure, so 70 is restored explicitly.
                        if (!int.TryParse(setting.Value, out maxSmsChars)) maxSmsChars = 70;
                        Settings.MaxSmsChars = maxSmsChars;
                        break;
                    case "RTL":
                        var rtl = false;
                        // An unparsable value leaves false, so the layout stays left-to-right.
                        bool.TryParse(setting.Value, out rtl);
                        Settings.RTL = rtl;
                        break;
                }
        }
        #endregion
        #region Private Methods

        void Initialize()
        {
            // Settings must exist before the constructor's switch writes into it. The worker
            // handlers are attached once per instance here.
            Settings = new Settings();
            _bg.DoWork += _bg_DoWork;
            _bg.RunWorkerCompleted += _bg_RunWorkerCompleted;
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so bound
        /// properties can be set directly.
        /// </summary>
        void _bg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Working = Visibility.Collapsed;
            // Result stays null only when the argument matched neither case in DoWork.
            if (e.Result == null) return;
            var response = (SendSMSResponse)e.Result;
            DisplayMessage(response.Message, response.IsError);
            if (response.IsError) return;
            // On success the text is cleared, which also resets the counter through the SmsMessage
            // setter. On error the text stays so it can be sent again.
            SmsMessage = string.Empty;
        }

        void _bg_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. The request type arrives as the argument passed by
            // SendRequest.
            var type = (WebRequestType)e.Argument;
            var response = new SendSMSResponse();
            // Reset before each request so that a Set left over from an earlier send cannot
            // release the wait early.
            ManualResetEvent.Reset();
            #region Web Service
            switch (type)
            {
                case WebRequestType.Service:
                    {
                        try
                        {
                            // WebService raises ServiceResponseEvent from its completion callback,
                            // or synchronously from its own catch when building the request fails.
                            // Both paths reach the handler below, so WaitOne returns in either
                            // case.
                            var service = new WebService(Settings.ServiceUrl, Settings.ServiceMethod);
                            service.ServiceResponseEvent += (s, args) =>
                            {
                                response.IsError = !s;
                                response.Message = s ? Settings.SuccessMessage : args;
                                // Set only once the response fields are written, so the worker
                                // resumes with them filled.
                                ManualResetEvent.Set();
                            };
                            // SendRequest has already made the two parameter names different, so
                            // these Add calls cannot collide on a duplicate key.
                            service.Params.Add(Settings.ServicePhonesParamName, PhoneNumbers);
                            service.Params.Add(Settings.ServiceMessageParamName, SmsMessage);
                            service.Invoke();
                            // Blocks only the worker thread, not the UI, until the handler sets
                            // the event.
                            ManualResetEvent.WaitOne();
                        }
                        catch (Exception ex)
                        {
                            response.IsError = true;
                            response.Message = ex.Message;
                        }
                        finally
                        {
                            // The finally block stores the response whether the call succeeded,
                            // failed in its callback, or threw here.
                            e.Result = response;
                        }
                    }
                    break;
                case WebRequestType.Rest:
                    {
                        try
                        {
                            // RestUrl is a format string: {0} takes the phone list and {1} the
                            // message. Both are URL-encoded.
                            var restUri = new Uri(string.Format(Settings.RestUrl, Uri.EscapeDataString(PhoneNumbers), Uri.EscapeDataString(SmsMessage)));

                            // For a RestUrl ending "to={0}&msg={1}", the numbers "123;456" and the
                            // message "hi there" give "to=123%3B456&msg=hi%20there".
                            var client = new WebClient();
                            client.Headers["Content-Type"] = "text/plain;charset=utf-8";
                            // One handler serves both completion events, since their argument
                            // types derive from AsyncCompletedEventArgs. It fills the response and
                            // releases the waiting worker.
                            AsyncCompletedEventHandler completed = (o, a) =>
                            {
                                if (a.Error != null)
                                {
                                    response.IsError = true;
                                    response.Message = a.Error.Message;
                                }
                                else
                                    response.Message = Settings.SuccessMessage;
                                ManualResetEvent.Set();
                            };
                            client.OpenReadCompleted += (o, a) =>
                            {
                                // The response stream is not read, only closed.
                                if (a.Error == null) a.Result.Close();
                                completed(o, a);
                            };
                            // completed.Invoke adapts the AsyncCompletedEventHandler to the
                            // UploadStringCompleted event's handler type.
                            client.UploadStringCompleted += completed.Invoke;
                            // OpenReadAsync issues a GET; a POST goes through UploadStringAsync
                            // with an empty body.
                            if (Settings.RestMethod == HttpMethod.POST) client.UploadStringAsync(restUri, "POST", string.Empty);
                            else client.OpenReadAsync(restUri);
                            // The same wait as in the Service case. It ends when either completion
                            // handler calls Set.
                            ManualResetEvent.WaitOne();
                        }
                        catch (Exception ex)
                        {
                            response.IsError = true;
                            response.Message = ex.Message;
                        }
                        finally
                        {
                            e.Result = response;
                        }
                    }
                    break;
            }
            #endregion
        }
        #endregion

        #region Public Methods
        public void SendRequest()
        {
            // Checked first, so clicking during a send only shows the Busy text.
            if (_bg.IsBusy)
            {
                DisplayMessage(Settings.Busy);
                return;
            }
            switch (Settings.WebRequestType)
            {
                case WebRequestType.Service:
                    {
                        if (string.IsNullOrEmpty(Settings.ServiceMethod) ||
                            string.IsNullOrEmpty(Settings.ServiceUrl))
                        {
                            DisplayMessage("Cannot send SMS, 'ServiceUrl' and 'ServiceMethod' cannot be empty.");
                            return;
                        }
                        if (string.IsNullOrEmpty(Settings.ServiceMessageParamName) ||
                            string.IsNullOrEmpty(Settings.ServicePhonesParamName))
                        {
                            DisplayMessage("Cannot send SMS, 'ServicePhonesParamName' and 'ServiceMessageParamName' cannot be empty.");
                            return;
                        }

                        // Both names become keys of WebService.Params, a dictionary, so equal
                        // names would collide there.
                        if (Settings.ServiceMessageParamName == Settings.ServicePhonesParamName)
                        {
                            DisplayMessage("Cannot send SMS, 'ServicePhonesParamName' and 'ServiceMessageParamName' cannot be equal.");
                            return;
                        }
                        Working = Visibility.Visible;
                        _bg.RunWorkerAsync(Settings.WebRequestType);
                    }
                    break;
                case WebRequestType.Rest:
                    // Contains only checks that the placeholders are present. string.Format in
                    // DoWork then fills them with the escaped numbers and message.
                    if (string.IsNullOrEmpty(Settings.RestUrl) || !Settings.RestUrl.Contains("{0}") || !Settings.RestUrl.Contains("{1}") ||
                        Settings.RestMethod == HttpMethod.Undefined)
                    {
                        DisplayMessage("Cannot send SMS, 'RestUrl' cannot be empty and most contains {0} {1} parameter holders, and 'RestMethod' can be 'POST' or 'GET'");
                        return;
                    }
                    Working = Visibility.Visible;
                    _bg.RunWorkerAsync(Settings.WebRequestType);

                    break;
                // Reached for any WebRequestType value other than Service or Rest, such as one
                // left by a failed parse.
                default:
                    DisplayMessage(
                        "Cannot send SMS, 'WebRequestType' value can be 'Service' or 'Rest', pay attention to upper/lower case.");
                    break;
            }
        }

        /// <summary>
        /// Builds "remaining/messages". length / MaxSmsChars is integer division, so Ceiling does
        /// nothing. With a limit of 70: 0 chars gives "70/1", 69 gives "1/1", 70 gives "0/1", 75
        /// gives "65/2" and 140 gives "0/2". MaxSmsChars of 0 throws here.
        /// </summary>
        public void GetSmsLengthTotalString()
        {
            var length = SmsMessage.Length;
            double messageCount = Math.Ceiling((double)(length / Settings.MaxSmsChars)) + 1;
            var tailing = length % Settings.MaxSmsChars;
            if (tailing == 0)
                tailing = Settings.MaxSmsChars;

            double leftChar = Settings.MaxSmsChars - tailing;
            if (messageCount == 1 && leftChar == 0)
                leftChar = Settings.MaxSmsChars;
            if (messageCount > 1 && leftChar == 0)
                messageCount--;
            SmsMessageStatus = string.Format("{1}/{0}", messageCount, leftChar);
        }

        public void AddContact(string number)
        {
            // Every non-digit, including '+', spaces and dashes, is removed, so "+1 (555) 010"
            // becomes "1555010".
            number = Regex.Replace(number, @"[\D]", string.Empty).Trim();
            if (string.IsNullOrEmpty(PhoneNumbers))
                PhoneNumbers = number;
            // Only a whole ';'-separated entry counts as present, not a part of a longer number.
            else if (!PhoneNumbers.Split(';').Any(p => p.Trim() == number))
            {
                // A trailing ';' is reused rather than doubled: "1;2;" plus "3" gives "1;2;3", and
                // "1;2" plus "3" also gives "1;2;3".
                PhoneNumbers = string.Format(PhoneNumbers.EndsWith(";") ? "{0}{1}" : "{0};{1}", PhoneNumbers, number);
            }
            // Clears any earlier status text, such as the no-phone notice.
            DisplayMessage(string.Empty);
        }

        public void ContactSearchResultListHandler(SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
                return;
            // Only the first added item is used, and an item that is not a SearchResult is
            // ignored.
            var result = e.AddedItems[0] as SearchResult;
            if (result == null)
                return;

            var model = result.Contact as ContactModel;
            // Takes the first PhoneNumber endpoint from the controls' internal contact model.
            // Unlike the constructor's path, this is not limited to mobile numbers.
            var number = model.PresenceItems.Endpoints.FirstOrDefault(en => en.Type == Microsoft.Lync.Controls.Internal.Model.ContactEndpointType.PhoneNumber);

            if (number == null)
            {
                DisplayMessage(Settings.NoPhoneFoundMessage);
                return;
            }

            AddContact(number.DisplayName);
        }


        /// <summary>
        /// Removes the ';'-separated entries equal to the number, never part of a longer number.
        /// </summary>
        public void RemoveContact(string number)
        {
            if (string.IsNullOrEmpty(PhoneNumbers)) return;
            // A quick substring test runs before the exact per-entry filter below. Removing "12"
            // from "12;123" gives "123".
            if (!PhoneNumbers.Contains(number)) return;

            PhoneNumbers = string.Join(";", PhoneNumbers.Split(';').Where(p => p.Trim() != number).ToArray());
        }
        #endregion

        #region Public Properties

        private Visibility _working = Visibility.Collapsed;
        /// <summary>
        /// Set to Visible by SendRequest just before the worker starts and back to Collapsed in
        /// RunWorkerCompleted.
        /// </summary>
        public Visibility Working
        {
            get
            {
                return _working;
            }
            set
            {
                // Like the other property setters, an equal value is dropped, so a no-op
                // assignment raises no PropertyChanged.
                if (value == _working) return;
                _working = value;
                OnPropertyChanged("Working");
            }
        }

        /// <summary>
        /// isError defaults to true, so plain calls, including clearing with an empty string, set
        /// red. Only RunWorkerCompleted passes false, for a successful send, which gives green.
        /// </summary>
        public void DisplayMessage(string msg, bool isError = true)
        {
            MessageBlock = msg;
            Color = isError ? Colors.Red.ToString() : Colors.Green.ToString();
        }

        private string _color = Colors.Black.ToString();
        public string Color
        {
            get
            {
                return _color;
            }
            set
            {
                if (value == _color) return;
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        private string _messageBlock = "";
        public string MessageBlock
        {
            get
            {
                return _messageBlock;
            }
            set
            {
                if (value == _messageBlock) return;
                _messageBlock = value;
                OnPropertyChanged("MessageBlock");
            }
        }

        string _smsMessageStatus = "";
        public string SmsMessageStatus
        {
            get
            {
                return _smsMessageStatus;
            }
            set
            {
                if (value == _smsMessageStatus) return;
                _smsMessageStatus = value;
                OnPropertyChanged("SmsMessageStatus");
            }
        }

        private string _phoneNumbers = "";
        public string PhoneNumbers
        {
            get
            {
                return _phoneNumbers;
            }
            set
            {
                if (value == _phoneNumbers) return;
                _phoneNumbers = value;
                OnPropertyChanged("PhoneNumbers");
            }
        }

        string _smsMessage = "";
        public string SmsMessage
        {
            get
            {
                return _smsMessage;
            }
            set
            {
                if (value == _smsMessage) return;
                _smsMessage = value;
                // The counter is recomputed before PropertyChanged fires for SmsMessage, so
                // SmsMessageStatus already matches when listeners see the new text.
                GetSmsLengthTotalString();
                OnPropertyChanged("SmsMessage");
            }
        }
        #endregion
    }
}
