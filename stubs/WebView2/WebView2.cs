// Stand-in for Microsoft Edge WebView2, which cannot run under Mono (its loader is a Windows DLL).
// It renders nothing. It relays the page's side of the bridge instead: each line on standard input
// is one message as the page would post it, raised as WebMessageReceived on the UI thread, and each
// PostWebMessageAsJson is printed as one line on standard output. Only the members the installer
// calls are here, with the real package's signatures.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) => "stand-in";
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        static readonly object Output = new object();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal void Raise(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

        public void NavigateToString(string htmlContent) { }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Output)
            {
                Console.Out.WriteLine(webMessageAsJson);
                Console.Out.Flush();
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            var core = new CoreWebView2();
            CoreWebView2 = core;
            // Standard input stands in for the page: one posted message a line, handed to the UI thread.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    string message = line;
                    try { BeginInvoke((Action)(() => core.Raise(message))); }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true, Name = "WebView2 stand-in page" };
            reader.Start();
            return Task.CompletedTask;
        }
    }
}
