using System;

namespace teltaRia.Core.Objects
{
    public class tProductBalance
    {
        public double Balance { get; set; }
        public int Product { get; set; }
    }
}
