using System;

namespace teltaRia.Core.Objects
{
    public class NSTaskAnswer
    {
        public string AnswerTitle { get; set; }
        public enumTaskAnswerType AnswerType { get; set; }
        public int? OID { get; set; }
    }
}
