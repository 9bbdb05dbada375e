/*
 * Exercises WebService end to end: InvokeAgainstListener starts a one-request HttpListener on a
 * free loopback port, builds a SendSms service with two parameters and hands the captured request
 * to a callback. Invoke subscribes to ServiceResponseEvent, calls Invoke and waits for the event,
 * returning its success flag and text. The asserts then check both the event result and what
 * arrived on the wire.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LANDANIX.Common;
using Xunit;

namespace LANDANIX.Common.Tests
{
    public class WebServiceTests
    {
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        [Fact]
        public void Invoke_PostsSoapEnvelopeAndRaisesTheResponse()
        {
            string body = null, soapAction = null;
            var outcome = InvokeAgainstListener(200, "queued", request =>
            {
                soapAction = request.Headers["SOAPAction"];
                using (var reader = new StreamReader(request.InputStream))
                    body = reader.ReadToEnd();
            });

            Assert.True(outcome.Item1);
            Assert.Equal("queued", outcome.Item2);
            // The SOAPAction header is the tempuri namespace followed by the method name, wrapped
            // in double quotes.
            Assert.Equal("\"http://tempuri.org/SendSms\"", soapAction);
            var method = XDocument.Parse(body).Descendants(Tempuri + "SendSms").Single();
            // Elements must appear in the order the parameters were added to Params.
            Assert.Equal(new[] { "Phones", "Message" }, method.Elements().Select(e => e.Name.LocalName));
            // Values are URL-encoded before they go into the envelope, with lowercase hex: ';'
            // becomes %3b, and in Message a space becomes '+', '<' becomes %3c and '&' becomes
            // %26.
            Assert.Equal("0541234567%3b0547654321", method.Element(Tempuri + "Phones").Value);
            Assert.Equal("hello+%3cworld%3e+%26+co", method.Element(Tempuri + "Message").Value);
        }

        [Fact]
        public void Invoke_ServerErrorRaisesFailureWithItsMessage()
        {
            var outcome = InvokeAgainstListener(500, "broken", request => { });

            Assert.False(outcome.Item1);
            // A 500 answer yields a failure whose text names the status code.
            Assert.Contains("500", outcome.Item2);
        }

        [Fact]
        public void Invoke_MalformedUrlRaisesFailureWithItsMessage()
        {
            // Invoke must report a malformed url through the event rather than throw, or the
            // helper's wait and asserts never run.
            var outcome = Invoke(new WebService("not a url", "SendSms"));

            Assert.False(outcome.Item1);
            Assert.False(string.IsNullOrEmpty(outcome.Item2));
        }

        /// <summary>
        /// Invokes SendSms against a listener on 127.0.0.1 that hands the request to inspect and
        /// answers with the given status and text.
        /// </summary>
        private static System.Tuple<bool, string> InvokeAgainstListener(int status, string answer, System.Action<HttpListenerRequest> inspect)
        {
            // Binding port 0 makes the system choose a port, which is then released for the
            // listener.
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // GetContext blocks until exactly one request arrives; later requests are not
                // served.
                var server = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    inspect(context.Request);
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                var service = new WebService("http://127.0.0.1:" + port + "/sms.asmx", "SendSms");
                service.Params.Add("Phones", "0541234567;0547654321");
                service.Params.Add("Message", "hello <world> & co");
                var outcome = Invoke(service);
                // Waiting lets the inspect callback finish, so body and soapAction are set before
                // the caller asserts on them.
                server.Wait(10000);
                return outcome;
            }
            finally
            {
                // Closing in finally frees the port even when an assertion throws.
                listener.Close();
            }
        }

        private static System.Tuple<bool, string> Invoke(WebService service)
        {
            System.Tuple<bool, string> outcome = null;
            var raised = new ManualResetEventSlim();
            service.ServiceResponseEvent += (success, response) =>
            {
                outcome = System.Tuple.Create(success, response);
                raised.Set();
            };
            service.Invoke();
            // The event may come on another thread, so the test blocks on the reset event for up
            // to ten seconds.
            Assert.True(raised.Wait(10000), "ServiceResponseEvent was not raised");
            return outcome;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
