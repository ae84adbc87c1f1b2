/*
 * Exercises the client's sign-in, API calls, event readiness checks, livery upload and install,
 * heartbeat and add-on install against a Stub server and fresh game copies from Stub.Game. All
 * tests in the class share one Stub through the xUnit class fixture, so the server's data carries
 * over from test to test; the readiness test starts its own server instead. Each check goes
 * through the client's calls (SignIn, Api, Checks, Addons), then looks at the returned values, the
 * files written under the game copy, or what the server recorded behind its /stub endpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pitlane.Tests
{
    /// <summary>Sign-in, events, readiness, liveries, heartbeat and add-ons against the server stand-in.</summary>
    public class LeagueTests : IClassFixture<Stub>
    {
        /// <summary>
        /// One server for the whole class, so liveries uploaded in one test are still on it in the
        /// next.
        /// </summary>
        readonly Stub s;
        public LeagueTests(Stub stub) { s = stub; }

        /// <summary>
        /// Builds an in-memory zip with one entry per (name, text) pair. The archive is opened with
        /// leaveOpen so the stream outlives it, and it must be disposed before ToArray because the
        /// zip's central directory is written on dispose; reading the bytes inside the archive's
        /// using would give an incomplete file.
        /// </summary>
        static byte[] Zip(params (string name, string text)[] files)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var (name, text) in files)
                        using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Single throws when the id is missing or listed twice, so a changed event list fails the
        /// test here.
        /// </summary>
        static RaceEvent Event(EventList list, string id) { return list.events.Single(e => e.id == id); }

        [Fact]
        public async Task SignIn_ThroughTheBrowser_ReturnsTheServersToken()
        {
            // With the server's real base address the link page sends the browser back to the
            // client's callback with a token, so the call completes on its own.
            var token = await SignIn.RunAsync(s.Url, CancellationToken.None);
            Assert.StartsWith("plc_", token);
            Assert.Equal("Test Driver", (await new Api(s.Url, token).MeAsync()).driver_name);
        }

        [Fact]
        public async Task SignIn_RefusesAWrongState_AndCancelGivesNull()
        {
            // Only log lines written after this count are searched, so URLs opened by earlier
            // tests are ignored.
            int log = Stub.Log().Length;
            // A base address without the link page, so the browser stand-in brings no callback.
            var wait = SignIn.RunAsync(s.Url + "/nowhere", CancellationToken.None);
            var link = new Uri(Stub.Opened(log, u => u.Contains("/client/link")));
            // Splits the query into name/value pairs on & and =; ToDictionary throws on a repeated
            // name. port is the client's local callback listener and state the value it expects
            // back.
            var q = link.Query.TrimStart('?').Split('&').ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1]);
            using (var http = new System.Net.Http.HttpClient())
            {
                var cb = "http://127.0.0.1:" + q["port"] + "/callback?state=";
                // A callback with a different state gets the refusal page and leaves the sign-in
                // still waiting, as the next assert checks.
                Assert.Contains("Not signed in", await http.GetStringAsync(cb + "wrong&token=plc_x"));
                Assert.False(wait.IsCompleted);
                Assert.Contains("is signed in", await http.GetStringAsync(cb + q["state"] + "&token=plc_right"));
            }
            Assert.Equal("plc_right", await wait);

            using (var cancel = new CancellationTokenSource())
            {
                var waiting = SignIn.RunAsync(s.Url + "/nowhere", cancel.Token);
                // No callback ever comes here, so cancelling after 500 ms makes RunAsync return
                // null rather than throw.
                cancel.CancelAfter(500);
                Assert.Null(await waiting);
            }
        }

        [Fact]
        public async Task Api_SignedOutOn401()
        {
            var ex = await Assert.ThrowsAsync<ApiException>(() => new Api(s.Url, "plc_unknown").EventsAsync());
            Assert.True(ex.SignedOut);
        }

        [Fact]
        public async Task Readiness_FollowsRegistrationContentAndFiles()
        {
            EventList list;
            // A separate server, disposed once the list is read, starts from a fresh copy of the
            // data, so nothing posted to the shared fixture changes the events checked here.
            using (var own = new Stub()) list = await own.Api().EventsAsync();
            var g = Stub.Game();
            var gt3 = Checks.Run(g, Event(list, "gt3-sprint"));
            Assert.True(gt3.Ready);
            Assert.Contains(gt3.Lines, l => l.What == "Track skin: Winter" && l.Status == "Switched on automatically when you join");

            // Not registered: a missing car only warns, the missing track blocks; both are offered.
            var cup = Checks.Run(g, Event(list, "cup-night"));
            Assert.Equal(Level.Warn, cup.Lines.Single(l => l.What == "Car: Pitlane Cup").Level);
            Assert.Equal(Level.Bad, cup.Lines.Single(l => l.What == "Track: Pitlane Hill").Level);
            // Only missing content is offered, the track before the car.
            Assert.Equal(new[] { "track/pl_hill", "car/pl_cup" }, cup.Content.Select(c => c.Key));
            Assert.Equal("Not registered yet: register on the event page", cup.Lines.Single(l => l.What == "Registration").Status);
            Assert.Equal("Not registered (registration closed)", Checks.Run(g, Event(list, "classic")).Lines.Single(l => l.What == "Registration").Status);

            // Kunos content comes from Steam and is never offered for install.
            Directory.Delete(g.CarDir("ks_mazda_mx5_cup"), true);
            cup = Checks.Run(g, Event(list, "cup-night"));
            Assert.Equal("Not installed: Assetto Corsa / DLC content, install it with Steam", cup.Lines.Single(l => l.What == "Car: Mazda MX-5 Cup").Status);
            Assert.DoesNotContain(cup.Content, c => c.Id == "ks_mazda_mx5_cup");

            // The registered car blocks when changed or missing.
            File.AppendAllText(Path.Combine(g.CarDir("pl_gt3"), "data.acd"), "tuned");
            gt3 = Checks.Run(g, Event(list, "gt3-sprint"));
            Assert.False(gt3.Ready);
            Assert.Equal("Different version than the server: install the server's version (click Install cars/tracks)", gt3.Lines.Single(l => l.What == "Car: Pitlane GT3").Status);
            Directory.Delete(g.CarDir("pl_gt3"), true);
            Assert.Equal(Level.Bad, Checks.Run(g, Event(list, "gt3-sprint")).Lines.Single(l => l.What == "Car: Pitlane GT3").Level);
        }

        [Fact]
        public async Task Upload_ListsReplacesAndRefuses()
        {
            var api = s.Api();
            // notes.txt is reported as skipped while the other two files are installed.
            var zip = Zip(("livery.dds", "blue"), ("ui_skin.json", "{}"), ("notes.txt", "x"));
            var r = await api.UploadAsync("pl_cup", "Blue Cup", "9", null, zip);
            Assert.Equal(new[] { "livery.dds", "ui_skin.json" }, r.installed);
            Assert.Equal(new[] { "notes.txt" }, r.skipped);
            Assert.Matches(AcFolder.PitlaneFolder, r.folder);
            var mine = (await api.MyLiveriesAsync()).liveries.Single(l => l.id == r.id);
            Assert.Equal("Blue Cup", mine.name);

            // Passing the first upload's id replaces that livery: it keeps the same folder and
            // takes the new name.
            var again = await api.UploadAsync("pl_cup", "Blue Cup 2", "9", r.id, zip);
            Assert.Equal(r.folder, again.folder);
            Assert.Equal("Blue Cup 2", (await api.MyLiveriesAsync()).liveries.Single(l => l.id == r.id).name);

            Assert.Equal("Unknown car: nope.", (await Assert.ThrowsAsync<ApiException>(() => api.UploadAsync("nope", "Name", "", null, zip))).Message);
            // The replacement above still left one livery for pl_cup; this one makes two, so the
            // third is refused.
            await api.UploadAsync("pl_cup", "Second", "", null, zip);
            Assert.Equal("You already have 2 liveries for this car.", (await Assert.ThrowsAsync<ApiException>(() => api.UploadAsync("pl_cup", "Third", "", null, zip))).Message);
            // 1100 KiB, that is 1,126,400 random bytes, refused by the server for size.
            var big = new byte[1100 * 1024];
            new Random(1).NextBytes(big);
            Assert.Equal("The livery is too big for the server.", (await Assert.ThrowsAsync<ApiException>(() => api.UploadAsync("pl_cup", "Big", "", null, big))).Message);

            // A failure status whose JSON body has no error text is a failure too.
            var url = "http://127.0.0.1:" + Stub.FreePort() + "/";
            using (var server = new System.Net.HttpListener { Prefixes = { url } })
            {
                server.Start();
                // The upload is started before GetContextAsync so the listener has a request to
                // answer; it answers 500 with an empty JSON object, and the client's message falls
                // back to the status code.
                var upload = new Api(url.TrimEnd('/'), s.Token).UploadAsync("pl_cup", "Blue Cup", "9", null, zip);
                var c = await server.GetContextAsync();
                c.Response.StatusCode = 500;
                using (var w = new StreamWriter(c.Response.OutputStream)) w.Write("{}");
                Assert.Equal("Upload failed (500).", (await Assert.ThrowsAsync<ApiException>(() => upload)).Message);
            }
        }

        [Fact]
        public async Task InstallLiveries_WritesTheMissingFilesOnce()
        {
            var api = s.Api();
            // A team livery for pl_gt3 that is not on disk in the fresh game copy, so gt3-sprint
            // is not ready.
            await api.UploadAsync("pl_gt3", "Team Red", "5", null, Zip(("livery.dds", "red"), ("ui_skin.json", "{}")), forTeam: true);
            var g = Stub.Game();
            var ev = Event(await api.EventsAsync(), "gt3-sprint");
            var r = Checks.Run(g, ev);
            Assert.False(r.Ready);
            // InstallLiveries returns how many files it wrote, which must equal the files listed
            // across all Downloads entries (the second item of each).
            Assert.Equal(r.Downloads.Sum(d => d.Item2.Count), await Checks.InstallLiveries(api, g, r, null));
            r = Checks.Run(g, ev);
            Assert.Empty(r.Downloads);
            Assert.True(r.Ready);
        }

        [Fact]
        public async Task BackgroundSync_InstallsServerAndStockLiveries_SkipsUnsafeAndExisting()
        {
            var api = s.Api();
            var up = await api.UploadAsync("pl_gt3", "Sync", "1", null, Zip(("livery.dds", "sync")));
            var list = await api.EventsAsync();
            var g = Stub.Game();
            // Keeps only the livery just uploaded, then adds a copy whose car climbs out of the
            // cars folder; the count of 1 shows that copy is skipped.
            var server = list.server_liveries.Where(l => l.folder == up.folder).ToList();
            server.Add(new EventLivery { car = "../pl_gt3", folder = up.folder, files = server[0].files });
            Assert.Equal(1, await Checks.InstallServerLiveries(api, g, server, null));
            Assert.True(File.Exists(Path.Combine(g.SkinsDir("pl_gt3"), up.folder, "livery.dds")));

            var stock = list.stock_liveries.ToList();
            // The added entry with folder .. is not counted among the installed ones, and a second
            // run installs nothing because every folder already exists.
            stock.Add(new EventLivery { car = "ks_mazda_mx5_cup", folder = "..", files = stock[0].files });
            Assert.Equal(2, await Checks.InstallStockLiveries(api, g, stock, null));
            Assert.Equal(0, await Checks.InstallStockLiveries(api, g, stock, null));
            Assert.True(File.Exists(Path.Combine(g.SkinsDir("ks_mazda_mx5_cup"), "pitlane_yellow", "livery.dds")));
        }

        [Fact]
        public async Task Heartbeat_ReportsReadyAndReceivesANoticeOnce()
        {
            var api = s.Api();
            // Queues a notice on the server for the next heartbeat.
            s.Post("/stub/notice", "{\"title\": \"Race control\", \"body\": \"Pit lane open\"}");
            var r = await api.HeartbeatAsync(new Dictionary<string, bool> { { "cup-night", false }, { "gt3-sprint", true } });
            Assert.Equal("Race control", r.notices.Single().title);
            // The server records the readiness map exactly as the client sent it.
            Assert.Equal("{\"cup-night\": false, \"gt3-sprint\": true}", Encoding.UTF8.GetString(s.Bytes("/stub/ready")));
            // A notice is handed out once; the next heartbeat brings none.
            Assert.Empty((await api.HeartbeatAsync(new Dictionary<string, bool>())).notices);
        }

        [Fact]
        public async Task Addons_MergeIntoThePlayersIni_AndRemoveGivesItBack()
        {
            var api = s.Api();
            var g = Stub.Game();
            var a = (await api.AddonsAsync()).addons.Single();
            // Deletes the client's add-on record under the user's application data, so an install
            // from an earlier run does not count.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PitlaneClient", "addons.json"));
            var ini = g.FullPath(a.files[0].path);
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // The player's own section is already in the file; State still reports NotInstalled.
            File.WriteAllText(ini, "[MY_LIGHTS]\r\nCOLOR = 1");
            Assert.Equal(AddonState.NotInstalled, Addons.State(g, a));

            await Addons.Install(api, g, a, null);
            Assert.Equal(AddonState.Installed, Addons.State(g, a));
            var merged = File.ReadAllText(ini);
            // Install appends its marked block after a blank line following the player's text and
            // keeps a backup beside the file.
            Assert.StartsWith("[MY_LIGHTS]\r\nCOLOR = 1\r\n\r\n; >>> Pitlane add-on gt3-lights 1.2", merged);
            Assert.Contains("INTENSITY = 2.5", merged);
            Assert.True(File.Exists(ini + ".pitlane-backup"));

            Addons.Remove(g, a);
            // Remove drops the block and the backup, leaving the player's lines ending in CRLF.
            Assert.Equal("[MY_LIGHTS]\r\nCOLOR = 1\r\n", File.ReadAllText(ini));
            Assert.False(File.Exists(ini + ".pitlane-backup"));
        }
    }
}
