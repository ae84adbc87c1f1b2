/*
 * Starts stubs/server.py as a python3 process for each Stub on a free loopback port with its own
 * copy of the data, signs in through its link page to get a token, and gives the tests shared
 * helpers: posting to and reading from the server, fresh game copies, the browser log,
 * private-member reflection and one long-lived UI thread. Everything is rooted at the HOME and
 * PITLANE_STUBS environment variables. Because tests share files under HOME, the saved Settings
 * and that single UI thread, parallel test runs are switched off for the assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pitlane.Tests
{
    /// <summary>
    /// The league server stand-in (stubs/server.py) on free loopback ports with a fresh copy of
    /// stubs/data, signed in through its link page. tests/run lays out HOME: the game, Steam,
    /// Downloads, and the browser stand-in's log.
    /// </summary>
    public sealed class Stub : IDisposable
    {
        public static readonly string Stubs = Environment.GetEnvironmentVariable("PITLANE_STUBS");
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string GameDir = Path.Combine(Home, "library", "steamapps", "common", "assettocorsa");
        /// <summary>
        /// Each instance gets its own empty data folder from Temp.
        /// </summary>
        public readonly string Data = Temp(), Url, Token;
        public readonly int TlsPort = FreePort();
        readonly Process server;

        public Stub()
        {
            Copy(Path.Combine(Stubs, "data"), Data);
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/server.py\" --data \"{Data}\" --port {port} --https-port {TlsPort}"
                + $" --cert \"{Stubs}/.build/cert.pem\" --key \"{Stubs}/.build/key.pem\"") { UseShellExecute = false });
            // Redirects are not followed so the link page's Location header can be read;
            // everything after token= is the token, unescaped. Until the server listens the
            // request throws; the filter catches the first 100 failures, sleeping 100 ms each, so
            // after about 10 s the 101st failure leaves the constructor.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                for (int i = 0; ; i++)
                    try
                    {
                        var to = http.GetAsync(Url + "/client/link?port=1&state=s").Result.Headers.Location.ToString();
                        Token = Uri.UnescapeDataString(to.Substring(to.IndexOf("token=") + 6));
                        break;
                    }
                    catch (Exception) when (i < 100) { Thread.Sleep(100); }
        }

        public Api Api() { return new Api(Url, Token); }

        public string Post(string path, string json)
        {
            using (var http = new HttpClient())
                return http.PostAsync(Url + path, new StringContent(json)).Result.Content.ReadAsStringAsync().Result;
        }

        public byte[] Bytes(string path)
        {
            using (var http = new HttpClient()) return http.GetByteArrayAsync(Url + path).Result;
        }

        /// <summary>
        /// Killing the process ends the server; its data folder stays on disk.
        /// </summary>
        public void Dispose() { server.Kill(); }

        public static string Temp()
        {
            // A GUID name under HOME/tmp gives every call a new empty folder.
            var d = Path.Combine(Home, "tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped at
            // once so the port can be handed to the server or an HttpListener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static void Copy(string from, string to)
        {
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut off after from.Length + 1 characters, so from must not
                // end in a separator; only files are copied, so empty folders are not recreated.
                var d = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(d));
                File.Copy(f, d);
            }
        }

        /// <summary>A fresh copy of the game as the sandbox laid it, before any run changed it.</summary>
        public static AcFolder Game()
        {
            var d = Temp();
            // Copies the untouched game from the pristine tree beside HOME.
            Copy(Path.Combine(Home, "..", "pristine", "library", "steamapps", "common", "assettocorsa"), d);
            return new AcFolder(d);
        }

        /// <summary>The first URL the browser stand-in logs after `skip` lines that matches, waiting up to 20 s.</summary>
        public static string Opened(int skip, Func<string, bool> match)
        {
            // 200 tries, 100 ms apart, make the 20 s wait; null when nothing matches.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
            {
                var hit = Log().Skip(skip).FirstOrDefault(match);
                if (hit != null) return hit;
            }
            return null;
        }

        public static string[] Log()
        {
            var p = Path.Combine(Home, "open-url.log");
            // With no log yet the result is empty, so Log().Length is 0 as a start mark.
            return File.Exists(p) ? File.ReadAllLines(p) : new string[0];
        }

        public static T Field<T>(object o, string name)
        {
            // Looks up a non-public instance field declared on the object's runtime type.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Also finds static methods; o is passed as the target either way.
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args);
        }

        static readonly BlockingCollection<Action> ui = UiThread();

        static BlockingCollection<Action> UiThread()
        {
            var queue = new BlockingCollection<Action>();
            // Runs queued actions one at a time in order on an STA thread, which Windows Forms
            // needs; being a background thread, it does not keep the process alive.
            var t = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return queue;
        }

        /// <summary>
        /// Runs window work on one thread for the whole run, as the program has one UI thread: Mono's
        /// WinForms posts awaited continuations to the thread that first used it.
        /// </summary>
        public static void Ui(Action work)
        {
            var done = new TaskCompletionSource<bool>();
            // The action's exception goes back through the task, and GetResult rethrows it
            // unwrapped on the calling thread.
            ui.Add(() => { try { work(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Runs the main window, signed in to this server, until `done` holds or the time is up.</summary>
        public void RunMainForm(Func<MainForm, bool> done, int seconds = 40)
        {
            // Saved before the form is built, so it loads this server and token; the blank game
            // folder makes it search for the game itself.
            var st = Settings.Load();
            st.Server = Url;
            st.AcFolder = "";
            st.SetToken(Token);
            st.Save();
            Ui(() =>
            {
                using (var f = new MainForm())
                using (var t = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    var end = DateTime.UtcNow.AddSeconds(seconds);
                    // Checks every 200 ms; closing the form ends Application.Run, and the usings
                    // then dispose the form and timer.
                    t.Tick += delegate { if (done(f) || DateTime.UtcNow > end) { t.Stop(); f.Close(); } };
                    t.Start();
                    Application.Run(f);
                }
            });
        }
    }
}
