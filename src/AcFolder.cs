/*
 * Finds the game install folder by reading Steam paths from the registry and from each root's
 * libraryfolders.vdf, then answers questions about that folder: whether a car or track exists,
 * where a car's skins live, and which cars and skins to list with readable labels. Names are
 * checked with SafeName before any folder lookup. Labels come from each folder's ui JSON through
 * UiName and fall back to the folder name. Md5 hashes files for the add-on code and keeps a
 * process-wide cache, keyed by path and checked against size and last write time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Pitlane
{
    public class AcFolder
    {
        public static readonly Regex SafeName = new Regex(@"^[A-Za-z0-9_.\-]+$");
        /// <summary>
        /// Exactly "pl_" followed by ten lowercase letters or digits, e.g. pl_ab12cd34ef, 13
        /// characters in all; uppercase letters fail.
        /// </summary>
        public static readonly Regex PitlaneFolder = new Regex(@"^pl_[a-z0-9]{10}$");
        /// <summary>
        /// The first character must be a letter or digit, then up to 120 more that may also be
        /// space, underscore, dot or hyphen, so a match is 1 to 121 characters long.
        /// </summary>
        public static readonly Regex SafeFile = new Regex(@"^[A-Za-z0-9][A-Za-z0-9_.\- ]{0,120}$");
        /// <summary>
        /// Static, so it is shared by every instance and thread, hence the locks in Md5; keys
        /// ignore case, and an entry is reused only while the file's size and UTC last-write time
        /// still match.
        /// </summary>
        private static readonly Dictionary<string, (long size, DateTime mtime, string md5)> md5Cache = new Dictionary<string,(long,DateTime,string)>(StringComparer.OrdinalIgnoreCase);

        public readonly string Root;
        public AcFolder(string root) { Root = root; }

        /// <summary>
        /// A folder qualifies when it has content\cars and either of the two executables; null or
        /// empty returns false without touching the disk.
        /// </summary>
        public static bool IsAcFolder(string dir)
        {
            return !string.IsNullOrEmpty(dir)
                && Directory.Exists(Path.Combine(dir, "content", "cars"))
                && (File.Exists(Path.Combine(dir, "acs.exe"))
                    || File.Exists(Path.Combine(dir, "AssettoCorsa.exe")));
        }

        /// <summary>
        /// Returns the first candidate that passes IsAcFolder, or an empty string when none does;
        /// registry errors and unreadable library files are swallowed so one bad source doesn't
        /// stop the search.
        /// </summary>
        public static string Find()
        {
            var roots = new List<string>();
            foreach (var (hive, sub, value) in new[] {
                (Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
                (Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath") })
            {
                try
                {
                    using (var k = hive.OpenSubKey(sub))
                    {
                        var v = k?.GetValue(value) as string;
                        if (!string.IsNullOrEmpty(v)) roots.Add(v.Replace('/', '\\'));
                    }
                }
                catch (Exception) { }
            }
            // Each root is itself a library, so the roots go first and the libraries listed in
            // their vdf files follow.
            var libs = new List<string>(roots);
            foreach (var r in roots)
            {
                try
                {
                    var vdf = Path.Combine(r, "steamapps", "libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    // Takes every quoted value after a "path" key; the file stores backslashes
                    // doubled, and the Replace collapses each pair into one.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                }
                catch (Exception) { }
            }
            // Default location as a last resort, checked even when the registry gave nothing.
            libs.Add(@"C:\Program Files (x86)\Steam");
            foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var cand = Path.Combine(lib, "steamapps", "common", "assettocorsa");
                if (IsAcFolder(cand)) return cand;
            }
            return "";
        }

        public string CarDir(string car) { return Path.Combine(Root, "content", "cars", car); }

        public string SkinsDir(string car) { return Path.Combine(CarDir(car), "skins"); }

        /// <summary>
        /// The name check runs first, so a name with path separators never reaches
        /// Directory.Exists.
        /// </summary>
        public bool HasCar(string car) { return SafeName.IsMatch(car) && Directory.Exists(CarDir(car)); }

        /// <summary>
        /// A null or empty layout means the track folder alone is enough; otherwise the layout must
        /// also pass SafeName and exist as a subfolder of the track.
        /// </summary>
        public bool HasTrack(string track, string layout)
        {
            if (!SafeName.IsMatch(track)) return false;
            var d = Path.Combine(Root, "content", "tracks", track);
            return Directory.Exists(d)
                && (string.IsNullOrEmpty(layout) || (SafeName.IsMatch(layout) && Directory.Exists(Path.Combine(d, layout))));
        }

        /// <summary>
        /// rel is a forward-slash path relative to Root, as add-on file entries give it; any text
        /// containing ".." throws ArgumentException before combining.
        /// </summary>
        public string FullPath(string rel)
        {
            if (rel.Contains("..")) throw new ArgumentException("bad path");
            return Path.Combine(Root, rel.Replace('/', '\\'));
        }

        /// <summary>
        /// Returns 32 lowercase hex digits, or null when the file doesn't exist; cached=false skips
        /// the lookup, but the fresh hash still updates the cache. The lock guards only the
        /// dictionary, not the hashing.
        /// </summary>
        public static string Md5(string path, bool cached = true)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            lock (md5Cache)
            {
                if (cached && md5Cache.TryGetValue(path, out var hit) && hit.size == fi.Length && hit.mtime == fi.LastWriteTimeUtc)
                    return hit.md5;
            }
            string m;
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
                m = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            lock (md5Cache) md5Cache[path] = (fi.Length, fi.LastWriteTimeUtc, m);
            return m;
        }

        /// <summary>Pull a string value out of a car/skin JSON file; tolerates the odd broken file.</summary>
        public static string UiName(string jsonPath, string key = "name")
        {
            // Any failure, including a missing or unreadable file, gives null. A strict parse runs
            // first; if the text isn't a JSON object or lacks the key, a regex looks for "key":
            // "value" with backslash escapes allowed inside the quotes, so a slightly malformed
            // file can still yield its name.
            try
            {
                if (!File.Exists(jsonPath)) return null;
                var txt = File.ReadAllText(jsonPath);
                try
                {
                    var obj = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .DeserializeObject(txt) as Dictionary<string, object>;
                    // A non-string value comes back through ToString, so a number returns as its
                    // text.
                    if (obj != null && obj.TryGetValue(key, out var v) && v != null) return v.ToString();
                }
                catch (Exception) { }
                var mm = new Regex("\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Match(txt);
                return mm.Success ? Regex.Unescape(mm.Groups[1].Value) : null;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Lists only folders that pass SafeName and contain a skins folder; val is always the
        /// folder name, and label is the trimmed ui name or, failing that, the folder name. Sorted
        /// by label, ignoring case.
        /// </summary>
        public List<(string val, string label)> Cars()
        {
            var res = new List<(string val, string label)>();
            var root = Path.Combine(Root, "content", "cars");
            if (!Directory.Exists(root)) return res;
            foreach (var d in Directory.GetDirectories(root))
            {
                var car = Path.GetFileName(d);
                if (!SafeName.IsMatch(car) || !Directory.Exists(Path.Combine(d, "skins"))) continue;
                var nm = UiName(Path.Combine(d, "ui", "ui_car.json"), "name");
                res.Add((car, string.IsNullOrWhiteSpace(nm) ? car : nm.Trim()));
            }
            return res.OrderBy(x => x.label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<(string val, string label)> Skins(string car)
        {
            var res = new List<(string val, string label)>();
            var root = SkinsDir(car);
            if (!Directory.Exists(root)) return res;
            foreach (var d in Directory.GetDirectories(root))
            {
                var skin = Path.GetFileName(d);
                // Folders starting with pl_ or a dot are left out of the list.
                if (skin.StartsWith("pl_") || skin.StartsWith(".")) continue;
                var nm = UiName(Path.Combine(d, "ui_skin.json"), "skinname");
                // A named skin shows both names, e.g. "Blue  (skin_01)", so two skins with the
                // same display name stay distinct.
                res.Add((skin, string.IsNullOrWhiteSpace(nm) ? skin : nm.Trim() + "  (" + skin + ")"));
            }
            return res.OrderBy(x => x.label, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
