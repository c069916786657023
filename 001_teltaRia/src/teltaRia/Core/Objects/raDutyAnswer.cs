using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raDutyAnswer
    {
        public List<raDutyAnswerData> Datas { get; set; } = new List<raDutyAnswerData>();
        public List<raDutyAnswerPhoto> Photos { get; set; } = new List<raDutyAnswerPhoto>();
        public string ActivityID { get; set; }
        public int? CurrentAccount { get; set; }
        public int? DutyAnswer { get; set; }
        public string Note { get; set; }
        public DateTime? RDate { get; set; }
        public string VisitID { get; set; }
    }
}
