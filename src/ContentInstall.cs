/*
 * Fetches a car or track archive and unpacks it into the game's content folder, either from a
 * server link (Install) or from an archive the player already has (InstallFromFile). Install
 * streams the link into a ".part" file beside the destination, resuming it with an HTTP Range
 * request, and then reads every entry from that file. Both paths check entry names with Safe and
 * pass a list of entries, each with its name relative to the item folder, to Unpack. Unpack checks
 * free space, extracts into a staging folder and only then swaps it in for any existing folder.
 * Folders left by a run that stopped are removed by CleanStaging; the part file is kept so the
 * download can continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Pitlane
{
    /// <summary>
    /// Installs a car or track folder: from the server's zip (which holds the folder Id and nothing
    /// else) or from an archive the player downloaded from a mod page (the folder at any depth).
    /// </summary>
    public static class ContentInstall
    {
        /// <summary>
        /// Unpacked folders start with this prefix beside the destination; CleanStaging removes
        /// them. The partly downloaded zip (".pitlane-&lt;id&gt;.zip.part") stays, so a later Install
        /// continues it.
        /// </summary>
        const string Staging = ".pitlane-staging-";

        /// <summary>
        /// Accepts only absolute http or https links; a null url becomes "", which fails TryCreate,
        /// so it returns false instead of throwing.
        /// </summary>
        public static bool Usable(string url)
        {
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https");
        }

        /// <summary>
        /// Binary megabytes with one decimal, e.g. 1572864 bytes gives "1.5 MB".
        /// </summary>
        public static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }

        /// <summary>
        /// Removes every folder whose name starts with the staging prefix, which includes the
        /// "old-" folders Unpack makes, under both cars and tracks; it leaves the ".zip.part" files
        /// in place.
        /// </summary>
        public static void CleanStaging(AcFolder ac)
        {
            foreach (var kind in new[] { "cars", "tracks" })
            {
                var dir = Path.Combine(ac.Root, "content", kind);
                if (!Directory.Exists(dir)) continue;
                foreach (var d in Directory.GetDirectories(dir, Staging + "*")) Directory.Delete(d, true);
            }
        }

        /// <summary>
        /// Checks the Id against SafeName before it is used in any path, so every caller fails here
        /// before touching the disk; a Kind other than "car" goes to tracks.
        /// </summary>
        static string Parent(AcFolder ac, ContentItem item)
        {
            if (!AcFolder.SafeName.IsMatch(item.Id ?? "")) throw new InvalidOperationException(L.T("Invalid name: {0}", item.Id));
            return Path.Combine(ac.Root, "content", item.Kind == "car" ? "cars" : "tracks");
        }

        /// <summary>Free bytes on the drive of dir; long.MaxValue where the drive can't be asked (a network share).</summary>
        static long Free(string dir)
        {
            // A UNC root makes DriveInfo throw ArgumentException; long.MaxValue then lets every
            // free-space check pass.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch (ArgumentException) { return long.MaxValue; }
        }

        /// <summary>
        /// Requires a usable Url and a safe Id. The part file is deleted only after a successful
        /// unpack, so any failure leaves it for the next call to resume or reuse.
        /// </summary>
        public static async Task Install(AcFolder ac, ContentItem item, IProgress<string> progress, CancellationToken cancel)
        {
            var parent = Parent(ac, item);
            if (!Usable(item.Url)) throw new InvalidOperationException(L.T("No usable download link for {0}.", item.Label));
            Directory.CreateDirectory(parent);
            // The part's name depends only on the Id, so a later Install of the same item finds it
            // again.
            var part = Path.Combine(parent, ".pitlane-" + item.Id + ".zip.part");
            progress?.Report(L.T("Checking the download of {0}…", item.Label));
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PitlaneClient/" + Program.Version);
                // Bytes already on disk; they become the start of the Range request.
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                var req = new HttpRequestMessage(HttpMethod.Get, item.Url);
                // A part left by a stopped download is continued where it ended.
                if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                // ResponseHeadersRead makes the status and headers available before the body has
                // downloaded, so the checks below run before anything is written.
                using (var r = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    // 416: the part is already whole (the install stopped while unpacking).
                    if (r.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // Any error status except 416 ends the install here, and the part file is
                        // left unchanged.
                        if (!r.IsSuccessStatusCode)
                            throw new HttpRequestException(L.T("Download of {0} failed: HTTP {1} {2}", item.Label, (int)r.StatusCode, r.ReasonPhrase));
                        // A link to a page gives HTML, which would otherwise be saved into the
                        // part file and then fail later as "not a zip".
                        if (r.Content.Headers.ContentType?.MediaType == "text/html")
                            throw new InvalidDataException(L.T("The download link of {0} leads to a web page, not a zip file. Open it in your browser, or ask the organiser for a direct link.", item.Label));
                        // A server that ignores the range sends the whole file again.
                        if (r.StatusCode != HttpStatusCode.PartialContent) have = 0;
                        // With a partial response ContentLength covers only the rest, so the whole
                        // size is have plus rest; -1 means the size is unknown.
                        long total = r.Content.Headers.ContentLength is long rest ? have + rest : -1;
                        // The rest of the download, plus about as much again to unpack it.
                        long need = total - have + total, free = Free(parent);
                        // Only checked when the size is known. Example: 40 MB on disk and 60 MB to
                        // come gives total 100 MB and need 60 + 100 = 160 MB.
                        if (total > 0 && need > free)
                            throw new IOException(L.T("Not enough free disk space for {0}: needs about {1}, {2} free.", item.Label, Mb(need), Mb(free)));
                        // Append when continuing; Create truncates a part that the server chose to
                        // resend from the start.
                        using (var body = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var f = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                        {
                            var buf = new byte[81920];
                            long done = have;
                            // MinValue makes the first chunk report at once.
                            var shown = DateTime.MinValue;
                            int n;
                            try
                            {
                                while ((n = await body.ReadAsync(buf, 0, buf.Length, cancel).ConfigureAwait(false)) > 0)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    await f.WriteAsync(buf, 0, n, cancel).ConfigureAwait(false);
                                    done += n;
                                    // Reports at most once every 300 ms. The percent uses long
                                    // arithmetic, e.g. 50 MB done of 200 MB gives 25.
                                    if ((DateTime.UtcNow - shown).TotalMilliseconds < 300) continue;
                                    shown = DateTime.UtcNow;
                                    progress?.Report(total > 0
                                        ? L.T("Downloading {0}: {1} of {2} ({3}%)", item.Label, Mb(done), Mb(total), done * 100 / total)
                                        : L.T("Downloading {0}: {1}", item.Label, Mb(done)));
                                }
                            }
                            // A connection that breaks off is told as a stop, below, where the length is known.
                            catch (IOException) when (total > 0) { }
                            // A cancel is reported as cancellation, not as an early stop.
                            cancel.ThrowIfCancellationRequested();
                            // If the length is unknown, a break is not caught and the IOException
                            // from the read propagates.
                            if (total > 0 && done < total)
                                throw new IOException(L.T("The download of {0} stopped early; click Install again to continue it.", item.Label));
                        }
                    }
                }
            }
            // Also reached after a 416, when the existing part is opened without downloading
            // anything.
            await Task.Run(() =>
            {
                using (var zip = Open(part, item.Label))
                {
                    var files = new List<(ZipArchiveEntry, string)>();
                    foreach (var e in zip.Entries)
                    {
                        // Backslashes are turned into slashes so archives made on Windows split
                        // into parts the same way.
                        var name = e.FullName.Replace('\\', '/');
                        if (!Safe(name)) throw new InvalidDataException(L.T("The download of {0} has an unsafe file name: {1}", item.Label, e.FullName));
                        // The check is case-sensitive: every entry, folder entries included, must
                        // sit under a top folder spelled exactly as Id.
                        var top = name.Split('/')[0];
                        if (top != item.Id) throw new InvalidDataException(L.T("The download of {0} contains \"{1}\", not only the folder {2}.", item.Label, top, item.Id));
                        // Removes "Id/" so names are relative to the item folder; the folder entry
                        // "Id/" itself becomes "", which Unpack skips.
                        files.Add((e, name.Substring(top.Length).TrimStart('/')));
                    }
                    // An archive that has no entries at all is refused before Unpack clears any
                    // staging folder.
                    if (files.Count == 0) throw new InvalidDataException(L.T("The download of {0} is empty.", item.Label));
                    Unpack(parent, item, files, progress, cancel);
                }
            }, cancel).ConfigureAwait(false);
            File.Delete(part);
        }

        /// <summary>
        /// Refuses 7z and RAR by extension alone, before opening anything; other files must open as
        /// zip or Open reports them.
        /// </summary>
        public static Task InstallFromFile(AcFolder ac, ContentItem item, string archive, IProgress<string> progress, CancellationToken cancel)
        {
            var parent = Parent(ac, item);
            var ext = Path.GetExtension(archive).ToLowerInvariant();
            if (ext == ".7z" || ext == ".rar")
                throw new NotSupportedException(L.T("{0} is a {1} archive, which Pitlane Client can't unpack.", Path.GetFileName(archive), ext.Substring(1).ToUpperInvariant()));
            return Task.Run(() =>
            {
                using (var zip = Open(archive, Path.GetFileName(archive)))
                {
                    // The shallowest folder named Id, e.g. "Mod v2/content/cars/<Id>/".
                    string prefix = null;
                    foreach (var e in zip.Entries)
                    {
                        var parts = e.FullName.Replace('\\', '/').Split('/');
                        // The search stops before the last part, so a file that only happens to be
                        // named Id does not count. The match ignores case, e.g. "Mod
                        // v2/content/cars/PL_CUP/data.acd" gives i = 3.
                        int i = Array.FindIndex(parts, 0, parts.Length - 1, p => p.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
                        // Directory entries end in "/", which leaves an empty last part; only
                        // folders holding at least one file are candidates.
                        if (i < 0 || parts[parts.Length - 1] == "") continue;
                        var p0 = string.Join("/", parts.Take(i + 1)) + "/";
                        // The shortest prefix wins, so a nested folder with the same name does not
                        // replace the outer one.
                        if (prefix == null || p0.Length < prefix.Length) prefix = p0;
                    }
                    if (prefix == null)
                        throw new InvalidDataException(L.T("The file doesn't contain {0} (no folder named {1} with the car's or track's files).", item.Label, item.Id));
                    var files = new List<(ZipArchiveEntry, string)>();
                    foreach (var e in zip.Entries)
                    {
                        var name = e.FullName.Replace('\\', '/');
                        // Entries outside the chosen folder, such as readme files beside it, are
                        // skipped instead of refused.
                        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        var rel = name.Substring(prefix.Length);
                        // Only the part below the prefix is checked, e.g. "mod/pl_cup/../x" gives
                        // "../x" and is refused.
                        if (!Safe(rel)) throw new InvalidDataException(L.T("Unsafe file name in the download: {0}", e.FullName));
                        files.Add((e, rel));
                    }
                    Unpack(parent, item, files, progress, cancel);
                }
            }, cancel);
        }

        /// <summary>
        /// Both callers use this so a file that is not a zip produces one message with the label
        /// they pass.
        /// </summary>
        static ZipArchive Open(string path, string label)
        {
            try { return ZipFile.OpenRead(path); }
            catch (InvalidDataException)
            {
                // A broken zip is no use to continue: the next Install starts afresh.
                if (path.EndsWith(".part")) File.Delete(path);
                // Re-raised with the label so the player sees which download or file failed.
                throw new InvalidDataException(L.T("{0} is not a zip file.", label));
            }
        }

        /// <summary>A relative name with no rooted, drive or ".." part.</summary>
        static bool Safe(string rel)
        {
            // Splits on "/" only, so callers must replace backslashes first; "a/../b" fails, while
            // "a..b" passes.
            return !rel.StartsWith("/") && !rel.Contains(":") && !rel.Split('/').Contains("..");
        }

        /// <summary>Unpacks into a staging folder beside the destination, then swaps it in.</summary>
        static void Unpack(string parent, ContentItem item, List<(ZipArchiveEntry e, string rel)> files, IProgress<string> progress, CancellationToken cancel)
        {
            // Sums the uncompressed lengths; unlike Install's estimate this counts only the
            // extracted files.
            long need = files.Sum(x => x.e.Length), free = Free(parent);
            if (need > free)
                throw new IOException(L.T("Not enough free disk space to unpack {0}: needs {1}, {2} free.", item.Label, Mb(need), Mb(free)));
            var staging = Path.Combine(parent, Staging + item.Id);
            var old = Path.Combine(parent, Staging + "old-" + item.Id);
            var dest = Path.Combine(parent, item.Id);
            // Remnants from an earlier run with the same Id are removed so the moves below find
            // their targets free.
            foreach (var d in new[] { staging, old }) if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(staging);
            int i = 0;
            foreach (var (e, rel) in files)
            {
                cancel.ThrowIfCancellationRequested();
                // Reports before every 25th entry: i is 0, 25, 50… before the increment, so the
                // counts shown are 1, 26, 51….
                if (i++ % 25 == 0) progress?.Report(L.T("Unpacking {0}: {1} of {2} files", item.Label, i, files.Count));
                // Directory entries and the item folder entry are skipped; folders are created as
                // files need them.
                if (rel == "" || rel.EndsWith("/")) continue;
                // Splitting on "/" lets Path.Combine use the platform separator for every level.
                var path = Path.Combine(new[] { staging }.Concat(rel.Split('/')).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                e.ExtractToFile(path, true);
            }
            progress?.Report(L.T("Installing {0}…", item.Label));
            // Until staging has been moved in, the existing install is still whole either in place
            // or in the old folder, so a failed extraction never touches it.
            if (Directory.Exists(dest)) Directory.Move(dest, old);
            Directory.Move(staging, dest);
            if (Directory.Exists(old)) Directory.Delete(old, true);
        }
    }
}
