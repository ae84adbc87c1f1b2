/*
 * User settings stored as JSON in the roaming AppData folder. Load gives defaults when the file is
 * missing, unreadable or malformed, so callers always receive an object. Save writes a temporary
 * file first and then swaps it in, so an interrupted write leaves the previous file in place. The
 * device token lives in Key only as DPAPI-protected bytes in Base64, tied to the current Windows
 * account, and GetToken and SetToken convert between the two forms.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Pitlane
{
    public class Settings
    {
        public const string DefaultServer = "https://racing.example/pitlane";

        public string Server { get; set; } = DefaultServer;
        public string AcFolder { get; set; } = "";
        public string Key { get; set; } = ""; // device token, protected for this Windows account
        public string JoinHost { get; set; } = "";
        public bool AutoAddons { get; set; } = true;

        // False: the player updates Pitlane Client themselves.
        public bool AutoUpdate { get; set; } = true;

        public string Language { get; set; } = "";

        [ScriptIgnore] public string ServerUrl => (Server ?? DefaultServer).Trim().TrimEnd('/');

        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PitlaneClient");
        private static string FilePath => Path.Combine(Dir, "settings.json");
        /// <summary>
        /// Protect and Unprotect must use the same entropy, or stored tokens can no longer be read.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PitlaneClient/1");

        public static Settings Load()
        {
            try
            {
                // The null check covers a file holding the JSON literal null.
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
            catch (Exception) { /* start with defaults */ }
            return new Settings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this));
            // File.Replace needs an existing target, so the first save moves the temporary file
            // instead.
            if (File.Exists(FilePath))
                File.Replace(tmp, FilePath, null);
            else
                File.Move(tmp, FilePath);
        }

        public string GetToken()
        {
            if (string.IsNullOrEmpty(Key)) return "";
            try
            {
                // Unprotect fails under another Windows account or on bad Base64, and GetToken
                // then returns the same empty string as when no token is stored.
                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(Key), Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (Exception) { return ""; }
        }

        public void SetToken(string token)
        {
            // A null or empty token clears Key instead of protecting an empty value.
            Key = string.IsNullOrEmpty(token) ? ""
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy,
                    DataProtectionScope.CurrentUser));
        }
    }
}
