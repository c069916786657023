using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSSurvey
    {
        public List<NSSurveyItem> Items { get; set; } = new List<NSSurveyItem>();
        public int OID { get; set; }
        public enumSurveyType Type { get; set; }
        public enumSurveyEntryClosureType ClosureType { get; set; }
        public bool DoDataSync { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string Description { get; set; }
        public DateTime? EndDate { get; set; }
        public string Group { get; set; }
        public bool? IsMandatory { get; set; }
        public string Name { get; set; }
        public DateTime? StartDate { get; set; }
    }
}
