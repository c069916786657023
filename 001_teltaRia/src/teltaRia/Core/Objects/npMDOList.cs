using System;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class npMDOList
    {
        public string OID { get; set; }
        public string Alternative1 { get; set; }
        public string Alternative2 { get; set; }
        public string Alternative3 { get; set; }
        public string Alternative4 { get; set; }
        public string Description { get; set; }
        public Color BackGroundColor { get; set; }
        public bool IsSended { get; set; }
    }
}
