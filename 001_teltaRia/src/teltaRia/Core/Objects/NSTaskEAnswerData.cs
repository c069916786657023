using System;

namespace teltaRia.Core.Objects
{
    public class NSTaskEAnswerData
    {
        public NSTaskData Data { get; set; }
        public bool BoolVal { get; set; }
        public DateTime DateTimeVal { get; set; } = DateTime.Today;
        public double NumbericVal { get; set; }
        public string TextVal { get; set; }
    }
}
