using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pitlane
{
    /// <summary>
    /// Replaces the program file with a newer build: downloaded beside it as ".new", verified, then
    /// swapped in. The running file is renamed aside as ".old" (Windows allows renaming a running
    /// program, not deleting it) and CleanUp removes it at the next start.
    /// </summary>
    public static class Updater
    {
        static string Exe => Application.ExecutablePath;
        static string NewFile => Exe + ".new";
        static string OldFile => Exe + ".old";

        public static void CleanUp()
        {
            foreach (var f in new[] { OldFile, NewFile })
                try { File.Delete(f); } catch (Exception) { }
        }

        public static bool IsNewer(string version)
        {
            return Version.TryParse(version ?? "", out var v) && v > Version.Parse(Program.Version);
        }

        public static bool CanWrite()
        {
            try
            {
                var probe = Exe + ".probe";
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Null when the download is ready to apply, else the reason it was refused.</summary>
        public static async Task<string> Download(ClientInfo info)
        {
            if (!Uri.TryCreate(info.download ?? "", UriKind.Absolute, out var url) || url.Scheme != "https") return L.T("no https download link");
            if (string.IsNullOrEmpty(info.sha256)) return L.T("the server sent no checksum");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PitlaneClient/" + Program.Version);
                using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    r.EnsureSuccessStatusCode();
                    using (var f = File.Create(NewFile)) await r.Content.CopyToAsync(f);
                }
            }
            var err = Verify(info);
            if (err != null) File.Delete(NewFile);
            return err;
        }

        static string Verify(ClientInfo info)
        {
            if (new FileInfo(NewFile).Length != info.size) return L.T("download incomplete");
            string hash;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(NewFile))
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!hash.Equals(info.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return L.T("checksum mismatch");
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(NewFile); }
            catch (BadImageFormatException) { name = null; }
            if (name == null || name.Name != typeof(Updater).Assembly.GetName().Name) return L.T("the download is not a Pitlane Client program");
            if (!IsNewer(name.Version.ToString(3))) return L.T("the download is not a newer version");
            return null;
        }

        /// <summary>Swaps the verified download in and starts it; the caller then exits.</summary>
        public static void Apply(bool minimized)
        {
            if (File.Exists(OldFile)) File.Delete(OldFile);
            File.Move(Exe, OldFile);
            try
            {
                File.Move(NewFile, Exe);
                Process.Start(new ProcessStartInfo(Exe, "--updated" + (minimized ? " --minimized" : "")) { UseShellExecute = false });
            }
            catch (Exception)
            {
                // The old program goes back in place; the download, if it was moved, is dropped.
                if (File.Exists(Exe)) File.Delete(Exe);
                File.Move(OldFile, Exe);
                throw;
            }
        }
    }
}
