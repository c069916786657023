using System;

namespace teltaRia.Core.Objects
{
    public class NSToGOMarker
    {
        public string ShortTitle { get; set; }
        public string Title { get; set; }
        public int MarkerType { get; set; }
        public string Cat1 { get; set; }
        public string Cat2 { get; set; }
        public string Cat3 { get; set; }
        public string Cat4 { get; set; }
        public string Cat5 { get; set; }
        public string ImageName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Oid { get; set; }
    }
}
