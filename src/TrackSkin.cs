/*
 * A plain data holder for one track skin and the livery files that belong to it.
 */
using System.Collections.Generic;

namespace Pitlane
{
    public class TrackSkin
    {
        public string track { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public List<LiveryFile> files { get; set; }
    }
}
