using System;

namespace teltaRia.Core.Objects
{
    public class raDutyAnswerPhoto
    {
        public string Data { get; set; }
    }
}
