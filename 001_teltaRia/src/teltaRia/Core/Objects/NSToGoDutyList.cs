using System;

namespace teltaRia.Core.Objects
{
    public class NSToGoDutyList
    {
        public DateTime CreatedOn { get; set; }
        public int OID { get; set; }
        public string Description { get; set; }
        public string TargetName { get; set; }
        // 0 open, 1 answered
        public int Status { get; set; }

        public string FormattedDate
        {
            get { return CreatedOn.ToString("dd.MM.yyyy HH:mm"); }
        }

        public string TaskStatusImage
        {
            get { return Status == 1 ? "ic_check_box.png" : "ic_check_box_blank.png"; }
        }
    }
}
