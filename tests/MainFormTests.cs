/*
 * Drives the real main window on the shared UI thread through Stub.RunMainForm or Stub.Ui, reading
 * and calling its private members by reflection, and checks what it saves in Settings, what it
 * reports to the server and which URLs appear in the browser log. Each test that needs a server
 * starts its own Stub and disposes it at the end. The done callbacks run on the form's timer and
 * return true to close the window.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Pitlane.Tests
{
    /// <summary>The main window as a player starts it, against the stand-ins.</summary>
    public class MainFormTests
    {
        [Fact]
        public void Start_FindsTheGameThroughSteam_ListsEvents_OpensTheEventPage()
        {
            using (var s = new Stub())
            {
                int log = Stub.Log().Length;
                bool clicked = false;
                s.RunMainForm(f =>
                {
                    var list = Stub.Field<ListView>(f, "eventList");
                    // Waits until at least three events are listed and the page button is usable;
                    // the click happens once, and the run ends as soon as the browser log grows.
                    if (list.Items.Count < 3 || !Stub.Field<Button>(f, "pageButton").Enabled) return false;
                    if (!clicked) { clicked = true; Stub.Field<Button>(f, "pageButton").PerformClick(); }
                    return Stub.Log().Length > log;
                });
                // RunMainForm saves a blank game folder, so this shows the form found the game in
                // the Steam library under HOME and saved it.
                Assert.Equal(Stub.GameDir, Settings.Load().AcFolder);
                // The first URL opened after the start mark must be gt3-sprint's event page.
                Assert.Equal(s.Url + "/events/gt3-sprint", Stub.Opened(log, u => true));
            }
        }

        [Fact]
        public void Heartbeat_ReportsReadiness_ShowsNotices_StartsPushedJoins()
        {
            using (var s = new Stub())
            {
                int log = Stub.Log().Length;
                s.Post("/stub/notice", "{\"title\": \"Briefing\", \"url\": \"http://127.0.0.1:1/briefing\"}");
                bool noticed = false;
                s.RunMainForm(f =>
                {
                    // noticeUrl is set once a heartbeat delivered the notice; the balloon click
                    // handler is then raised by reflection, and only after that is a join queued,
                    // so it arrives on a later heartbeat.
                    if (!noticed && Stub.Field<string>(f, "noticeUrl") == "http://127.0.0.1:1/briefing")
                    {
                        noticed = true;
                        Stub.Call(Stub.Field<NotifyIcon>(f, "tray"), "OnBalloonTipClicked", EventArgs.Empty);
                        s.Post("/stub/join", "{\"event\": \"gt3-sprint\"}");
                    }
                    // Ends once the notice was handled and a join link has been opened.
                    return noticed && Stub.Log().Skip(log).Any(u => u.StartsWith("acmanager:"));
                });
                Assert.True(noticed);
                Assert.NotNull(Stub.Opened(log, u => u == "http://127.0.0.1:1/briefing"));   // the balloon opens the notice's page
                Assert.StartsWith("acmanager://race/online?ip=127.0.0.1&port=9600", Stub.Opened(log, u => u.StartsWith("acmanager:")));
                // The heartbeat reported gt3-sprint as ready.
                Assert.Contains("\"gt3-sprint\": true", System.Text.Encoding.UTF8.GetString(s.Bytes("/stub/ready")));
            }
        }

        [Fact]
        public void Join_BuildsTheContentManagerLink()
        {
            Stub.Ui(() =>
            {
                using (var f = new MainForm())
                {
                    var join = new JoinInfo { mode = "direct", label = "GT3", host = "127.0.0.1", port = 9600, http_port = 8081,
                        car = "pl_gt3", skin = "red 1", track = "pl_ring/gp", name = "Test Driver", password = "a&b" };
                    int log = Stub.Log().Length;
                    Stub.Call(f, "StartJoin", join);
                    // Each value is percent-escaped: the space in red 1 becomes %20, the slash in
                    // pl_ring/gp %2F and the & in the password %26, so none of them splits the
                    // link's query; the password goes as plainPassword.
                    Assert.Equal("acmanager://race/online?ip=127.0.0.1&port=9600&httpPort=8081&car=pl_gt3&skin=red%201&track=pl_ring%2Fgp"
                        + "&name=Test%20Driver&plainPassword=a%26b", Stub.Opened(log, u => u.StartsWith("acmanager:")));

                    // The race server address from Settings wins; the join page mode passes only the address.
                    Stub.Field<Settings>(f, "settings").JoinHost = "127.0.0.2";
                    join.mode = "join";
                    log = Stub.Log().Length;
                    Stub.Call(f, "StartJoin", join);
                    Assert.Equal("acmanager://race/online/join?ip=127.0.0.2&httpPort=8081", Stub.Opened(log, u => u.StartsWith("acmanager:")));
                }
            });
        }

        [Fact]
        public void Settings_NewAddressSignsOut()
        {
            using (var s = new Stub())
            {
                bool? saved = null;
                s.RunMainForm(f =>
                {
                    // Waits until the form has loaded the signed-in driver; once saved is set the
                    // next tick ends the run.
                    if (saved != null || Stub.Field<Me>(f, "me") == null) return saved != null;
                    // ShowSettings shows the dialog modally and blocks this callback, so a Windows
                    // Forms timer, whose ticks the dialog's message loop still runs, finds the
                    // open SettingsForm and fills it in.
                    var t = new Timer { Interval = 300 };
                    t.Tick += delegate
                    {
                        var dlg = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                        if (dlg == null) return;
                        t.Dispose();
                        dlg.Controls[0].Controls.OfType<TextBox>().First().Text = "http://127.0.0.1:1";
                        dlg.AcceptButton.PerformClick();
                    };
                    t.Start();
                    saved = (bool)Stub.Call(f, "ShowSettings");
                    return true;
                });
                Assert.True(saved);
            }
            var st = Settings.Load();
            // Changing the server address clears the stored token.
            Assert.Equal(("http://127.0.0.1:1", ""), (st.Server, st.GetToken()));
        }
    }
}
