using System;

namespace teltaRia.Core.Objects
{
    public class NSPrintDesignItem
    {
        public string Data { get; set; }
        public int Y { get; set; }
        public int Code { get; set; }
        public enumFieldPrintDesignItemPrintType PrintType { get; set; }
        public string DisplayFormat { get; set; }
        public enumFieldPrintDesignItemAlignment Alignment { get; set; }
        public int CharLength { get; set; }
        public int X { get; set; }
        public string OID { get; set; }
        public bool? PrintZero { get; set; }
    }
}
