using System;

namespace teltaRia.Core.Objects
{
    public class NSTaskData
    {
        public string Caption { get; set; }
        public enumTaskDataType DataType { get; set; }
        public int? OID { get; set; }
        public NSTask Task { get; set; }
        public enumTaskDataVisibility Visibility { get; set; }
        // shown always, or only once its task has a positive / negative answer
        public bool RowVisibility
        {
            get
            {
                NSTaskAnswer answer = Task == null || Task.EAnswer == null ? null : Task.EAnswer.Answer;
                return Visibility == enumTaskDataVisibility.Always
                    || (answer != null && Visibility == enumTaskDataVisibility.OnPossitiveAnswer && answer.AnswerType == enumTaskAnswerType.Possitive)
                    || (answer != null && Visibility == enumTaskDataVisibility.OnNegativeAnswer && answer.AnswerType == enumTaskAnswerType.Negative);
            }
        }
        public bool HasTextValue { get { return DataType == enumTaskDataType.Text; } }
        public bool HasNumericValue { get { return DataType == enumTaskDataType.Numeric; } }
        public bool HasDateValue { get { return DataType == enumTaskDataType.DateTime; } }
    }
}
