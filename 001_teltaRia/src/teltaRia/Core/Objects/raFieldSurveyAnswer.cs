using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raFieldSurveyAnswer
    {
        public string AnswerOID { get; set; }
        public int FieldSurvey { get; set; }
        public int FieldSurveyItem { get; set; }
        public List<string> Photos { get; set; } = new List<string>();
        public string ActivityID { get; set; }
        public int? CurrentAccount { get; set; }
        public DateTime? DateValue { get; set; }
        public double? FieldSurveyItemValue { get; set; }
        public bool? IsSelected { get; set; }
        public double? NumericValue { get; set; }
        public DateTime? RDate { get; set; }
        public string TextValue { get; set; }
        public string VisitID { get; set; }
    }
}
