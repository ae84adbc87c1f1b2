using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;

namespace Pitlane
{
    /// <summary>
    /// JavaScriptSerializer writes these names as they are, so renaming them changes the JSON keys.
    /// </summary>
    public class TrackSkin
    {
        public string track { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public List<LiveryFile> files { get; set; }
    }
}
