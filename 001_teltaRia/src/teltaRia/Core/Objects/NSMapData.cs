/*
 * A plain data holder for one map point: an Oid, a title, an integer type, the Latutide and
 * Longitude coordinates, an image name and a position time.
 */
using System;

namespace teltaRia.Core.Objects
{
    public class NSMapPoiData
    {
        public string Oid { get; set; }
        public string Title { get; set; }
        public int Type { get; set; }
        public double Latutide { get; set; }
        public double Longitude { get; set; }
        public string ImageName { get; set; }
        public DateTime PositionTime { get; set; }

    }
}
