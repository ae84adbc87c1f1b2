/*
 * Talks to the Pitlane server over HTTP with JSON bodies, checks a local Assetto Corsa install
 * against an event, and downloads the liveries that differ. Checks.Run builds a Readiness: display
 * rows, livery files that fail verification, and car or track items that can be installed.
 * InstallLiveries then feeds those livery files through InstallOne, which calls Api.DownloadAsync.
 * Every Api call turns a 401 reply into an ApiException flagged signedOut, and most other failures
 * into an ApiException with localised text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pitlane {
    /// <summary>Talks to the Pitlane server. All calls are Task-based.</summary>
    public class Api : IDisposable {
        /// <summary>
        /// One client per Api instance, so the User-Agent and bearer headers set in the constructor
        /// go on every request; Dispose releases it.
        /// </summary>
        readonly HttpClient http;
        /// <summary>
        /// Request paths begin with "/" and are appended by plain concatenation, so a trailing
        /// slash here would give a double slash.
        /// </summary>
        public readonly string BaseUrl;
        /// <summary>
        /// Shared by every call; MaxJsonLength is raised so large replies don't exceed the
        /// serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Runs once, before the first Api is used, and sets the process-wide ServicePointManager
        /// protocols, so it affects every connection the process opens.
        /// </summary>
        static Api() {
            // TLS 1.2 and 1.3 must be switched on explicitly.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        }

        /// <summary>
        /// A null or empty token sends no Authorization header, so a server that needs one answers
        /// 401, which the calls report as signed out. The five-minute Timeout is shared by every
        /// request this client sends, uploads included.
        /// </summary>
        public Api(string baseUrl, string token) {
            BaseUrl = baseUrl;
            http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PitlaneClient/" + Program.Version);
            if (!string.IsNullOrEmpty(token)) {
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Errors are checked in a fixed order: send failure, then 401, then any other non-success
        /// status, then a parse failure. The body is read before the status checks.
        /// </summary>
        async Task<T> Get<T>(string path) {
            HttpResponseMessage r;
            try {
                r = await http.GetAsync(BaseUrl + path).ConfigureAwait(false);
            } catch (Exception e) {
                // Inner(e) is used because send failures arrive wrapped, and the outer message is
                // usually generic.
                throw new ApiException(L.T("Pitlane can't be reached ({0}).", Inner(e)));
            }
            // Disposes the response on every path, including the throws below.
            using (r) {
                var body = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    throw new ApiException(L.T("You are signed out."), signedOut: true);
                }
                if (!r.IsSuccessStatusCode) {
                    throw new ApiException(L.T("Pitlane answered {0}.", (int)r.StatusCode));
                }
                try {
                    return Json.Deserialize<T>(body);
                } catch (Exception) {
                    // A reply that is not the expected JSON lands here, which covers an address
                    // that answers with something other than this API.
                    throw new ApiException(L.T("Pitlane sent something unexpected. Check the server address in Settings."));
                }
            }
        }

        /// <summary>
        /// Walks to the innermost exception, so a chain of wrappers reports the lowest-level
        /// message.
        /// </summary>
        static string Inner(Exception e) {
            while (e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        /// <summary>
        /// Each wrapper inherits Get's error handling, so its Task faults with ApiException rather
        /// than returning null on HTTP errors.
        /// </summary>
        public Task<Me> MeAsync() { return Get<Me>("/api/v1/me"); }
        public Task<EventList> EventsAsync() { return Get<EventList>("/api/v1/events"); }
        public Task<MyLiveryList> MyLiveriesAsync() { return Get<MyLiveryList>("/api/v1/liveries"); }
        public Task<ClientInfo> ClientInfoAsync() { return Get<ClientInfo>("/api/v1/client"); }
        public Task<AddonList> AddonsAsync() { return Get<AddonList>("/api/v1/addons"); }

        /// <summary>Phone home: ready map in, server reply out.</summary>
        public async Task<HeartbeatReply> HeartbeatAsync(Dictionary<string, bool> ready) {
            // The anonymous object serialises to {"version":…, "ready":{…}}; the dictionary's keys
            // become properties of the "ready" object.
            var body = new StringContent(Json.Serialize(new { version = Program.Version, ready }),
                System.Text.Encoding.UTF8, "application/json");
            HttpResponseMessage r;
            try {
                r = await http.PostAsync(BaseUrl + "/api/v1/heartbeat", body).ConfigureAwait(false);
            } catch (Exception e) {
                throw new ApiException(L.T("Pitlane can't be reached ({0}).", Inner(e)));
            }
            using (r) {
                var text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    throw new ApiException(L.T("You are signed out."), signedOut: true);
                }
                if (!r.IsSuccessStatusCode) {
                    throw new ApiException(L.T("Pitlane answered {0}.", (int)r.StatusCode));
                }
                try {
                    return Json.Deserialize<HeartbeatReply>(text);
                } catch (Exception) {
                    // Same order of checks as Get; only this parse-failure message differs, and it
                    // carries no Settings hint.
                    throw new ApiException(L.T("Pitlane sent something unexpected."));
                }
            }
        }

        /// <summary>Downloads to a file, streaming.</summary>
        public async Task DownloadAsync(string path, string dest) {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of buffered in memory. Exceptions from sending the request are not caught
            // here and reach the caller as they are.
            using (var r = await http.GetAsync(BaseUrl + path, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false)) {
                if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    throw new ApiException(L.T("You are signed out."), signedOut: true);
                }
                if (!r.IsSuccessStatusCode) {
                    throw new ApiException(L.T("Download failed ({0}).", (int)r.StatusCode));
                }
                // File.Create truncates an existing file. A copy that fails midway leaves a
                // partial file, so callers compare the MD5 afterwards.
                using (var f = File.Create(dest)) {
                    await r.Content.CopyToAsync(f).ConfigureAwait(false);
                }
            }
        }

        /// <summary>An empty multipart field still travels under its name, with no content type.</summary>
        static StringContent Field(string name, string value) {
            // ContentType = null removes the text/plain header StringContent adds by default. A
            // null value becomes "" so the field is still sent. The name is quoted by hand.
            return new StringContent(value ?? "") { Headers = { ContentType = null,
                ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"" } } };
        }

        /// <summary>Uploads the livery zip. Throws ApiException on validation errors.</summary>
        public async Task<UploadResult> UploadAsync(string car, string name, string number,
                int? replaceId, byte[] zip, bool forTeam = false) {
            using (var form = new MultipartFormDataContent()) {
                form.Add(Field("car", car));
                form.Add(Field("name", name));
                form.Add(Field("number", number));
                // Both optional fields are sent empty rather than left out, e.g. replaceId 42
                // gives "42" and null gives "".
                form.Add(Field("replace_id", replaceId.HasValue ? replaceId.Value.ToString() : ""));
                form.Add(Field("team", forTeam ? "1" : ""));
                var file = new ByteArrayContent(zip);
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                // The file part is always named livery.zip, whatever the source file was called.
                file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                    { Name = "\"file\"", FileName = "\"livery.zip\"" };
                form.Add(file);
                HttpResponseMessage r;
                try {
                    // The form is disposed when the using block ends, and its parts with it, so it
                    // must outlive the whole request.
                    r = await http.PostAsync(BaseUrl + "/api/v1/liveries", form).ConfigureAwait(false);
                } catch (Exception e) {
                    throw new ApiException(L.T("Upload failed ({0}).", Inner(e)));
                }
                using (r) {
                    var text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                        throw new ApiException(L.T("You are signed out."), signedOut: true);
                    }
                    // The server refuses an oversized body.
                    if (r.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge) {
                        // This check comes before parsing, so a 413 never reaches the error-text
                        // path below.
                        throw new ApiException(L.T("The livery is too big for the server."));
                    }
                    // The body is parsed whatever the status, so a JSON reply with an error text
                    // reaches the user as that text; a body that doesn't parse, or parses to null,
                    // falls back to the status code, and so does a failure status with no error text.
                    UploadResult res = null;
                    try {
                        res = Json.Deserialize<UploadResult>(text);
                    } catch (Exception) {
                    }
                    if (res == null) {
                        // For example, a 502 with an HTML body fails to parse and ends here as
                        // "Upload failed (502)".
                        throw new ApiException(L.T("Upload failed ({0}).", (int)r.StatusCode));
                    }
                    if (!string.IsNullOrEmpty(res.error)) {
                        throw new ApiException(res.error);
                    }
                    // Reached with a parsed result and an empty error, so only the status decides:
                    // a success returns res, anything else falls back to the code.
                    if (!r.IsSuccessStatusCode) {
                        throw new ApiException(L.T("Upload failed ({0}).", (int)r.StatusCode));
                    }
                    return res;
                }
            }
        }
    }

    /// <summary>
    /// One row of the readiness report. Status stays writable because Offer appends a button hint
    /// to it.
    /// </summary>
    public class CheckLine {
        public Level Level;
        public string What;
        public string Status;
        public CheckLine(Level l, string what, string status) { Level = l; What = what; Status = status; }
    }

    public class Readiness {
        public List<CheckLine> Lines = new List<CheckLine>();
        /// <summary>
        /// Each livery paired with only those of its files that failed verification, not its full
        /// list.
        /// </summary>
        public List<(EventLivery, List<LiveryFile>)> Downloads = new List<(EventLivery, List<LiveryFile>)>();
        public List<ContentItem> Content = new List<ContentItem>();
        /// <summary>
        /// Only Bad rows block; Warn and Info don't. A report with no rows counts as ready.
        /// </summary>
        public bool Ready { get { return Lines.All(l => l.Level != Level.Bad); } }
    }

    /// <summary>A payload Pitlane can install itself: the car or the track the event uses.</summary>
    public class ContentItem {
        /// <summary>
        /// Label and Checks.Missing treat any value other than "car" as a track.
        /// </summary>
        public string Kind;     // "car" | "track"
        public string Id;
        public string Name;
        public string Url, Page;
        /// <summary>
        /// Joins kind and id, e.g. Kind "car" and Id "abc" give "car/abc".
        /// </summary>
        public string Key { get { return Kind + "/" + Id; } }

        /// <summary>A usable direct link or a usable page.</summary>
        public bool Installable { get { return ContentInstall.Usable(Url) || ContentInstall.Usable(Page); } }
        public string Label { get { return L.T(Kind == "car" ? "the car {0}" : "the track {0}", Name); } }
    }

    public static class Checks {
        /// <summary>What you should have/get for an event. <paramref name="addons"/> (the server's add-on
        /// catalogue) adds one optional line per add-on for the event's cars.</summary>
        public static Readiness Run(AcFolder ac, RaceEvent ev, List<Addon> addons = null) {
            var r = new Readiness();
            var files = ev.files ?? new Dictionary<string, string>();

            // The track.
            var trackName = L.T("Track: {0}", ev.track_name);
            var trackItem = new ContentItem { Kind = "track", Id = ev.track, Name = ev.track_name,
                Url = ev.track_download, Page = ev.track_page };
            // A missing track is always Bad. An installed one is compared strictly against every
            // server file under its folder.
            if (!ac.HasTrack(ev.track, ev.layout)) {
                r.Lines.Add(Missing(r, trackItem, ev.track_kunos, Level.Bad));
            } else {
                r.Lines.Add(Offer(r, trackItem, ev.track_kunos, Compare(ac, trackName,
                    files.Where(f => f.Key.StartsWith("content/tracks/" + ev.track + "/")), false)));
            }

            // A layout with a preferred skin: switched on when the user joins.
            if (ev.track_skin != null && ac.HasTrack(ev.track, ev.layout)) {
                r.Lines.Add(new CheckLine(Level.Info,
                    L.T("Track skin: {0}", ev.track_skin.name),
                    TrackSkins.Active(ac, ev.track_skin) ? L.T("Active")
                        : L.T("Switched on automatically when you join")));
            }

            // Cars. If we know which car the user registered, only that one is checked, strictly;
            // otherwise every car, softly.
            string mine = ev.registered != null ? ev.registered.car : null;
            foreach (var c in ev.cars ?? new List<CarRef>()) {
                if (mine != null && c.car != mine) continue;
                var name = L.T("Car: {0}", c.name);
                var item = new ContentItem { Kind = "car", Id = c.car, Name = c.name,
                    Url = c.download, Page = c.page };
                if (!ac.HasCar(c.car)) {
                    r.Lines.Add(Missing(r, item, c.kunos, mine != null ? Level.Bad : Level.Warn));
                } else {
                    r.Lines.Add(Offer(r, item, c.kunos,
                        Compare(ac, name, files.Where(f => f.Key.StartsWith("content/cars/" + c.car + "/")), mine == null)));
                }
            }

            // Registration.
            if (ev.registered == null) {
                r.Lines.Add(new CheckLine(Level.Bad, L.T("Registration"), ev.open
                    ? L.T("Not registered yet: register on the event page")
                    : L.T("Not registered (registration closed)")));
            } else {
                r.Lines.Add(new CheckLine(Level.Ok, L.T("Registration"),
                    L.T("Registered: {0}, livery {1}", ev.registered.car_name, ev.registered.skin_name)));
            }

            // Liveries.
            int relevant = 0, stale = 0, foreign = 0;
            bool mineStale = false;
            foreach (var l in ev.liveries ?? new List<EventLivery>()) {
                // A livery whose car or folder fails these patterns is skipped without being
                // counted in any total.
                if (!AcFolder.SafeName.IsMatch(l.car) || !AcFolder.PitlaneFolder.IsMatch(l.folder)) continue;
                if (!ac.HasCar(l.car)) { foreign++; continue; }
                relevant++;
                var missing = Missing(ac, l);
                if (missing.Count > 0) {
                    stale++;
                    if (l.mine) mineStale = true;
                    r.Downloads.Add((l, missing));
                }
            }
            // With 3 relevant and 1 stale, the row reads "1 of 3 missing or out of date". Foreign
            // liveries alone still avoid the "None" row.
            if (relevant == 0 && foreign == 0) {
                r.Lines.Add(new CheckLine(Level.Info, L.T("Custom liveries"), L.T("None in this event")));
            } else if (stale == 0) {
                r.Lines.Add(new CheckLine(Level.Ok, L.T("Custom liveries"), L.T("{0} installed, up to date", relevant)));
            } else {
                r.Lines.Add(new CheckLine(Level.Bad, L.T("Custom liveries"),
                    L.T(mineStale ? "{0} of {1} missing or out of date (including yours): click Install liveries"
                                  : "{0} of {1} missing or out of date: click Install liveries", stale, relevant)));
            }
            if (foreign > 0) {
                // The empty What makes this row read as a continuation of the livery row above.
                r.Lines.Add(new CheckLine(Level.Info, "", L.T("{0} more for cars you don't have (skipped)", foreign)));
            }

            // Add-ons for the event's cars. Optional, so never blocking.
            var evCars = new HashSet<string>((ev.cars ?? new List<CarRef>()).Select(c => c.car));
            // Keeps add-ons for the event's cars and, once registered, only those for the
            // registered car.
            foreach (var a in (addons ?? new List<Addon>()).Where(x => evCars.Contains(x.car)
                && (mine == null || x.car == mine))) {
                var st = Addons.State(ac, a);
                // Add-ons whose state can't be determined get no row at all.
                if (st == AddonState.Unknown) continue;
                r.Lines.Add(new CheckLine(st == AddonState.Installed ? Level.Ok : Level.Info,
                    L.T("Add-on: {0}", a.name),
                    st == AddonState.Installed ? L.T("Installed (optional)")
                        : L.T("{0} (optional): see the Add-ons tab", Addons.Describe(st))));
            }
            return r;
        }

        /// <summary>An item we can't install ourselves becomes a manual row; one we can becomes an install offer
        /// and is handed to <paramref name="r"/>.Content.</summary>
        static CheckLine Missing(Readiness r, ContentItem it, bool kunos, Level level) {
            var name = L.T(it.Kind == "car" ? "Car: {0}" : "Track: {0}", it.Name);
            if (kunos) return new CheckLine(level, name,
                L.T("Not installed: Assetto Corsa / DLC content, install it with Steam"));
            if (it.Installable) { r.Content.Add(it); return new CheckLine(level, name,
                L.T("Not installed: click Install cars/tracks")); }
            return new CheckLine(level, name, L.T("Not installed: no download link yet, ask the organiser"));
        }

        /// <summary>Same row, with the button hint appended when we could fix it.</summary>
        static CheckLine Offer(Readiness r, ContentItem it, bool kunos, CheckLine line) {
            // Rows that are already Ok, and kunos content, pass through unchanged and are not
            // offered.
            if (line.Level == Level.Ok || kunos) return line;
            if (it.Installable) { r.Content.Add(it); line.Status += " " + L.T("(click Install cars/tracks)"); }
            return line;
        }

        /// <summary>
        /// The first failing file, in enumeration order, decides the row. A file that can't be
        /// hashed counts as missing, a differing hash as another version. With no files to compare,
        /// the row is Ok.
        /// </summary>
        static CheckLine Compare(AcFolder ac, string what, IEnumerable<KeyValuePair<string, string>> files, bool soft = false) {
            foreach (var f in files) {
                string md5;
                try { md5 = AcFolder.Md5(ac.FullPath(f.Key), true); } catch (Exception) { md5 = null; }
                if (md5 == null) return new CheckLine(soft ? Level.Warn : Level.Bad, what,
                    L.T("Incomplete ({0} missing): reinstall it", Path.GetFileName(f.Key)));
                if (md5 != f.Value) return new CheckLine(soft ? Level.Warn : Level.Bad, what,
                    L.T("Different version than the server: install the server's version"));
            }
            return new CheckLine(Level.Ok, what, L.T("Installed, same version as the server"));
        }

        /// <summary>A file is missing unless its name, size and MD5 match.</summary>
        static List<LiveryFile> Missing(AcFolder ac, EventLivery l) {
            var dir = Path.Combine(ac.SkinsDir(l.car), l.folder);
            var missing = new List<LiveryFile>();
            foreach (var f in l.files ?? new List<LiveryFile>()) {
                if (!AcFolder.SafeFile.IsMatch(f.name)) continue;
                var path = Path.Combine(dir, f.name);
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length != f.size || AcFolder.Md5(path, true) != f.md5) {
                    missing.Add(f);
                }
            }
            return missing;
        }

        /// <summary>Only the skins of cars that are installed.</summary>
        public static async Task<int> InstallLiveries(Api api, AcFolder ac, Readiness r, IProgress<string> progress) {
            int count = 0;
            foreach (var (l, files) in r.Downloads) {
                count += await InstallOne(api, ac, l, files, progress);
            }
            return count;
        }

        /// <summary>Brings the given liveries up to date, for cars that are installed.</summary>
        public static async Task<int> InstallServerLiveries(Api api, AcFolder ac,
                List<EventLivery> list, IProgress<string> progress) {
            int count = 0;
            foreach (var l in list ?? new List<EventLivery>()) {
                if (!AcFolder.SafeName.IsMatch(l.car) || !AcFolder.PitlaneFolder.IsMatch(l.folder)) continue;
                if (!ac.HasCar(l.car)) continue;
                // Hashing is blocking file I/O, so it runs on the thread pool. The filters above
                // match the ones in Run.
                var missing = await Task.Run(() => Missing(ac, l));
                if (missing.Count > 0) {
                    count += await InstallOne(api, ac, l, missing, progress);
                }
            }
            return count;
        }

        /// <summary>
        /// Installs only whole skins that are absent locally. Each is staged in a hidden folder and
        /// moved into place once complete, so a partial download never appears under the skin's
        /// real name.
        /// </summary>
        public static async Task<int> InstallStockLiveries(Api api, AcFolder ac,
                List<EventLivery> list, IProgress<string> progress) {
            int count = 0;
            foreach (var l in list ?? new List<EventLivery>()) {
                if (!AcFolder.SafeName.IsMatch(l.car ?? "")) continue;
                // Rejecting a leading dot also keeps a folder from colliding with the
                // ".pitlane-skin-" staging names.
                if (!AcFolder.SafeName.IsMatch(l.folder ?? "") || l.folder.Contains("..")
                    || l.folder.StartsWith(".")) continue;
                if (AcFolder.PitlaneFolder.IsMatch(l.folder)) continue;
                if (!ac.HasCar(l.car)) continue;
                var files = (l.files ?? new List<LiveryFile>())
                    .Where(f => AcFolder.SafeName.IsMatch(f.name ?? "") && !f.name.Contains("..")).ToList();
                if (files.Count == 0) continue;
                var skins = ac.SkinsDir(l.car);
                var dest = Path.Combine(skins, l.folder);
                // A skin that exists is left alone, whatever its files are.
                if (Directory.Exists(dest)) continue;
                var tmp = Path.Combine(skins, ".pitlane-skin-" + l.folder);
                // Removes what a failed earlier attempt left behind, so staging starts empty.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                foreach (var f in files) {
                    progress?.Report(L.T("Downloading {0} – {1}: {2}", l.car, l.name ?? l.folder, f.name));
                    var path = Path.Combine(tmp, f.name);
                    await api.DownloadAsync("/api/v1/skin/" + Uri.EscapeDataString(l.car) + "/" + Uri.EscapeDataString(l.folder)
                        + "/" + Uri.EscapeDataString(f.name), path);
                    if (AcFolder.Md5(path, false) != f.md5) {
                        // The whole staging folder is removed, so nothing half-downloaded stays
                        // for the next attempt.
                        Directory.Delete(tmp, true);
                        throw new ApiException(L.T("A livery file arrived damaged, please try again."));
                    }
                    // Counts files, not skins.
                    count++;
                }
                Directory.Move(tmp, dest);
            }
            return count;
        }

        static async Task<int> InstallOne(Api api, AcFolder ac, EventLivery l,
                List<LiveryFile> files, IProgress<string> progress) {
            int count = 0;
            // Every file downloads to one fixed temp name in the livery folder, is verified, and
            // then replaces its target. Only the given files are fetched; the rest are already
            // correct.
            var dir = Path.Combine(ac.SkinsDir(l.car), l.folder);
            Directory.CreateDirectory(dir);
            foreach (var f in files) {
                progress?.Report(L.T("Downloading {0} – {1}: {2}", l.driver, l.name, f.name));
                var tmp = Path.Combine(dir, ".pitlane_download.tmp");
                await api.DownloadAsync("/api/v1/livery/" + Uri.EscapeDataString(l.car) + "/"
                    + l.folder + "/" + Uri.EscapeDataString(f.name), tmp);
                if (AcFolder.Md5(tmp, false) != f.md5) {
                    File.Delete(tmp);
                    throw new ApiException(L.T("A livery file arrived damaged, please try again."));
                }
                var path = Path.Combine(dir, f.name);
                // File.Move throws if the destination exists, so the old copy is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                count++;
            }
            // Anything not in the livery's file list goes.
            var keep = new HashSet<string>((l.files ?? new List<LiveryFile>()).Select(x => x.name), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(dir)) {
                if (!keep.Contains(Path.GetFileName(f))) File.Delete(f);
            }
            return count;
        }
    }
}
