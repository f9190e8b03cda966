using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using LsaInstaller.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LsaInstaller
{
    /// <summary>
    /// The one window: a WebView2 page, and the bridge that hands the page's commands to the
    /// services. The page posts {id, cmd, args}; each answer is {id, ok, result} or {id, ok, error}.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly WebView2 _webView = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// MaxJsonLength is raised from the default limit so that large messages and results do not
        /// throw.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly DownloadsWatcher _downloads;
        private readonly GamepadCapture _pad;
        private readonly GenesisConnect _genesisConnect = new GenesisConnect();

        public MainForm()
        {
            Text = "Los Santos Alive Pro Installer";
            // The Link build uses a smaller window.
            ClientSize = Branding.IsLink ? new Size(560, 640) : new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_webView);
            // These callbacks fire on the watchers' own threads. Push goes through Post, which
            // moves the work to the UI thread.
            _downloads = new DownloadsWatcher(found => Push("downloadFound", found));
            _pad = new GamepadCapture(combo => Push("padPressed", combo));
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // CoreWebView2 is null until this completes, so hooking messages and navigating must
            // come after it.
            await _webView.EnsureCoreWebView2Async();
            // WebMessageAsJson is the posted value as JSON text. A non-object message fails to
            // deserialize and is answered with a null id.
            _webView.CoreWebView2.WebMessageReceived += (s, message) => OnMessage(message.WebMessageAsJson);
            using (var page = Program.OpenResource("index.html"))
            using (var reader = new StreamReader(page))
                _webView.CoreWebView2.NavigateToString(reader.ReadToEnd());
            // The Link build skips prefetching the Node runtime.
            if (!Branding.IsLink) NodeRuntime.Prefetch();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the watchers so they push no more events once the window is gone.
            _downloads.Stop();
            _pad.Stop();
            base.OnFormClosed(e);
        }

        private async void OnMessage(string json)
        {
            // Declared outside the try so the error answer can carry it. It stays null if parsing
            // fails.
            object id = null;
            try
            {
                var message = _json.Deserialize<Dictionary<string, object>>(json);
                id = Http.At(message, "id");
                var args = Http.At(message, "args") as Dictionary<string, object> ?? new Dictionary<string, object>();
                // A Task<object> result is awaited before answering. Any other value is sent as
                // the answer as it stands.
                object result = Dispatch(Http.At(message, "cmd") as string ?? "", args);
                if (result is Task<object> task) result = await task;
                Post(new { id, ok = true, result });
            }
            catch (Exception ex)
            {
                // Exceptions thrown by Dispatch and by an awaited task both land here as ok =
                // false.
                Post(new { id, ok = false, error = UserFacingError.From(ex) });
            }
        }

        private object Dispatch(string cmd, Dictionary<string, object> args)
        {
            // A missing or null argument becomes "".
            string arg(string name) => Http.At(args, name)?.ToString() ?? "";
            switch (cmd)
            {
                case "init":
                    // The value is base64 of UTF-8 text. Absent gives a null resume, and bad
                    // base64 throws, which is answered as an error.
                    string resume = Program.GetArg("--resume");
                    return new
                    {
                        link = Branding.IsLink,
                        elevated = Elevation.IsElevated,
                        resume = resume == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(resume)),
                    };
                // Task.Run keeps the detection work off the UI thread.
                case "detectGta": return Task.Run(() => GtaDetection.DetectAll());
                case "validateGta": return GtaDetection.Validate(arg("path"), "Manual");
                case "browseGta": return Dialogs.BrowseForGta(this);
                case "gtaRunning": return GtaDetection.IsRunning(arg("gtaPath"));
                case "canWrite": return Elevation.CanWrite(arg("gtaPath"));
                case "relaunchElevated": return Elevation.RelaunchElevated(this, arg("state"));
                // Falls back to the default key when none can be read.
                case "talkKey": return LsaConfig.ReadNpciTalkKey(arg("gtaPath")) ?? LsaConfig.DefaultTalkKey;
                case "saveQuickSetup":
                    return LsaConfig.SaveQuickSetup(arg("gtaPath"), arg("talkKey"), arg("language"), arg("talkPadButton"));
                case "padCapture": return _pad.Start();
                case "padCaptureStop": _pad.Stop(); return true;
                case "validateGemini": return Gemini.ValidateAsync(arg("key"));
                case "validateGenesis":
                    // The Link build reads the gateway URL from the config at
                    // ProviderLink.GtaPath, not from the page's path.
                    return Genesis.ValidateAsync(arg("key"), LsaConfig.Get(LsaConfig.Read(Branding.IsLink ? ProviderLink.GtaPath : arg("gtaPath")), "GenesisGatewayUrl"));
                case "genesisConnectAvailable": return _genesisConnect.IsAvailableAsync();
                case "genesisConnect": return _genesisConnect.RunAsync();
                case "genesisConnectCancel": _genesisConnect.Cancel(); return true;
                case "proStatus": return ProActivation.Status(arg("gtaPath"));
                case "proRefresh": return ProActivation.RefreshAsync(arg("gtaPath"));
                case "proAvailable": return ProActivation.IsAvailableAsync();
                case "proConnect": return ProActivation.ConnectAsync();
                case "proCancel": ProActivation.Cancel(); return true;
                case "proRedeem": return ProActivation.RedeemAsync(arg("code"));
                case "requirements": return Task.Run(() => Requirements.Checklist(arg("gtaPath"), arg("mode")));
                case "chooseFiles": return Dialogs.ChooseDependencyFiles(this);
                case "installDependencies":
                    // A missing list becomes empty. Elements become strings, and null elements
                    // stay null.
                    var paths = (Http.At(args, "paths") as IEnumerable ?? new object[0]).Cast<object>().Select(p => p?.ToString()).ToList();
                    return Task.Run(() => DependencyInstaller.InstallPaths(arg("gtaPath"), paths, arg("mode") == "lspdfr"));
                case "watchDownloads": _downloads.Start(arg("gtaPath")); return true;
                case "install":
                    var request = new InstallRequest(args);
                    // The progress callback runs on a worker thread, and Push hands it to the UI
                    // thread.
                    return Task.Run(() => Installation.RunAsync(request,
                        (received, total) => Push("nodeProgress", new { received, total })));
                case "checkup": return Task.Run(() => Checkup.Run(arg("gtaPath"), arg("mode")));
                case "launch": return Launcher.StartRagePluginHook(arg("gtaPath"));
                case "openFolder": return Launcher.OpenFolder(arg("path"));
                case "openLink": Links.Open(arg("name")); return true;
                case "close": Close(); return true;
                case "linkInfo": return ProviderLink.Info();
                case "linkSave": return ProviderLink.Save(arg("provider"), arg("key"));
            }
            // Unknown commands are answered with ok = false rather than being ignored.
            throw new InstallerException("Unknown command: " + cmd);
        }

        // Events the page didn't ask for, pushed from any thread.
        private void Push(string name, object data) => Post(new { @event = name, data });

        private void Post(object message)
        {
            // Late answers and events arriving after the window is disposed are dropped.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke throws when the window handle is not available, and that message is
                // then dropped.
                try { BeginInvoke((Action)(() => Post(message))); } catch (InvalidOperationException) { }
                return;
            }
            // Messages posted before CoreWebView2 exists are dropped.
            _webView.CoreWebView2?.PostWebMessageAsJson(_json.Serialize(message));
        }
    }
}
