/*
 * Plain data classes whose lowercase, underscore property names are shaped for JSON, where
 * JavaScriptSerializer matches fields by property name. Addon and AddonFile drive the add-on code:
 * mode selects merge or whole-file replacement, md5 is compared with AcFolder.Md5 output, and path
 * is relative to the game folder. ApiException carries a message plus a SignedOut flag.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Pitlane
{
    /// <summary>
    /// The initializers give 4, 4 and 20 whenever an object is built without these fields being
    /// set, since the serializer sets only fields present in the input.
    /// </summary>
    public class Me
    {
        public string steam_id { get; set; }
        public string steam_name { get; set; }
        public string driver_name { get; set; }
        public string team { get; set; }
        public int team_id { get; set; }
        public bool team_owner { get; set; }
        public int max_liveries { get; set; } = 4;
        public int max_team_liveries { get; set; } = 4;
        public int max_livery_mb { get; set; } = 20;
    }

    public class CarRef { public string car { get; set; } public string name { get; set; } public bool kunos { get; set; } public string download { get; set; } public string page { get; set; } }
    public class Registration { public string car { get; set; } public string car_name { get; set; } public string skin { get; set; } public string skin_name { get; set; } }

    public class LiveryFile { public string name { get; set; } public long size { get; set; } public string md5 { get; set; } }
    public class EventLivery { public string server { get; set; } public string car { get; set; } public string folder { get; set; } public string driver { get; set; } public string name { get; set; } public bool mine { get; set; } public List<LiveryFile> files { get; set; } }

    public class RaceEvent
    {
        public string id { get; set; }
        public string name { get; set; }
        public string server { get; set; }
        public string start { get; set; }
        public string track { get; set; }
        public string layout { get; set; }
        public string track_name { get; set; }
        public bool track_kunos { get; set; }
        public string track_download { get; set; }
        public string track_page { get; set; }
        public List<CarRef> cars { get; set; }
        public bool open { get; set; }
        public int taken { get; set; }
        public int total { get; set; }
        public Registration registered { get; set; }
        public string join_url { get; set; }
        public string page { get; set; }
        public Dictionary<string, string> files { get; set; }
        public List<EventLivery> liveries { get; set; }
        public JoinInfo join { get; set; }
        public TrackSkin track_skin { get; set; }
        /// <summary>
        /// ScriptIgnore keeps this computed value out of serialized output. A null or unparseable
        /// start gives null; a string with an offset is converted to this machine's time zone, and
        /// one without is taken as local time.
        /// </summary>
        [ScriptIgnore]
        public DateTime? StartLocal
        {
            get { DateTimeOffset dto; return DateTimeOffset.TryParse(start ?? "", out dto) ? (DateTime?)dto.LocalDateTime : null; }
        }
    }
    public class EventList { public List<RaceEvent> events { get; set; } public List<EventLivery> server_liveries { get; set; } public List<EventLivery> stock_liveries { get; set; } }

    public class JoinInfo
    {
        public string mode { get; set; }
        public string label { get; set; }
        public string phase { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public int http_port { get; set; }
        public string car { get; set; }
        public string skin { get; set; }
        public string track { get; set; }
        public string name { get; set; }
        public string password { get; set; }
        public bool car_kunos { get; set; }
        public string car_download { get; set; }
        public bool track_kunos { get; set; }
        public string track_download { get; set; }
        public string car_page { get; set; }
        public string track_page { get; set; }
        public TrackSkin track_skin { get; set; }
    }

    public class Notice { public int id { get; set; } public string title { get; set; } public string body { get; set; } public string url { get; set; } }

    public class HeartbeatReply
    {
        public JoinInfo join { get; set; }
        public int interval { get; set; }
        public List<Notice> notices { get; set; }
        public string client_version { get; set; }
    }

    public class MyLivery
    {
        public int id { get; set; }
        public string car { get; set; }
        public string car_name { get; set; }
        public string folder { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public string in_use { get; set; }
        public string team { get; set; }
        /// <summary>
        /// Initialized to true, so it stays true when the input omits it.
        /// </summary>
        public bool can_edit { get; set; } = true;
    }
    public class MyLiveryList { public List<MyLivery> liveries { get; set; } }
    public class UploadResult { public bool ok { get; set; } public int id { get; set; } public string folder { get; set; } public List<string> installed { get; set; } public List<string> skipped { get; set; } public string warning { get; set; } public string error { get; set; } }

    /// <summary>
    /// mode "ini" merges a marked block into a shared file; any other value, null included,
    /// replaces the whole file. md5 must be lowercase hex, since it is compared by plain string
    /// equality with AcFolder.Md5.
    /// </summary>
    public class AddonFile { public string path { get; set; } public long size { get; set; } public string md5 { get; set; } public string mode { get; set; } }
    /// <summary>
    /// files may be null, which the add-on code treats as an empty list; id is used in block
    /// markers, the state file and download URLs.
    /// </summary>
    public class Addon { public string id { get; set; } public string name { get; set; } public string car { get; set; } public string car_name { get; set; } public string version { get; set; } public string description { get; set; } public List<AddonFile> files { get; set; } }
    public class AddonList { public List<Addon> addons { get; set; } }

    public class ClientInfo { public string version { get; set; } public string download { get; set; } public string sha256 { get; set; } public long size { get; set; } }

    /// <summary>
    /// SignedOut defaults to false, and Addons throws it that way for a damaged download.
    /// </summary>
    public class ApiException : Exception
    {
        public bool SignedOut;
        public ApiException(string msg, bool signedOut = false) : base(msg) { SignedOut = signedOut; }
    }
}
