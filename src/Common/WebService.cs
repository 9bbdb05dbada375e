using System;
using System.Net;
using System.Collections.Generic;
#if SILVERLIGHT
using System.Windows.Browser;
#else
using System.Web;
#endif

namespace LANDANIX.Common
{
    public class WebService
    {
        #region Events
        public delegate void ServiceResponseEventHandler(bool success, string response);
        public event ServiceResponseEventHandler ServiceResponseEvent;
        #endregion

        #region Fields
        public string ResultString;
        #endregion

        #region Properties
        public string Url { get; set; }
        public string MethodName { get; set; }

        #endregion

        public Dictionary<string, string> Params = new Dictionary<string, string>();

        public WebService(string url, string methodName)
        {
            Url = url;
            MethodName = methodName;
        }

        public WebService()
        {
        }

        public void Invoke()
        {
            Invoke(true);
        }

        /// <summary>
        /// Builds a SOAP 1.1 envelope whose body element is the method name in the tempuri.org
        /// namespace, with one child element per Params entry.
        /// </summary>
        public void Invoke(bool encode)
        {
            string request =
                @"<?xml version=""1.0"" encoding=""utf-8""?>
            <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
               xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
               xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
              <soap:Body>
                <{0} xmlns=""http://tempuri.org/"">
                  {1}
                </{0}>
              </soap:Body>
            </soap:Envelope>";


            var webclient = new WebClient();
            try
            {
                webclient.UploadStringCompleted += (o, e) =>
                    {
                        var result = e.Error == null ? e.Result : e.Error.Message;
                        // Raised with no null check, so a handler must be attached before Invoke.
                        // ResultString is set only after the handler returns.
                        ServiceResponseEvent(e.Error == null, result);
                        ResultString = result;
                    };
                // SOAPAction must be the quoted namespace plus the method name, matching the body
                // element.
                webclient.Headers["SOAPAction"] = "\"http://tempuri.org/" + MethodName + "\"";
                webclient.Headers[HttpRequestHeader.ContentType] = @"text/xml";
                webclient.Headers[HttpRequestHeader.Accept] = @"application/x-www-form-urlencoded";


                var strParams = "";

                foreach (var param in Params)
                    if (encode)
                        strParams += string.Format("<{0}>{1}</{0}>", HttpUtility.UrlEncode(param.Key), HttpUtility.UrlEncode(param.Value));
                    else
                        strParams += string.Format("<{0}>{1}</{0}>", param.Key, param.Value);  

                request = string.Format(request, MethodName, strParams);

                webclient.UploadStringAsync(new Uri(Url), request);
            }
            catch (Exception ex)
            {
                // Synchronous failures, such as a malformed Url, go through the same event, so
                // callers waiting on it are still released.
                ServiceResponseEvent(false, ex.Message);
            }
        }
    }
}
