using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Pitlane
{
    /// <summary>
    /// Event handlers, timer ticks and the code after each await run on the UI thread, so the flags
    /// below are plain fields. Only the bodies passed to Task.Run run elsewhere, and they are given
    /// copies such as list, acNow or addonsNow.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Settings are loaded in the field initializer, before the constructor builds the UI, so
        /// the add-ons checkbox and the language combo can read them.
        /// </summary>
        private Settings settings = Settings.Load();
        /// <summary>
        /// Stays null until Connect builds it. Most network methods return at once while it is
        /// null.
        /// </summary>
        private Api api;
        private AcFolder ac;
        /// <summary>
        /// A null value means nobody is signed in. The refresh timer, the heartbeat and
        /// RefreshEvents all skip their work in that state.
        /// </summary>
        private Me me;
        /// <summary>
        /// The result of the last finished ShowEvent check for the selected event. InstallLiveries,
        /// InstallContent and Join act on it rather than checking again.
        /// </summary>
        private Readiness readiness;
        private List<RaceEvent> events = new List<RaceEvent>();
        private List<MyLivery> myLiveries = new List<MyLivery>();
        /// <summary>
        /// CheckAllEvents replaces the whole map, and ShowEvent sets a single entry. Heartbeat
        /// sends a copy of it, and every access goes through the lock.
        /// </summary>
        private readonly Dictionary<string, bool> readyMap = new Dictionary<string, bool>(); // event id -> checks pass
        /// <summary>
        /// Keys of content items whose event-page download has already been tried. On a later
        /// attempt, InstallItems skips the page dialog and goes straight to the server copy.
        /// </summary>
        private readonly HashSet<string> pageTried = new HashSet<string>();
        private Timer heartbeatTimer;
        /// <summary>
        /// The timer keeps firing while a heartbeat request is awaited, so this flag drops any tick
        /// that comes before the previous one has finished.
        /// </summary>
        private bool heartbeatBusy;
        /// <summary>
        /// Non-null only while a browser sign-in is running. During that time the sign-in button
        /// cancels the sign-in instead of starting a new one.
        /// </summary>
        private CancellationTokenSource signInCancel;
        /// <summary>
        /// Set by user-started installs, removals, uploads and the settings dialog. The refresh
        /// timer, SyncAddons and SyncServerLiveries skip their work while it is set.
        /// </summary>
        private bool busy;

        // UI
        private Label userLabel, status;
        private Panel eventsPage, liveriesPage;
        private ListView eventList, checkList, liveryList;
        private Label eventTitle, eventInfo, readyLabel, uploadHead, forLabel;
        private Button installButton, joinButton, pageButton, refreshButton, signInButton, settingsButton, contentButton;
        /// <summary>
        /// Non-null exactly while InstallItems runs. Other code reads this as "a content install is
        /// running", and ShowEvent leaves contentButton alone then, because the button is acting as
        /// the cancel button.
        /// </summary>
        private CancellationTokenSource contentCancel;
        /// <summary>
        /// Set when an install put a new car in place. After the install ends, InstallItems reads
        /// this and runs SyncServerLiveries so the new car gets its race liveries.
        /// </summary>
        private bool liveriesAfterInstall;
        private ComboBox carCombo, skinCombo, forCombo;
        private TextBox nameBox, numberBox;
        private PictureBox preview;
        private Timer refreshTimer, updateTimer;
        private Button uploadButton, replaceButton, navEvents, navLiveries;
        private LinkLabel updateLink;
        /// <summary>
        /// The newer client that CheckUpdate found. It is cleared when the download fails, so that
        /// clicking the link opens the website instead of trying again.
        /// </summary>
        private ClientInfo newVersion;
        /// <summary>
        /// The version the tray balloon was last shown for, so that each new version is announced
        /// only once.
        /// </summary>
        private string notifiedVersion;
        /// <summary>
        /// The last newer version reported by the heartbeat. Without it, every tick would start
        /// another update check for the same version.
        /// </summary>
        private string seenVersion;
        private bool updating;
        private NotifyIcon tray;
        /// <summary>
        /// The page of the latest notice balloon, which is opened when the balloon is clicked.
        /// Update balloons set it to null.
        /// </summary>
        private string noticeUrl;
        private Label uploadNote;
        private Panel addonsPage;
        private ListView addonList;
        private Label addonInfo;
        private Button addonInstall, addonRemove, navAddons;
        private CheckBox addonAuto;
        private List<Addon> addons = new List<Addon>();
        private bool addonsBusy;
        /// <summary>
        /// Both lists come with each EventsAsync response and are used only by SyncServerLiveries.
        /// </summary>
        private List<EventLivery> serverLiveries = new List<EventLivery>();
        private List<EventLivery> stockLiveries = new List<EventLivery>();
        private bool serverLiveriesBusy;

        /// <summary>
        /// BuildUi runs before the timers start, because every tick handler and Startup reach for
        /// controls that BuildUi creates.
        /// </summary>
        public MainForm()
        {
            Text = "Pitlane Client " + Program.Version;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Normal;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(1040, 640);
            MinimumSize = new Size(860, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BuildUi();
            // Startup runs once the window loads, not in the constructor, so the message boxes it
            // may show have a visible owner.
            Load += async (s, e) => await Startup();
            // Every two minutes this does a quiet refresh, which updates the list without the
            // "Loading" status text. It is skipped while an install is running or nobody is signed
            // in.
            refreshTimer = new Timer { Interval = 120000 };
            refreshTimer.Tick += async (s, e) => { if (!busy && api != null && me != null) await RefreshEvents(true); };
            refreshTimer.Start();
            // The heartbeat starts at four seconds. After that, the server's reply sets the
            // interval, held to between 2 and 30 seconds.
            heartbeatTimer = new Timer { Interval = 4000 };
            heartbeatTimer.Tick += async (s, e) => await Heartbeat();
            heartbeatTimer.Start();
            // 30 * 60 * 1000 ms means the client checks for a new version every thirty minutes, on
            // top of the checks that Connect and the heartbeat start.
            updateTimer = new Timer { Interval = 30 * 60 * 1000 };
            updateTimer.Tick += async (s, e) => await CheckUpdate();
            updateTimer.Start();
            if (Program.StartMinimized) WindowState = FormWindowState.Minimized;
            Updater.CleanUp();
        }

        // ------------------------------------------------------------------ heartbeat

        /// <summary>Ticks every few seconds while running: the app tells the server which events
        /// are ready here, and picks up notices pushed from the website.</summary>
        private async Task Heartbeat()
        {
            // Heartbeat returns at once when a previous tick is still running or when there is no
            // session.
            if (heartbeatBusy || api == null || me == null) return;
            heartbeatBusy = true;
            try
            {
                Dictionary<string, bool> ready;
                // The map is copied under the lock, so the dictionary being sent cannot change
                // while the request is awaited.
                lock (readyMap) ready = new Dictionary<string, bool>(readyMap);
                var r = await api.HeartbeatAsync(ready);
                // The server's interval is in seconds and is clamped before it is turned into
                // milliseconds. For example, 60 gives 30000 ms and 1 gives 2000 ms. A missing
                // reply or an interval of 0 keeps the current timer.
                if (r?.interval > 0) heartbeatTimer.Interval = Math.Max(2, Math.Min(30, r.interval)) * 1000;
                if (r?.notices != null)
                    foreach (var n in r.notices) ShowNotice(n);
                // a new client was published while this one is running (only prompt once per version)
                if (!string.IsNullOrEmpty(r?.client_version) && r.client_version != seenVersion
                    && Updater.IsNewer(r.client_version))
                {
                    seenVersion = r.client_version;
                    _ = CheckUpdate();
                }
                // A join request pushed from the website restores a minimized window and runs the
                // same join flow as the Join button. StartJoin does its own missing-content
                // checks.
                if (r?.join != null)
                {
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    StartJoin(r.join);
                }
            }
            catch (ApiException ex) { if (ex.SignedOut) SignedOut(L.T("Your sign-in has ended. Please sign in again.")); }
            catch (Exception) { /* temporarily offline: next tick retries */ }
            finally { heartbeatBusy = false; }
        }

        // ----------------------------------------------------------------- notifications

        private void EnsureTray()
        {
            // The tray icon is created the first time it is needed and then reused. Disposing it
            // when the form closes removes the icon from the notification area.
            if (tray != null) return;
            tray = new NotifyIcon { Icon = Icon, Text = "Pitlane Client", Visible = true };
            // Clicking a balloon brings the window forward, opens the stored notice page, clears
            // that page so a later click does not open it again, and then quietly reloads the
            // events.
            tray.BalloonTipClicked += async (s, e) => { BringForward(); Open(noticeUrl); noticeUrl = null; await RefreshEvents(true); };
            tray.Click += (s, e) => BringForward();
            FormClosed += (s, e) => { tray.Visible = false; tray.Dispose(); };
        }

        private void ShowNotice(Notice n)
        {
            EnsureTray();
            // Each notice replaces the stored page, so a balloon click opens the page of the most
            // recent notice.
            noticeUrl = n.url;
            tray.ShowBalloonTip(30000, n.title ?? "Pitlane", n.body ?? "", ToolTipIcon.Info);
            System.Media.SystemSounds.Asterisk.Play();
            Status(n.title + (string.IsNullOrEmpty(n.body) ? "" : ": " + n.body));
            // The taskbar button only flashes when the player is not already looking at the
            // window.
            if (WindowState == FormWindowState.Minimized || !ContainsFocus) FlashWindow();
        }

        private void BringForward()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// Sequential layout with these five fields in this order matches the Win32 FLASHWINFO
        /// structure that FlashWindowEx reads through the reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private void FlashWindow()
        {
            // The 0x0F flags combine flashing the caption and the taskbar button with flashing
            // until the window comes to the foreground. That is why uCount and dwTimeout can stay
            // 0.
            var fi = new FLASHWINFO { hwnd = Handle, dwFlags = 0x0000000F /*caption + tray*/, uCount = 0, dwTimeout = 0 };
            // FlashWindowEx checks cbSize, so it is set to the marshalled size of the structure
            // before the call.
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            FlashWindowEx(ref fi);
        }

        /// <summary>Updates the ready flags of every event for the server (in the background, after each refresh).</summary>
        private async Task CheckAllEvents()
        {
            // CheckAllEvents computes readiness for every listed event, not just the selected one,
            // so the heartbeat can report each of them.
            if (ac == null) return;
            // The event list and the folder are captured before Task.Run, so a refresh that
            // replaces the fields during the background loop does not change what the loop reads.
            var list = events.ToList();
            var acNow = ac;
            var results = await Task.Run(() =>
            {
                var r = new Dictionary<string, bool>();
                foreach (var ev in list)
                {
                    // Add-ons are passed as null here, unlike in ShowEvent. A check that throws
                    // counts as not ready for that event only.
                    try { r[ev.id] = Checks.Run(acNow, ev, null).Ready; }
                    catch (Exception) { r[ev.id] = false; }
                }
                return r;
            });
            // The map is cleared before it is refilled, so events that are no longer listed drop
            // out of what the heartbeat reports.
            lock (readyMap) { readyMap.Clear(); foreach (var p in results) readyMap[p.Key] = p.Value; }
        }

        private async void StartJoin(JoinInfo j)
        {
            // A join request can come from the Join button or from the heartbeat. Missing-content
            // checks apply only in direct mode and only when the game folder is known.
            if (j == null) return;
            if (j.mode == "direct" && ac != null)
            {
                // cars/tracks the player is missing: Kunos content comes from Steam, the rest is downloaded
                var track = (j.track ?? "").Split('/');
                var needed = new List<ContentItem>();
                var fromSteam = new List<string>();
                var noLink = new List<string>();
                // Each missing item falls into one of three groups: base-game or DLC content that
                // only Steam can supply, content with a usable download or page link, and content
                // with neither.
                if (!ac.HasCar(j.car))
                {
                    if (j.car_kunos) fromSteam.Add(L.T("the car {0}", j.car));
                    else if (ContentInstall.Usable(j.car_download) || ContentInstall.Usable(j.car_page))
                        needed.Add(new ContentItem { Kind = "car", Id = j.car, Name = j.car, Url = j.car_download, Page = j.car_page });
                    else noLink.Add(L.T("the car {0}", j.car));
                }
                // The track string has the form "track/layout" and was split on '/'. For example,
                // "abc/xyz" checks track abc with layout xyz, and "abc" checks layout "". An empty
                // track string skips the track check.
                if (track[0].Length > 0 && !ac.HasTrack(track[0], track.Length > 1 ? track[1] : ""))
                {
                    if (j.track_kunos) fromSteam.Add(L.T("the track {0}", track[0]));
                    else if (ContentInstall.Usable(j.track_download) || ContentInstall.Usable(j.track_page))
                        needed.Add(new ContentItem { Kind = "track", Id = track[0], Name = track[0], Url = j.track_download, Page = j.track_page });
                    else noLink.Add(L.T("the track {0}", track[0]));
                }
                // Steam-only content stops the join first, because nothing else can be done until
                // it is installed. Content with no link stops it next. Downloadable content is
                // offered last.
                if (fromSteam.Count > 0)
                {
                    Status(L.T(fromSteam.Count > 1
                        ? "Can't join {0}: {1} are Assetto Corsa / DLC content: install them with Steam."
                        : "Can't join {0}: {1} is Assetto Corsa / DLC content: install it with Steam.",
                        j.label, string.Join(L.T(" and "), fromSteam)));
                    return;
                }
                if (noLink.Count > 0)
                {
                    Status(L.T(noLink.Count > 1
                        ? "Can't join {0}: {1} are not installed and have no download link yet."
                        : "Can't join {0}: {1} is not installed and has no download link yet.",
                        j.label, string.Join(L.T(" and "), noLink)));
                    return;
                }
                if (needed.Count > 0)
                {
                    string what = string.Join(L.T(" and "), needed.Select(x => x.Label));
                    // InstallItems allows only one content install at a time, so a join that
                    // arrives during another install is refused with a message instead of waiting.
                    if (busy || contentCancel != null)
                    {
                        Status(L.T(needed.Count > 1
                            ? "Can't join {0} yet: {1} are not installed (another install is running)."
                            : "Can't join {0} yet: {1} is not installed (another install is running).",
                            j.label, what));
                        return;
                    }
                    if (MessageBox.Show(L.T(needed.Count > 1
                            ? "To join {0} you need {1}.\n\nDownload and install them now? The race starts in Content Manager when it's done."
                            : "To join {0} you need {1}.\n\nDownload and install it now? The race starts in Content Manager when it's done.",
                            j.label, what), "Pitlane Client", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        Status(L.T(needed.Count > 1 ? "Not joined: {0} are not installed." : "Not joined: {0} is not installed.", what));
                        return;
                    }
                    // A declined, cancelled or failed install ends the join here. After a
                    // successful install, the selected event is checked again so its panel shows
                    // the new content.
                    if (!await InstallItems(needed)) return;
                    if (Selected != null) await ShowEvent();
                }
            }
            // the server uses a track skin
            if (j.track_skin != null && ac != null && api != null && ac.HasTrack(j.track_skin.track, ""))
            {
                try
                {
                    await TrackSkins.Download(api, ac, j.track_skin, new Progress<string>(Status));
                    if (!TrackSkins.Active(ac, j.track_skin))
                    {
                        await Task.Run(() => TrackSkins.Activate(ac, j.track_skin));
                        Status(L.T("Track skin {0} switched on.", j.track_skin.name));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ApiException || ex is InvalidOperationException)
                {
                    Status(L.T("Could not switch on the track skin {0}: {1}", j.track_skin.name, ex.Message));
                }
            }
            // Content Manager gets the server's IPv4 address rather than a host name
            string host = string.IsNullOrWhiteSpace(settings.JoinHost) ? j.host : settings.JoinHost.Trim();
            string hostIp = host;
            try
            {
                // Text that already parses as an IP address is used as it is. Otherwise the first
                // IPv4 result of a DNS lookup is used, and a lookup that finds none ends the join
                // with a status message.
                if (!IPAddress.TryParse(host, out _))
                {
                    var v4 = Dns.GetHostAddresses(host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (v4 == null) throw new Exception("no IPv4 address");
                    hostIp = v4.ToString();
                }
            }
            catch (Exception ex) { Status(L.T("Could not look up the server address {0}: {1}", host, ex.Message)); return; }
            // Text values go through Escape (URI escaping, null as empty). The ports are appended as
            // they are. The password is only added when one is set; the non-direct mode only
            // passes the address and HTTP port.
            string url = j.mode == "direct"
                ? "acmanager://race/online?ip=" + Escape(hostIp) + "&port=" + j.port + "&httpPort=" + j.http_port
                    + "&car=" + Escape(j.car) + (string.IsNullOrEmpty(j.skin) ? "" : "&skin=" + Escape(j.skin))
                    + "&track=" + Escape(j.track) + (string.IsNullOrEmpty(j.name) ? "" : "&name=" + Escape(j.name))
                    + (string.IsNullOrEmpty(j.password) ? "" : "&plainPassword=" + Escape(j.password))
                : "acmanager://race/online/join?ip=" + Escape(hostIp) + "&httpPort=" + j.http_port;
            try
            {
                // If the acmanager URL cannot be started, the code takes that to mean Content
                // Manager is missing and explains this in a message box.
                Process.Start(url);
                Status(j.mode == "direct"
                    ? L.T("Starting {0} in Content Manager…", j.label)
                    : L.T("Opening {0} in Content Manager…", j.label));
            }
            catch (Exception)
            {
                MessageBox.Show(L.T("Joining needs Content Manager. Install Content Manager, or join {0} from the game's server list.", j.label),
                    "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // ------------------------------------------------------------------- ui

        private void BuildUi()
        {
            // The header, the nav bar, the status line and the three pages are each built once.
            // Switching pages only changes which page is visible.
            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Box, Padding = new Padding(14, 8, 14, 8) };
            var logo = new PictureBox { Size = new Size(46, 46), Location = new Point(14, 9), SizeMode = PictureBoxSizeMode.Zoom };
            // The image reads its stream as long as it lives, so the stream is not disposed.
            var ls = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
            if (ls != null) logo.Image = Image.FromStream(ls);
            var title = new FlowLayoutPanel {
                AutoSize = true, Location = new Point(68, 14), BackColor = Color.Transparent, WrapContents = false };
            title.Controls.Add(Theme.Label("SYRIDEX", Theme.Brand));
            title.Controls.Add(Theme.Label("Pitlane", Theme.Brand, Theme.Gold));
            var right = new FlowLayoutPanel {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 0) };
            userLabel = Theme.Label("", Theme.Bold);
            userLabel.Margin = new Padding(0, 6, 12, 0);
            signInButton = Theme.Button(L.T("Sign in with Steam"), true);
            signInButton.Click += async (s, e) => await SignInOrOut();
            settingsButton = Theme.Button(L.T("Settings"));
            settingsButton.Click += (s, e) => { if (!busy) ShowSettings(); };
            // Entries with an empty language code are left out. If the current code is not in the
            // list, FindIndex returns -1 and Math.Max selects the first entry.
            var langs = L.Languages.Where(x => x.Code != "").ToArray();
            var langCombo = Theme.Combo(110);
            foreach (var lg in langs) langCombo.Items.Add(lg.Name);
            langCombo.SelectedIndex = Math.Max(0, Array.FindIndex(langs, x => x.Code == L.Code));
            langCombo.Margin = new Padding(0, 4, 10, 0);
            langCombo.SelectedIndexChanged += (s, e) =>
            {
                var code = langs[Math.Max(0, langCombo.SelectedIndex)].Code;
                if (code == L.Code) return;
                // A language change is refused while an install runs, because changing it restarts
                // the app. Putting the old index back fires this handler again, but that call
                // returns early because the code is unchanged.
                if (busy || contentCancel != null)
                {
                    Status(L.T("Wait until the current install has finished, then change the language."));
                    langCombo.SelectedIndex = Math.Max(0, Array.FindIndex(langs, x => x.Code == L.Code));
                    return;
                }
                settings.Language = code;
                settings.Save();
                // The tray icon is hidden before Application.Restart, so the old icon does not
                // stay in the notification area.
                if (tray != null) tray.Visible = false;
                Application.Restart();
            };
            right.Controls.AddRange(new Control[] { userLabel, langCombo, signInButton, settingsButton });
            header.Controls.Add(right);
            header.Controls.Add(logo); header.Controls.Add(title);

            var nav = new FlowLayoutPanel {
                Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 8, 14, 0), BackColor = Theme.Bg, WrapContents = false };
            navEvents = Theme.Button(L.T("Events"), false);
            navLiveries = Theme.Button(L.T("My liveries"), false);
            navAddons = Theme.Button(L.T("Add-ons"), false);
            navEvents.Click += (s, e) => ShowPage(0);
            navLiveries.Click += (s, e) => ShowPage(1);
            navAddons.Click += (s, e) => ShowPage(2);
            updateLink = new LinkLabel { AutoSize = true, Visible = false, LinkColor = Theme.Gold, ActiveLinkColor = Theme.Gold,
                Margin = new Padding(20, 6, 0, 0), Font = Theme.Bold };
            // The link updates in place only when a newer version is known and the updater can
            // write. Otherwise it opens the client page on the server.
            updateLink.LinkClicked += async (s, e) =>
            {
                if (newVersion != null && Updater.CanWrite()) await UpdateNow(newVersion, auto: false);
                else Open(api?.BaseUrl + "/client");
            };
            var version = Theme.Label(L.T("Version {0}", Program.Version), null, Theme.Dim);
            version.Margin = new Padding(20, 7, 0, 0);
            nav.Controls.AddRange(new Control[] { navEvents, navLiveries, navAddons, version, updateLink });

            status = Theme.Label("", null, Theme.Dim);
            status.AutoSize = false;
            status.Dock = DockStyle.Bottom;
            status.Height = 26;
            status.Padding = new Padding(14, 4, 14, 0);
            status.BackColor = Theme.Box;

            // The pages are added before the nav bar, the header and the status line. WinForms
            // docks the controls added later first, so each Fill page gets only the space left
            // over by the docked bars.
            eventsPage = BuildEventsPage();
            liveriesPage = BuildLiveriesPage();
            addonsPage = BuildAddonsPage();
            Controls.Add(eventsPage);
            Controls.Add(liveriesPage);
            Controls.Add(addonsPage);
            Controls.Add(nav);
            Controls.Add(header);
            Controls.Add(status);
            ShowPage(0);
        }

        private Panel BuildEventsPage()
        {
            var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 12) };
            // Size is set before SplitterDistance in the initializer, so a distance of 380 fits
            // within the container. FixedPanel keeps the event list's width when the window is
            // resized.
            var split = new SplitContainer { Size = new Size(1000, 500), SplitterDistance = 380, Dock = DockStyle.Fill,
                BackColor = Theme.Bg, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Padding = new Padding(0, 0, 6, 0);
            eventList = Theme.List(new[] { (L.T("Event"), 190), (L.T("Starts"), 110), (L.T("Track"), 120) });
            eventList.Dock = DockStyle.Fill;
            // Every change of selection starts a new check of the files. ShowEvent ignores results
            // for an event that is no longer selected.
            eventList.SelectedIndexChanged += async (s, e) => await ShowEvent();
            split.Panel1.Controls.Add(eventList);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Box, Padding = new Padding(16, 12, 16, 12) };
            eventTitle = Theme.Label("", Theme.Title, Theme.Gold); eventTitle.Dock = DockStyle.Top;
            eventInfo = Theme.Label("", null, Theme.Dim); eventInfo.Dock = DockStyle.Top; eventInfo.Padding = new Padding(0, 4, 0, 10);
            readyLabel = Theme.Label("", Theme.Title); readyLabel.Dock = DockStyle.Top; readyLabel.Padding = new Padding(0, 0, 0, 8);
            checkList = Theme.List(new[] { (L.T("Check"), 200), (L.T("Status"), 420) });
            checkList.Dock = DockStyle.Fill;
            checkList.BackColor = Theme.Box;

            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 10, 0, 0), WrapContents = true };
            contentButton = Theme.Button(L.T("Install cars/tracks"), true);
            contentButton.Click += async (s, e) => await InstallContent();
            installButton = Theme.Button(L.T("Install liveries"), true);
            joinButton = Theme.Button(L.T("Join race"), true);
            pageButton = Theme.Button(L.T("Event page"));
            refreshButton = Theme.Button(L.T("Check again"));
            installButton.Click += async (s, e) => await InstallLiveries();
            joinButton.Click += (s, e) => Join();
            pageButton.Click += (s, e) => { if (Selected != null) Open(Selected.page); };
            refreshButton.Click += async (s, e) => await RefreshEvents();
            row.Controls.AddRange(new Control[] { contentButton, installButton, joinButton, pageButton, refreshButton });

            // The check list fills the space left over. The labels are added in reverse order, so
            // the title ends up at the top, followed by the info line and the ready line. The
            // button row is added last, so it docks at the bottom first.
            right.Controls.Add(checkList);
            right.Controls.Add(readyLabel);
            right.Controls.Add(eventInfo);
            right.Controls.Add(eventTitle);
            right.Controls.Add(row);
            split.Panel2.Controls.Add(right);
            page.Controls.Add(split);
            // Starting cleared keeps the join, page and install buttons disabled until an event is
            // selected.
            ClearEvent();
            return page;
        }

        private Panel BuildLiveriesPage()
        {
            var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 12) };
            liveryList = Theme.List(new[] { (L.T("Car"), 230), (L.T("Livery"), 210), (L.T("Number"), 70), (L.T("For"), 150), (L.T("Used in"), 260) });
            liveryList.Dock = DockStyle.Fill;

            // lay out the form as a grid instead of fixed widths, so labels and fields line up
            // at any DPI and in every language
            var up = new Panel { Dock = DockStyle.Bottom, Height = 300, BackColor = Theme.Box, Padding = new Padding(16, 10, 16, 10) };

            var tl = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, BackColor = Color.Transparent };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            carCombo = Theme.Combo(420);
            skinCombo = Theme.Combo(420);
            forCombo = Theme.Combo(420);
            nameBox = Theme.TextBox(260); nameBox.MaxLength = 40;
            // The number box is limited to three characters, matching the 1–3 digit rule that
            // SkinChosen uses when it fills the box.
            numberBox = Theme.TextBox(60); numberBox.MaxLength = 3;
            carCombo.SelectedIndexChanged += (s, e) => FillSkins();
            skinCombo.SelectedIndexChanged += (s, e) => SkinChosen();

            uploadHead = Theme.Label(L.T("Upload a livery from your Assetto Corsa folder"), Theme.Bold, Theme.Gold);
            forLabel = Theme.Label(L.T("For"));

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
            uploadButton = Theme.Button(L.T("Upload as new livery"), true);
            replaceButton = Theme.Button(L.T("Replace the selected one"));
            uploadButton.Click += async (s, e) => await Upload(false);
            replaceButton.Click += async (s, e) => await Upload(true);
            buttons.Controls.AddRange(new Control[] { uploadButton, replaceButton });

            uploadNote = Theme.Label(L.T("The car comes from the folder you pick. Pitlane installs your livery in its own folder with a random name, so it never overwrites anybody's liveries. Delete uploads on the website (My liveries)."),
                null, Theme.Dim);
            uploadNote.MaximumSize = new Size(560, 0);

            int row = 0;
            // Each call adds one auto-sized row. A row with a null field lets the label span both
            // columns, and the row counter gives the next row index.
            void Add(Control label, Control field)
            {
                tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (field == null)
                {
                    tl.Controls.Add(label, 0, row);
                    tl.SetColumnSpan(label, 2);
                }
                else
                {
                    label.Anchor = AnchorStyles.Left;
                    tl.Controls.Add(label, 0, row);
                    tl.Controls.Add(field, 1, row);
                }
                row++;
            }
            Add(uploadHead, null);
            Add(forLabel, forCombo);
            Add(Theme.Label(L.T("Car")), carCombo);
            Add(Theme.Label(L.T("Livery folder")), skinCombo);
            Add(Theme.Label(L.T("Name")), nameBox);
            Add(Theme.Label(L.T("Race number")), numberBox);
            Add(new Label { AutoSize = true, Text = "" }, buttons);
            Add(uploadNote, null);
            tl.RowCount = row;
            foreach (Control c in tl.Controls) c.Margin = new Padding(0, 4, 10, 4);

            // The "For" choice stays hidden until RefreshMyLiveries finds that the player owns a
            // team.
            forLabel.Visible = forCombo.Visible = false;

            preview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Row };

            // the skin preview sits beside the form, so the dialog stays short
            up.Controls.Add(tl);
            up.Controls.Add(preview);
            // The panel's height follows the table's preferred height, and the preview takes the
            // width to the right of the table. For example, a 500×240 table with 16/10 padding
            // gives a height of 260, and the preview starts at x=532.
            up.Layout += (s, e) =>
            {
                var want = tl.PreferredSize;
                tl.Location = new Point(up.Padding.Left, up.Padding.Top);
                int height = want.Height + up.Padding.Vertical;
                // Setting Height starts another layout pass. The inequality check ends that loop
                // once the height matches.
                if (up.Height != height) up.Height = height;
                int x = up.Padding.Left + want.Width + 16;
                preview.Bounds = new Rectangle(x, up.Padding.Top,
                    Math.Max(0, up.ClientSize.Width - up.Padding.Right - x), want.Height);
            };

            // small gap between the livery list and the upload form (Dock=Bottom stacks controls)
            var gap = new Panel { Dock = DockStyle.Bottom, Height = 10 };
            page.Controls.Add(liveryList);
            page.Controls.Add(gap);
            page.Controls.Add(up);
            return page;
        }

        private void ShowPage(int page)
        {
            eventsPage.Visible = page == 0;
            liveriesPage.Visible = page == 1;
            addonsPage.Visible = page == 2;
            navEvents.ForeColor = page == 0 ? Theme.Gold : Theme.Text;
            navLiveries.ForeColor = page == 1 ? Theme.Gold : Theme.Text;
            navAddons.ForeColor = page == 2 ? Theme.Gold : Theme.Text;
            // The car list is filled the first time the liveries page opens, because it scans
            // every car folder. ShowSettings clears it so the next visit scans again.
            if (page == 1 && carCombo.Items.Count == 0) FillCars();
            // The add-ons list is rebuilt on every visit, so the installed states are read from
            // disk again each time.
            if (page == 2) ShowAddons();
        }

        // ------------------------------------------------------------------ add-ons page

        private Panel BuildAddonsPage()
        {
            var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 12) };
            addonList = Theme.List(new[] { (L.T("Add-on"), 260), (L.T("Car"), 240), (L.T("Version"), 80), (L.T("Status"), 220) });
            addonList.Dock = DockStyle.Fill;
            // Selecting an add-on only updates the text and the buttons. Nothing is installed
            // until a button is clicked.
            addonList.SelectedIndexChanged += (s, e) => AddonChosen();

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Theme.Box, Padding = new Padding(16, 10, 16, 10) };
            addonInfo = Theme.Label("", null, Theme.Dim);
            addonInfo.AutoSize = false;
            addonInfo.Dock = DockStyle.Fill;
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, BackColor = Color.Transparent };
            addonInstall = Theme.Button(L.T("Install"), true);
            addonRemove = Theme.Button(L.T("Remove"));
            addonAuto = new CheckBox { AutoSize = true, Text = L.T("Install and update add-ons for my cars automatically"), ForeColor = Theme.Text,
                BackColor = Color.Transparent, Checked = settings.AutoAddons, Margin = new Padding(16, 8, 0, 0) };
            addonInstall.Click += async (s, e) => await InstallAddon();
            addonRemove.Click += async (s, e) => await RemoveAddon();
            // Turning automatic add-ons on saves the setting and syncs right away. Turning it off
            // only saves the setting and removes nothing.
            addonAuto.CheckedChanged += async (s, e) =>
            {
                settings.AutoAddons = addonAuto.Checked;
                settings.Save();
                if (addonAuto.Checked) await SyncAddons();
            };
            row.Controls.AddRange(new Control[] { addonInstall, addonRemove, addonAuto });
            bottom.Controls.Add(addonInfo);
            bottom.Controls.Add(row);

            var gap = new Panel { Dock = DockStyle.Bottom, Height = 10 };
            page.Controls.Add(addonList);
            page.Controls.Add(gap);
            page.Controls.Add(bottom);
            // Both buttons start disabled until AddonChosen finds an add-on whose state allows the
            // action.
            addonInstall.Enabled = addonRemove.Enabled = false;
            return page;
        }

        private Addon SelectedAddon => addonList.SelectedItems.Count > 0 ? addonList.SelectedItems[0].Tag as Addon : null;

        private void ShowAddons()
        {
            // The list is rebuilt from the addons field. Selection goes back to the same add-on id
            // if it is still listed, and otherwise to the first add-on.
            var keep = SelectedAddon?.id;
            addonList.BeginUpdate();
            addonList.Items.Clear();
            foreach (var a in addons)
            {
                var state = ac == null ? AddonState.NoCar : Addons.State(ac, a);
                var item = new ListViewItem(new[] { a.name, a.car_name, a.version, Addons.Describe(state) }) { Tag = a };
                // Installed add-ons are shown in the OK colour and not-installed ones dimmed.
                // Every other state, such as Update or NoCar, gets the warning colour.
                item.ForeColor = state == AddonState.Installed ? Theme.Ok : state == AddonState.NotInstalled ? Theme.Dim : Theme.Warn;
                addonList.Items.Add(item);
            }
            addonList.EndUpdate();
            var pick = addonList.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Addon)i.Tag).id == keep)
                       ?? addonList.Items.Cast<ListViewItem>().FirstOrDefault();
            if (pick != null) pick.Selected = true;
            AddonChosen();
        }

        private void AddonChosen()
        {
            var a = SelectedAddon;
            // With nothing selected, the text says there are no add-ons only when the list is
            // truly empty. Otherwise it stays blank.
            if (a == null) { addonInfo.Text = addons.Count == 0 ? L.T("No add-ons on Pitlane yet.") : ""; addonInstall.Enabled = addonRemove.Enabled = false; return; }
            var state = ac == null ? AddonState.NoCar : Addons.State(ac, a);
            addonInfo.Text = L.T("{0} for the {1} (version {2})", a.name, a.car_name, a.version) + "\n" + a.description + "\n\n"
                             + L.T("Only adds CSP files to the car's extension folder: the car's checksum stays the same, so you can join with or without it. If you have your own CSP settings for this car (ext_config.ini), they are kept and backed up.");
            // Install doubles as Update. Remove is also enabled in the Update state, so an
            // outdated add-on can be removed without updating it first.
            addonInstall.Text = state == AddonState.Update ? L.T("Update") : L.T("Install");
            addonInstall.Enabled = !busy && (state == AddonState.NotInstalled || state == AddonState.Update);
            addonRemove.Enabled = !busy && (state == AddonState.Installed || state == AddonState.Update);
        }

        private async Task RefreshAddons()
        {
            // Only an ApiException is caught here, and it keeps the previous add-on list. Sync
            // still runs after a successful reload.
            if (api == null || me == null) return;
            try
            {
                var r = await api.AddonsAsync();
                addons = r.addons ?? new List<Addon>();
            }
            catch (ApiException) { return; }
            await SyncAddons();
            if (addonsPage.Visible) ShowAddons();
        }

        /// <summary>Installs (or updates) the add-on for every car the player has, when automatic add-ons are on.</summary>
        private async Task SyncAddons()
        {
            // SyncAddons does nothing unless automatic add-ons are on, and it skips its work
            // during another sync or a user-started action.
            if (!settings.AutoAddons || ac == null || api == null || addonsBusy || busy) return;
            addonsBusy = true;
            try
            {
                int done = 0;
                foreach (var a in addons)
                {
                    // The install state is read on a worker thread because it touches the car
                    // folders on disk. The add-ons are then installed one after another on this
                    // thread.
                    var state = await Task.Run(() => Addons.State(ac, a));
                    if (state == AddonState.NotInstalled || state == AddonState.Update)
                    {
                        // The catch sits outside the loop, so the first add-on that fails stops
                        // the rest. The count reports only the add-ons finished before that.
                        await Addons.Install(api, ac, a, new Progress<string>(m => Status(L.T("Add-on: {0}", m))));
                        done++;
                    }
                }
                if (done > 0) Status(L.T("Installed or updated {0} add-on(s). See the Add-ons tab.", done));
            }
            catch (Exception ex) { Status(L.T("Could not install an add-on: {0}", ex.Message)); }
            finally { addonsBusy = false; }
            if (addonsPage.Visible) ShowAddons();
        }

        private async Task InstallAddon()
        {
            var a = SelectedAddon;
            // InstallAddon returns without action while any other user action holds busy. The
            // buttons are disabled until ShowAddons and AddonChosen set them again.
            if (a == null || ac == null || busy) return;
            busy = true;
            addonInstall.Enabled = addonRemove.Enabled = false;
            try
            {
                await Addons.Install(api, ac, a, new Progress<string>(m => Status(L.T("Add-on: {0}", m))));
                Status(L.T("{0} installed for the {1}.", a.name, a.car_name));
            }
            catch (Exception ex) { Status(L.T("Could not install {0}: {1}", a.name, ex.Message)); }
            finally { busy = false; }
            // Rebuilding the list re-reads the state on disk, so the buttons match whether the
            // install worked or failed.
            ShowAddons();
        }

        private async Task RemoveAddon()
        {
            var a = SelectedAddon;
            if (a == null || ac == null || busy) return;
            // automatic add-ons would put it straight back: turn that off for one-off removals
            if (settings.AutoAddons && MessageBox.Show(L.T(
                    "Automatic add-ons are on, so the app would install it again. Switch automatic add-ons off and remove {0}?", a.name), "Pitlane Client",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Unchecking the box fires its handler, which saves AutoAddons as off before the
            // removal starts.
            if (settings.AutoAddons) addonAuto.Checked = false;
            busy = true;
            addonInstall.Enabled = addonRemove.Enabled = false;
            try
            {
                // Removal runs on a worker thread because it works on files in the car folder.
                await Task.Run(() => Addons.Remove(ac, a));
                Status(L.T("{0} removed; your own files for the car are back as they were.", a.name));
            }
            catch (Exception ex) { Status(L.T("Could not remove {0}: {1}", a.name, ex.Message)); }
            finally { busy = false; }
            ShowAddons();
        }

        private void Status(string text) { status.Text = text; }

        private static void Open(string url)
        {
            // A null or empty address is ignored. Failure to open it is shown to the player with
            // the error text.
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(L.T("Could not open {0}", url) + "\n" + ex.Message, "Pitlane Client"); }
        }

        // -------------------------------------------------------------- session

        private async Task Startup()
        {
            // the new version announces itself right after the updater restarted the app
            if (Program.JustUpdated)
            {
                // The balloon is shown by the new process itself when it starts after an update.
                EnsureTray();
                tray.ShowBalloonTip(8000, L.T("Pitlane Client updated"), L.T("You now have version {0}.", Program.Version), ToolTipIcon.Info);
            }
            // A saved folder that no longer qualifies is searched for again. The result is saved
            // only when the search found something, so an empty result never replaces a stored
            // path.
            if (!AcFolder.IsAcFolder(settings.AcFolder))
            {
                settings.AcFolder = AcFolder.Find();
                if (settings.AcFolder != "") settings.Save();
            }
            if (AcFolder.IsAcFolder(settings.AcFolder))
            {
                ac = new AcFolder(settings.AcFolder);
                // Errors from ContentInstall.CleanStaging are ignored, so a locked leftover file
                // does not stop startup.
                try { ContentInstall.CleanStaging(ac); } catch (Exception) { }
            }
            else
            {
                MessageBox.Show(L.T("Pitlane Client could not find Assetto Corsa. Please choose its folder (the one with acs.exe)."),
                    "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // ShowSettings already starts Connect when the player confirms, so returning here
                // avoids a second connection. If the dialog is cancelled, Connect still runs, with
                // no game folder.
                if (ShowSettings()) return;
            }
            await Connect();
        }

        private async Task Connect()
        {
            // Any earlier client is disposed before a new one is built from the current server URL
            // and token. The player is treated as signed out until MeAsync succeeds.
            api?.Dispose();
            api = new Api(settings.ServerUrl, settings.GetToken());
            me = null;
            _ = CheckUpdate();   // fire & forget: appears in the top bar when a new client is out
            // Without a stored token, the window goes straight to the signed-out state and makes
            // no request.
            if (settings.GetToken() == "")
            {
                SignedOut(L.T("Sign in with Steam to see your events."));
                return;
            }
            try
            {
                me = await api.MeAsync();
                // The driver name is shown when the player has one, and the Steam name otherwise.
                userLabel.Text = string.IsNullOrEmpty(me.driver_name) ? me.steam_name : me.driver_name;
                signInButton.Text = L.T("Sign out");
                await RefreshEvents();
                await RefreshMyLiveries();
            }
            catch (ApiException ex)
            {
                // Only a signed-out error clears the stored token. Other API errors, such as the
                // server being offline, keep it, so a later Connect can try again.
                if (ex.SignedOut)
                {
                    settings.SetToken(""); settings.Save();
                    SignedOut(L.T("Your sign-in has ended (unlinked?). Please sign in again."));
                }
                else Status(ex.Message);
            }
        }

        private void SignedOut(string msg)
        {
            // SignedOut clears every account-bound list and the heartbeat map, but keeps api and
            // ac, so signing in again does not need the folder again.
            me = null;
            userLabel.Text = "";
            signInButton.Text = L.T("Sign in with Steam");
            events.Clear();
            eventList.Items.Clear();
            ClearEvent();
            lock (readyMap) readyMap.Clear();
            liveryList.Items.Clear();
            addons.Clear();
            addonList.Items.Clear();
            AddonChosen();
            Status(msg);
        }

        // ------------------------------------------------------------------ updates

        /// <summary>Looks for a newer client on the server (top banner + tray notification).</summary>
        private async Task CheckUpdate()
        {
            // Returns while an update is being applied. Network or server errors are ignored, and
            // the 30-minute timer tries again.
            if (api == null || updating) return;
            ClientInfo info;
            try { info = await api.ClientInfoAsync(); }
            catch (Exception) { return; }   // offline or old server: fine, try again later
            if (info == null || !Updater.IsNewer(info.version)) return;
            newVersion = info;
            bool canDo = Updater.CanWrite();
            updateLink.Text = canDo
                ? L.T("Pitlane Client {0} is available: update now", info.version)
                : L.T("Pitlane Client {0} is available: download", info.version);
            updateLink.Visible = true;
            // When auto-update is on and the updater can write, the update starts right away and
            // no balloon is shown.
            if (settings.AutoUpdate && canDo) { await UpdateNow(info, auto: true); return; }
            // The link stays visible for every check, but the balloon and the flash happen once
            // per version.
            if (notifiedVersion != info.version)
            {
                notifiedVersion = info.version;
                EnsureTray();
                noticeUrl = null;   // this balloon has no page to open
                tray.ShowBalloonTip(20000, L.T("Pitlane Client {0} is available", info.version),
                    canDo ? L.T("Click \"update now\" in the app to install it.") : L.T("Download it from the Pitlane website (Client app page)."),
                    ToolTipIcon.Info);
                if (WindowState == FormWindowState.Minimized || !ContainsFocus) FlashWindow();
            }
        }

        /// <summary>Downloads the new client, then restarts into it.</summary>
        private async Task UpdateNow(ClientInfo info, bool auto)
        {
            // Flags concurrent calls, so a second click or an auto-update arriving during a
            // download does nothing.
            if (updating) return;
            updating = true;
            try
            {
                Status(L.T("Downloading Pitlane Client {0}…", info.version));
                string err;
                // Download reports failure by returning an error text. A null result means the
                // files are ready, and an exception is treated the same way as an error text.
                try { err = await Updater.Download(info); }
                catch (Exception ex) { err = ex.Message; }
                if (err != null)
                {
                    Status(L.T("Could not update Pitlane Client ({0}). Click the update link to download it from the website.", err));
                    updateLink.Text = L.T("Pitlane Client {0} is available: download", info.version);
                    newVersion = null;
                    return;
                }
                // wait until any running download or install has finished
                while (busy || contentCancel != null || addonsBusy || serverLiveriesBusy)
                {
                    Status(L.T("Pitlane Client {0} is ready: it restarts when the current install has finished.", info.version));
                    await Task.Delay(3000);
                }
                Status(L.T("Restarting with Pitlane Client {0}…", info.version));
                // Passing the minimized state lets the restarted client start minimized as well.
                // Only a failure to apply is shown in a message box, and only when the update was
                // started by hand.
                try { Updater.Apply(WindowState == FormWindowState.Minimized); }
                catch (Exception ex)
                {
                    Status(L.T("Could not update Pitlane Client: {0}", ex.Message));
                    if (!auto) MessageBox.Show(L.T("Could not install the update: {0}", ex.Message),
                        "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (tray != null) tray.Visible = false;
                Application.Exit();
            }
            finally { updating = false; }
        }

        private async Task SignInOrOut()
        {
            // During sign-in the button cancels. When signed in, it signs out. Otherwise it starts
            // a browser sign-in.
            if (signInCancel != null) { signInCancel.Cancel(); return; }
            if (me != null)   // sign out on this PC
            {
                if (MessageBox.Show(L.T("Sign out of Pitlane Client on this PC?"), "Pitlane Client",
                        MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                settings.SetToken(""); settings.Save();
                SignedOut(L.T("Signed out. (The link is still listed on your Pitlane profile page, where you can remove it.)"));
                return;
            }
            signInCancel = new CancellationTokenSource();
            signInButton.Text = L.T("Cancel sign-in");
            Status(L.T("Your browser opens Pitlane: sign in with Steam there and click Allow."));
            try
            {
                // A null token means the sign-in was cancelled. Any exception, including one from
                // cancelling, is reported as a failed sign-in, and the finally block frees the
                // button for the next attempt.
                var token = await SignIn.RunAsync(settings.ServerUrl, signInCancel.Token);
                if (token == null) { Status(L.T("Sign-in cancelled.")); signInButton.Text = L.T("Sign in with Steam"); return; }
                settings.SetToken(token); settings.Save();
                // Activate brings the window back in front of the browser before the account
                // loads.
                Activate();
                await Connect();
            }
            catch (Exception ex)
            {
                Status(L.T("Sign-in failed: {0}", ex.Message));
                signInButton.Text = L.T("Sign in with Steam");
            }
            finally { signInCancel = null; }
        }

        private bool ShowSettings()
        {
            using (var dlg = new SettingsForm(settings))
            {
                // busy is set while the modal dialog is open, so the refresh timer and the syncs
                // skip their work.
                busy = true;   // no background refresh or sync while the dialog is open
                var answer = dlg.ShowDialog(this);
                busy = false;
                if (answer != DialogResult.OK) return false;
                // Changing the server drops the token, so the following Connect starts signed out
                // instead of sending the old token to another server.
                bool serverChanged = dlg.Server != settings.ServerUrl;
                settings.Server = dlg.Server;
                settings.AcFolder = dlg.AcFolder;
                settings.JoinHost = dlg.JoinHost;
                settings.AutoUpdate = dlg.AutoUpdate;
                if (serverChanged) settings.SetToken("");
                settings.Save();
                // The folder object is rebuilt from the saved path, or set to null when the path
                // does not qualify. The car list is cleared so the next visit scans the new
                // folder.
                ac = AcFolder.IsAcFolder(settings.AcFolder) ? new AcFolder(settings.AcFolder) : null;
                carCombo.Items.Clear();
                if (liveriesPage.Visible) FillCars();
                _ = Connect();
                return true;
            }
        }

        // ----------------------------------------------------------------- events

        private RaceEvent Selected => eventList.SelectedItems.Count > 0 ? eventList.SelectedItems[0].Tag as RaceEvent : null;

        private async Task RefreshEvents(bool quiet = false)
        {
            // Quiet refreshes, from the timer and from balloon clicks, leave the status line alone
            // unless the load fails.
            if (api == null || me == null) return;
            var keep = Selected?.id;
            if (!quiet) Status(L.T("Loading events…"));
            try
            {
                // Each refresh replaces the event list and the two livery lists together. A
                // missing array becomes an empty list.
                var r = await api.EventsAsync();
                events = r.events ?? new List<RaceEvent>();
                serverLiveries = r.server_liveries ?? new List<EventLivery>();
                stockLiveries = r.stock_liveries ?? new List<EventLivery>();
            }
            catch (ApiException ex)
            {
                if (ex.SignedOut) { SignedOut(L.T("Your sign-in has ended. Please sign in again.")); return; }
                Status(ex.Message); return;
            }
            eventList.BeginUpdate();
            eventList.Items.Clear();
            foreach (var ev in events)
            {
                var item = new ListViewItem(new[] {
                    ev.name, ev.StartLocal?.ToString("ddd dd/MM HH:mm") ?? "–", ev.track_name }) { Tag = ev };
                // Events the player is registered for are shown in gold.
                if (ev.registered != null) item.ForeColor = Theme.Gold;
                eventList.Items.Add(item);
            }
            eventList.EndUpdate();
            // Selection goes, in order, to the previously selected event, then to the first
            // registered event, then to the first event.
            var pick = eventList.Items.Cast<ListViewItem>().FirstOrDefault(i => ((RaceEvent)i.Tag).id == keep)
                       ?? eventList.Items.Cast<ListViewItem>().FirstOrDefault(i => ((RaceEvent)i.Tag).registered != null)
                       ?? eventList.Items.Cast<ListViewItem>().FirstOrDefault();
            if (pick != null) { pick.Selected = true; await ShowEvent(); }
            else { ClearEvent(); Status(L.T("No upcoming events with registration.")); }
            // The background steps run one after another: readiness for the heartbeat, the livery
            // sync, then the add-on reload and sync.
            await CheckAllEvents();   // feeds the heartbeat (which event is ready here)
            await SyncServerLiveries();
            await RefreshAddons();
        }

        /// <summary>Downloads the liveries the upcoming events use, so the player has the
        /// right cars without doing anything.
        /// Runs in the background after every events refresh; one run at a time.</summary>
        private async Task SyncServerLiveries()
        {
            // Like SyncAddons, this skips its work during a user action or another run of the same
            // sync.
            if (ac == null || api == null || serverLiveriesBusy || busy) return;
            serverLiveriesBusy = true;
            int installed = 0;
            try
            {
                var progress = new Progress<string>(m => Status(L.T("Liveries: {0}", m)));
                // The steps run in order: the server's own liveries, the liveries each event's
                // check says are missing, the stock liveries, and the track skins. Each step adds
                // the number of files it installed.
                installed += await Checks.InstallServerLiveries(api, ac, serverLiveries, progress);
                var acNow = ac;
                foreach (var ev in events.ToList())
                {
                    // Each event is checked on a worker thread with the folder captured in acNow.
                    // Only events whose check lists downloads trigger a livery install.
                    var r = await Task.Run(() => Checks.Run(acNow, ev, null));
                    if (r.Downloads.Count > 0) installed += await Checks.InstallLiveries(api, ac, r, progress);
                }
                installed += await Checks.InstallStockLiveries(api, ac, stockLiveries, progress);
                // track skins of the events
                foreach (var ev in events.ToList())
                    if (ev.track_skin != null)
                        installed += await TrackSkins.Download(api, ac, ev.track_skin, progress);
                if (installed > 0) Status(L.T("Installed {0} livery file(s) used in races.", installed));
            }
            catch (Exception ex) { Status(L.T("Could not install liveries: {0}", ex.Message)); }
            finally { serverLiveriesBusy = false; }
            // check the picked event again with the new files
            if (installed > 0 && Selected != null && !busy) await ShowEvent();
        }

        private void ClearEvent()
        {
            // ClearEvent blanks the detail panel. The content button is left alone because it may
            // be acting as a cancel button.
            eventTitle.Text = ""; eventInfo.Text = ""; readyLabel.Text = "";
            checkList.Items.Clear();
            joinButton.Enabled = pageButton.Enabled = installButton.Enabled = false;
        }

        private async Task ShowEvent()
        {
            var ev = Selected;
            if (ev == null) { ClearEvent(); return; }
            eventTitle.Text = ev.name;
            // The info line adds the server name and start time only when they are present,
            // followed by the track, the car names and the taken/total driver count.
            eventInfo.Text = (string.IsNullOrEmpty(ev.server) ? "" : ev.server + "\n")
                + (ev.StartLocal is DateTime start ? L.T("Race: {0}", start.ToString("dddd d MMMM yyyy, HH:mm")) + "\n" : "")
                + ev.track_name + " · " + string.Join(", ", (ev.cars ?? new List<CarRef>()).Select(c => c.name))
                + " · " + L.T("{0}/{1} drivers", ev.taken, ev.total);
            pageButton.Enabled = true;

            if (ac == null)
            {
                readyLabel.Text = L.T("Choose your Assetto Corsa folder in Settings");
                readyLabel.ForeColor = Theme.Warn;
                checkList.Items.Clear();
                joinButton.Enabled = installButton.Enabled = false;
                // While contentCancel is set, the content button is the cancel button and stays
                // enabled.
                if (contentCancel == null) contentButton.Enabled = false;
                return;
            }
            readyLabel.Text = L.T("Checking…");
            readyLabel.ForeColor = Theme.Dim;
            joinButton.Enabled = installButton.Enabled = false;
            if (contentCancel == null) contentButton.Enabled = false;
            Status(L.T("Checking your files against the server…"));

            // The add-on list is copied before the background check, so a refresh that replaces it
            // cannot change what the check reads.
            var addonsNow = addons.ToList();
            Readiness r;
            try { r = await Task.Run(() => Checks.Run(ac, ev, addonsNow)); }
            catch (Exception ex) { Status(L.T("Check failed: {0}", ex.Message)); return; }

            // If the player picked another event while the check ran, this result is dropped. The
            // newer selection runs its own ShowEvent.
            if (Selected != ev) return;
            readiness = r;
            // The map is updated right away, so the heartbeat reports the new result before the
            // next CheckAllEvents.
            lock (readyMap) readyMap[ev.id] = r.Ready;
            checkList.BeginUpdate();
            checkList.Items.Clear();
            foreach (var line in r.Lines)
            {
                // Each check line gets a symbol and a colour by level. Lines with no level get a
                // blank prefix and the dim colour.
                string prefix = line.Level == Level.Ok ? "✔  " : line.Level == Level.Bad ? "✖  " : line.Level == Level.Warn ? "!  " : "   ";
                var item = new ListViewItem(new[] { prefix + line.What, line.Status }) {
                    ForeColor = line.Level == Level.Ok ? Theme.Ok : line.Level == Level.Bad ? Theme.Bad : line.Level == Level.Warn ? Theme.Warn : Theme.Dim };
                checkList.Items.Add(item);
            }
            checkList.EndUpdate();
            // The status column takes the rest of the width, but never less than 300. For example,
            // a 640-pixel list with a 200-pixel first column gives 436.
            checkList.Columns[1].Width = Math.Max(300, checkList.ClientSize.Width - checkList.Columns[0].Width - 4);

            installButton.Enabled = r.Downloads.Count > 0;
            if (contentCancel == null)
            {
                // The button text names the single item when there is one, and shows a count when
                // there are more.
                contentButton.Enabled = r.Content.Count > 0;
                contentButton.Text = r.Content.Count == 1 ? L.T("Install {0}", r.Content[0].Label)
                    : r.Content.Count > 1 ? L.T("Install {0} cars/tracks", r.Content.Count) : L.T("Install cars/tracks");
            }
            // Join needs both passing checks and a join description from the server. Without the
            // join description the event is only ready, not open.
            joinButton.Enabled = r.Ready && ev.join != null;
            bool practice = ev.join != null && ev.join.phase == "practice";
            joinButton.Text = practice ? L.T("Join practice") : L.T("Join race");
            if (r.Ready)
            {
                readyLabel.Text = ev.join == null
                    ? L.T("Ready (the server isn't running this event yet)")
                    : practice
                        ? ev.StartLocal is DateTime ws ? L.T("Ready for practice (race weekend {0})", ws.ToString("ddd d MMM, HH:mm")) : L.T("Ready for practice")
                        : L.T("Ready to race");
                readyLabel.ForeColor = Theme.Ok;
            }
            else { readyLabel.Text = L.T("Not ready yet"); readyLabel.ForeColor = Theme.Bad; }
            Status(L.T("Checked {0}.", DateTime.Now.ToString("HH:mm")));
        }

        private async Task InstallLiveries()
        {
            if (readiness == null || ac == null || busy) return;
            // A user install is refused while the background sync runs, so that two livery
            // installs never run at once.
            if (serverLiveriesBusy)
            {
                Status(L.T("Liveries are already being installed in the background, one moment…"));
                return;
            }
            busy = true;
            installButton.Enabled = false;
            try
            {
                int n = await Checks.InstallLiveries(api, ac, readiness, new Progress<string>(Status));
                Status(L.T("Installed {0} livery files.", n));
            }
            catch (ApiException ex) { Status(ex.Message); }
            catch (IOException ex) { Status(L.T("Could not write to your Assetto Corsa folder: {0}", ex.Message)); }
            catch (UnauthorizedAccessException ex) { Status(L.T("Could not write to your Assetto Corsa folder: {0}", ex.Message)); }
            finally { busy = false; }
            // The event is checked again afterwards in every case, so the panel shows which files
            // are still missing.
            await ShowEvent();
        }

        /// <summary>Downloads the cars/tracks this event needs and installs them.
        /// While it runs, the button cancels it.</summary>
        private async Task InstallContent()
        {
            // While an install runs, the same button cancels it through the token.
            if (contentCancel != null) { contentCancel.Cancel(); return; }
            if (readiness == null || ac == null || busy || readiness.Content.Count == 0) return;
            // A copy of the content list is passed, so ShowEvent replacing readiness during the
            // install does not change the list being installed.
            await InstallItems(readiness.Content.ToList());
            await ShowEvent();
        }

        /// <summary>
        /// Returns true only when every item was installed. A cancel, a refusal or an error returns
        /// false. When another install is running, it returns false right away.
        /// </summary>
        private async Task<bool> InstallItems(List<ContentItem> items)
        {
            if (contentCancel != null || ac == null) return false;   // another install is running
            busy = true;
            // From here until the finally block, the content button is a cancel button, and
            // contentCancel tells other code that an install is running.
            contentCancel = new CancellationTokenSource();
            contentButton.Text = L.T("Cancel download");
            contentButton.Enabled = true;
            bool ok = true;
            try
            {
                foreach (var it in items)
                {
                    var progress = new Progress<string>(Status);
                    // An item with a usable page that has not been tried yet first shows the page
                    // dialog. A Cancel there stops all remaining items.
                    if (ContentInstall.Usable(it.Page) && !pageTried.Contains(it.Key))
                    {
                        var ch = PageDownload.Ask(this, it, out var archive);
                        if (ch == PageChoice.Cancel) { ok = false; Status(L.T("Not installed: {0}.", it.Label)); break; }
                        if (ch == PageChoice.File)
                        {
                            try
                            {
                                await ContentInstall.InstallFromFile(ac, it, archive, progress, contentCancel.Token);
                                // A successful install from the chosen archive marks the page as
                                // tried and skips the server download for this item.
                                pageTried.Add(it.Key);
                                continue;
                            }
                            // broken or incomplete third-party archive: say so, and offer the
                            // SYRIDEX server copy only when the server has one
                            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException || ex is IOException)
                            {
                                pageTried.Add(it.Key);
                                // A broken page archive with no server copy is rethrown and
                                // reported by the outer catch. With a server copy, the player may
                                // fall through to the server download below.
                                if (!ContentInstall.Usable(it.Url)) throw;
                                if (MessageBox.Show(ex.Message + "\n\n" + L.T(
                                        "Download {0} from the SYRIDEX server instead?", it.Label),
                                        "Pitlane Client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                                {
                                    ok = false; Status(L.T("Not installed: {0}.", it.Label)); break;
                                }
                            }
                        }
                        // ch == Backup, or the server's version was chosen for a bad page archive
                    }
                    else if (pageTried.Contains(it.Key) && ContentInstall.Usable(it.Url))
                    {
                        Status(L.T("Installing the server's version of {0} from the SYRIDEX server…", it.Label));
                    }
                    // the page could not provide it, or the page has nothing else
                    if (!ContentInstall.Usable(it.Url))
                        throw new InvalidOperationException(L.T("{0} has no other download than its OverTake.gg page.", it.Label));
                    await ContentInstall.Install(ac, it, progress, contentCancel.Token);
                }
                if (ok) Status(items.Count == 1 ? L.T("Installed {0}.", items[0].Label) : L.T("Installed {0} cars/tracks.", items.Count));
                // a newly installed car may still need the server's liveries
                if (ok && items.Any(x => x.Kind == "car"))
                    liveriesAfterInstall = true;
            }
            catch (OperationCanceledException)
            {
                ok = false;
                Status(L.T("Download stopped. Click Install again to continue where it stopped."));
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is HttpRequestException
                || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is NotSupportedException)
            {
                ok = false;
                Status(ex.Message);
                MessageBox.Show(ex.Message, "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The token is disposed and cleared on every exit, so the next install can start
                // and the button shows its install text again.
                contentCancel.Dispose(); contentCancel = null;
                contentButton.Text = L.T("Install cars/tracks");
                busy = false;
            }
            if (liveriesAfterInstall)
            {
                liveriesAfterInstall = false;
                // By now busy is false, so the sync is not skipped, and it checks the selected
                // event again once liveries are added.
                await SyncServerLiveries();   // installs them (and redraws a picked event via busy=false)
            }
            return ok;
        }

        private void Join()
        {
            var ev = Selected;
            // The button path needs a passing check of the selected event. Heartbeat joins call
            // StartJoin directly.
            if (ev == null || readiness == null || !readiness.Ready || ev.join == null) return;
            StartJoin(ev.join);
        }

        // -------------------------------------------------------------- liveries

        private async Task RefreshMyLiveries()
        {
            if (api == null || me == null) return;
            // An API error keeps the previous livery list on screen.
            try { myLiveries = (await api.MyLiveriesAsync()).liveries ?? new List<MyLivery>(); }
            catch (ApiException ex) { Status(ex.Message); return; }
            liveryList.BeginUpdate();
            liveryList.Items.Clear();
            foreach (var l in myLiveries)
            {
                liveryList.Items.Add(new ListViewItem(new[] {
                    l.car_name, l.name, l.number,
                    string.IsNullOrEmpty(l.team) ? L.T("Me") : L.T("Team {0}", l.team), l.in_use }) { Tag = l });
            }
            liveryList.EndUpdate();
            // Liveries with no team name count as the player's own. The rest count toward the
            // team's limit.
            int mine = myLiveries.Count(l => string.IsNullOrEmpty(l.team));
            int teamCount = myLiveries.Count - mine;
            uploadHead.Text = me.team_id != 0
                ? L.T("Upload a livery from your Assetto Corsa folder  (yours {0}/{1}, team {2}, max {3} per car)", mine, me.max_liveries, teamCount, me.max_team_liveries)
                : L.T("Upload a livery from your Assetto Corsa folder  (yours {0}/{1})", mine, me.max_liveries);
            int chosen = forCombo.SelectedIndex;
            forCombo.Items.Clear();
            forCombo.Items.Add(L.T("Me ({0}/{1})", mine, me.max_liveries));
            if (me.team_owner) forCombo.Items.Add(L.T("The team: {0} (max {1} per car)", me.team, me.max_team_liveries));
            // The previous choice is kept only when it is still within range. For example, index 1
            // falls back to 0 when the player no longer owns a team and only "Me" is listed.
            forCombo.SelectedIndex = chosen > 0 && chosen < forCombo.Items.Count ? chosen : 0;
            forLabel.Visible = forCombo.Visible = me.team_owner;
        }

        private void FillCars()
        {
            carCombo.Items.Clear();
            skinCombo.Items.Clear();
            if (ac == null) return;
            // The car scan runs on the UI thread, so a wait cursor is shown until it ends, even
            // when it throws.
            Cursor = Cursors.WaitCursor;   // folder scan of every car (mods included)
            try
            {
                foreach (var car in ac.Cars())
                    carCombo.Items.Add(new Choice(car.val, car.label));
            }
            finally { Cursor = Cursors.Default; }
        }

        private void FillSkins()
        {
            skinCombo.Items.Clear();
            // Changing the car clears the skins and the preview. The name and number boxes keep
            // their text until a skin is picked.
            preview.Image = null;
            var car = carCombo.SelectedItem as Choice;
            if (car == null || ac == null) return;
            foreach (var skin in ac.Skins(car.Id))
                skinCombo.Items.Add(new Choice(skin.val, skin.label));
        }

        private string SkinDir
        {
            get
            {
                var car = carCombo.SelectedItem as Choice;
                var skin = skinCombo.SelectedItem as Choice;
                if (car == null || skin == null) return null;
                // Returns null when either combo has no selection. Upload and SkinChosen both stop
                // on null.
                return Path.Combine(ac.SkinsDir(car.Id), skin.Id);
            }
        }

        private void SkinChosen()
        {
            var dir = SkinDir;
            preview.Image = null;
            if (dir == null) return;
            var shot = Path.Combine(dir, "preview.jpg");
            if (File.Exists(shot))
            {
                try
                {
                    // The image reads its stream as long as it lives, so the stream is not disposed.
                    preview.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(shot)));
                }
                catch (Exception) { }
            }
            var ui = Path.Combine(dir, "ui_skin.json");
            // The name comes from skinname in ui_skin.json, and the folder name is used when that
            // is missing.
            nameBox.Text = AcFolder.UiName(ui, "skinname") ?? Path.GetFileName(dir);
            // Setting Text is not limited by MaxLength, so the name is cut to MaxLength here.
            if (nameBox.Text.Length > nameBox.MaxLength) nameBox.Text = nameBox.Text.Substring(0, nameBox.MaxLength);
            string number = AcFolder.UiName(ui, "number") ?? "";
            // Only a number of one to three digits is taken. Anything else leaves the box empty.
            numberBox.Text = Regex.IsMatch(number, @"^\d{1,3}$") ? number : "";
        }

        /// <summary>
        /// Only files with these extensions are packed, compared in lower case. The check at 1266
        /// further requires a .dds or .png texture among them.
        /// </summary>
        private static readonly string[] UploadTypes = { ".dds", ".png", ".jpg", ".jpeg", ".json", ".ini" };

        private async Task Upload(bool replace)
        {
            if (api == null || me == null) { MessageBox.Show(L.T("Sign in first."), "Pitlane Client"); return; }
            var dir = SkinDir;
            if (dir == null) { MessageBox.Show(L.T("Pick a car and one of its livery folders."), "Pitlane Client"); return; }
            string car = ((Choice)carCombo.SelectedItem).Id;
            int? replaceId = null;
            if (replace)
            {
                // Replacing needs a selected upload that the player may edit and that belongs to
                // the same car. The same upload id is then sent to the server.
                if (!(liveryList.SelectedItems.Count > 0 && liveryList.SelectedItems[0].Tag is MyLivery old))
                { MessageBox.Show(L.T("Select the upload to replace in the list above."), "Pitlane Client"); return; }
                if (!old.can_edit) { MessageBox.Show(L.T("Only the team owner can replace team liveries."), "Pitlane Client"); return; }
                if (old.car != car) { MessageBox.Show(L.T("That upload is for the {0}. Pick a livery folder of the same car.", old.car_name), "Pitlane Client"); return; }
                replaceId = old.id;
            }
            string name = nameBox.Text.Trim();
            if (name.Length < 2) { MessageBox.Show(L.T("Give the livery a name (2–40 characters)."), "Pitlane Client"); return; }

            // Only the files directly in the skin folder are read. Subfolders are not packed.
            var files = Directory.GetFiles(dir).Where(p => UploadTypes.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList();
            long size = files.Sum(p => new FileInfo(p).Length);
            if (!files.Any(p => p.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show(L.T("This folder has no textures (.dds/.png)."), "Pitlane Client"); return; }
            // A server limit of 0 or below falls back to 20 MB. For example, 20 × 1024 × 1024 =
            // 20971520 bytes. The MB shown are rounded down by >> 20, so 25,000,000 bytes shows as
            // 23.
            long maxBytes = (me.max_livery_mb > 0 ? me.max_livery_mb : 20) * 1024L * 1024L;
            if (size > maxBytes)
            { MessageBox.Show(L.T("This livery is {0} MB; Pitlane takes up to {1} MB. Save the textures as compressed DDS (DXT1/DXT5) or at a lower resolution to make it smaller.", size >> 20, maxBytes >> 20), "Pitlane Client"); return; }

            busy = true;
            uploadButton.Enabled = replaceButton.Enabled = false;
            Status(L.T("Packing {0} files…", files.Count));
            try
            {
                var zip = await Task.Run(() =>
                {
                    using (var ms = new MemoryStream())
                    {
                        // The archive leaves the stream open, so ToArray can read it after the
                        // archive is disposed and has written its final data.
                        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                            foreach (var f in files)
                                z.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
                        return ms.ToArray();
                    }
                });
                // The size is checked twice: before packing, on the raw files, and again on the
                // packed archive that is actually sent.
                if (zip.Length > maxBytes)
                { MessageBox.Show(L.T("This livery is {0} MB packed; Pitlane takes up to {1} MB. Save the textures as compressed DDS (DXT1/DXT5) to make it smaller.", zip.Length >> 20, maxBytes >> 20), "Pitlane Client"); return; }
                Status(L.T("Uploading {0} MB… ({1} MB unpacked)", zip.Length >> 20, size >> 20));
                // Only new uploads can go to the team, and only for a team owner who picked the
                // second entry.
                bool forTeam = !replace && me.team_owner && forCombo.SelectedIndex == 1;
                var r = await api.UploadAsync(car, name, numberBox.Text.Trim(), replaceId, zip, forTeam);
                string msg = L.T(forTeam
                    ? (replace ? "Team livery \"{0}\" updated ({1} files)." : "Team livery \"{0}\" uploaded ({1} files).")
                    : (replace ? "Livery \"{0}\" updated ({1} files)." : "Livery \"{0}\" uploaded ({1} files)."),
                    name, r.installed.Count);
                if (!string.IsNullOrEmpty(r.warning)) msg += "\n\n" + L.T("Note: {0}", r.warning);
                // At most ten skipped file names are listed in the message.
                if (r.skipped != null && r.skipped.Count > 0)
                    msg += "\n\n" + L.T("Skipped: {0}", string.Join(", ", r.skipped.Take(10)));
                msg += "\n\n" + (forTeam
                    ? L.T("Every member of {0} can pick it when registering on the event page.", me.team)
                    : L.T("Pick it when you register on the event page (or change your livery there)."));
                Status(L.T("Livery uploaded."));
                MessageBox.Show(msg, "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                await RefreshMyLiveries();
            }
            catch (ApiException ex) { Status(L.T("Upload refused.")); MessageBox.Show(ex.Message, L.T("Pitlane Client – upload refused"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (IOException ex) { Status(L.T("Could not read the livery: {0}", ex.Message)); }
            finally { busy = false; uploadButton.Enabled = replaceButton.Enabled = true; }
        }

        /// <summary>
        /// A null value becomes an empty string, and every reserved URI character is
        /// percent-encoded.
        /// </summary>
        internal static string Escape(string v) { return Uri.EscapeDataString(v ?? ""); }

        /// <summary>
        /// A combo entry that keeps the folder id for code and shows the label, through ToString,
        /// in the list.
        /// </summary>
        private class Choice
        {
            public readonly string Id, Name;
            public Choice(string id, string name) { Id = id; Name = name; }
            public override string ToString() { return Name; }
        }
    }
}
