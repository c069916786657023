using System;

namespace teltaRia.Core.Objects
{
    public class npProductFilter
    {
        public bool IsChanged { get; set; }
        public enumProductFilterType ProductFilterType { get; set; }
        public npCategory AltCategory3 { get; set; }
        public npCategory Category3 { get; set; }
        public npCategory AltCategory2 { get; set; }
        public npCategory Category2 { get; set; }
        public npCategory AltCategory { get; set; }
        public npCategory Category { get; set; }
        public npIDName AddGroup1 { get; set; }
        public npIDName AddGroup2 { get; set; }
        public npIDName ListingCat { get; set; }
        public bool IsOnlyStock { get; set; }
    }
}
