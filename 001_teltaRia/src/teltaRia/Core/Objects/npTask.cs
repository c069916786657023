using System;

namespace teltaRia.Core.Objects
{
    public class npTask
    {
        public enumTaskStatus Status { get; set; }
        public enumTaskEntryClosureType ClosureType { get; set; }
        public bool IsSend { get; set; }
        public int OID { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedByAvatar { get; set; }
        public DateTime? EndDate { get; set; }
        public string Group { get; set; }
        public bool? IsMandatory { get; set; }
        public string Name { get; set; }
    }
}
