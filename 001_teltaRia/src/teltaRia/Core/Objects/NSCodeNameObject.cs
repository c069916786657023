using System;

namespace teltaRia.Core.Objects
{
    public class NSCodeNameObject
    {
        public string Name { get; set; }
        public string OID { get; set; }
        public string Code { get; set; }
        public string A3 { get; set; }
        public string A1 { get; set; }
        public string A2 { get; set; }
        public int ROid { get; set; }
        public string A10 { get; set; }
        public string A11 { get; set; }
        public string A12 { get; set; }
        public string A13 { get; set; }
        public string A14 { get; set; }
        public string A15 { get; set; }
        public string A4 { get; set; }
        public string A5 { get; set; }
        public string A6 { get; set; }
        public string A7 { get; set; }
        public string A8 { get; set; }
        public string A9 { get; set; }
    }
}
