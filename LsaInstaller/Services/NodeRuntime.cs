using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace LsaInstaller.Services
{
    /// <summary>
    /// Node.js is what runs LSA's voice. Nothing gets shipped for it: the installer downloads the
    /// official Windows build into LSA's data folder and checks it against the pinned checksum, so the
    /// download can't silently change underneath us.
    ///
    /// Prefetch() starts that download early, so by the time it is needed the check is usually the
    /// whole job.
    /// </summary>
    internal static class NodeRuntime
    {
        /// <summary>
        /// Filled from the embedded node.json. ZipSha256 checks the downloaded archive, while
        /// ExeSha256 and ExeSize check node.exe itself.
        /// </summary>
        private sealed class Spec
        {
            public string Version;
            public string ZipSha256;
            public string ExeSha256;
            public long ExeSize;
        }

        // One HttpClient, reused for every download.
        private static readonly HttpClient Downloader = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly object Gate = new object();
        /// <summary>
        /// Lazy keeps LoadSpec out of the static constructor, so a missing node.json throws
        /// InstallerException on first use. Lazy caches that exception, and every later access
        /// rethrows it.
        /// </summary>
        private static readonly Lazy<Spec> Pinned = new Lazy<Spec>(LoadSpec);

        /// <summary>
        /// The one shared download task. It is only replaced under Gate, inside EnsureAsync.
        /// </summary>
        private static Task<string> _ensure;
        /// <summary>
        /// DownloadAsync reads this again at each report, so a listener swapped mid-download gets
        /// the next report.
        /// </summary>
        private static Action<long, long> _progress;

        static NodeRuntime()
        {
            // OR-ing in Tls12 keeps the protocols already enabled and adds TLS 1.2 for the HTTPS
            // downloads.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Downloader.DefaultRequestHeaders.UserAgent.ParseAdd("LSA-Installer/2.0");
        }

        public static string Version { get { return Pinned.Value.Version; } }

        private static string CacheDir
        {
            // Each pinned version gets its own folder, so changing node.json never reuses or
            // overwrites another version's node.exe.
            get { return Path.Combine(Paths.LsaData, "runtime", "node-" + Pinned.Value.Version); }
        }

        /// <summary>Not guaranteed — EnsureAsync is the safe way to fill this.</summary>
        public static string CachedExe
        {
            get { return Path.Combine(CacheDir, "node.exe"); }
        }

        /// <summary>
        /// Tried in order, and the second URL is reached only when the first attempt throws. Both
        /// must produce a zip matching the same ZipSha256.
        /// </summary>
        private static IEnumerable<string> Mirrors(string version)
        {
            var file = "node-" + version + "-win-x64.zip";
            yield return "https://nodejs.org/dist/" + version + "/" + file;
            yield return "https://npmmirror.com/mirrors/node/" + version + "/" + file;
        }

        // ----- download ----------------------------------------------------------------------------

        /// <summary>
        /// One download, shared. progress(bytes, total) is per download, but only one download ever
        /// runs because the same task is handed to every caller — so passing a new callback swaps the
        /// listener instead of kicking off a second copy.
        /// </summary>
        public static Task<string> EnsureAsync(Action<long, long> progress = null)
        {
            lock (Gate)
            {
                if (progress != null)
                    _progress = progress;

                // A task that completed but whose node.exe has since been deleted is stale.
                // Returning it would hand out a path that no longer exists.
                var finished = _ensure != null
                    && _ensure.Status == TaskStatus.RanToCompletion
                    && !File.Exists(CachedExe);
                // Faulted or canceled tasks are replaced so a retry starts a fresh download. A
                // running or successful task is shared, never duplicated.
                if (_ensure == null || _ensure.IsFaulted || _ensure.IsCanceled || finished)
                    _ensure = Task.Run(EnsureCoreAsync);

                return _ensure;
            }
        }

        /// <summary>Starts the download if it isn't already running.</summary>
        public static void Prefetch()
        {
            try
            {
                // Reading t.Exception observes the fault so an unawaited prefetch failure isn't
                // reported as unobserved. The next EnsureAsync sees IsFaulted and starts over.
                EnsureAsync().ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch { }
        }

        /// <summary>
        /// Offered the Node already inside the game — an update, or an LSA build that bundled it. Kept
        /// only if it is exactly the pinned build, which is what lets an existing install upgrade without
        /// first downloading what it already has.
        /// </summary>
        public static bool TryAdopt(string existingExe)
        {
            try
            {
                // Copies nothing when the cache already holds the pinned build or the offered file
                // isn't it, and then returns whether the cache is valid. A null path fails IsValid
                // and lands here too.
                if (IsValid(CachedExe) || !IsValid(existingExe)) return IsValid(CachedExe);

                Directory.CreateDirectory(CacheDir);
                // The copy goes to a temporary name first, so node.exe's own name only ever holds
                // a complete file.
                var temp = CachedExe + ".tmp";
                File.Copy(existingExe, temp, true);
                ReplaceFile(temp, CachedExe);
                return true;
            }
            catch { return false; }
        }

        private static async Task<string> EnsureCoreAsync()
        {
            var spec = Pinned.Value;
            if (IsValid(CachedExe)) return CachedExe;

            Directory.CreateDirectory(CacheDir);
            // One zip path is reused for every mirror. The finally deletes it after each attempt,
            // whether it succeeded or failed.
            var zipPath = Path.Combine(CacheDir, "download.zip");
            Exception last = null;

            foreach (var url in Mirrors(spec.Version))
            {
                try
                {
                    await DownloadAsync(url, zipPath, spec.ZipSha256).ConfigureAwait(false);
                    ExtractNode(zipPath, spec);
                    return CachedExe;
                }
                catch (Exception ex) { last = ex; }
                finally { TryDelete(zipPath); }
            }
            // Only the last mirror's error is reported. Its message is appended unless it is an
            // InstallerException, which was already worded for the user.
            throw new InstallerException("Couldn't download Node.js, which LSA's voice server runs on. "
                + "Check your internet connection and click Install again."
                + (last is InstallerException ? "" : " (" + last?.Message + ")"));
        }

        private static async Task DownloadAsync(string url, string target, string expectedSha256)
        {
            // A mirror that takes the connection and never answers is as dead as a silent body:
            // the same 30 seconds apply to the headers, and the timer stops once they are in.
            using (var headers = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (var response = await Downloader.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false))
            {
                headers.CancelAfter(Timeout.Infinite);
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, total is 0 and listeners receive (received, 0).
                var total = response.Content.Headers.ContentLength ?? 0;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                    65536, useAsync: true))
                using (var sha = SHA256.Create())
                {
                    var buffer = new byte[65536];
                    long received = 0, lastReport = 0;
                    while (true)
                    {
                        // A dropped connection leaves the stream open and yields nothing forever; a
                        // download that has gone silent isn't slow, it's dead.
                        var readTask = source.ReadAsync(buffer, 0, buffer.Length);
                        // The HttpClient has no overall timeout, so past the headers this per-read
                        // timer is the only limit. It restarts on every read, so a long but steady
                        // download never trips it.
                        var watchdog = Task.Delay(TimeSpan.FromSeconds(30));
                        // The stall IOException sends EnsureCoreAsync on to the next mirror.
                        if (await Task.WhenAny(readTask, watchdog).ConfigureAwait(false) != readTask)
                            throw new IOException("The download stalled.");

                        var read = await readTask.ConfigureAwait(false);
                        if (read <= 0) break;

                        // Hashing as bytes arrive avoids a second pass over the file, and the hash
                        // covers exactly the bytes written.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        await file.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        received += read;

                        // At most one report per 256 KiB, plus one when a known total is reached.
                        // A 30 MiB zip gives about 120 reports.
                        if (received - lastReport >= 256 * 1024 || received == total)
                        {
                            lastReport = received;
                            _progress?.Invoke(received, total);
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);

                    // A mismatched archive is rejected before extraction, and the next mirror is
                    // tried.
                    if (!HashEquals(sha.Hash, expectedSha256))
                        throw new InstallerException("The Node.js download didn't match its official checksum.");
                }
            }
        }

        private static void ExtractNode(string zipPath, Spec spec)
        {
            // The zip holds the folder too; only node.exe is needed.
            var entryName = "node-" + spec.Version + "-win-x64/node.exe";
            // Extraction overwrites any .tmp left over from an earlier attempt or from TryAdopt.
            var temp = CachedExe + ".tmp";

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = zip.GetEntry(entryName)
                    ?? throw new InstallerException("The Node.js download is missing node.exe.");
                entry.ExtractToFile(temp, true);
            }

            // The extracted file is checked against exeSize and exeSha256, independently of the
            // zip checksum.
            if (!IsValid(temp))
            {
                TryDelete(temp);
                throw new InstallerException("node.exe didn't match the version LSA was built for.");
            }
            ReplaceFile(temp, CachedExe);
        }

        // ----- verification ------------------------------------------------------------------------

        private static bool IsValid(string exe)
        {
            try
            {
                var spec = Pinned.Value;
                var info = new FileInfo(exe);
                // The size check comes first, so a file of the wrong length is rejected without
                // hashing it.
                if (!info.Exists || info.Length != spec.ExeSize) return false;

                using (var file = File.OpenRead(exe))
                using (var sha = SHA256.Create())
                    return HashEquals(sha.ComputeHash(file), spec.ExeSha256);
            }
            catch { return false; }
        }

        private static bool HashEquals(byte[] hash, string expectedHex)
        {
            // BitConverter gives "AB-01", which becomes "AB01" once the dashes are removed. The
            // comparison ignores case, so node.json may use either case.
            return string.Equals(BitConverter.ToString(hash).Replace("-", ""), expectedHex,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void ReplaceFile(string temp, string target)
        {
            // File.Move won't overwrite on .NET Framework, so the target is deleted first.
            TryDelete(target);
            File.Move(temp, target);
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private static Spec LoadSpec()
        {
            using (var stream = Program.OpenResource("node.json"))
            {
                if (stream == null)
                    throw new InstallerException("This installer was built without Node.js details. Download it again.");

                using (var reader = new StreamReader(stream))
                {
                    // A missing key throws KeyNotFoundException, not InstallerException.
                    var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    return new Spec
                    {
                        Version = values["version"].ToString(),
                        ZipSha256 = values["zipSha256"].ToString(),
                        ExeSha256 = values["exeSha256"].ToString(),
                        ExeSize = Convert.ToInt64(values["exeSize"]),
                    };
                }
            }
        }
    }
}
