namespace LANDANIX.Common
{
    /// <summary>
    /// The RestMethod setting. Undefined is the default, left by a missing or unparsable setting.
    /// </summary>
    public enum HttpMethod
    {
        Undefined,
        GET,
        POST
    }
}
