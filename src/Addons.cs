/*
 * Checks, installs and removes server-listed add-on files under a car's extension folder. A file
 * either replaces the whole target, with any prior file kept once as a .pitlane-backup copy, or in
 * "ini" mode becomes a marked block merged into a shared file alongside other content. A per-user
 * JSON state file records each add-on's version and the md5 written for every path; Install saves
 * it after all files are processed, and Remove deletes the entry. Removal deletes only files whose
 * hash still matches what was recorded, then restores backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pitlane
{
    // Optional add-ons overlaid onto a car folder.
    // The server holds each add-on as files; we copy/merge them in and remember exactly what we
    // changed so removal puts the folder back how it was.
    public static class Addons
    {
        /// <summary>
        /// version, plus the md5 last written for each relative path; Install updates it, and
        /// RemoveFile uses these hashes to tell our files from ones changed since.
        /// </summary>
        class Record { public string version { get; set; } public Dictionary<string, string> files { get; set; } = new Dictionary<string, string>(); }
        /// <summary>
        /// Suffix for a one-time copy of a file that existed before the add-on first touched it.
        /// </summary>
        const string Backup = ".pitlane-backup";
        /// <summary>
        /// Marker lines start with a semicolon so the ini treats them as comments; the begin line
        /// also carries the version and md5 after a space.
        /// </summary>
        static string Begin(string id) { return "; >>> Pitlane add-on " + id; }
        static string End(string id) { return "; <<< Pitlane add-on " + id; }

        /// <summary>
        /// A single state file under the roaming application data folder, shared by every add-on.
        /// </summary>
        static string StatePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PitlaneClient", "addons.json"); }
        }
        /// <summary>
        /// A missing or malformed file gives an empty state instead of an error, so every add-on
        /// then appears untracked.
        /// </summary>
        static Dictionary<string, Record> LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, Record>>(File.ReadAllText(StatePath)) ?? new Dictionary<string, Record>();
            }
            catch (Exception) { }
            return new Dictionary<string, Record>();
        }
        static void SaveState(Dictionary<string, Record> s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, new JavaScriptSerializer().Serialize(s));
        }

        /// <summary>
        /// Accepts only forward-slash paths under this add-on's car extension folder, with no ".."
        /// and no empty or invalid segment; e.g. content/cars/x/extension/a//b.ini fails on the
        /// empty segment.
        /// </summary>
        static bool SafePath(Addon a, AddonFile f)
        {
            if (!f.path.StartsWith("content/cars/" + a.car + "/extension/") || f.path.Contains("..") || f.path.Contains("\\")) return false;
            return f.path.Split('/').All(p => p.Length > 0 && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }

        // --- ini blocks (how we remember which bytes in a shared file were ours) ---

        static string[] Lines(string text) { return text.Replace("\r\n", "\n").Split('\n'); }

        /// <summary>
        /// Returns the md5 written in this add-on's begin line (up to 32 characters after md5=), an
        /// empty string when the line has none, or null when the file or block is missing. The
        /// trailing space in the match keeps id ab from matching a line for abc.
        /// </summary>
        static string BlockMd5(string iniPath, string id)
        {
            if (!File.Exists(iniPath)) return null;
            foreach (var ln in Lines(File.ReadAllText(iniPath)))
            {
                if (ln.StartsWith(Begin(id) + " "))
                {
                    var mi = ln.IndexOf("md5=");
                    return mi >= 0 ? ln.Substring(mi + 4, Math.Min(32, ln.Length - mi - 4)) : "";
                }
            }
            return null;
        }
        /// <summary>
        /// Drops every line from this add-on's begin marker through its end marker, or to the end
        /// of the file if no end marker follows; trailing blank lines are removed and lines
        /// rejoined with CRLF.
        /// </summary>
        static string StripBlock(string text, string id)
        {
            var kept = new List<string>(); bool inBlock = false;
            foreach (var ln in Lines(text))
            {
                if (!inBlock && ln.StartsWith(Begin(id) + " ")) { inBlock = true; continue; }
                if (inBlock) { if (ln.StartsWith(End(id))) inBlock = false; continue; }
                kept.Add(ln);
            }
            while (kept.Count > 0 && kept[kept.Count - 1].Trim() == "") kept.RemoveAt(kept.Count - 1);
            return string.Join("\r\n", kept);
        }

        /// <summary>
        /// For ini files the md5 in the block is compared; with no block, a whole file equal to the
        /// shipped content counts. An ini block with a different md5 returns Update at once. If
        /// every checked file matches, including when none pass SafePath, the add-on is Installed;
        /// otherwise a saved record means Update and none means NotInstalled.
        /// </summary>
        public static AddonState State(AcFolder ac, Addon a)
        {
            if (!ac.HasCar(a.car)) return AddonState.NoCar;
            int ok = 0, n = 0;
            foreach (var f in a.files ?? new List<AddonFile>())
            {
                if (!SafePath(a, f)) continue;
                n++;
                var dest = ac.FullPath(f.path);
                var got = f.mode == "ini" ? BlockMd5(dest, a.id) ?? (AcFolder.Md5(dest) == f.md5 ? f.md5 : null) : AcFolder.Md5(dest);
                if (got == f.md5) ok++;
                else if (got != null && f.mode == "ini") return AddonState.Update;
            }
            if (ok == n) return AddonState.Installed;
            return LoadState().ContainsKey(a.id) ? AddonState.Update : AddonState.NotInstalled;
        }

        /// <summary>
        /// Any value other than the three named states, NoCar included, gets the missing-car text.
        /// </summary>
        public static string Describe(AddonState s)
        {
            switch (s)
            {
                case AddonState.Installed: return L.T("Installed");
                case AddonState.Update: return L.T("Update available");
                case AddonState.NotInstalled: return L.T("Not installed");
                default: return L.T("You don't have this car");
            }
        }

        /// <summary>
        /// Files already current are recorded and skipped; others download to a temp sibling, are
        /// checked against the listed md5, then merged or moved into place. State is saved once,
        /// after the loop and the cleanup of dropped files, so an exception leaves the state file
        /// unchanged.
        /// </summary>
        public static async Task Install(Api api, AcFolder ac, Addon a, IProgress<string> progress)
        {
            var st = LoadState();
            if (!st.TryGetValue(a.id, out var rec)) rec = new Record();
            foreach (var f in a.files ?? new List<AddonFile>())
            {
                if (!SafePath(a, f)) continue;
                var dest = ac.FullPath(f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                bool current = f.mode == "ini" ? BlockMd5(dest, a.id) == f.md5 : AcFolder.Md5(dest) == f.md5;
                if (current) { rec.files[f.path] = f.md5; continue; }
                progress?.Report(a.name + ": " + Path.GetFileName(f.path));
                var tmp = dest + ".pitlane_download.tmp";
                // Each path segment is escaped on its own, so the slashes remain URL separators.
                await api.DownloadAsync("/api/v1/addon/" + Uri.EscapeDataString(a.id) + "/" + string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString)), tmp);
                // Uncached, so the hash reflects this download.
                if (AcFolder.Md5(tmp, false) != f.md5) { File.Delete(tmp); throw new ApiException(L.T("An add-on file arrived damaged, please try again.")); }
                if (f.mode == "ini")
                {
                    // Merge: replace our block inside the shared file, keep whatever else is there.
                    var block = File.ReadAllText(tmp, Encoding.UTF8).Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\r\n");
                    File.Delete(tmp);
                    var have = "";
                    if (File.Exists(dest))
                    {
                        // A block-less file whose whole hash equals the shipped content is one we
                        // wrote and is replaced outright. Otherwise its text is kept, and if it
                        // has no block yet it is treated as the user's own file and backed up once
                        // before our block is first added.
                        bool pristine = BlockMd5(dest, a.id) == null && AcFolder.Md5(dest, false) == f.md5;
                        have = pristine ? "" : File.ReadAllText(dest, Encoding.UTF8);
                        if (!pristine && BlockMd5(dest, a.id) == null && !File.Exists(dest + Backup)) File.Copy(dest, dest + Backup);
                        have = StripBlock(have, a.id);
                    }
                    // Result: existing text, a blank line, the begin line with version and md5,
                    // the block, then the end line; an empty or whitespace-only file gets just our
                    // block.
                    var merged = (have.Trim() == "" ? "" : have + "\r\n\r\n")
                        + Begin(a.id) + " " + a.version + " md5=" + f.md5 + " (added by Pitlane Client; remove it there)\r\n"
                        + block + "\r\n" + End(a.id) + "\r\n";
                    // Written without a byte-order mark to a sibling temp file, then swapped over
                    // dest, or moved into place when dest doesn't exist yet.
                    File.WriteAllText(dest + ".pitlane_new.tmp", merged, new UTF8Encoding(false));
                    if (File.Exists(dest)) File.Replace(dest + ".pitlane_new.tmp", dest, null);
                    else File.Move(dest + ".pitlane_new.tmp", dest);
                }
                else
                {
                    if (File.Exists(dest))
                    {
                        string ours;
                        // A backup is made only when the existing file isn't the copy this add-on
                        // recorded and no backup exists yet, so a reinstall doesn't overwrite the
                        // user's original with our own earlier file.
                        if (!(rec.files.TryGetValue(f.path, out ours) && AcFolder.Md5(dest) == ours) && !File.Exists(dest + Backup)) File.Copy(dest, dest + Backup);
                        File.Delete(dest);
                    }
                    File.Move(tmp, dest);
                }
                rec.files[f.path] = f.md5;
            }
            // The add-on may have shrunk since last time: drop files it no longer ships.
            var now = new HashSet<string>((a.files ?? new List<AddonFile>()).Select(x => x.path));
            foreach (var old in rec.files.Keys.Where(k => !now.Contains(k)).ToList())
            {
                // Uses the md5 recorded for the old file, so a file changed since then is left in
                // place.
                RemoveFile(ac, a.id, old, rec.files[old]);
                rec.files.Remove(old);
            }
            rec.version = a.version;
            st[a.id] = rec;
            SaveState(st);
        }

        /// <summary>
        /// The ini path is chosen by a name ending in /ext_config.ini, not by mode. A block-less
        /// file equal to the recorded md5 is deleted; otherwise our block is stripped, the file is
        /// deleted if nothing remains, and the backup is deleted once the remaining text is empty
        /// or equals it after line-ending normalising and trimming. Other files are deleted only on
        /// a hash match, and a backup then moves back.
        /// </summary>
        static void RemoveFile(AcFolder ac, string id, string rel, string md5)
        {
            var dest = ac.FullPath(rel);
            if (rel.EndsWith("/ext_config.ini"))
            {
                if (!File.Exists(dest)) return;
                if (BlockMd5(dest, id) == null && AcFolder.Md5(dest, false) == md5) { File.Delete(dest); return; }
                var kept = StripBlock(File.ReadAllText(dest, Encoding.UTF8), id);
                if (kept.Trim() == "") File.Delete(dest); else File.WriteAllText(dest, kept + "\r\n", new UTF8Encoding(false));
                if (File.Exists(dest + Backup))
                    if (kept.Trim() == "" || kept.Trim() == File.ReadAllText(dest + Backup).Replace("\r\n", "\n").Trim().Replace("\n", "\r\n"))
                        File.Delete(dest + Backup);
                return;
            }
            if (File.Exists(dest) && AcFolder.Md5(dest, false) == md5) File.Delete(dest);
            // Also restores the backup when dest was already gone.
            if (!File.Exists(dest) && File.Exists(dest + Backup)) File.Move(dest + Backup, dest);
        }

        /// <summary>
        /// Recorded paths keep their recorded md5; listed paths missing from the record are added
        /// with the listed md5, so files the record lacks are still checked before deletion.
        /// </summary>
        public static void Remove(AcFolder ac, Addon a)
        {
            var st = LoadState();
            Record rec; var files = st.TryGetValue(a.id, out rec) ? rec.files : new Dictionary<string, string>();
            foreach (var f in a.files ?? new List<AddonFile>()) if (SafePath(a, f) && !files.ContainsKey(f.path)) files[f.path] = f.md5;
            foreach (var kv in files) RemoveFile(ac, a.id, kv.Key, kv.Value);
            st.Remove(a.id);
            SaveState(st);
        }
    }
}
