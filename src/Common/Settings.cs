/*
 * Holds the SMS form's user-facing texts and the settings that decide how a send request goes out,
 * as a web service call or a REST request. The constructor fills only the texts and the character
 * limit, so the request settings stay null or Undefined until something assigns them.
 */
namespace LANDANIX.Common
{
    /// <summary>
    /// Texts and request settings of the SMS form. The view models override them from the
    /// page's initParams; the texts keep these defaults when no page is given.
    /// </summary>
    public class Settings
    {
        #region Properties
        public string ClearButtonText { get; set; }
        public string InvalidPhoneNumber { get; set; }
        public string NoMessageEnteredMessage { get; set; }
        public string NoPhoneFoundMessage { get; set; }
        public string NoPhonesEnteredMessage { get; set; }
        public string SendButtonText { get; set; }
        public string Loading { get; set; }
        public string SuccessMessage { get; set; }
        public string Busy { get; set; }

        /// <summary>
        /// The constructor leaves this at Undefined, the enum's zero value, as it does RestMethod;
        /// the url, method and parameter-name strings stay null.
        /// </summary>
        public WebRequestType WebRequestType { get; set; }
        public string ServiceUrl { get; set; }
        public string ServiceMethod { get; set; }
        public string ServiceMessageParamName { get; set; }
        public string ServicePhonesParamName { get; set; }
        public string RestUrl { get; set; }
        public HttpMethod RestMethod { get; set; }

        public int MaxSmsChars { get; set; }
        /// <summary>
        /// False unless assigned, since the constructor does not set it.
        /// </summary>
        public bool RTL { get; set; }
        #endregion

        public Settings()
        {
            ClearButtonText = "Clear";
            InvalidPhoneNumber = "Invalid phone number.";
            NoMessageEnteredMessage = "Please enter a message.";
            NoPhoneFoundMessage = "No phone number found.";
            NoPhonesEnteredMessage = "Please enter phone numbers.";
            SendButtonText = "Send";
            Loading = "Sending...";
            SuccessMessage = "The SMS was sent.";
            Busy = "An SMS is being sent, please wait.";
            // The only non-text default the constructor sets.
            MaxSmsChars = 70;
        }
    }
}
