using System;

namespace teltaRia.Core.Objects
{
    public class NSProductQtyQuata
    {
        public double Fold { get; set; }
        public int Min { get; set; }
        public int Add1 { get; set; }
        public int Add2 { get; set; }
    }
}
