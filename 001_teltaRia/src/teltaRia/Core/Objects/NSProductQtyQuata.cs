using System;

namespace teltaRia.Core.Objects
{
    public class NSProductQtyQuata
    {
        public double Fold { get; set; }
        public double Min { get; set; }
        public double Add1 { get; set; }
        public double Add2 { get; set; }
    }
}
