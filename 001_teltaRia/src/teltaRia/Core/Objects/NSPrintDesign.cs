using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSPrintDesign
    {
        public int MaxItemOnPage { get; set; }
        public List<NSPrintDesignItem> Items { get; set; } = new List<NSPrintDesignItem>();
        public bool CarryForward { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public string Code { get; set; }
        public bool IsPrintLogo { get; set; }
        public bool IsSlip { get; set; }
        public string OID { get; set; }
        public string PrintLogo { get; set; }
    }
}
