using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSTaskEAnswer
    {
        public List<NSTaskEAnswerData> Datas { get; set; }
        public string OID { get; set; }
        public List<NSTaskEAnswerPhotos> Photos { get; set; }
        public int Answer { get; set; }
        public string Note { get; set; }
        public int TaskAnswerOID { get; set; }
    }
}
