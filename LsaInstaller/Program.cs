/*
 * Bootstraps a single-exe WinForms app: Main hooks assembly resolution to DLLs embedded under
 * lib/, keeps one instance running through a named mutex, makes sure the WebView2 runtime and its
 * native loader are usable, then runs MainForm. OpenResource is the shared embedded-file lookup
 * for both the resolver and the loader extraction, and it builds and caches the resource-name map
 * on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace LsaInstaller
{
    static class Program
    {
        /// <summary>
        /// Every embedded resource name, keyed by the same name with '\' turned into '/'.
        /// </summary>
        static Dictionary<string, string> _resourceNames;

        [STAThread]
        static int Main(string[] args)
        {
            // Set first so HasArg and GetArg see the real arguments; a null array becomes an empty
            // one, so Args is never null.
            Args = args ?? Array.Empty<string>();
            // Registered before any embedded library's types are needed, such as WebView2 in
            // EnsureInstalled; without it those loads would find nothing.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;

            string singleInstanceName = Branding.IsLink
                ? "LosSantosAlive.Link.SingleInstance" : "LosSantosAlive.Installer.SingleInstance";
            // The using holds the mutex until Main returns, so any later launch sees first as
            // false.
            using (var single = new Mutex(true, singleInstanceName, out bool first))
            {
                // A relaunch from Elevation.RelaunchElevated passes --elevated and can start while
                // the old window still holds the mutex, so it is let through instead of focusing
                // that window.
                if (!first && !HasArg("--elevated"))
                {
                    NativeMethods.FocusExistingWindow("Los Santos Alive Pro Installer");
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (!WebViewRuntime.EnsureInstalled()) return 1;
                Application.Run(new MainForm());
                return Branding.IsLink ? LsaInstaller.Services.ProviderLink.ExitCode : 0;
            }
        }

        public static string[] Args { get; private set; } = Array.Empty<string>();

        public static bool HasArg(string name)
            => Args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

        public static string GetArg(string name)
        {
            // A value must follow the name, so the loop stops one short of the end: ["--resume",
            // "abc"] gives "abc", while a trailing "--resume" with nothing after it, or an absent
            // name, gives null.
            for (int i = 0; i < Args.Length - 1; i++)
                if (string.Equals(Args[i], name, StringComparison.OrdinalIgnoreCase)) return Args[i + 1];
            return null;
        }

        /// <summary>
        /// Opens an embedded file by logical path, matched case-insensitively against the resource
        /// names with '\' treated as '/'. Returns null when there's no such resource.
        /// </summary>
        public static Stream OpenResource(string logicalName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // If two resource names differ only by case or separator, the one listed later wins.
            if (_resourceNames == null)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in assembly.GetManifestResourceNames())
                    map[name.Replace('\\', '/')] = name;
                _resourceNames = map;
            }
            // The caller's name is normalized the same way, so lib\X.dll and LIB/x.dll find the
            // same resource.
            return _resourceNames.TryGetValue(logicalName.Replace('\\', '/'), out var resourceName)
                ? assembly.GetManifestResourceStream(resourceName)
                : null;
        }

        /// <summary>
        /// WebView2's native loader DLL can't come from the single-exe assembly resolver, so it's
        /// extracted once per content hash to a real folder WebView2 can point at. The managed WebView2
        /// assemblies still resolve through the embedded-assembly handler below.
        /// </summary>
        public static string ExtractWebViewLoader()
        {
            using (var stream = OpenResource("lib/WebView2Loader.dll"))
            {
                if (stream == null) return null;

                byte[] bytes = ReadAll(stream);
                string hash;
                // The first 16 hex characters of the SHA-256 name the folder, so a changed loader
                // gets a new folder and an unchanged one is reused across runs.
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 16);

                string folder = Path.Combine(Paths.InstallerCache, "webview2-" + hash);
                string file = Path.Combine(folder, "WebView2Loader.dll");
                // The file is rewritten only when it is missing or its size differs from the
                // embedded bytes; the contents of an equal-size file aren't compared.
                if (!File.Exists(file) || new FileInfo(file).Length != bytes.Length)
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(file, bytes);
                }
                return folder;
            }
        }

        static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name;
            using (var stream = OpenResource("lib/" + name + ".dll"))
                return stream == null ? null : Assembly.Load(ReadAll(stream));
        }

        public static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    /// <summary>
    /// Everything needed to show a WebView2 window without the runtime being installed already:
    /// Microsoft's Evergreen runtime is normally present here, but if it isn't, we offer to fetch
    /// Microsoft's small bootstrapper rather than failing with nothing but a blank window.
    /// </summary>
    static class WebViewRuntime
    {
        const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// NoInlining keeps this method's WebView2 references out of Main's compiled body, so they
        /// resolve only after the handler is registered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool EnsureInstalled()
        {
            string loaderFolder = Program.ExtractWebViewLoader();
            if (loaderFolder != null)
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);

            if (IsAvailable()) return true;

            var answer = MessageBox.Show(
                "The installer needs Microsoft Edge WebView2, a small Windows component that's missing on this PC.\n\nInstall it now? (about 2 MB, takes a minute)",
                "Los Santos Alive Pro Installer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (answer != DialogResult.OK) return false;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                string bootstrapper = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
                using (var web = new System.Net.WebClient())
                    web.DownloadFile(BootstrapperUrl, bootstrapper);

                var psi = new ProcessStartInfo(bootstrapper, "/silent /install") { UseShellExecute = true };
                // Process.Start can return null under shell execution; in that case there is
                // nothing to wait for.
                using (var process = Process.Start(psi))
                    process?.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "WebView2 couldn't be installed automatically:\n" + ex.Message +
                    "\n\nInstall it from https://developer.microsoft.com/microsoft-edge/webview2/ and run the installer again.",
                    "Los Santos Alive Pro Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Checked again after the bootstrapper exits, so an install that didn't take still
            // returns false and Main exits with 1.
            return IsAvailable();
        }

        static bool IsAvailable()
        {
            // An empty version string or any exception counts as not installed.
            try { return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()); }
            catch { return false; }
        }
    }
}
