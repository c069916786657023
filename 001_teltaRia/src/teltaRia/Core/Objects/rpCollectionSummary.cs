using System;

namespace teltaRia.Core.Objects
{
    public class rpCollectionSummary : ModelObject
    {
        public string OID { get; set; }
        public string CurrAccName { get; set; }
        public DateTime ActualDate { get; set; }
        public DateTime DueDate { get; set; }
        public enumCollectionType Type { get; set; }
        public string TypeName { get; set; }
        public double Amount { get; set; }
    }
}
