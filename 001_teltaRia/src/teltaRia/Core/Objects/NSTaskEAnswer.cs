using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSTaskEAnswer
    {
        public List<NSTaskEAnswerData> Datas { get; set; } = new List<NSTaskEAnswerData>();
        public string OID { get; set; }
        public List<NSTaskEAnswerPhotos> Photos { get; set; } = new List<NSTaskEAnswerPhotos>();
        public NSTaskAnswer Answer { get; set; }
        public string Note { get; set; }
        // the chosen answer's OID (DutyAnswer), the one the picker sets through Answer
        public int TaskAnswerOID { get { return Answer == null ? 0 : Answer.OID.GetValueOrDefault(); } }
    }
}
