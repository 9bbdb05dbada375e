// Stand-in for the Lync 2013 SDK: the contacts that the Lync client would know, read from
// contacts.txt beside this assembly, one endpoint a line: sip uri;display name;endpoint type;number
// (other lines, such as the comment at its top, are passed over).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Lync
{
    internal static class ContactBook
    {
        private static string[][] _endpoints;

        /// <summary>
        /// Every endpoint line, split into its four fields.
        /// </summary>
        public static IEnumerable<string[]> Endpoints
        {
            get
            {
                if (_endpoints == null)
                {
                    var path = Path.Combine(Path.GetDirectoryName(typeof(ContactBook).Assembly.Location), "contacts.txt");
                    _endpoints = File.ReadAllLines(path).Select(line => line.Split(';')).Where(fields => fields.Length == 4).ToArray();
                }
                return _endpoints;
            }
        }

        public static T EndpointType<T>(string[] endpoint)
        {
            return (T)Enum.Parse(typeof(T), endpoint[2]);
        }
    }
}
