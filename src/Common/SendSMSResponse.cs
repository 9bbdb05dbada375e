namespace LANDANIX.Common
{
    /// <summary>
    /// The outcome of one send, handed from the background worker to the form.
    /// </summary>
    public class SendSMSResponse
    {
        public bool IsError { get; set; }
        public string Message { get; set; }
    }
}
