using System;

namespace teltaRia.Core.Objects
{
    public class npDiscountType
    {
        public string Code { get; set; }
        public bool IsEditable { get; set; }
        public string Name { get; set; }
        public int? OID { get; set; }
        public int? Priority { get; set; }
    }
}
