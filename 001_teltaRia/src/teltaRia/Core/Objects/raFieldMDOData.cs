using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raFieldMDOData
    {
        public List<raFieldMDODataPhoto> Photos { get; set; } = new List<raFieldMDODataPhoto>();
        public List<raFieldMDODataSign> Signs { get; set; } = new List<raFieldMDODataSign>();
        public bool Bool1 { get; set; }
        public bool Bool2 { get; set; }
        public bool Bool3 { get; set; }
        public bool Bool4 { get; set; }
        public bool Bool5 { get; set; }
        public bool Bool6 { get; set; }
        public DateTime? Date1 { get; set; }
        public DateTime? Date2 { get; set; }
        public DateTime? Date3 { get; set; }
        public DateTime? Date4 { get; set; }
        public DateTime? Date5 { get; set; }
        public string KeyOID { get; set; }
        public string Lookup1 { get; set; }
        public string Lookup10 { get; set; }
        public string Lookup11 { get; set; }
        public string Lookup12 { get; set; }
        public string Lookup2 { get; set; }
        public string Lookup3 { get; set; }
        public string Lookup4 { get; set; }
        public string Lookup5 { get; set; }
        public string Lookup6 { get; set; }
        public string Lookup7 { get; set; }
        public string Lookup8 { get; set; }
        public string Lookup9 { get; set; }
        public string Note1 { get; set; }
        public string Note2 { get; set; }
        public string Note3 { get; set; }
        public double Numeric1 { get; set; }
        public double Numeric10 { get; set; }
        public double Numeric11 { get; set; }
        public double Numeric12 { get; set; }
        public double Numeric2 { get; set; }
        public double Numeric3 { get; set; }
        public double Numeric4 { get; set; }
        public double Numeric5 { get; set; }
        public double Numeric6 { get; set; }
        public double Numeric7 { get; set; }
        public double Numeric8 { get; set; }
        public double Numeric9 { get; set; }
        public string TabLayoutViewItem { get; set; }
        public string Text1 { get; set; }
        public string Text10 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public string Text5 { get; set; }
        public string Text6 { get; set; }
        public string Text7 { get; set; }
        public string Text8 { get; set; }
        public string Text9 { get; set; }
    }
}
