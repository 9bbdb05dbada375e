/*
 * Holds the state of the SMS form (phone list, message text, status line and busy indicator) and
 * raises change notifications so bound controls follow it. Settings start as defaults and may be
 * overwritten from key/value pairs. SendRequest checks the settings, then hands the send to a
 * BackgroundWorker, which calls either a web service or a formatted REST URL and blocks on a
 * shared event until the asynchronous callback fires. The completion handler shows the outcome in
 * green or red and clears the message text on success. Every change to the message text
 * recalculates the remaining-characters and part count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Lync.Controls;
using Microsoft.Lync.Controls.Internal.Model.OcomModel;
using Microsoft.Lync.Model;
using LANDANIX.Common;
using Colors = System.Windows.Media.Colors;

namespace LANDANIX.LyncSMS
{
    public class MainViewModel : INotifyPropertyChanged
    {

        #region VARIABLES AND CONSTS
        private const string InitParamStartStr = "<param name=\"initParams\" value=\"";
        private const string InitParamEndStr = "\"";
        /// <summary>
        /// Static, so every MainViewModel instance shares this one event. _bg_DoWork resets it
        /// before each send and waits on it, and the request callbacks set it.
        /// </summary>
        public static ManualResetEvent ManualResetEvent = new ManualResetEvent(false);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reading the event into a local makes the null check and the call see the same delegate.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));

            }
        }

        #endregion

        public Common.Settings Settings { get; set; }
        /// <summary>
        /// One worker per view model; SendRequest uses its IsBusy flag to refuse overlapping sends.
        /// </summary>
        private readonly BackgroundWorker _bg = new BackgroundWorker();
        private Visibility _working = Visibility.Collapsed;
        /// <summary>
        /// Holds the string form of a Colors value; it stays black until the first DisplayMessage.
        /// </summary>
        private string _color = Colors.Black.ToString();
        private string _messageBlock = "";
        private string _smsMessageStatus = "";
        private string _phoneNumbers = "";
        private string _smsMessage = "";

        /// <summary>
        /// Leaves every setting at the values of a new Settings.
        /// </summary>
        public MainViewModel()
        {
            Initialize();
        }


        /// <summary>
        /// Settings are created first and then overwritten, so keys absent from the pairs keep
        /// their defaults.
        /// </summary>
        public MainViewModel(IEnumerable<KeyValuePair<string, string>> settingsDictionary)
        {
            Initialize();
            ParseSettings(settingsDictionary);
        }

        #region Parsers
        /// <summary>
        /// Keys must match exactly, case included, and unknown keys are ignored; when a key
        /// repeats, the last value wins. Enum.TryParse here is case-sensitive, so a value in the
        /// wrong case fails and the field gets the enum's default value.
        /// </summary>
        private void ParseSettings(IEnumerable<KeyValuePair<string, string>> settingsDictionary)
        {
            foreach (var item in settingsDictionary)
            {
                switch (item.Key)
                {
                    case "ClearButtonText":
                        Settings.ClearButtonText = item.Value;
                        break;
                    case "InvalidPhoneNumber":
                        Settings.InvalidPhoneNumber = item.Value;
                        break;
                    case "NoMessageEnteredMessage":
                        Settings.NoMessageEnteredMessage = item.Value;
                        break;
                    case "NoPhoneFoundMessage":
                        Settings.NoPhoneFoundMessage = item.Value;
                        break;
                    case "NoPhonesEnteredMessage":
                        Settings.NoPhonesEnteredMessage = item.Value;
                        break;
                    case "SendButtonText":
                        Settings.SendButtonText = item.Value;
                        break;
                    case "Loading":
                        Settings.Loading = item.Value;
                        break;
                    case "SuccessMessage":
                        Settings.SuccessMessage = item.Value;
                        break;
                    case "Busy":
                        Settings.Busy = item.Value;
                        break;
                    case "WebRequestType":
                        WebRequestType webRequestType;
                        Enum.TryParse(item.Value, out webRequestType);
                        Settings.WebRequestType = webRequestType;
                        break;
                    case "ServiceUrl":
                        Settings.ServiceUrl = item.Value;
                        break;
                    case "ServiceMethod":
                        Settings.ServiceMethod = item.Value;
                        break;
                    case "ServiceMessageParamName":
                        Settings.ServiceMessageParamName = item.Value;
                        break;
                    case "ServicePhonesParamName":
                        Settings.ServicePhonesParamName = item.Value;
                        break;
                    case "RestUrl":
                        Settings.RestUrl = item.Value;
                        break;
                    case "RestMethod":
                        HttpMethod httpMethod;
                        // An unparsable method gives the enum default; SendRequest refuses
                        // HttpMethod.Undefined for REST sends.
                        Enum.TryParse(item.Value, out httpMethod);
                        Settings.RestMethod = httpMethod;
                        break;
                    // ReSharper disable once StringLiteralTypo
                    case "MaxSmsChars":
                        // Int32.TryParse writes 0 on failure, so 70 is put back explicitly. A
                        // parsed 0 is stored as is, and a MaxSmsChars of 0 makes the division in
                        // GetSmsLengthTotalString throw.
                        int maxSmsChars = 70;
                        if (!Int32.TryParse(item.Value, out maxSmsChars)) maxSmsChars = 70;
                        Settings.MaxSmsChars = maxSmsChars;
                        break;
                    case "RTL":
                        bool rtl = false;
                        // Boolean.TryParse accepts "true" or "false" in any case; anything else
                        // leaves RTL false.
                        Boolean.TryParse(item.Value, out rtl);
                        Settings.RTL = rtl;
                        break;

                }
            }
        }

        /// <summary>
        /// Both worker handlers are attached once here. Both constructors call this first, so
        /// Settings exists before ParseSettings writes to it.
        /// </summary>
        private void Initialize()
        {
            Settings = new Settings();

            _bg.DoWork += _bg_DoWork;
            _bg.RunWorkerCompleted += _bg_RunWorkerCompleted;

        }
        #endregion

        #region Request Methods
        /// <summary>
        /// BackgroundWorker raises this on the synchronization context of the thread that called
        /// RunWorkerAsync, which is the UI thread when SendRequest comes from the send button, so
        /// the bound properties can be set here.
        /// </summary>
        private void _bg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Working = Visibility.Collapsed;

            //if no response message is return result == null
            if (e.Result == null) return;
            // Both switch cases in _bg_DoWork set Result in a finally block, so a null Result only
            // comes from an argument that matches neither case.
            SendSMSResponse response = (SendSMSResponse)e.Result;
            DisplayMessage(response.Message, response.IsError);
            if (response.IsError) return;
            //CLEAN MESSAGE ON SUCCESS
            SmsMessage = string.Empty;
        }

        /// <summary>
        /// Runs on the worker thread with the request type as its argument and blocks until a
        /// callback sets ManualResetEvent. PhoneNumbers and SmsMessage are read here, when the
        /// worker runs.
        /// </summary>
        private void _bg_DoWork(object sender, DoWorkEventArgs e)
        {
            WebRequestType webServiceType = (WebRequestType)e.Argument;
            SendSMSResponse response = new SendSMSResponse();
            // Reset clears any signal left from a previous send, so the WaitOne below waits for
            // this request's own callback.
            ManualResetEvent.Reset();

            switch (webServiceType)
            {
                case WebRequestType.Service:


                    try
                    {

                        // A new web service object is built for every send from the URL and method
                        // in Settings.
                        WebService webService = new WebService(Settings.ServiceUrl, Settings.ServiceMethod);
                        // The callback writes the response before it sets the event, so the
                        // waiting thread stores e.Result only once IsError and Message are filled
                        // in.
                        webService.ServiceResponseEvent += (s, args) =>
                        {
                            // The callback's first argument is the success flag. On success the
                            // configured SuccessMessage is shown; otherwise the callback's string
                            // is shown.
                            response.IsError = !s;
                            response.Message = s ? Settings.SuccessMessage : args;

                            //Signal Thread to End
                            ManualResetEvent.Set();
                        };

                        // The phone numbers go as one ';'-separated string under the configured
                        // parameter name. SendRequest has already checked that both names are
                        // non-empty and differ.
                        webService.Params.Add(Settings.ServicePhonesParamName, PhoneNumbers);
                        webService.Params.Add(Settings.ServiceMessageParamName, SmsMessage);

                        webService.Invoke();

                        //Thread Locking
                        ManualResetEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        // An exception from the constructor, Add or Invoke jumps here past
                        // WaitOne, and its text becomes the error shown.
                        response.IsError = true;
                        response.Message = ex.Message;
                    }
                    finally
                    {
                        // Setting Result in finally hands a response to _bg_RunWorkerCompleted on
                        // both the success path and the error path.
                        e.Result = response;
                    }

                    break;

                case WebRequestType.Rest:
                    try
                    {
                        // {0} receives the escaped phone list and {1} the escaped message. For
                        // example, a template ending "?to={0}&text={1}" with phones "12;34" yields
                        // "?to=12%3B34&text=…", because EscapeDataString encodes ';'.
                        Uri uri = new Uri(String.Format(Settings.RestUrl, Uri.EscapeDataString(PhoneNumbers), Uri.EscapeDataString(SmsMessage)));

                        var webClient = new System.Net.WebClient();
                        // OpenReadAsync issues a GET; a POST goes through UploadStringAsync with an
                        // empty body, and both end in the same callback.
                        webClient.Headers["Content-Type"] = "text/plain;charset=utf-8";
                        // Shared by both completion events, since both of their event-arg types
                        // derive from AsyncCompletedEventArgs.
                        AsyncCompletedEventHandler completed = (o, a) =>
                        {
                            if (a.Error != null)
                            {
                                response.IsError = true;
                                response.Message = a.Error.Message;
                            }
                            // IsError keeps its default value on success.
                            else response.Message = Settings.SuccessMessage;

                            //Signal Thread to End
                            ManualResetEvent.Set();
                        };
                        webClient.OpenReadCompleted += (o, a) =>
                        {
                            // The response stream is not read, only closed.
                            if (a.Error == null) a.Result.Close();
                            completed(o, a);
                        };
                        // completed.Invoke turns the AsyncCompletedEventHandler into the
                        // UploadStringCompletedEventHandler that this event needs.
                        webClient.UploadStringCompleted += completed.Invoke;
                        // Any RestMethod other than POST, GET included, takes the OpenReadAsync
                        // branch.
                        if (Settings.RestMethod == HttpMethod.POST) webClient.UploadStringAsync(uri, "POST", string.Empty);
                        else webClient.OpenReadAsync(uri);

                        //Thread Locking
                        ManualResetEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        // Covers an invalid URI from the formatted template as well as a
                        // synchronous failure to start the call; WaitOne is skipped either way.
                        response.IsError = true;
                        response.Message = ex.Message;
                    }
                    finally
                    {
                        e.Result = response;
                    }
                    break;
            }
        }
        /// <summary>
        /// Checks only the settings for the chosen request type, shows the first problem in red and
        /// returns. It does not check the phone list or the message; btnSend_Click does that before
        /// calling here. Working is made visible before the worker starts, and
        /// _bg_RunWorkerCompleted collapses it again.
        /// </summary>
        public void SendRequest()
        {
            // A send that is already running causes this one to be refused with the Busy text, not
            // queued.
            if (_bg.IsBusy)
            {
                DisplayMessage(Settings.Busy);
                return;
            }

            switch (Settings.WebRequestType)
            {
                case WebRequestType.Service:

                    //Exeptions
                    if (string.IsNullOrEmpty(Settings.ServiceMethod) || string.IsNullOrEmpty(Settings.ServiceUrl))
                    {
                        DisplayMessage("Cannot send SMS, 'ServiceUrl' and 'ServiceMethod' cannot be empty.");
                        return;
                    }

                    if (string.IsNullOrEmpty(Settings.ServiceMessageParamName) || string.IsNullOrEmpty(Settings.ServicePhonesParamName))
                    {
                        DisplayMessage("Cannot send SMS, 'ServicePhonesParamName' and 'ServiceMessageParamName' cannot be empty.");
                        return;
                    }

                    // Equal names would put both values under one parameter.
                    if (Settings.ServiceMessageParamName == Settings.ServicePhonesParamName)
                    {
                        DisplayMessage("Cannot send SMS, 'ServicePhonesParamName' and 'ServiceMessageParamName' cannot be equal.");
                        return;
                    }

                    Working = Visibility.Visible;
                    _bg.RunWorkerAsync(Settings.WebRequestType);
                    break;

                case WebRequestType.Rest:
                    //Exeptions
                    if (string.IsNullOrEmpty(Settings.RestUrl) || !Settings.RestUrl.Contains("{0}") || !Settings.RestUrl.Contains("{1}") || Settings.RestMethod == HttpMethod.Undefined)
                    {
                        // Both placeholders are required so the formatted URL carries both the
                        // numbers and the text.
                        DisplayMessage("Cannot send SMS, 'RestUrl' cannot be empty and most contains {0} {1} parameter holders, and 'RestMethod' can be 'POST' or 'GET'");
                        return;
                    }

                    Working = Visibility.Visible;
                    _bg.RunWorkerAsync(Settings.WebRequestType);
                    break;
                // Reached by any WebRequestType value other than Service or Rest.
                default:
                    DisplayMessage("Cannot send SMS, 'WebRequestType' value can be 'Service' or 'Rest', pay attention to upper/lower case.");
                    return;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Sets SmsMessageStatus to "remaining/parts". The division is integer division, so
        /// Math.Ceiling receives a whole number and the part count is the quotient plus one. With
        /// MaxSmsChars 70, length 75 gives a quotient of 1, 2 parts and a remainder of 5, so rest
        /// is 65 and the status reads 65/2.
        /// </summary>
        public void GetSmsLengthTotalString()
        {
            int length = SmsMessage.Length;
            double messagesPerSmsMessage = Math.Ceiling((double)(length / Settings.MaxSmsChars)) + 1;
            double currentPosition = (length % Settings.MaxSmsChars);
            // A remainder of 0 means the text fills its last part exactly, so the position is
            // moved to the end of that part.
            if (currentPosition == 0) currentPosition = Settings.MaxSmsChars;
            double rest = Settings.MaxSmsChars - currentPosition;

            // Only an empty message reaches 1 part with rest 0 (remainder 0, position moved to
            // 70), and it is shown as 70/1, the full MaxSmsChars left.
            if (messagesPerSmsMessage == 1 && rest == 0)
                rest = Settings.MaxSmsChars;

            // The part count is one too many on exact multiples: 70 chars gives rest 0 over 2
            // parts, shown as 0/1, and 140 chars as 0/2.
            if (messagesPerSmsMessage > 1 && rest == 0)
                messagesPerSmsMessage--;

            SmsMessageStatus = $@"{rest}/{messagesPerSmsMessage}";
        }


        /// <summary>
        /// Add a number to Phone Textbox
        /// </summary>
        /// <param name="number"></param>
        public void AddContact(string number)
        {
            //straigt numbers no spaces or no brackets
            number = Regex.Replace(number, @"[\D]", string.Empty).Trim();

            // Only a whole ';'-separated entry counts as present, not a part of a longer number.
            if (string.IsNullOrEmpty(PhoneNumbers))
                PhoneNumbers = number;
            else if (!PhoneNumbers.Split(';').Any(p => p.Trim() == number))
            {
                // Joins with ';' unless the list already ends with one, so "12;" becomes "12;34"
                // rather than "12;;34". Only the digit form is stored and compared: "+12 (34) 5-6"
                // becomes "123456".
                PhoneNumbers = PhoneNumbers.EndsWith(";") ? $@"{PhoneNumbers}{number}" : $@"{PhoneNumbers};{number}";
            }
            // Clears the status text after every add, including when the number was already
            // present.
            DisplayMessage(string.Empty);
        }


        /// <summary>
        /// Add found phone 
        /// </summary>
        /// <param name="e"></param>
        public void ContactSearchResultListHandler(SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is used; a pure deselection leaves AddedItems
            // empty and does nothing.
            if (e.AddedItems.Count <= 0) return;
            var sr = e.AddedItems[0] as SearchResult;
            if (sr == null) return;
            var cm = sr.Contact as ContactModel;

            // Takes the first private-line endpoint. Its DisplayName goes through AddContact,
            // which keeps only the digits.
            var model = cm.PresenceItems.Endpoints.FirstOrDefault(en => en.Type == Microsoft.Lync.Controls.Internal.Model.ContactEndpointType.PrivateLine);

            //Check if phone number exists or not
            if (model == null)
            {
                DisplayMessage(Settings.NoPhoneFoundMessage);
                return;
            }

            AddContact(model.DisplayName);
        }

        /// <summary>
        /// Remove number from PhonesTextbox
        /// </summary>
        /// <param name="number"></param>
        public void RemoveContact(string number)
        {

            // The Contains test is a substring check that only returns early when the text is
            // absent altogether; the Join below decides what is removed. The number is not reduced
            // to digits here, so it must match the stored entry exactly: removing "12" from
            // "12;34;12" leaves "34".
            if (string.IsNullOrEmpty(PhoneNumbers) || !PhoneNumbers.Contains(number)) return;
            // Removes only whole ';'-separated entries equal to the number, never part of a
            // longer one.
            PhoneNumbers = string.Join(";", PhoneNumbers.Split(';').Where(p => p.Trim() != number));
        }

        /// <summary>
        /// Message Loader Activator
        /// </summary>
        public Visibility Working
        {
            get { return _working; }
            set
            {
                // This setter and the ones below return early on an unchanged value, so bindings
                // are notified only on real changes.
                if (value == _working) return;
                _working = value;
                OnPropertyChanged("Working");
            }
        }

        /// <summary>
        /// Diaplay messge in message block
        /// for success: Green, errors: Red
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="isError"></param>
        public void DisplayMessage(string msg, bool isError = true)
        {
            MessageBlock = msg;
            // isError defaults to true, so calls that pass only text show red, including the calls
            // that clear the message.
            Color = isError ? Colors.Red.ToString() : Colors.Green.ToString();
        }

        /// <summary>
        /// Message Color.
        /// </summary>
        public string Color
        {
            get { return _color; }
            set
            {
                if (value == _color) return;
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        /// <summary>
        /// Message to display
        /// </summary>
        public string MessageBlock
        {
            get { return _messageBlock; }
            set
            {
                if (value == _messageBlock) return;
                _messageBlock = value;
                OnPropertyChanged("MessageBlock");
            }
        }

        /// <summary>
        /// SMS Lenght info.
        /// </summary>
        public string SmsMessageStatus
        {
            get { return _smsMessageStatus; }
            set
            {
                if (value == _smsMessageStatus) return;
                _smsMessageStatus = value;
                OnPropertyChanged("SmsMessageStatus");
            }
        }

        /// <summary>
        /// Multiple phone numbers split by ';'
        /// </summary>
        public string PhoneNumbers
        {
            get { return _phoneNumbers; }
            set
            {
                if (value == _phoneNumbers) return;
                _phoneNumbers = value;
                OnPropertyChanged("PhoneNumbers");
            }
        }

        /// <summary>
        /// Message to send.
        /// </summary>
        public string SmsMessage
        {
            get { return _smsMessage; }
            set
            {
                if (value == _smsMessage) return;
                _smsMessage = value;
                // The status is recalculated before SmsMessage's own change is announced, so
                // bindings see the status update first.
                GetSmsLengthTotalString();
                OnPropertyChanged("SmsMessage");
            }
        }

        #endregion


    }
}
