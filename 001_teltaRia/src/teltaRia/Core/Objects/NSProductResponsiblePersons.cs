using System;

namespace teltaRia.Core.Objects
{
    public class NSProductResponsiblePersons
    {
        public int? Oid { get; set; }
        public string SpecialCode { get; set; }
        public string SpecialDesc { get; set; }
    }
}
