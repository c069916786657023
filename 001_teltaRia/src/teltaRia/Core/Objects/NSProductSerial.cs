using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSProductSerial
    {
        public string SerialNo { get; set; }
        public npIDName Product { get; set; }
        public NSCurrAcc PrevCurrAcc { get; set; }
        public NSCurrAcc CurrAcc { get; set; }
        public List<NSCodeNameObject> SerialStates { get; set; } = new List<NSCodeNameObject>();
        public string IDNo { get; set; }
        public DateTime ManDate { get; set; }
        public NSCodeNameObject Manufacturer { get; set; }
        public List<NSCodeNameObject> Manufacturers { get; set; } = new List<NSCodeNameObject>();
        public NSCodeNameObject SerialState { get; set; }
        public DateTime TestDate { get; set; }
    }
}
