using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSToGoDuty
    {
        public string AnsweredByID { get; set; }
        public string Description { get; set; }
        public int MinPhotoCount { get; set; }
        public string StaffOid { get; set; }
        public int TargetType { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsPhoto { get; set; }
        public List<string> Photos { get; set; } = new List<string>();
        public string StaffName { get; set; }
        public string TargetID { get; set; }
        public string Answer { get; set; }
        public string AnsweredByName { get; set; }
        public string Note { get; set; }
        public int OID { get; set; }
        public string TargetName { get; set; }
    }
}
