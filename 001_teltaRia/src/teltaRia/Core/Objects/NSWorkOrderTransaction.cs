using System;

namespace teltaRia.Core.Objects
{
    public class NSWorkOrderTransaction
    {
        public DateTime AppointmentDate { get; set; } = new DateTime(1900, 1, 1);
        public int ClosureState { get; set; }
        public int? ClosureStateDescription { get; set; } = -1;
        public int? AddGroup { get; set; }
        public int ClosureStateIndex { get; set; }
        public int? ProcessType { get; set; }
        public NSWorkOrder WorkOrder { get; set; }
        public TimeSpan AppTime { get; set; }
        public int ClosureStateDescriptionIndex { get; set; }
        public string OID { get; set; }
        public enumWorkOrderStatus Status { get; set; }
        public int AddGroupIndex { get; set; }
        public string ClosureDescription { get; set; }
        public string ContactPerson { get; set; }
        public string FormNo { get; set; }
        public int ProcessTypeIndex { get; set; }
    }
}
