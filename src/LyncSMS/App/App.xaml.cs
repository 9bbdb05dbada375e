/*
 * Hooks a handler that shows unhandled exceptions from the UI dispatcher in an error box, then
 * copies the contact list and the HTML file path from the command-line arguments into the shared
 * Params store. MainWindow reads those Params values when it builds its view model and prefills
 * phone numbers, so they must be set here before the window is created.
 */
using System;
using System.Windows;
using LANDANIX.Common;

namespace LANDANIX.LyncSMS.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            String errorMessage = e.Exception.Message;
            if (e.Exception.InnerException != null)
            {
                // Only the first inner exception's message is appended, on a new line after the
                // outer message.
                errorMessage += string.Format(@"{0}Inner Exception: {1}", Environment.NewLine, e.Exception.InnerException.Message);
            }
            MessageBox.Show(errorMessage, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
           
            try
            {
                const string contactsArg = @"/contactId:Contacts=";
                const string htmlFilepathArg = @"/htmlPath:";
                if (e.Args.Length == 0) return;

                // Each argument is tested against both prefixes. An argument repeated on the
                // command line overwrites the earlier value, and arguments matching neither prefix
                // are ignored.
                foreach (string arg in e.Args)
                {
                    if (arg.StartsWith(contactsArg))
                    {
                        // The prefix is known to start at index 0 here, so cutOff is simply the
                        // prefix length, 20 for "/contactId:Contacts=".
                        int cutOff = arg.IndexOf(contactsArg, StringComparison.Ordinal) + contactsArg.Length;
                        Params.Contacts = arg.Substring(cutOff);
                    }

                    if (arg.StartsWith(htmlFilepathArg))
                    {
                        int cutOff = arg.IndexOf(htmlFilepathArg, StringComparison.Ordinal) + htmlFilepathArg.Length;
                        Params.HtmlFile = arg.Substring(cutOff);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Reading Startup Arguments Error - " + ex.Message);
            }
        }
    }
}
