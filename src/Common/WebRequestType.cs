namespace LANDANIX.Common
{
    /// <summary>
    /// How an SMS is sent. Undefined is the default, left by a missing or unparsable setting.
    /// </summary>
    public enum WebRequestType
    {
        Undefined,
        Service,
        Rest
    }
}
