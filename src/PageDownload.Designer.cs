using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Pitlane
{
    /// <summary>
    /// The dialog that waits while the player downloads a car or track from its web page.
    /// </summary>
    public partial class PageDownload
    {
        public PageDownload(ContentItem it)
        {
            item = it;
            var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            downloads = Directory.Exists(dl) ? dl : "";
            since = DateTime.UtcNow;
            before = new HashSet<string>(downloads.Length == 0 ? new string[0]
                : Directory.GetFiles(downloads).Where(f => Archives.Contains(Path.GetExtension(f).ToLowerInvariant())).Select(Path.GetFullPath));

            Text = L.T("Get {0} from OverTake.gg", it.Name); BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Normal;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            ClientSize = new System.Drawing.Size(600, 280);

            var text = Theme.Label(L.T("Downloading it from OverTake.gg keeps our own server free for racing.\n\n1. Sign in on OverTake.gg (a free account) and click Download on the page that just opened in your browser.\n2. Pitlane Client installs the file as soon as it is in your Downloads folder:\n{0}",
                downloads.Length > 0 ? downloads : L.T("(not found: use Choose the file)")));
            text.MaximumSize = new System.Drawing.Size(560, 0);
            var open = Theme.Button(L.T("Open the page again"), false);
            var choose = Theme.Button(L.T("Choose the file…"));
            var backup = Theme.Button(L.T("Download from the SYRIDEX server instead"), false);
            var cancel = Theme.Button(L.T("Cancel"), false);
            open.Click += OnOpenPageClick;
            choose.Click += OnChooseClick;
            backup.Click += OnBackupClick;
            cancel.Click += OnCancelClick;
            // The fallback is offered only when the server has its own copy.
            backup.Visible = ContentInstall.Usable(item.Url);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { open, choose, backup, cancel });
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            layout.Controls.AddRange(new Control[] { text, state, buttons });
            foreach (Control c in layout.Controls) c.Margin = new Padding(0, 6, 0, 6);
            Controls.Add(layout);
            CancelButton = cancel;
            Load += delegate
            {
                var preferred = layout.GetPreferredSize(new System.Drawing.Size(ClientSize.Width, 0));
                ClientSize = new System.Drawing.Size(Math.Max(ClientSize.Width, preferred.Width), Math.Max(preferred.Height, 200));
            };

            timer.Tick += OnTimerTick;
            Shown += OnShownStart;
            FormClosed += OnFormClosed;
        }
    }
}
