/*
 * Silverlight application entry point. It builds the main page from the host page's init
 * parameters. When no debugger is attached, it turns unhandled exceptions into a JavaScript error
 * thrown in the hosting browser page rather than letting them end the plug-in.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Browser;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Threading;

namespace LANDANIX.LyncSMS.ContextAddin
{
    public partial class App : Application
    {
        public App()
        {
            Startup += Application_Startup;
            Exit += Application_Exit;
            UnhandledException += Application_UnhandledException;
            WebRequest.RegisterPrefix("http://", WebRequestCreator.ClientHttp);
            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RootVisual = new MainPage(e.InitParams);
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                // Marking the exception handled keeps the application running. The report is
                // queued on the dispatcher so that the HtmlPage access runs on the UI thread.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal \n, so the text
                // fits inside the double-quoted JavaScript string literal built below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
