using System;

namespace teltaRia.Core.Objects
{
    public class raProductSerial
    {
        public DateTime TestDate { get; set; }
        public string IDNo { get; set; }
        public int? Product { get; set; }
        public string SerialNo { get; set; }
        public string SerialState { get; set; }
        public int CurrAcc { get; set; }
        public DateTime ManDate { get; set; }
        public int Manufacturer { get; set; }
        public int PrevCurrAcc { get; set; }
        public double Quantity { get; set; }
        public bool TestRequired { get; set; }
        public string TestReslut { get; set; }
    }
}
