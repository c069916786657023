using System;

namespace teltaRia.Core.Objects
{
    public class npSurvey
    {
        public int OID { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsSend { get; set; }
        public enumTaskStatus Status { get; set; }
        public enumSurveyEntryClosureType ClosureType { get; set; }
        public DateTime? EndDate { get; set; }
        public string Group { get; set; }
        public bool? IsMandatory { get; set; }
        public string Name { get; set; }
    }
}
