using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSTask
    {
        public NSTaskEAnswer EAnswer { get; set; }
        public string Name { get; set; }
        public int PhotoRequirement { get; set; }
        public List<NSTaskData> Datas { get; set; } = new List<NSTaskData>();
        public string File1Name { get; set; }
        public string File2Name { get; set; }
        public int MinPhotoCount { get; set; }
        public int OID { get; set; }
        public enumTaskType Type { get; set; }
        public List<NSTaskAnswer> Answers { get; set; } = new List<NSTaskAnswer>();
        public bool IsPhotoRequired { get; set; }
        public bool AllowSelectionFromFile { get; set; }
        public string CreatedByAvatar { get; set; }
        public string CreatedByName { get; set; }
        public string Description { get; set; }
        public bool DoDataSync { get; set; }
        public string File1Data { get; set; }
        public string File2Data { get; set; }
        public enumTaskEntryClosureType ClosureType { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? EndDate { get; set; }
        public string FormattedDuration { get; set; }
        public string Group { get; set; }
        public bool? IsMandatory { get; set; }
        public bool? IsRegular { get; set; }
        public DateTime? StartDate { get; set; }

        // each data row works out whether it shows from EAnswer.Answer (NSTaskData.RowVisibility) when the list binds it again
        public void RefreshDataVisibilities()
        {
        }
    }
}
