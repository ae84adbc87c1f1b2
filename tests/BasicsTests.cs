/*
 * Tests finding the game folder, storing settings and the token, the language tables and the
 * updater's checks on a downloaded program. They run against the Stub fixture's temporary folders
 * and local server.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Xunit;

namespace Pitlane.Tests
{
    /// <summary>Steam and the game folder, settings, languages and the updater.</summary>
    public class BasicsTests
    {
        [Fact]
        public void AcFolder_FoundThroughSteamsLibraries_OnlyWithTheGame()
        {
            // Find returns the stub's game folder, and the acs.exe file decides whether a folder
            // counts as the game.
            Assert.Equal(Stub.GameDir, AcFolder.Find());
            var g = Stub.Game();
            Assert.True(AcFolder.IsAcFolder(g.Root));
            File.Delete(Path.Combine(g.Root, "acs.exe"));
            Assert.False(AcFolder.IsAcFolder(g.Root));
        }

        [Fact]
        public void Settings_KeepTheirFieldsAndToken_CorruptFileGivesDefaults()
        {
            var s = new Settings { Server = "http://127.0.0.1:9", JoinHost = "127.0.0.3", AutoUpdate = false, Language = "it" };
            s.SetToken("plc_secret");
            s.Save();
            // The token is saved but must not show up as plain text in settings.json.
            Assert.DoesNotContain("plc_secret", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PitlaneClient", "settings.json")));
            var back = Settings.Load();
            Assert.Equal(("http://127.0.0.1:9", "127.0.0.3", false, "it", "plc_secret"), (back.Server, back.JoinHost, back.AutoUpdate, back.Language, back.GetToken()));

            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PitlaneClient", "settings.json"), "{broken");
            // Unreadable JSON does not throw; Load falls back to the default server.
            Assert.Equal(Settings.DefaultServer, Settings.Load().ServerUrl);
        }

        [Fact]
        public void Language_TranslatesFallsBackAndSurvivesBadPlaceholders()
        {
            try
            {
                L.Set("es");
                Assert.Equal("¿Descargar el coche X desde el servidor de SYRIDEX?", L.T("Download {0} from the SYRIDEX server instead?", L.T("the car {0}", "X")));
                Assert.Equal("Esperando la descarga…", L.T("Waiting for the download…"));
                // A text with no translation comes back in English, with the placeholder untouched
                // when no argument is given.
                Assert.Equal("Untranslated {0}", L.T("Untranslated {0}"));
                // An unknown code leaves the language set to "en".
                L.Set("xx");
                Assert.Equal("en", L.Code);
                Assert.Equal("Installed", L.T("Installed"));
            }
            finally { L.Set("en"); }
            // A translation whose placeholders don't fit the arguments falls back to the English format.
            var table = (string[,])typeof(L).GetField("Table", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The table is changed through reflection and restored in finally, because it is
            // static and shared with other tests.
            var keep = table[0, 1];
            try
            {
                // "{3}" has no matching argument, so formatting the translation would fail; L.T
                // must return the English text instead.
                table[0, 1] = "Descarga {3}";
                L.Set("es");
                Assert.Equal("Get X from OverTake.gg", L.T("Get {0} from OverTake.gg", "X"));
            }
            finally { table[0, 1] = keep; L.Set("en"); }
        }

        /// <summary>A program file named like ours, of the given version.</summary>
        static byte[] Build(string name, string version)
        {
            // Emits an empty assembly with the given name and version into a temporary folder and
            // returns its bytes, standing in for a program on the server.
            var dir = Stub.Temp();
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name) { Version = new Version(version) }, AssemblyBuilderAccess.Save, dir);
            ab.DefineDynamicModule(name, name + ".exe");
            ab.Save(name + ".exe");
            return File.ReadAllBytes(Path.Combine(dir, name + ".exe"));
        }

        [Fact]
        public async Task Updater_AcceptsANewerBuild_RefusesEachFault()
        {
            // Only a parsable version above the running one counts; null and non-numeric text are
            // refused.
            Assert.True(Updater.IsNewer("1.0.1"));
            Assert.False(Updater.IsNewer("1.0.0") || Updater.IsNewer(null) || Updater.IsNewer("newest"));
            using (var s = new Stub())
            {
                var api = s.Api();
                // Puts the program on the stub server under the version's file name, reads the
                // offer back, lets the caller change it, and returns what Updater.Download
                // reports; null means accepted.
                async Task<string> Offer(string version, byte[] program, Action<ClientInfo> spoil = null)
                {
                    File.WriteAllBytes(Path.Combine(s.Data, "client", "PitlaneClient-" + version + ".exe"), program);
                    var info = await api.ClientInfoAsync();
                    Assert.Equal(version, info.version);
                    spoil?.Invoke(info);
                    return await Updater.Download(info);
                }
                Directory.CreateDirectory(Path.Combine(s.Data, "client"));
                try
                {
                    // A program with the right name and a higher version is accepted.
                    Assert.Null(await Offer("2.0.0", Build("PitlaneClient", "2.0.0")));
                    var ours = File.ReadAllBytes(typeof(Updater).Assembly.Location);
                    // Each later offer breaks one condition and expects its own refusal: plain
                    // http, no checksum, a size one byte too large, a wrong checksum, a different
                    // program name, and this test's own assembly, which is refused as not newer.
                    Assert.Equal("no https download link", await Offer("2.0.1", ours, i => i.download = i.download.Replace("https:", "http:")));
                    Assert.Equal("the server sent no checksum", await Offer("2.0.2", ours, i => i.sha256 = null));
                    Assert.Equal("download incomplete", await Offer("2.0.3", ours, i => i.size++));
                    Assert.Equal("checksum mismatch", await Offer("2.0.4", ours, i => i.sha256 = new string('a', 64)));
                    Assert.Equal("the download is not a Pitlane Client program", await Offer("2.0.5", Build("Other", "3.0.0")));
                    Assert.Equal("the download is not a newer version", await Offer("2.0.6", ours));
                }
                finally { Updater.CleanUp(); }
            }
        }
    }
}
