using System;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class npMenuItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string ImageName { get; set; }
        public Color BackGroundColor { get; set; }
        public int AdditionalInt { get; set; }
        public bool IsHasLocation { get; set; }
        public bool IsHasLocationL { get; set; }
        public Color TextColor { get; set; }
        public int? MDO { get; set; }
        public int Height { get; set; }
        public string WGroup { get; set; }
        public string Link { get; set; }
        public int FormType { get; set; }
        public string LocationUrl { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
    }
}
