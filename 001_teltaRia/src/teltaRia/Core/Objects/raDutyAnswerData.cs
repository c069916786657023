using System;

namespace teltaRia.Core.Objects
{
    public class raDutyAnswerData
    {
        public bool? BoolValue { get; set; }
        public DateTime? DateValue { get; set; }
        public int? DutyData { get; set; }
        public double? NumericValue { get; set; }
        public string TextValue { get; set; }
    }
}
