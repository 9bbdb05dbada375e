namespace LANDANIX.Common
{
    /// <summary>
    /// The desktop app's start arguments: the contacts of /contactId:Contacts= and the settings
    /// page of /htmlPath:.
    /// </summary>
    public static class Params
    {
        public static string Contacts { get; set; }
        public static string HtmlFile { get; set; }
    }
}
