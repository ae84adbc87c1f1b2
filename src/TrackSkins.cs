/*
 * Installs track skins, each stored in its own folder under the track's skins, and makes one of
 * them active by copying its texture files into skins/default and writing a JSON list with its id.
 * Download fills the skin folder with every listed file whose size or MD5 does not match, Activate
 * requires that none remain, and Active reads the list back. Every entry point first checks the
 * track and skin ids with SafeName, and Files drops listed names that fail SafeFile, so no listed
 * value can reach outside these folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pitlane
{
    /// <summary>
    /// Track skins kept as Content Manager keeps them: the files in
    /// content/tracks/&lt;track&gt;/skins/cm_skins/&lt;id&gt;/, the active one's textures copied into
    /// skins/default/, whose cm_skins_active.json lists the active ids.
    /// </summary>
    public static class TrackSkins
    {
        /// <summary>
        /// Only files with these extensions are copied into the default folder when a skin is
        /// activated.
        /// </summary>
        static readonly string[] Textures = { ".dds", ".gif", ".jpeg", ".jpg", ".png", ".tga", ".tif", ".tiff" };
        const string ActiveList = "cm_skins_active.json";

        static bool Safe(TrackSkin s) { return AcFolder.SafeName.IsMatch(s.track ?? "") && AcFolder.SafeName.IsMatch(s.id ?? ""); }
        static string Skins(AcFolder ac, TrackSkin s) { return Path.Combine(ac.Root, "content", "tracks", s.track, "skins"); }
        static string Dir(AcFolder ac, TrackSkin s) { return Path.Combine(Skins(ac, s), "cm_skins", s.id); }
        static IEnumerable<LiveryFile> Files(TrackSkin s) { return (s.files ?? new List<LiveryFile>()).Where(f => AcFolder.SafeFile.IsMatch(f.name ?? "")); }

        /// <summary>A file is missing unless its name, size and MD5 match.</summary>
        static List<LiveryFile> Missing(string dir, TrackSkin s)
        {
            return Files(s).Where(f =>
            {
                var fi = new FileInfo(Path.Combine(dir, f.name));
                // Size is compared first, so the MD5 is computed only when the length already
                // matches.
                return !fi.Exists || fi.Length != f.size || AcFolder.Md5(fi.FullName, true) != f.md5;
            }).ToList();
        }

        public static bool Active(AcFolder ac, TrackSkin skin)
        {
            if (!Safe(skin)) return false;
            var list = Path.Combine(Skins(ac, skin), "default", ActiveList);
            // A missing, unreadable or malformed list counts as inactive instead of throwing.
            try { return File.Exists(list) && new JavaScriptSerializer().Deserialize<List<string>>(File.ReadAllText(list)).Contains(skin.id); }
            catch (Exception) { return false; }
        }

        public static void Activate(AcFolder ac, TrackSkin skin)
        {
            if (!Safe(skin) || Missing(Dir(ac, skin), skin).Count > 0)
                throw new InvalidOperationException(L.T("The track skin {0} is not downloaded.", skin.name));
            var def = Path.Combine(Skins(ac, skin), "default");
            Directory.CreateDirectory(def);
            // Empties the default folder apart from the list, so textures from an earlier skin
            // never remain; the list is then overwritten below.
            foreach (var f in Directory.GetFiles(def))
                if (Path.GetFileName(f) != ActiveList) File.Delete(f);
            // preview.png is left out although it is an image.
            foreach (var f in Files(skin))
                if (Textures.Contains(Path.GetExtension(f.name).ToLowerInvariant()) && !f.name.Equals("preview.png", StringComparison.OrdinalIgnoreCase))
                    File.Copy(Path.Combine(Dir(ac, skin), f.name), Path.Combine(def, f.name), true);
            // The list holds only this id, so activating one skin deactivates any other.
            File.WriteAllText(Path.Combine(def, ActiveList), new JavaScriptSerializer().Serialize(new[] { skin.id }));
        }

        /// <summary>Brings the skin's folder up to date; returns the number of files written.</summary>
        public static async Task<int> Download(Api api, AcFolder ac, TrackSkin skin, IProgress<string> progress)
        {
            // Returns 0 without downloading when an id is unsafe or the track is not installed.
            if (!Safe(skin) || !ac.HasTrack(skin.track, "")) return 0;
            var dir = Dir(ac, skin);
            int count = 0;
            foreach (var f in await Task.Run(() => Missing(dir, skin)))
            {
                Directory.CreateDirectory(dir);
                progress?.Report(L.T("Downloading the track skin {0}: {1}", skin.name, f.name));
                // Lands under a temporary name and replaces the file only once its MD5 matches.
                var tmp = Path.Combine(dir, ".pitlane_download.tmp");
                await api.DownloadAsync("/api/v1/trackskin/" + Uri.EscapeDataString(skin.track) + "/" + Uri.EscapeDataString(skin.id)
                    + "/" + Uri.EscapeDataString(f.name), tmp);
                // On a mismatch only the temp file is deleted; the existing file and files already
                // replaced in this call stay.
                if (AcFolder.Md5(tmp, false) != f.md5)
                {
                    File.Delete(tmp);
                    throw new ApiException(L.T("A track skin file arrived damaged, please try again."));
                }
                var path = Path.Combine(dir, f.name);
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                count++;
            }
            return count;
        }
    }
}
