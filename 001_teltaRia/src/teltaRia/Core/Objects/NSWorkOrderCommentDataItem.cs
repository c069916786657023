using System;

namespace teltaRia.Core.Objects
{
    public class NSWorkOrderCommentDataItem
    {
        public DateTime ActualDate { get; set; }
        public string Comment { get; set; }
        public bool IsMe { get; set; }
        public int? OID { get; set; }
        public string FormattedTime
        {
            get { return ActualDate.ToString("dd.MM.yyyy HH:mm"); }
        }
    }
}
