using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LsaInstaller.Services
{
    // While the installer runs, watch Downloads for archives and installers
    // that would satisfy a requirement that is still missing, and say what
    // they are. Nothing is started from here: a file is only announced, and
    // only once it has stopped being written.
    internal sealed class DownloadsWatcher : IDisposable
    {
        private readonly Action<object> _onFound;
        private FileSystemWatcher _watcher;
        private string _gtaPath;

        // Every file is looked at more than once (created, then renamed when
        // the browser finishes), and after we report one the user can go and
        // get it themselves while we are still inspecting files. Track what we
        // have already announced - a file goes back out of the set if we end
        // up not reporting it, so a real find afterwards is never lost.
        private readonly ConcurrentDictionary<string, bool> _reported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // 'Recent' is measured off the file, not off our own clock: a download
        // that landed while the installer was closed still counts.
        private static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

        private static readonly string[] Extensions = { ".zip", ".dll", ".exe" };

        public DownloadsWatcher(Action<object> onFound)
        {
            _onFound = onFound;
        }

        public void Start(string gtaPath)
        {
            // Any earlier watcher is disposed first, so calling Start twice never leaves two
            // watchers raising events for the same folder.
            Stop();
            // Report drops every file while this is null, so nothing is announced until a game
            // path is known.
            _gtaPath = gtaPath;

            string folder = Paths.Downloads;
            if (!Directory.Exists(folder)) return;

            // Sweep what is already there, then watch for new ones.
            Task.Run(() => ScanExisting(folder));

            _watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            _watcher.Created += (s, e) => Consider(e.FullPath);
            _watcher.Renamed += (s, e) => Consider(e.FullPath);
            _watcher.Changed += (s, e) => Consider(e.FullPath);
        }

        public void Stop()
        {
            _watcher?.Dispose();
            _watcher = null;
        }

        // Newest first, capped. A Downloads folder has hundreds of files in it
        // and most of them are not anything we could help with.
        private void ScanExisting(string folder)
        {
            try
            {
                // LastWriteTime is local time, as DateTime.Now is, so the two compare directly. A
                // file written eight days ago falls outside the window.
                DateTime cutoff = DateTime.Now - RecentWindow;
                // The extension is lower-cased before the comparison, so "SETUP.EXE" matches. Only
                // the 60 newest matching files are inspected.
                var recent = new DirectoryInfo(folder).EnumerateFiles()
                    .Where(f => Extensions.Contains(f.Extension.ToLowerInvariant())
                             && f.LastWriteTime >= cutoff)
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(60);

                // fresh: false tells the page the file was already there before watching began.
                foreach (FileInfo f in recent)
                    Report(f.FullName, fresh: false);
            }
            catch { /* unreadable folder - nothing to find */ }
        }

        private void Consider(string path)
        {
            // A path with no extension gives "" and is dropped here.
            if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return;
            // This is only a shortcut. Changed fires repeatedly while a download grows, so several
            // waits can run for one path, and Report's TryAdd decides which of them reports.
            if (_reported.ContainsKey(path)) return;

            // A large installer spends a while being written. Wait until the
            // size has stopped moving and the file opens, for up to a minute,
            // then look at it either way.
            Task.Run(async () =>
            {
                // -1 never equals a real length, so the first tick can never count as settled.
                long lastSize = -1;
                // 120 ticks of 500 ms is the one-minute cap.
                for (int attempt = 0; attempt < 120; attempt++)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    try
                    {
                        var f = new FileInfo(path);
                        // A file deleted or renamed away mid-wait ends quietly. A rename raises
                        // its own event for the new name.
                        if (!f.Exists) return;
                        // Settled means two reads 500 ms apart with the same non-zero length, and
                        // the file opens. An empty file never settles, so it waits the full
                        // minute.
                        if (f.Length > 0 && f.Length == lastSize && CanOpen(path)) break;
                        lastSize = f.Length;
                    }
                    catch { /* still being written - try again */ }
                }
                Report(path, fresh: true);
            });
        }

        // A file that will not open for reading is one a browser or an unzip is
        // still holding. Looking at it now would throw and tell us nothing.
        private static bool CanOpen(string path)
        {
            try
            {
                // Asking for FileShare.Read fails while another process still has the file open
                // for writing.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { return true; }
            }
            catch { return false; }
        }

        // Does this file match a requirement we still need, and is GTA here to
        // receive it? Either can be no.
        private void Report(string path, bool fresh)
        {
            // The path is claimed before inspection, so only one concurrent caller goes on. With
            // no game path, the path is not claimed at all.
            if (_gtaPath == null || !_reported.TryAdd(path, true)) return;

            try
            {
                Dictionary<Dependency, Version> found = DependencyInstaller.Inspect(path);
                if (found.Count == 0) { _reported.TryRemove(path, out _); return; }

                // Relevant means not installed yet, and either new enough or,
                // where the file tells no version, missing outright.
                List<KeyValuePair<Dependency, Version>> relevant = found.Where(pair =>
                {
                    Version installed;
                    Requirements.State state = Requirements.Check(_gtaPath, pair.Key, out installed);
                    // An installed requirement is rejected whatever version the file carries.
                    if (state == Requirements.State.Installed) return false;
                    // A versioned file counts when it meets MinVersion, whether the installed copy
                    // is missing or just old. An unversioned file counts only when the requirement
                    // is missing outright.
                    return pair.Value != null
                        ? pair.Value >= pair.Key.MinVersion
                        : state == Requirements.State.Missing;
                }).ToList();

                if (relevant.Count == 0) { _reported.TryRemove(path, out _); return; }

                // versions and label are keyed by dependency id, with "" for a file that carries
                // no version.
                _onFound(new
                {
                    path,
                    fresh,
                    fileName = Path.GetFileName(path),
                    ids = relevant.Select(p => p.Key.Id).ToArray(),
                    versions = relevant.ToDictionary(p => p.Key.Id, p => p.Value == null ? "" : VersionKey(p.Value)),
                    label = relevant.ToDictionary(p => p.Key.Id,
                        p => p.Value == null ? ""
                             : p.Key.Label + " " + (p.Key.DescribeShort ?? p.Key.Describe)(p.Value)),
                });
            }
            catch { _reported.TryRemove(path, out _); }
        }

        // Each part zero-padded, so the page can compare versions as strings
        // and ten still sorts after nine.
        private static string VersionKey(Version v)
        {
            return string.Join(".", new[] { v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision) }
                .Select(n => n.ToString("D6")));
        }

        public void Dispose() => Stop();
    }
}
