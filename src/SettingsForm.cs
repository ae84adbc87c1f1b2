/*
 * A modal dialog for the server address, the Assetto Corsa folder, the race server address and
 * automatic updates. It fills the boxes from a Settings object but never writes back to it; the
 * caller reads the trimmed values through the properties after a DialogResult of OK. Save sets OK
 * only after the address parses as an absolute http or https URL and the folder passes IsAcFolder.
 * Otherwise it shows a message and the dialog stays open. Controls sit in a seven-row,
 * three-column table, and the window is resized on Load to fit it.
 */
using System;
using System.Windows.Forms;

namespace Pitlane
{
    public class SettingsForm : Form
    {
        private readonly TextBox serverBox;
        private readonly TextBox folderBox;
        private readonly TextBox joinBox;
        private readonly CheckBox autoUpdateBox;

        public bool AutoUpdate => autoUpdateBox.Checked;

        public string JoinHost => joinBox.Text.Trim();

        /// <summary>
        /// Trimmed the same way as Settings.ServerUrl, so an address left unchanged compares equal
        /// to the stored one.
        /// </summary>
        public string Server => serverBox.Text.Trim().TrimEnd('/');
        public string AcFolder => folderBox.Text.Trim();

        public SettingsForm(Settings s)
        {
            Text = L.T("Pitlane Client – Settings") + "  (" + L.T("Version {0}", Program.Version) + ")"; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Normal;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            ClientSize = new System.Drawing.Size(660, 330);

            var grid = new TableLayoutPanel {
                Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 3, RowCount = 7 };
            // Labels get a fixed 150 px, the boxes take the remaining width, and the third column
            // is only as wide as the Browse and Find buttons.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            serverBox = Theme.TextBox(380); serverBox.Text = s.ServerUrl; serverBox.Dock = DockStyle.Fill;
            folderBox = Theme.TextBox(380); folderBox.Text = s.AcFolder; folderBox.Dock = DockStyle.Fill;
            var browse = Theme.Button(L.T("Browse…"), false);
            browse.Click += delegate
            {
                // The dialog starts at whatever is typed, and the box changes only on OK.
                using (var dialog = new FolderBrowserDialog {
                    Description = L.T("Your Assetto Corsa folder (the one with acs.exe)"), SelectedPath = folderBox.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
            };
            var find = Theme.Button(L.T("Find"), false);
            find.Click += delegate
            {
                // Qualified with the namespace because this form's own AcFolder property would
                // otherwise hide the type. An empty string means nothing was found.
                var found = Pitlane.AcFolder.Find();
                if (found != "") folderBox.Text = found;
                else MessageBox.Show(L.T("Not found in your Steam libraries."), Text);
            };
            grid.Controls.Add(Theme.Label(L.T("Pitlane address")), 0, 0); grid.Controls.Add(serverBox, 1, 0);
            grid.Controls.Add(Theme.Label(L.T("Assetto Corsa folder")), 0, 1); grid.Controls.Add(folderBox, 1, 1);
            var pick = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            pick.Controls.AddRange(new Control[] { browse, find });
            grid.Controls.Add(pick, 2, 1);
            // The explanatory notes go in the middle column under the field they describe, leaving
            // the first column empty.
            grid.Controls.Add(Theme.Label(L.T("Changing the address signs you out."), null, Theme.Dim), 1, 2);
            joinBox = Theme.TextBox(380); joinBox.Text = s.JoinHost ?? ""; joinBox.Dock = DockStyle.Fill;
            grid.Controls.Add(Theme.Label(L.T("Race server address")), 0, 3);
            grid.Controls.Add(joinBox, 1, 3);
            grid.Controls.Add(Theme.Label(
                L.T("Leave empty. Only if you race from the server's own network and joining fails."),
                null, Theme.Dim), 1, 4);
            autoUpdateBox = new CheckBox {
                Text = L.T("Update Pitlane Client automatically"),
                AutoSize = true, Checked = s.AutoUpdate,
                ForeColor = Theme.Text, BackColor = System.Drawing.Color.Transparent
            };
            grid.Controls.Add(autoUpdateBox, 1, 5);
            var save = Theme.Button(L.T("Save"));
            var cancel = Theme.Button(L.T("Cancel"), false);
            save.Click += delegate
            {
                Uri parsed;
                if (!Uri.TryCreate(Server, UriKind.Absolute, out parsed)
                    || (parsed.Scheme != "https" && parsed.Scheme != "http"))
                {
                    MessageBox.Show(L.T("The Pitlane address must start with https://"), Text); return;
                }
                // The folder is checked only after the address passes, so at most one message
                // appears per click.
                if (!Pitlane.AcFolder.IsAcFolder(AcFolder))
                {
                    MessageBox.Show(L.T("That is not an Assetto Corsa folder (no acs.exe and content\\cars in it)."),
                        Text); return;
                }
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { save, cancel });
            grid.Controls.Add(buttons, 1, 6);
            // This applies only to the grid's direct children; the buttons inside the two flow
            // panels keep their own margins.
            foreach (Control c in grid.Controls) c.Margin = new Padding(0, 6, 8, 6);
            Controls.Add(grid);
            // Enter runs the same validation as clicking Save, and Esc cancels.
            AcceptButton = save;
            CancelButton = cancel;
            Load += delegate
            {
                // Height 0 leaves the height unconstrained. The width can only grow, while the
                // height follows the content with a floor of 200: a preferred height of 290
                // shrinks the 330 px start to 290.
                var preferred = grid.GetPreferredSize(new System.Drawing.Size(ClientSize.Width, 0));
                ClientSize = new System.Drawing.Size(Math.Max(ClientSize.Width, preferred.Width),
                    Math.Max(preferred.Height, 200));
            };
        }
    }
}
