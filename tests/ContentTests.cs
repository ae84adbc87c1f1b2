/*
 * Tests installing cars and tracks from the stub server's zip, from links served over loopback and
 * from archives given as files, then the page download dialog and track skins. All tests share one
 * Stub server through the class fixture, each with a fresh game folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pitlane.Tests
{
    /// <summary>Cars, tracks and track skins: the server's copy, the download page and its dialog.</summary>
    public class ContentTests : IClassFixture<Stub>
    {
        readonly Stub s;
        public ContentTests(Stub stub) { s = stub; }

        /// <summary>
        /// The query string is appended to the zip link, which is how a test passes a stop position
        /// to the server.
        /// </summary>
        ContentItem Cup(string query = "") { return new ContentItem { Kind = "car", Id = "pl_cup", Name = "Pitlane Cup", Url = s.Url + "/content/cars/pl_cup.zip" + query }; }

        /// <summary>
        /// Each entry's content is its own name, so the tests can tell files apart.
        /// </summary>
        static string ZipFile(params string[] names)
        {
            var path = Path.Combine(Stub.Temp(), "mod.zip");
            using (var z = System.IO.Compression.ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var n in names)
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
            return path;
        }

        /// <summary>Serves one file over loopback, as a download link the organiser might give.</summary>
        static string Serve(string file, out HttpListener listener)
        {
            // A random port between 20000 and 40000 keeps repeated runs from colliding with each
            // other.
            var port = new Random().Next(20000, 40000);
            var l = listener = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            // Answers every request with the whole file and status 200, ignoring Range, which
            // makes Install restart a leftover part from the beginning.
            Task.Run(() =>
            {
                while (l.IsListening)
                {
                    var c = l.GetContext();
                    var b = File.ReadAllBytes(file);
                    c.Response.ContentType = "application/zip";
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
            return "http://127.0.0.1:" + port + "/x.zip";
        }

        [Fact]
        public async Task Install_FromTheServersZip()
        {
            var g = Stub.Game();
            await ContentInstall.Install(g, Cup(), null, CancellationToken.None);
            // The installed file matches the server's copy, the only pl_cup folder is the
            // destination, and no ".pitlane" staging folder or part file remains.
            Assert.Equal(File.ReadAllText(Path.Combine(s.Data, "content", "cars", "pl_cup", "data.acd")), File.ReadAllText(Path.Combine(g.CarDir("pl_cup"), "data.acd")));
            Assert.Equal(new[] { g.CarDir("pl_cup") }, Directory.GetDirectories(Path.Combine(g.Root, "content", "cars"), "pl_cup*"));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(g.Root, "content", "cars"), ".pitlane*"));
        }

        [Fact]
        public async Task Install_ContinuesAStoppedDownload()
        {
            var g = Stub.Game();
            // With size 1000, the first request stops at 500 and the second may send only 500
            // bytes, which finishes only when it starts from 500.
            int size = s.Bytes("/content/cars/pl_cup.zip").Length, half = size / 2;
            var stopped = await Assert.ThrowsAsync<IOException>(() => ContentInstall.Install(g, Cup("?stop=" + half), null, CancellationToken.None));
            Assert.Equal("The download of the car Pitlane Cup stopped early; click Install again to continue it.", stopped.Message);
            // Removes staging folders while keeping the part, just as a new session would before
            // installing again.
            ContentInstall.CleanStaging(g);
            // Only a request that continues from where it stopped can finish with this few bytes.
            await ContentInstall.Install(g, Cup("?stop=" + (size - half)), null, CancellationToken.None);
            Assert.True(g.HasCar("pl_cup"));
        }

        [Fact]
        public async Task Install_RefusesWhatIsNotTheServersZip()
        {
            var g = Stub.Game();
            // The event page is served as HTML, so Install refuses it before writing a part.
            var page = Cup(); page.Url = s.Url + "/events/gt3-sprint";
            await Assert.ThrowsAsync<InvalidDataException>(() => ContentInstall.Install(g, page, null, CancellationToken.None));
            // The first zip leaves a valid part behind after being refused; the second request
            // sends a Range, gets a full 200 reply and overwrites the part.
            foreach (var (zip, text) in new[] {
                (ZipFile("pl_cup/data.acd", "readme.txt"), "The download of the car Pitlane Cup contains \"readme.txt\", not only the folder pl_cup."),
                (ZipFile("pl_cup/../../evil.txt"), "The download of the car Pitlane Cup has an unsafe file name: pl_cup/../../evil.txt") })
            {
                var it = Cup(); it.Url = Serve(zip, out var listener);
                using (listener)
                    Assert.Equal(text, (await Assert.ThrowsAsync<InvalidDataException>(() => ContentInstall.Install(g, it, null, CancellationToken.None))).Message);
            }
            // Both refusals come before Unpack, so nothing reaches the cars folder.
            Assert.False(g.HasCar("pl_cup"));
        }

        [Fact]
        public async Task InstallFromFile_FindsTheFolderAtAnyDepth_AndRefusesOtherArchives()
        {
            var g = Stub.Game();
            var archive = Path.Combine(Stub.Temp(), "pl_cup-mod.zip");
            // The page's archive holds the car folder below other folders, so only the depth
            // search can find it.
            File.WriteAllBytes(archive, s.Bytes("/page/cars/pl_cup"));
            await ContentInstall.InstallFromFile(g, Cup(), archive, null, CancellationToken.None);
            Assert.True(File.Exists(Path.Combine(g.CarDir("pl_cup"), "ui", "ui_car.json")));

            var rar = Path.Combine(Stub.Temp(), "cup.rar");
            File.WriteAllText(rar, "x");
            Assert.Equal("cup.rar is a RAR archive, which Pitlane Client can't unpack.",
                (await Assert.ThrowsAsync<NotSupportedException>(() => ContentInstall.InstallFromFile(g, Cup(), rar, null, CancellationToken.None))).Message);
            var text = Path.Combine(Stub.Temp(), "cup.zip");
            File.WriteAllText(text, "not a zip");
            Assert.Equal("cup.zip is not a zip file.", (await Assert.ThrowsAsync<InvalidDataException>(() => ContentInstall.InstallFromFile(g, Cup(), text, null, CancellationToken.None))).Message);
            Assert.Equal("The file doesn't contain the car Pitlane Cup (no folder named pl_cup with the car's or track's files).",
                (await Assert.ThrowsAsync<InvalidDataException>(() => ContentInstall.InstallFromFile(g, Cup(), ZipFile("other/data.acd"), null, CancellationToken.None))).Message);
            // The unsafe entry sits under the found prefix, so it is refused instead of skipped.
            Assert.Equal("Unsafe file name in the download: mod/pl_cup/../x",
                (await Assert.ThrowsAsync<InvalidDataException>(() => ContentInstall.InstallFromFile(g, Cup(), ZipFile("mod/pl_cup/data.acd", "mod/pl_cup/../x"), null, CancellationToken.None))).Message);
        }

        [Fact]
        public void PageDialog_TakesTheArchiveThatArrivesInDownloads_NotOneFromBefore()
        {
            var downloads = Path.Combine(Stub.Home, "Downloads");
            var old = Path.Combine(downloads, "older.zip");
            File.WriteAllText(old, "older");
            // older.zip is already there when the dialog opens and has a later write time than the
            // new file, so the dialog has to go by the set of files it saw at the start, not by
            // time.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(1));
            var item = new ContentItem { Kind = "track", Id = "pl_hill", Name = "Pitlane Hill", Page = s.Url + "/page/tracks/pl_hill" };
            string file = null;
            Stub.Ui(() => Assert.Equal(PageChoice.File, PageDownload.Ask(null, item, out file)));
            Assert.Equal(Path.Combine(downloads, "pl_hill-mod.zip"), file);
        }

        [Fact]
        public async Task TrackSkin_DownloadsOnceActivatesAndRefusesDamage()
        {
            var g = Stub.Game();
            var ev = (await s.Api().EventsAsync()).events.Single(e => e.id == "gt3-sprint");
            var skin = ev.track_skin;
            Assert.Equal("The track skin Winter is not downloaded.", Assert.Throws<InvalidOperationException>(() => TrackSkins.Activate(g, skin)).Message);

            // The first call writes both files; the second finds them all matching and writes
            // none.
            Assert.Equal(2, await TrackSkins.Download(s.Api(), g, skin, null));
            Assert.Equal(0, await TrackSkins.Download(s.Api(), g, skin, null));
            TrackSkins.Activate(g, skin);
            Assert.Contains(Checks.Run(g, ev).Lines, l => l.What == "Track skin: Winter" && l.Status == "Active");
            var def = Path.Combine(g.Root, "content", "tracks", "pl_ring", "skins", "default");
            // Only the list and the texture end up in default; the skin's other files stay in its
            // own folder.
            Assert.Equal(new[] { "cm_skins_active.json", "grass.dds" }, Directory.GetFiles(def).Select(Path.GetFileName).OrderBy(x => x));

            var grass = Path.Combine(g.Root, "content", "tracks", "pl_ring", "skins", "cm_skins", "winter", "grass.dds");
            var before = File.ReadAllText(grass);
            // Changing the expected MD5 makes the stored file count as missing and the downloaded
            // copy as damaged.
            skin.files.Single(f => f.name == "grass.dds").md5 = new string('0', 32);
            await Assert.ThrowsAsync<ApiException>(() => TrackSkins.Download(s.Api(), g, skin, null));
            // The damaged copy stayed under its temporary name and was deleted, so the stored file
            // is unchanged.
            Assert.Equal(before, File.ReadAllText(grass));
        }
    }
}
