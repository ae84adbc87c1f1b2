/*
 * A modal dialog that opens an item's web page in the browser, then watches the downloads folder
 * for the archive it saves. Ask shows the dialog and reads Choice and FilePath once it has closed.
 * When the form is shown, the page opens and a one-second timer starts running Scan. The player
 * can also pick a file by hand, take the backup route or cancel. Choice stays Cancel unless a
 * button or a finished download sets it, and FilePath is set only together with File.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Pitlane
{
    public partial class PageDownload : Form
    {
        /// <summary>
        /// Compared with the lowercased FileInfo.Extension, so each entry must be lowercase and
        /// include the dot.
        /// </summary>
        private static readonly string[] Archives = new[] { ".zip", ".7z", ".rar" };

        private readonly ContentItem item;
        private readonly string downloads;
        /// <summary>
        /// Scan ignores files whose last write time is earlier than this moment.
        /// </summary>
        private readonly DateTime since;
        /// <summary>
        /// Per full path: the size seen on the last tick, and how many ticks in a row that size has
        /// stayed the same.
        /// </summary>
        private readonly Dictionary<string, (long size, int stable)> seen =
            new Dictionary<string, (long, int)>();
        /// <summary>
        /// Paths that Scan never picks up, even if they match everything else.
        /// </summary>
        private readonly HashSet<string> before;

        private readonly Label state = Theme.Label(L.T("Waiting for the download…"), null, Theme.Warn);
        private readonly Timer timer = new Timer { Interval = 1000 };

        public PageChoice Choice { get; private set; } = PageChoice.Cancel;
        public string FilePath { get; private set; }

        // Returns the answer, and for File, the archive the browser left behind.
        public static PageChoice Ask(IWin32Window owner, ContentItem it, out string file)
        {
            // FilePath and Choice are read inside the using block, before the form is disposed.
            using (var form = new PageDownload(it))
            {
                form.ShowDialog(owner);
                file = form.FilePath;
                return form.Choice;
            }
        }

        private void OpenPage()
        {
            try
            {
                // UseShellExecute lets the shell hand the address to the default browser instead
                // of starting it as a program. A failure only shows in the label, and the timer
                // still runs.
                Process.Start(new ProcessStartInfo(item.Page) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                state.Text = L.T("Could not open the browser: {0}", ex.Message);
            }
        }

        // The browser saves to its own Downloads folder; say where the file was saved
        // instead of hoping the player finds it.
        private void Choose()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = L.T("Archives") + " (*.zip;*.7z;*.rar)|*.zip;*.7z;*.rar|" + L.T("All files") + " (*.*)|*.*",
                InitialDirectory = downloads
            })
            {
                // Cancelling the file dialog leaves this form open with Choice unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                FilePath = dlg.FileName;
                Choice = PageChoice.File;
                Close();
            }
        }

        // Pick up an archive that appears while the page is open, and only once the size has
        // stopped growing: the browser keeps it under a temporary name until the download ends.
        private void Scan()
        {
            // An empty or missing folder means this tick does nothing, and the timer keeps trying.
            if (downloads.Length == 0 || !Directory.Exists(downloads)) return;
            FileInfo[] found;
            try
            {
                // Newest first, so the most recently written archive is checked first. Any error
                // while listing the folder skips this tick.
                found = new DirectoryInfo(downloads).GetFiles()
                    .Where(f => Archives.Contains(f.Extension.ToLowerInvariant())
                        && !before.Contains(f.FullName) && f.LastWriteTimeUtc >= since)
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            }
            catch (Exception) { return; }

            foreach (FileInfo file in found)
            {
                long size = file.Length;
                // The count only grows when the size is unchanged and non-zero. For example, a
                // file seen at 40 MB on three ticks gets 0, 1, 2. A change or a zero size resets
                // it to 0.
                int stable = seen.TryGetValue(file.FullName, out (long size, int stable) last)
                    && last.size == size && size > 0 ? last.stable + 1 : 0;
                seen[file.FullName] = (size, stable);
                state.Text = L.T("Found {0} ({1}), waiting until it is complete…",
                    file.Name, ContentInstall.Mb(size));
                // A count of 2 means the size has been steady across three ticks, about two
                // seconds at the 1000 ms interval.
                if (stable < 2) continue;
                try
                {
                    // This open throws IOException while another process still holds the file in a
                    // conflicting mode, so the file is tried again on the next tick.
                    using (new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                }
                catch (IOException) { continue; }
                // The timer is stopped before Close so that no later tick runs Scan on a closing
                // form.
                timer.Stop();
                FilePath = file.FullName;
                Choice = PageChoice.File;
                Close();
                return;
            }
        }

        private void OnOpenPageClick(object s, EventArgs e)
        {
            OpenPage();
        }

        private void OnChooseClick(object s, EventArgs e)
        {
            Choose();
        }

        private void OnBackupClick(object s, EventArgs e)
        {
            Choice = PageChoice.Backup;
            Close();
        }

        private void OnCancelClick(object s, EventArgs e)
        {
            Choice = PageChoice.Cancel;
            Close();
        }

        private void OnTimerTick(object s, EventArgs e)
        {
            Scan();
        }

        private void OnShownStart(object s, EventArgs e)
        {
            OpenPage();
            // The timer starts only after the page has been asked to open.
            timer.Start();
        }

        private void OnFormClosed(object s, FormClosedEventArgs e)
        {
            timer.Dispose();
        }
    }
}
