// Stand-in for the Lync 2013 SDK's Microsoft.Lync.Controls: a contact search over contacts.txt.
// The real SDK's Microsoft.Lync.Controls.dll replaces it on Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Lync.Controls.Internal.Model;
using Microsoft.Lync.Controls.Internal.Model.OcomModel;

namespace Microsoft.Lync.Controls
{
    /// <summary>
    /// A text box that lists, as Results, the contacts whose name or uri holds its text.
    /// </summary>
    public class ContactSearchInputBox : TextBox
    {
        public static readonly DependencyProperty ResultsProperty =
            DependencyProperty.Register("Results", typeof(IList<SearchResult>), typeof(ContactSearchInputBox));

        public static readonly DependencyProperty SearchStateProperty =
            DependencyProperty.Register("SearchState", typeof(string), typeof(ContactSearchInputBox));

        public IList<SearchResult> Results
        {
            get { return (IList<SearchResult>)GetValue(ResultsProperty); }
            private set { SetValue(ResultsProperty, value); }
        }

        /// <summary>
        /// Idle with no text, else Results or NoResults.
        /// </summary>
        public string SearchState
        {
            get { return (string)GetValue(SearchStateProperty); }
            private set { SetValue(SearchStateProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            var text = Text.Trim();
            // Matches come only from contacts.txt, by a case-insensitive substring of the uri or
            // display name, computed synchronously on each text change; the real Lync control
            // searches through the signed-in Lync client instead.
            Results = text.Length == 0
                ? new List<SearchResult>()
                : ContactBook.Endpoints
                    .Where(endpoint => endpoint[0].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       endpoint[1].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    .GroupBy(endpoint => endpoint[0])
                    .Select(contact => new SearchResult(contact.First()[1], new ContactModel(contact)))
                    .ToList();
            SearchState = text.Length == 0 ? "Idle" : Results.Count == 0 ? "NoResults" : "Results";
        }
    }

    public class ContactSearchResultList : ListBox
    {
        public static readonly DependencyProperty ResultsStateProperty =
            DependencyProperty.Register("ResultsState", typeof(string), typeof(ContactSearchResultList));

        public string ResultsState
        {
            get { return (string)GetValue(ResultsStateProperty); }
            set { SetValue(ResultsStateProperty, value); }
        }
    }

    public class SearchResult
    {
        private readonly string _name;

        public SearchResult(string name, ContactModel contact)
        {
            _name = name;
            Contact = contact;
        }

        public ContactModel Contact { get; private set; }

        public override string ToString()
        {
            return _name;
        }
    }
}

namespace Microsoft.Lync.Controls.Internal.Model
{
    public enum ContactEndpointType
    {
        PhoneNumber,
        PrivateLine
    }
}

namespace Microsoft.Lync.Controls.Internal.Model.OcomModel
{
    public class ContactModel
    {
        public ContactModel(IEnumerable<string[]> endpoints)
        {
            PresenceItems = new PresenceItems
            {
                Endpoints = endpoints.Select(endpoint => new EndpointModel
                {
                    Type = ContactBook.EndpointType<ContactEndpointType>(endpoint),
                    DisplayName = endpoint[3]
                }).ToList()
            };
        }

        public PresenceItems PresenceItems { get; private set; }
    }

    public class PresenceItems
    {
        public List<EndpointModel> Endpoints { get; set; }
    }

    public class EndpointModel
    {
        public ContactEndpointType Type { get; set; }
        public string DisplayName { get; set; }
    }
}
